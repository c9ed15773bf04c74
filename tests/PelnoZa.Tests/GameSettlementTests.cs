/*
 * Plays the settlement loop through the console host: building the scene, walking, running and
 * camera orbit, harvesting, carrying, the sawmill, the chest, the HUD, touch controls and the
 * animator's parameters. Measurements come from the player's transform, the scene objects found by
 * type, and the screen text each Play call returns. Inputs held with InputState stay pressed
 * across Play calls until released, which lets a test look at a harvest halfway.
 */
using System.Linq;
using PelnoZa.Camera;
using PelnoZa.Characters;
using PelnoZa.Gameplay;
using PelnoZa.Gameplay.Resources;
using PelnoZa.UI;
using PelnoZa.World.Processing;
using PelnoZa.World.Resources;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace PelnoZa.Tests
{
    /// <summary>Jobs 1 to 6 and 12 to 14 of the settlement, played through the console host.</summary>
    public sealed class GameSettlementTests : SceneTest
    {
        private static Vector3 PlayerPosition => Player.transform.position;
        private static LocalStorageView Chest => Find<LocalStorageView>();
        private static ProcessingStationView Sawmill => Find<ProcessingStationView>();

        [Fact]
        public void StartBuildsTheSettlementAndShowsTheHud()
        {
            // The scene holds four trees.
            Assert.Equal(4, Object.FindObjectsByType<ResourceNodeView>(FindObjectsSortMode.None).Length);
            Assert.NotNull(Sawmill);
            Assert.NotNull(Chest);
            Assert.NotNull(Find<ConstructionPlotView>());
            Assert.NotNull(Find<CartView>());
            Assert.NotNull(Find<ExplorationCamera>());
            Assert.NotNull(Find<ResourceInteractionHud>());
            string screen = Play("screen");
            Assert.Contains("PELNOZA  ·  Exploration", screen);
            Assert.Contains("Mains libres", screen);
            Assert.Contains("[Construction · B] [Sauvegarder · F5] [Charger · F9] [Coopération locale]", screen);
        }

        [Fact]
        public void ExploreWalksRunsAndOrbitsTheCamera()
        {
            Play("hold w 1");
            // The player starts at z -17, so z + 17 is the distance covered forward: 2 to 2.7 m
            // walking for 1 s, then 4.5 to 5.3 m running for 1 s more.
            float walked = PlayerPosition.z + 17f;
            Play("hold w leftShift 1");
            float ran = PlayerPosition.z + 17f - walked;
            Assert.InRange(walked, 2f, 2.7f);
            Assert.InRange(ran, 4.5f, 5.3f);
            Vector3 before = PlayerPosition;
            // The arrow key and the left stick both drive movement, giving a diagonal step in +x
            // and +z.
            Play("hold upArrow 0.5\nstick left 1 0 0.5");
            Assert.True(PlayerPosition.z > before.z + .8f && PlayerPosition.x > before.x + .8f);
            Transform camera = Find<ExplorationCamera>().transform;
            Play("drag 100 0\nstick right 1 0 0.5\nwait 0.5");
            // The mouse drag and the right stick together turn the camera to a yaw of about 75°.
            Assert.InRange(camera.eulerAngles.y, 74f, 76f);
            // The camera orbits a point 1.45 m above the player, and scrolling down by 100 must
            // pull it more than 1 m further out.
            float distance = Vector3.Distance(camera.position, PlayerPosition + Vector3.up * 1.45f);
            Play("scroll -100\nwait 1");
            Assert.True(Vector3.Distance(camera.position, PlayerPosition + Vector3.up * 1.45f) > distance + 1f);

            // A camera and a motor added at runtime, then configured, follow and walk too.
            var input = Player.GetComponent<LocalPlayerInput>();
            // Configure comes after AddComponent, so Awake has already run without the setup it
            // needs. Configure supplies it afterwards.
            var late = new GameObject("Caméra").AddComponent<ExplorationCamera>();
            late.Configure(Player.transform, input);
            var walker = new GameObject("Marcheur").AddComponent<CozyCharacterMotor>();
            walker.Configure(input, late.transform);
            UnityEngine.Debug.Errors.Clear(); // each Awake reported its missing setup
            Play("hold w 0.5");
            // The late camera settles 5.5 to 6.5 m from the pivot.
            Assert.InRange(Vector3.Distance(late.transform.position, PlayerPosition + Vector3.up * 1.45f), 5.5f, 6.5f);
            Assert.True(walker.transform.position.magnitude > .5f);
        }

        [Fact]
        public void CameraPullsInBeforeATree()
        {
            // The large drag swings the camera round to where the nearby tree blocks its view, and
            // the camera must come within 2 m of the pivot.
            Play("hold a 1.3\ndrag 600 0\nwait 1");
            Assert.True(Vector3.Distance(Find<ExplorationCamera>().transform.position, PlayerPosition + Vector3.up * 1.45f) < 2f);
        }

        [Fact]
        public void HarvestFillsTheBarThenDropsAPileAndHidesTheTree()
        {
            // The tree nearest (-5, 0, -17), next to the player's starting point.
            var tree = Object.FindObjectsByType<ResourceNodeView>(FindObjectsSortMode.None).OrderBy(t => Vector3.Distance(t.transform.position, new Vector3(-5, 0, -17))).First();
            Play("hold a 1.3");
            // E stays held through both waits. After 0.7 s the bar shows progress but no pile yet.
            // After 1.6 s in all the tree is emptied.
            InputState.Set("<Keyboard>/e", 1f);
            Assert.Contains("[####", Play("wait 0.7"));
            Assert.Empty(GroundPiles);
            Assert.Equal(3, tree.Remaining);
            Play("wait 0.9");
            InputState.Release("<Keyboard>/e");
            Assert.Equal(0, tree.Remaining);
            Assert.False(tree.transform.Find("Silhouette").gameObject.activeSelf);
            Assert.Equal(3, Assert.Single(GroundPiles).Quantity);
        }

        [Fact]
        public void CarryPicksUpSlowsDropsAheadAndRefusesWithoutRoom()
        {
            Play(HarvestAndCarry);
            Assert.Equal(3, Player.State.CarriedStack.Quantity);
            Assert.True(Player.UsesCarryPose);
            float x = PlayerPosition.x;
            Play("hold d leftShift 1");
            // Running while carrying covers only 1.4 to 1.9 m in one second, against 4.5 to 5.3 m
            // with free hands.
            Assert.InRange(PlayerPosition.x - x, 1.4f, 1.9f);
            Play("press f");
            Assert.False(Player.State.IsCarrying);
            WorldResourcePile dropped = Assert.Single(GroundPiles);
            // The pile lands ahead of the player, more than 0.8 m further along x.
            Assert.True(dropped.transform.position.x > PlayerPosition.x + .8f);
            // Picks the pile up again and walks to where there is no flat free spot, so F keeps
            // the load.
            Play("press e\nhold w 2");
            string screen = Play("press f");
            Assert.True(Player.State.IsCarrying);
            Assert.Contains("Pas de place libre et plate devant toi", screen);
        }

        [Fact]
        public void SawmillTakesWoodSawsPlanksAndGivesUnsawnWoodBack()
        {
            // Deposits the wood, then R takes it back out of the sawmill as a ground pile of 3.
            Play(HarvestAndCarry + "\nhold d 3.6\npress e\npress r");
            Assert.Equal(0, Sawmill.State.InputQuantity);
            Assert.Equal(3, Assert.Single(GroundPiles).Quantity);
            // After 2 s the bar is half full, and 2.2 s more finishes the sawing before the planks
            // are collected.
            string sawing = Play("press e\npress e\npress e\nwait 2");
            Assert.True(Sawmill.State.IsProcessing);
            Assert.Contains("Sciage en cours", sawing);
            Assert.Contains("[#####-----]", sawing);
            Play("wait 2.2\npress e\npress e");
            Assert.Equal("wood.planks", Player.State.CarriedStack.Resource.Id);
            // Three units of raw wood become six planks.
            Assert.Equal(6, Player.State.CarriedStack.Quantity);
        }

        [Fact]
        public void ChestRefusesRawWoodStoresPlanksAndGivesTheWholeStockBack()
        {
            // The chest turns away raw wood, and the player keeps carrying it.
            Assert.Contains("Le coffre n’accepte que des planches", Play(HarvestAndCarry + "\nhold d 1.0\nhold w 2\npress e"));
            Assert.True(Player.State.IsCarrying);
            // Saws the wood, carries the planks to the chest and stores all six.
            Play("hold s 2\nhold d 2.6\npress e\npress e\nwait 4.2\npress e\npress e\nhold w 1.6\nhold a 2.4\npress e");
            Assert.Equal(6, Chest.State.Quantity);
            Assert.False(Player.State.IsCarrying);
            // R empties the chest in one go, as a single pile of 6.
            Assert.Contains("Planches sorties du coffre", Play("press r"));
            Assert.Equal(0, Chest.State.Quantity);
            Assert.Equal(6, Assert.Single(GroundPiles).Quantity);
        }

        [Fact]
        public void HudShowsLoadPromptDetailFeedbackAndSaveStatus()
        {
            string screen = Play(HarvestAndCarry + "\nhold d 3.6");
            Assert.Contains("Bois brut · 3 unités · 6 kg", screen);
            Assert.Contains("E — Déposer le bois dans la scierie", screen);
            Assert.Contains("Bois déposé : 0 · En traitement : 0 · Planches prêtes : 0", screen);
            Assert.Contains("Tu portes Bois brut × 3", screen);
            Assert.Contains("Récolter → transporter → transformer → construire", screen);
            Assert.Contains("F5 — Sauvegarder · F9 — Charger · Coffre : 0/6 planches", screen);
            Assert.Contains("Sauvegarde locale enregistrée", Play("click Sauvegarder"));
        }

        [Fact]
        public void TouchControlsMoveLookAndSendCommands()
        {
            // Reboots with a touchscreen added, so the on-screen controls are built.
            Host.Boot();
            InputSystem.AddDevice<Touchscreen>();
            Host.Frame();
            Assert.Contains("(touch-joystick)", Play("screen"));
            Play("touch touch-joystick down 24 80\nwait 1.3\ntouch touch-joystick up 24 80");
            // The joystick held for 1.3 s carries the player to x between -3.6 and -2.8.
            Assert.InRange(PlayerPosition.x, -3.6f, -2.8f);
            // A touch the system cancels leaves the button working.
            Play("touch Action down 0 0\ntouch Action cancel 0 0\ntouch Action down 0 0\nwait 1.7\ntouch Action up 0 0\ntouch Action down 0 0\ntouch Action up 0 0");
            Assert.True(Player.State.IsCarrying);
            Play("click Poser");
            Assert.False(Player.State.IsCarrying);
            Transform camera = Find<ExplorationCamera>().transform;
            Play("touch touch-camera down 10 10\ntouch touch-camera move 110 10\ntouch touch-camera up 110 10\nwait 0.5");
            // A 100-pixel drag on the camera area turns it to a yaw of about 15°.
            Assert.InRange(camera.eulerAngles.y, 14f, 16f);
            Play("click Construire\nclick Pièce\nclick Reprendre");
            var building = Find<PlayerBuilding>();
            Assert.True(building.IsBuilding);
            Assert.Equal("doorway.planks", building.SelectedDefinition.Id);
            // The construction preview is found by name, turned 90° by the turn button.
            Assert.Equal(90f, Engine.GameObjects.Single(g => g.name == "Aperçu de construction").transform.eulerAngles.y, 1);
            Play("click Construire\nclick Chariot");
            Assert.False(building.IsBuilding);
            // Choosing the cart leaves build mode and tries to hitch, which fails away from the
            // hitch.
            Assert.Equal("Approche-toi du timon du chariot", Player.Feedback);
        }

        [Fact]
        public void AnimatorFollowsSpeedCarryingAndActivity()
        {
            var animator = Find<Animator>();
            Play("hold a 0.8");
            // Walking drives Speed above 1.5.
            Assert.True(animator.GetFloat(Animator.StringToHash("Speed")) > 1.5f);
            Play("hold a 0.5");
            InputState.Set("<Keyboard>/e", 1f);
            Play("wait 0.8");
            // While harvesting, Activity is 1 with the Activities layer at full weight. Once
            // carrying, both go back to 0 and Carrying is set.
            Assert.Equal(1, animator.GetInteger(Animator.StringToHash("Activity")));
            Assert.Equal(1f, animator.GetLayerWeight(animator.GetLayerIndex("Activities")));
            InputState.Release("<Keyboard>/e");
            Play("hold e 1.6\npress e\nwait 1");
            Assert.True(animator.GetBool(Animator.StringToHash("Carrying")));
            Assert.Equal(0, animator.GetInteger(Animator.StringToHash("Activity")));
            Assert.Equal(0f, animator.GetLayerWeight(animator.GetLayerIndex("Activities")));
        }
    }
}
