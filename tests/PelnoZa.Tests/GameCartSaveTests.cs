/*
 * Drives the console-hosted scene with scripted input to check loading, towing and unloading the
 * cart, and the local save and load path: the backup copy, refusal of damaged or tampered files,
 * and upgrade of version 1 and 2 saves. Inside a test, each Play call continues from the state the
 * previous one left, so the order of steps matters. WriteSave builds envelope files by hand so a
 * test can plant legacy saves or re-checksummed tampered payloads. Tow measures towing speed, and
 * Remaining reads every tree's quantity in a fixed order so it can be compared with an expected
 * array.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using PelnoZa.Gameplay.Resources;
using PelnoZa.Simulation;
using PelnoZa.World.Processing;
using PelnoZa.World.Resources;
using UnityEngine;
using Xunit;

namespace PelnoZa.Tests
{
    /// <summary>Jobs 7 (cart) and 11 (save and load), played through the console host.</summary>
    public sealed class GameCartSaveTests : SceneTest
    {
        /// <summary>From the first tree, carrying its wood: to the cart's hitch.</summary>
        private const string ToCart = "hold d 3.9\nhold s 0.85";
        /// <summary>
        /// Remaining quantities sum to 6, the wood of two trees. The version 2 test zeroes the
        /// third entry to account for a third tree's wood.
        /// </summary>
        private const string Trees = "[{\"id\":\"tree:-5:-17\",\"remaining\":0},{\"id\":\"tree:-7.5:-14\",\"remaining\":0},{\"id\":\"tree:-7.5:-20\",\"remaining\":3},{\"id\":\"tree:-10:-17\",\"remaining\":3}]";
        /// <summary>
        /// Sawmill fields of an idle station with nothing stored, spliced into both legacy
        /// payloads.
        /// </summary>
        private const string Station = "\"stationOutput\":0,\"stationReserved\":0,\"stationElapsed\":0";

        private static CartView Cart => Find<CartView>();
        /// <summary>
        /// Capture and Apply work on SettlementSnapshot objects directly, so a test can set up a
        /// scene state without playing it.
        /// </summary>
        private static SettlementPersistence Persistence => Find<SettlementPersistence>();
        /// <summary>
        /// Example: version 3 gives DataPath/PelnoZa/settlement-v3.json, and its backup is that
        /// path plus ".bak". Version 3 is the format F5 writes, as VersionTwoSaveIsUpgraded checks.
        /// </summary>
        private string SaveFile(int version) => Path.Combine(DataPath, "PelnoZa", "settlement-v" + version + ".json");
        /// <summary>
        /// Sorting by StableId makes the array independent of the order the scene returns its nodes
        /// in.
        /// </summary>
        private static int[] Remaining =>
            Object.FindObjectsByType<ResourceNodeView>(FindObjectsSortMode.None).OrderBy(node => node.StableId).Select(node => node.Remaining).ToArray();

        /// <summary>Writes a save in SettlementPersistence's envelope: the payload as a JSON string, its SHA-256 in uppercase hex, version 1.</summary>
        private static void WriteSave(string file, string payload, string digest = null)
        {
            // A fresh DataPath may lack the PelnoZa folder.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Convert.ToHexString yields uppercase hex. Passing a digest lets a caller write a
            // checksum that does not match the payload.
            digest ??= System.Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
            // Backslashes are escaped before quotes; the other order would double the backslashes
            // just added for the quotes. The envelope's version is always 1, whatever version the
            // payload itself carries.
            File.WriteAllText(file, "{\"payload\":\"" + payload.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\",\"sha256\":\"" + digest + "\",\"version\":1}");
        }

        /// <summary>Hitches, tows towards -x until the cart trails straight, and returns the metres walked in the next second.</summary>
        private float Tow()
        {
            // The 2.5 s of holding A lets the cart swing in behind before anything is measured.
            Play("press c\nhold a 2.5");
            float from = Player.transform.position.x;
            Play("hold a 1");
            // Walking towards -x, start minus end is the positive distance for one second, i.e.
            // metres per second.
            return from - Player.transform.position.x;
        }

        /// <summary>
        /// Compares by distance rather than exact equality, 5 cm by default, and prints both
        /// vectors on failure.
        /// </summary>
        private static void AssertNear(Vector3 expected, Vector3 actual, float tolerance = .05f) =>
            Assert.True(Vector3.Distance(expected, actual) < tolerance, expected + " != " + actual);

        [Fact]
        public void CartIsLoadedTowedSlowerWhenLoadedAndUnloaded()
        {
            // The script ends at the hitch with the stack in hand, so E lays it on the cart: 3
            // units make one lot of 6 kg.
            string screen = Play(HarvestAndCarry + "\n" + ToCart + "\npress e");
            Assert.Contains("Charge posée sur le chariot", screen);
            Assert.Contains("Chariot : 1/3 lots · 6/24 kg", screen);
            Assert.False(Player.State.IsCarrying);
            Vector3 start = Cart.transform.position;

            // The first measurement, with one lot aboard.
            float loaded = Tow();
            Assert.True(Player.IsTowing);
            Assert.True(Vector3.Distance(start, Cart.transform.position) > 3f, "the cart stayed behind");
            // Once towed, the cart trails 1.5 to 3 m behind.
            Assert.InRange(Vector3.Distance(Player.transform.position, Cart.transform.position), 1.5f, 3f);

            // The 1.2 s wait lets the cart come to rest, since unhitching while moving is refused.
            // R then unloads the lot.
            screen = Play("wait 1.2\npress c\npress r");
            Assert.False(Player.IsTowing);
            Assert.Contains("Lot déchargé à côté du chariot", screen);
            Assert.Equal(0, Cart.State.Count);
            WorldResourcePile lot = Assert.Single(GroundPiles);
            Assert.Equal(3, lot.Quantity);
            // The lot lands near the cart's local point (1.65, -0.55, 0), within 0.6 m.
            AssertNear(Cart.transform.TransformPoint(new Vector3(1.65f, -.55f, 0f)), lot.transform.position, .6f);

            float empty = Tow();
            // The empty tow must beat the loaded one by more than 0.08 m/s.
            Assert.True(loaded < empty - .08f, $"loaded {loaded} m/s, empty {empty} m/s");
        }

        [Fact]
        public void CartRefusesHitchOutOfRangeOrWithFullHandsAndUnhitchWhileMoving()
        {
            // From the spawn the hitch is out of reach.
            Assert.Contains("Approche-toi du timon du chariot", Play("press c"));
            // At the hitch but with the wood in hand, hitching is refused.
            Assert.Contains("Mains occupées : pose ta charge pour atteler", Play(HarvestAndCarry + "\n" + ToCart + "\npress c"));
            Assert.False(Player.IsTowing);
            // E lays the stack on the cart and frees the hands. C hitches. The second C comes
            // while still walking, so it is refused and towing goes on.
            Assert.Contains("Arrête-toi pour dételer", Play("press e\npress c\nhold a 2\npress c"));
            Assert.True(Player.IsTowing);
        }

        [Fact]
        public void TowingPlayerPassesPilesOverSoTheSettlementStillSaves()
        {
            // Harvest, hitch with free hands, tow back beside the pile.
            Play("hold a 1.3\nhold e 1.8\nhold d 2.73\nhold s 0.6\npress c\nhold w 0.6\nhold a 4.2");
            // E while towing leaves the pile on the ground and the hands empty, and F5 still
            // saves.
            string screen = Play("press e\npress f5");
            Assert.True(Player.IsTowing);
            Assert.False(Player.State.IsCarrying);
            Assert.Single(GroundPiles);
            Assert.Contains("C — Dételer le chariot à l’arrêt", screen);
            Assert.Contains("Sauvegarde locale enregistrée", screen);
        }

        [Fact]
        public void FullCartRefusesTheCarriedStack()
        {
            // The whole world's wood: three lots aboard and one in the hands, beside the cart.
            SettlementSnapshot full = Persistence.Capture();
            // Every tree is emptied, so the four lots below are all the wood there is: 3 on the
            // cart and 1 in the hands.
            foreach (SavedNode node in full.nodes) node.remaining = 0;
            full.hands = new SavedPile { resourceId = "wood.raw", quantity = 3 };
            full.cart.lots = Enumerable.Range(0, 3).Select(_ => new SavedCartLot { resourceId = "wood.raw", quantity = 3 }).ToArray();
            (full.playerX, full.playerZ, full.playerYaw) = (3.85f, -18.45f, 180f);
            Persistence.Apply(full);

            string screen = Play("press e");
            // Three lots of 3 units at 6 kg per lot give 18 kg. The lot count, not the mass, fills
            // the cart, and the stack stays in the hands.
            Assert.Contains("Chariot plein : 3 lots et 24 kg au plus", screen);
            Assert.Contains("Chariot : 3/3 lots · 18/24 kg", screen);
            Assert.Equal(3, Player.State.CarriedStack.Quantity);
        }

        [Fact]
        public void SaveAndLoadRestoreHandsTreesCartAndPose()
        {
            // The first save, made while carrying, becomes the backup when the button saves again
            // after loading and hitching.
            Assert.Contains("Sauvegarde locale enregistrée", Play(HarvestAndCarry + "\npress f5"));
            Play(ToCart + "\npress e\npress c\nclick Sauvegarder");
            Assert.True(File.Exists(SaveFile(3) + ".bak"));
            Assert.NotEqual(File.ReadAllText(SaveFile(3) + ".bak"), File.ReadAllText(SaveFile(3)));
            (Vector3 pose, float yaw, Vector3 cartAt) = (Player.transform.position, Player.transform.eulerAngles.y, Cart.transform.position);

            // Tows, stops, unhitches and unloads, so that the restore has something to undo.
            Play("hold a 1.5\nwait 1.2\npress c\npress r");
            Assert.Single(GroundPiles);
            string screen = Play("press f9");

            Assert.Contains("Sauvegarde restaurée", screen);
            AssertNear(pose, Player.transform.position);
            Assert.Equal(yaw, Player.transform.eulerAngles.y, .5f);
            AssertNear(cartAt, Cart.transform.position);
            Assert.Equal(3, Cart.State.GetLot(0).Quantity);
            Assert.Equal(1, Cart.State.Count);
            Assert.Empty(GroundPiles);
            // Only the first tree was harvested.
            Assert.Equal(new[] { 3, 0, 3, 3 }, Remaining);
            // Still hitched: the cart follows again.
            Assert.True(Player.IsTowing);
            Play("hold a 3");
            Assert.True(Vector3.Distance(cartAt, Cart.transform.position) > 1.5f, "the restored cart does not follow");
        }

        [Fact]
        public void DamagedSaveFallsBackToItsBackup()
        {
            // The backup holds the harvested wood in the hands; the newer save has it on the ground.
            Play(HarvestAndCarry + "\npress f5");
            Vector3 pose = Player.transform.position;
            Play("hold d 1\npress f\npress f5");
            Assert.Single(GroundPiles);
            string saved = File.ReadAllText(SaveFile(3));
            // Two damages: a file cut in half, and a payload edited without updating its checksum.
            // Each is written over the main save in turn, and both must fall back to the backup
            // holding the wood in hand.
            foreach (string damaged in new[] { saved.Substring(0, saved.Length / 2), saved.Replace("\\\"remaining\\\":0", "\\\"remaining\\\":1") })
            {
                File.WriteAllText(SaveFile(3), damaged);
                // Walks away first, so the pose check proves the backup's pose was restored.
                string screen = Play("hold d 1\nclick Charger");
                Assert.Contains("Copie de secours restaurée", screen);
                Assert.Equal(3, Player.State.CarriedStack.Quantity);
                Assert.Empty(GroundPiles);
                AssertNear(pose, Player.transform.position);
            }
        }

        [Fact]
        public void TamperedSaveIsRefusedLeavingTheSceneAsItWas()
        {
            Play(HarvestAndCarry + "\npress f5\nhold d 1\npress f");
            string text = File.ReadAllText(SaveFile(3));
            // System.Text.Json reads the envelope's payload string, and JsonUtility turns it into
            // an editable snapshot for the re-checksummed cases.
            var snapshot = JsonUtility.FromJson<SettlementSnapshot>(System.Text.Json.JsonDocument.Parse(text).RootElement.GetProperty("payload").GetString());
            Vector3 pose = Player.transform.position, pile = GroundPiles.Single().transform.position, cartAt = Cart.transform.position;

            // A null save means the case is written by WriteSave from the edited snapshot with a
            // matching checksum. Only the first case is a raw text edit whose checksum no longer
            // matches.
            var tampered = new (string save, string refusal)[]
            {
                (text.Replace("\\\"remaining\\\":0", "\\\"remaining\\\":3"), "Fichier incomplet ou altéré"),
                (null, "conserve material mass"),
                (null, "L’emplacement sauvegardé du chariot est occupé"),
            };
            for (int i = 0; i < tampered.Length; i++)
            {
                // Checksummed anew: more wood than the trees gave, then the cart inside the sawmill.
                if (i == 1) snapshot.nodes[0].remaining = snapshot.nodes[1].remaining = 3;
                if (i == 2) (snapshot.nodes[0].remaining, snapshot.cart.x, snapshot.cart.z) = (0, 5f, -16f);
                if (tampered[i].save != null) File.WriteAllText(SaveFile(3), tampered[i].save);
                else WriteSave(SaveFile(3), JsonUtility.ToJson(snapshot));

                string screen = Play("press f9");
                // Case 1's refusal reads "Sauvegarde : Saved economy does not conserve material
                // mass".
                Assert.Contains("Sauvegarde : " + (i == 1 ? "Saved economy does not " : "") + tampered[i].refusal, screen);
                // Each refusal must leave the pose, hands, pile, trees and single cart as they
                // were before F9.
                AssertNear(pose, Player.transform.position);
                Assert.False(Player.State.IsCarrying);
                AssertNear(pile, GroundPiles.Single().transform.position);
                Assert.Equal(new[] { 3, 0, 3, 3 }, Remaining);
                AssertNear(cartAt, Assert.Single(Object.FindObjectsByType<CartView>(FindObjectsSortMode.None)).transform.position);
            }
        }

        [Fact]
        public void VersionOneSaveIsUpgraded()
        {
            // Two trees' wood: a wall, three planks in the chest and three raw in the sawmill. The
            // player stands where the cart would come, so the cart goes to the other side.
            WriteSave(SaveFile(1), "{\"version\":1,\"nodes\":" + Trees + ",\"ground\":[],\"walls\":[{\"id\":\"mur-1\",\"x\":0,\"z\":2,\"rotation\":1}]," +
                "\"storedPlanks\":3,\"stationInput\":3," + Station + ",\"playerX\":3.75,\"playerY\":0,\"playerZ\":-20,\"playerYaw\":90}");
            Assert.Contains("Sauvegarde restaurée", Play("press f9"));

            ConstructionRecord wall = Assert.Single(Find<ConstructionPlotView>().State.Records);
            // The legacy wall becomes a wall.planks record, its rotation 1 as one quarter turn and
            // its z kept.
            Assert.Equal(("wall.planks", 1, 2.0), (wall.Definition.Id, wall.Pose.QuarterTurns, wall.Pose.Z));
            // The upgrade leaves exactly one construction history entry, for the wall.
            Assert.Single(Find<ConstructionPlotView>().State.CaptureHistory());
            Assert.Equal(3, Find<LocalStorageView>().State.Quantity);
            Assert.Equal(3, Find<ProcessingStationView>().State.InputQuantity);
            Assert.Equal(new[] { 3, 0, 0, 3 }, Remaining);
            AssertNear(new Vector3(3.75f, 0f, -20f), Player.transform.position);
            // The cart ends up at x -3.75, mirrored from the player's 3.75, at a height of 0.56,
            // empty and unhitched.
            AssertNear(new Vector3(-3.75f, .56f, -20f), Cart.transform.position);
            Assert.Equal((0, false), (Cart.State.Count, Cart.State.IsHitched));
        }

        [Fact]
        public void VersionTwoSaveIsUpgraded()
        {
            // Three trees' wood: an open doorway and three planks in the chest, a lot in the hands
            // and one on the ground.
            WriteSave(SaveFile(2), "{\"version\":2,\"nodes\":" + Trees.Replace("\"tree:-7.5:-20\",\"remaining\":3", "\"tree:-7.5:-20\",\"remaining\":0") +
                ",\"ground\":[{\"resourceId\":\"wood.raw\",\"quantity\":3,\"x\":-2,\"y\":0,\"z\":-15}],\"hands\":{\"resourceId\":\"wood.raw\",\"quantity\":3,\"x\":0,\"y\":0,\"z\":-17}," +
                "\"walls\":[{\"id\":\"porte-1\",\"definitionId\":\"doorway.planks\",\"x\":0,\"y\":0,\"z\":2,\"rotation\":0,\"doorOpen\":true}]," +
                "\"constructionHistory\":[{\"commandId\":\"porte-1\",\"targetId\":\"porte-1\",\"definitionId\":\"doorway.planks\",\"action\":0,\"x\":0,\"y\":0,\"z\":2,\"rotation\":0}]," +
                "\"demolishedMassGrams\":0,\"storedPlanks\":3,\"stationInput\":0," + Station + ",\"playerX\":0,\"playerY\":0,\"playerZ\":-17,\"playerYaw\":0}");
            Assert.Contains("Sauvegarde restaurée", Play("press f9"));

            Assert.Equal("doorway.planks", Assert.Single(Find<ConstructionPlotView>().State.Records).Definition.Id);
            Assert.True(Find<ConstructionDoor>().IsOpen);
            Assert.Equal(3, Find<LocalStorageView>().State.Quantity);
            Assert.Equal(3, Player.State.CarriedStack.Quantity);
            AssertNear(new Vector3(-2f, 0f, -15f), GroundPiles.Single().transform.position);
            // With no cart in the payload, the cart starts at its initial position, empty and
            // unhitched.
            AssertNear(CartView.InitialPosition, Cart.transform.position);
            Assert.Equal((0, false), (Cart.State.Count, Cart.State.IsHitched));
            // The next save is of the current version.
            Play("press f5");
            // The payload is stored as an escaped JSON string, hence the escaped quotes.
            Assert.Contains("\\\"version\\\":3", File.ReadAllText(SaveFile(3)));
        }
    }
}
