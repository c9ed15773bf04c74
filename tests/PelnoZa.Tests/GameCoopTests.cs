/*
 * Plays the local co-op prototype through the scene and checks that its server checkpoint is
 * restored on the next start, and refused once edited. It also drives CoopSaveStore directly: an
 * empty read, keeping a backup, and refusing a file whose content was changed or that is too
 * large.
 */
using System.IO;
using PelnoZa.Multiplayer;
using PelnoZa.Simulation;
using Xunit;

namespace PelnoZa.Tests
{
    /// <summary>Job 15, the local co-op prototype, and the branches of its save store.</summary>
    public sealed class GameCoopTests : SceneTest
    {
        private string SavePath => Path.Combine(DataPath, "PelnoZa", "coop-server.json");

        [Fact]
        public void CoopPrototypeRunsTheWorkshopAndRestoresItOnTheNextStart()
        {
            Assert.Contains("Réponse : Connecté au serveur local", Play("click Coopération locale\nwait 0.1"));
            Assert.Contains("Acteurs : 1 (10, -28) porte 3", Play("press e"));
            Assert.Contains("drop.3 × 3", Play("press f"));
            Play("press e\nhold d 0.5");
            Assert.Contains("Coffre : 3/6 planches", Play("press e"));
            // While the scene's server holds the store, a second store on the same path throws.
            // The empty using block at the end shows the path can be reopened once disposed.
            Assert.Throws<IOException>(() => new CoopSaveStore(SavePath));
            string placed = Play("hold w 0.1\npress b\npress e");
            Assert.Contains("Réponse : OK", placed);
            Assert.Contains("Pièces : wall.planks", placed);

            // Boot and Frame restart the scene. The checkpoint brings back the owner, the empty
            // chest after the wall took its 3 planks, and a build refused for lack of planks.
            Host.Boot();
            Host.Frame();
            string restored = Play("click Coopération locale\nwait 0.1");
            Assert.Contains("propriétaire : 1 · toi : 1", restored);
            Assert.Contains("Coffre : 0/6 planches · Pièces : wall.planks", restored);
            Assert.Contains("Lots : stock.b × 3", restored);
            Assert.Contains("Réponse : Construction refusée : InsufficientMaterials", Play("press b\npress e"));

            // A damaged checkpoint is refused on the next start, and the scene says so.
            Host.Boot();
            // The edit comes after Boot and before Frame, so the restarting server reads the
            // altered file.
            File.WriteAllText(SavePath, File.ReadAllText(SavePath).Replace("\\\"owner\\\":1", "\\\"owner\\\":2"));
            Host.Frame();
            Assert.Contains("Serveur coopératif indisponible : Cooperative checkpoint is incomplete", Play("click Coopération locale\nwait 0.1"));
        }

        [Fact]
        public void SaveStoreKeepsTheBackupAndRefusesADamagedOrOversizedFile()
        {
            var planks = new ResourceDefinition("wood.planks", "Planches", 1000, 6, ResourceStage.Processed);
            var workshop = new CoopWorkshop(planks, ConstructionCatalog.Create(planks));
            using (var store = new CoopSaveStore(SavePath))
            {
                // No file yet, so Read returns null rather than throwing.
                Assert.Null(store.Read());
                store.Write(new CoopServerSave { workshop = workshop.CaptureCheckpoint(), profiles = new CoopProfile[0] });
                workshop.Connect(7);
                store.Write(new CoopServerSave { workshop = workshop.CaptureCheckpoint(), profiles = new[] { new CoopProfile { token = "t", actor = 7 } } });
                // The second Write keeps the first file as the ".bak" copy.
                Assert.True(File.Exists(SavePath + ".bak"));
                Assert.Equal(7ul, store.Read().profiles[0].actor);
                File.WriteAllText(SavePath, File.ReadAllText(SavePath).Replace("\\\"actor\\\":7", "\\\"actor\\\":8"));
                Assert.Throws<InvalidDataException>(() => store.Read());
                // 1048577 is 2^20 + 1 characters, one past a mebibyte of spaces.
                File.WriteAllText(SavePath, new string(' ', 1048577));
                Assert.Throws<InvalidDataException>(() => store.Read());
            }
            using (new CoopSaveStore(SavePath)) { }
        }
    }
}
