/*
 * When the co-op scene loads, a host object is created whose Awake reads the save, restores or
 * creates the workshop, then finds or adds the local profile. It connects that profile and spawns
 * the rig at the actor's stored position. A failure of the caught kinds leaves workshop null, so
 * Update does nothing and only the error message shows. While running, Update sends the player's
 * pose to the server every frame and turns presses into commands. Sequence numbers continue from
 * the saved lastSequence. OnDestroy disconnects, writes a last checkpoint, then closes the store.
 */
using System;
using System.IO;
using System.Linq;
using PelnoZa.Gameplay;
using PelnoZa.Gameplay.Resources;
using PelnoZa.Simulation;
using PelnoZa.World.Resources;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace PelnoZa.Multiplayer
{
    /// <summary>
    /// Starts the local co-op prototype when its scene loads: the shared workshop runs here as its
    /// own server, persisted by CoopSaveStore, and the local player joins it by its profile token,
    /// becoming the owner. The player's keys become numbered commands; each answer and the shared
    /// state are shown, and the checkpoint is written after every executed command.
    /// </summary>
    public sealed class CoopPrototype : MonoBehaviour
    {
        public const string SceneName = "PelnoZa_CoopPrototype";
        /// <summary>
        /// Matched against the saved profiles' tokens to find this player's actor.
        /// </summary>
        private const string LocalToken = "local.player";
        private BuildPieceDefinition[] catalog;
        private CoopSaveStore store;
        private CoopWorkshop workshop;
        private CoopProfile[] profiles;
        /// <summary>
        /// Actor id of this player, taken from its profile.
        /// </summary>
        private ulong peer;
        /// <summary>
        /// Last sequence number sent; each command takes the next.
        /// </summary>
        private int sequence;
        private bool building;
        private int piece;
        /// <summary>
        /// Rotation in quarter turns, from 0 to 3.
        /// </summary>
        private int quarterTurns;
        private string answer = "";
        private LocalPlayerInput input;
        private Transform player;
        private Label text;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register() => SceneManager.sceneLoaded += OnSceneLoaded;

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name == SceneName) new GameObject("Coopération locale").AddComponent<CoopPrototype>();
        }

        private void Awake()
        {
            // Built in code with the same values as the settlement's planks: 1000 g each, stacks
            // of 6.
            var planks = new ResourceDefinition("wood.planks", "Planches", 1000, 6, ResourceStage.Processed);
            catalog = ConstructionCatalog.Create(planks);
            var ground = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Herbe", color = new Color(.4f, .6f, .3f) };
            SettlementBootstrap.Box("Sol", transform, new Vector3(0f, -.5f, 0f), new Vector3(100f, 1f, 100f), ground);
            Vector3 spawn = new Vector3(10f, 0f, -28f);
            try
            {
                // The save lives under the platform's persistent data path.
                store = new CoopSaveStore(Path.Combine(Application.persistentDataPath, "PelnoZa", "coop-server.json"));
                CoopServerSave saved = store.Read();
                // With no save, a fresh workshop is made.
                workshop = saved == null ? new CoopWorkshop(planks, catalog) : CoopWorkshop.Restore(saved.workshop, planks, catalog);
                // A save without profiles, or no save at all, starts with an empty list.
                profiles = saved?.profiles ?? new CoopProfile[0];
                CoopProfile mine = Array.Find(profiles, profile => profile?.token == LocalToken);
                if (mine == null)
                {
                    // CoopServerSave keeps two profiles at most.
                    if (profiles.Length >= 2) throw new InvalidOperationException("Deux profils au plus sur ce serveur.");
                    // Actor ids follow list position: the first profile gets 1, the second 2.
                    mine = new CoopProfile { token = LocalToken, actor = (ulong)profiles.Length + 1 };
                    profiles = profiles.Append(mine).ToArray();
                }
                peer = mine.actor;
                CoopWorkshop.Actor actor = workshop.Connect(peer);
                // The rig spawns where the server last had this actor.
                spawn = new Vector3((float)actor.X, (float)actor.Y, (float)actor.Z);
                // Continues numbering from what the server last accepted from this actor. First
                // throws InvalidOperationException if no snapshot matches, and the catch below
                // handles it.
                sequence = workshop.Capture().actors.First(snapshot => snapshot.peer == peer).lastSequence;
                answer = "Connecté au serveur local";
            }
            catch (Exception exception) when (exception is IOException || exception is InvalidDataException || exception is ArgumentException || exception is InvalidOperationException)
            {
                // The store is closed and cleared, so later code sees no server.
                store?.Dispose();
                store = null;
                workshop = null;
                answer = "Serveur coopératif indisponible : " + exception.Message;
            }

            // The rig is built even when the server failed, so the player can still move.
            var motor = SettlementBootstrap.PlayerRig(spawn, out input, out GameObject view);
            player = motor.transform;
            player.gameObject.SetActive(true);
            view.SetActive(true);
            var document = gameObject.AddComponent<UIDocument>();
            // A copy of the panel settings is used rather than the loaded asset itself.
            document.panelSettings = Instantiate(UnityEngine.Resources.Load<PanelSettings>("PelnoZaPanel"));
            text = new Label();
            text.style.color = Color.white;
            text.style.whiteSpace = WhiteSpace.Normal;
            document.rootVisualElement.Add(text);
            text.text = answer;
        }

        private void Update()
        {
            if (workshop == null) return;
            // The server receives the player's pose every frame.
            workshop.SetServerPose(peer, player.position.x, player.position.y, player.position.z, player.eulerAngles.y);
            if (input.BuildTogglePressed) building = !building;
            // Cycles through the catalog and wraps around, so with 6 pieces index 5 goes to 0.
            if (building && input.BuildNextPressed) piece = (piece + 1) % catalog.Length;
            if (building && input.BuildRotatePressed) quarterTurns = (quarterTurns + 1) % 4;
            if (input.InteractPressed)
            {
                // E places a piece in build mode, deposits when carrying, and otherwise takes the
                // nearest pile.
                if (building) Place();
                else if (workshop.Find(peer).Hands.IsCarrying) Send(new CoopCommand { action = CoopAction.Deposit }, true);
                else Send(new CoopCommand { action = CoopAction.Take, target = NearestPile() }, true);
            }
            else if (input.DropPressed && !building) Send(new CoopCommand { action = CoopAction.Drop }, true);
            text.text = Describe();
        }

        /// <summary>
        /// Nearest by squared horizontal distance; yields null when there are no piles.
        /// </summary>
        private string NearestPile() => workshop.Capture().piles
            .OrderBy(pile => Math.Pow(pile.x - player.position.x, 2) + Math.Pow(pile.z - player.position.z, 2))
            .FirstOrDefault()?.id;

        /// <summary>Places the chosen piece at the plot cell three metres ahead; the geometry is clear when no collider but the ground lies in its box.</summary>
        private void Place()
        {
            BuildPieceDefinition definition = catalog[piece];
            Vector3 ahead = player.position + player.forward * 3f;
            // Snaps the offset from the plot origin to the grid. For example, with a grid size of
            // 2.5 an offset of 3.4 rounds 1.36 to 1 and gives 2.5.
            float x = Mathf.Round((ahead.x - (float)CoopWorkshop.PlotX) / ConstructionPlotView.GridSize) * ConstructionPlotView.GridSize;
            float z = Mathf.Round((ahead.z - (float)CoopWorkshop.PlotZ) / ConstructionPlotView.GridSize) * ConstructionPlotView.GridSize;
            // Odd quarter turns swap width and depth.
            bool across = quarterTurns % 2 == 1;
            // Shrunk by 1 cm on each side so pieces that merely touch their neighbours do not
            // count as blocked.
            var half = new Vector3((float)(across ? definition.Depth : definition.Width), (float)definition.Height, (float)(across ? definition.Width : definition.Depth)) * .5f - Vector3.one * .01f;
            // Lifted clear of the ground's top face, so the ground itself never counts.
            var center = new Vector3((float)CoopWorkshop.PlotX + x, half.y + .02f, (float)CoopWorkshop.PlotZ + z);
            // The local clearance result is only passed along with the command; Execute gets the
            // final say.
            bool clear = !Physics.CheckBox(center, half, Quaternion.identity, Physics.AllLayers, QueryTriggerInteraction.Ignore);
            Send(new CoopCommand { action = CoopAction.Place, target = definition.Id, x = x, z = z, rotation = quarterTurns }, clear);
        }

        private void Send(CoopCommand command, bool clear)
        {
            // Pre-increment: the first command after a restore uses lastSequence + 1.
            command.sequence = ++sequence;
            answer = workshop.Execute(peer, command, clear);
            // The checkpoint is written after every command, whatever the answer.
            Write();
        }

        private void Write() => store.Write(new CoopServerSave { workshop = workshop.CaptureCheckpoint(), profiles = profiles });

        private string Describe()
        {
            CoopSnapshot state = workshop.Capture();
            return "Coopération locale · serveur sur ce poste · propriétaire : " + state.owner + " · toi : " + peer +
                "\nRéponse : " + answer +
                "\nLots : " + string.Join(" · ", state.piles.Select(pile => $"{pile.id} × {pile.quantity} ({pile.x:0.#}, {pile.z:0.#})")) +
                "\nCoffre : " + state.stored + "/6 planches · Pièces : " + string.Join(" · ", state.pieces.Select(p => $"{p.definitionId} ({p.x:0.##}, {p.z:0.##})")) +
                "\nActeurs : " + string.Join(" · ", state.actors.Select(a => $"{a.peer} ({a.x:0.#}, {a.z:0.#}) porte {a.carried}" + (a.canBuild ? " · construit" : ""))) +
                (building
                    ? $"\nConstruction : {catalog[piece].Id} · rotation {quarterTurns * 90}° · Tab — Pièce · R — Tourner · E — Placer · B — Quitter"
                    : "\nE — Prendre un lot / Déposer au coffre · F — Poser · B — Construire");
        }

        private void OnDestroy()
        {
            // Nothing to save when the server never started.
            if (workshop == null) return;
            // Disconnects before the final write, so the checkpoint records the departure.
            workshop.Disconnect(peer);
            Write();
            store.Dispose();
        }
    }
}
