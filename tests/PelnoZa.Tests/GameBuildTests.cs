using PelnoZa.Gameplay.Resources;
using PelnoZa.World.Resources;
using Xunit;

namespace PelnoZa.Tests
{
    /// <summary>Jobs 8 to 10: building on the plot, editing pieces and opening doors.</summary>
    public class GameBuildTests : SceneTest
    {
        /// <summary>From the spawn: one tree's planks stored in the chest, then a step onto the plot's near edge, facing it.</summary>
        private const string StorePlanks = HarvestAndCarry + "\n" + SawPlanks + "\nhold w 2.8\nhold a 2.6\npress e\nhold w 0.2\nwait 0.5";
        /// <summary>From the spawn straight to the plot's near edge, with an empty chest.</summary>
        private const string ToPlot = "hold w 2.1\nwait 0.5";

        private static ConstructionPlotView Plot => Find<ConstructionPlotView>();
        private static ConstructionDoor Door => Find<ConstructionDoor>();

        [Fact]
        public void Build_ChoosesTurnsAndPlacesAPiecePaidFromTheChest()
        {
            string screen = Play(StorePlanks + "\npress b\npress tab");
            Assert.Contains("Porte : 3 planches · coffre 6/6 · Placement valide", screen);
            screen = Play("click Mobilier");
            Assert.Contains("[Table · 3 planches]", screen);
            Assert.DoesNotContain("[Mur · 3 planches]", screen);

            screen = Play("click Table\nclick Tout\npress r\npress g\npress h\npress e");
            Assert.Contains("[Mur · 3 planches]", screen);
            Assert.Contains("G — Libre · H — Ancrages inactifs", screen);
            Assert.Contains("Table : 3 planches · coffre 3/6 · Emplacement occupé", screen);
            var table = Assert.Single(Plot.State.Records);
            Assert.Equal(("table.planks", 1), (table.Definition.Id, table.Pose.QuarterTurns));
            // Off the grid, the piece stands where the player aims: 3 m ahead of them.
            Assert.Equal(Player.transform.position.x, table.Pose.X, 1);

            screen = Play("press b");
            Assert.Contains("Récolter → transporter → transformer → construire", screen);
            Assert.DoesNotContain("[Placer]", screen);
        }

        [Fact]
        public void Edit_MovesTheAimedPieceThenDemolishesItWithoutRefund()
        {
            Play(StorePlanks + "\npress b\npress e");
            Assert.Equal(-1.25, Assert.Single(Plot.State.Records).Pose.X);

            string screen = Play("press t\nhold d 0.5\nhold w 0.2\nwait 0.5");
            Assert.Contains("Mur — Déplacement sans coût · coffre 3/6 · Placement valide", screen);
            Play("press e");
            var wall = Assert.Single(Plot.State.Records);
            Assert.Equal((0, 0f), (wall.Pose.X, Plot.FindView(wall.Id).transform.position.x));

            Play("press delete");
            Assert.Empty(Plot.State.Records);
            Assert.Null(Plot.FindView(wall.Id));
            Assert.Equal((3, 3000L), (Plot.Storage.State.Quantity, Plot.State.DemolishedMassGrams));
        }

        [Fact]
        public void Doors_OpenAndCloseAPlacedDoorway()
        {
            string screen = Play(StorePlanks + "\npress b\npress tab\nclick Placer");
            Assert.Contains("Pièce construite", screen);
            Assert.Equal("doorway.planks", Assert.Single(Plot.State.Records).Definition.Id);

            // Beside the doorway, clear of its swing, once the HUD has shown the placement for its 3 s.
            screen = Play("press b\nhold d 0.4\nhold w 0.7\nwait 2");
            Assert.Contains("E — Ouvrir la porte", screen);
            screen = Play("press e");
            Assert.Contains("Porte ouverte", screen);
            Assert.True(Door.IsOpen);
            screen = Play("press e");
            Assert.Contains("Porte fermée", screen);
            Assert.False(Door.IsOpen);
        }

        [Fact]
        public void Build_ExplainsEveryRefusedPlacement()
        {
            string screen = Play(ToPlot + "\npress b\npress e");
            Assert.Contains("Mur : 3 planches · coffre 0/6 · Planches insuffisantes dans le coffre local", screen);
            Assert.Empty(Plot.State.Records);

            screen = Play("press tab\npress tab\npress tab\npress tab");
            Assert.Contains("Toit plat : 3 planches · coffre 0/6 · Support absent ou pièce porteuse requise", screen);

            Plot.Storage.RestoreQuantity(3);
            screen = Play("press tab\npress tab\npress e\npress e");
            Assert.Contains("Mur : 3 planches · coffre 0/6 · Emplacement occupé", screen);
            Assert.Single(Plot.State.Records);

            // Turned towards the plot's side, aiming past its edge; then too far from the chest.
            screen = Play("hold d 0.3\nwait 0.5\npress e");
            Assert.Contains("Hors parcelle", screen);
            screen = Play("hold d 2\nwait 0.5\npress e");
            Assert.Contains("Obstacle, portée ou coffre inaccessible", screen);
            Assert.Single(Plot.State.Records);
        }

        [Fact]
        public void Build_AnchorsPullAFreeWallOntoTheEndOfAnother()
        {
            Play(ToPlot);
            Plot.Storage.RestoreQuantity(6);
            // A wall on the grid, then off the grid aiming just short of its right end.
            Play("press b\npress e\nhold d 0.85\nhold w 0.2\nwait 0.5\npress g");
            Assert.Contains("Emplacement occupé", Play("press h"));
            Assert.Contains("Placement valide", Play("press h"));
            Play("press e");
            Assert.Equal((2.5, -2.5), (Plot.State.Records[1].Pose.X, Plot.State.Records[1].Pose.Z));
        }

        [Fact]
        public void Build_RefusesBuildModeWhileCarrying()
        {
            string screen = Play(HarvestAndCarry + "\npress b");
            Assert.False(Find<PlayerBuilding>().IsBuilding);
            Assert.DoesNotContain("[Placer]", screen);
        }

        [Fact]
        public void Doors_StayShutWhileTheSwingIsBlocked()
        {
            Play(ToPlot);
            Plot.Storage.RestoreQuantity(3);
            // The doorway in front, then the player steps into the arc its leaf sweeps.
            Play("press b\npress tab\npress e\npress b\nhold w 1\nwait 0.5");
            string screen = Play("press e");
            Assert.Contains("Le battant est bloqué", screen);
            Assert.False(Door.IsOpen);
        }
    }
}
