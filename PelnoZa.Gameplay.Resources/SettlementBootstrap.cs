/*
 * When the settlement scene loads, a "Colonie" object is added, and its Awake builds the whole
 * scene in code. Resource, recipe and piece definitions and scene components get their serialized
 * fields written from JSON by Serialized. Objects whose components read those fields are created
 * inactive, configured, then activated, so their Awake runs on configured data. Order matters:
 * Storage exists before BuildingPlot hands it to the plot, and Plot exists before Player hands it
 * to PlayerBuilding. Persistence comes last, once player, plot and cart exist. Box and PlayerRig
 * are public and reused by the co-op prototype.
 */
using PelnoZa.Camera;
using PelnoZa.Characters;
using PelnoZa.Simulation;
using PelnoZa.UI;
using PelnoZa.World.Processing;
using PelnoZa.World.Resources;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PelnoZa.Gameplay.Resources
{
    /// <summary>
    /// Builds the settlement scene in code when it loads: ground, trees, sawmill, chest, building
    /// plot, cart, player, camera and HUD. Everything lies a few metres from the spawn; the chest
    /// stands within reach of the plot's near half, as ConstructionPlotView.CanUseStorage requires.
    /// Missing art is a blank placeholder.
    /// </summary>
    public sealed class SettlementBootstrap : MonoBehaviour
    {
        /// <summary>
        /// Compared with the loaded scene's name to decide whether to build.
        /// </summary>
        public const string SceneName = "PelnoZa_Settlement";
        /// <summary>
        /// The player stands here, about 5 m east of the nearest tree.
        /// </summary>
        private static readonly Vector3 Spawn = new(0f, 0f, -17f);
        /// <summary>
        /// Four trees in a diamond centred on (-7.5, -17): 2.5 m apart along x and 3 m along z from
        /// the centre.
        /// </summary>
        private static readonly Vector3[] Trees = { new(-5f, 0f, -17f), new(-7.5f, 0f, -14f), new(-7.5f, 0f, -20f), new(-10f, 0f, -17f) };
        /// <summary>
        /// Inactive holder for pile templates and appearance parts. It survives scene loads and is
        /// destroyed in OnDestroy.
        /// </summary>
        private GameObject templates;

        public ConstructionPlotView Plot { get; private set; }
        public LocalStorageView Storage { get; private set; }
        public CartView Cart { get; private set; }

        /// <summary>
        /// Registering before the first scene loads lets OnSceneLoaded also see the scene the game
        /// starts in.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register() => SceneManager.sceneLoaded += OnSceneLoaded;

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Any other scene is left alone.
            if (scene.name == SceneName) new GameObject("Colonie").AddComponent<SettlementBootstrap>();
        }

        /// <summary>
        /// Cart is otherwise set only in Awake; this points it at a given cart object.
        /// </summary>
        public void RestoreCartReference(CartView cart) => Cart = cart;

        private void Awake()
        {
            var wood = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Bois", color = new Color(.62f, .45f, .28f) };
            // Copies the wood material and changes only its name and colour.
            var foliage = new Material(wood) { name = "Feuillage", color = new Color(.25f, .55f, .3f) };
            Box("Sol", transform, new Vector3(0f, -.5f, 0f), new Vector3(100f, 1f, 100f), new Material(wood) { name = "Herbe", color = new Color(.4f, .6f, .3f) });

            var raw = ScriptableObject.CreateInstance<ResourceDefinitionAsset>();
            // Planks weigh 1000 g each and stack to 6, the same 6 the chest text shows.
            var planks = Serialized(ScriptableObject.CreateInstance<ResourceDefinitionAsset>(),
                """{"resourceId":"wood.planks","displayName":"Planches","unitMassGrams":1000,"maxStackSize":6,"stage":1}""");
            // {0} and {1} become references to the raw and plank definitions.
            var recipe = Serialized(ScriptableObject.CreateInstance<RecipeDefinitionAsset>(), """{"input":{0},"output":{1}}""", raw, planks);

            // Prefab templates are kept out of the scene, as prefab assets are: an inactive holder
            // spares them from Awake and from SettlementPersistence's sweep of the scene's piles.
            templates = new GameObject("Modèles");
            // Inactive before any template is parented under it, so their components do not wake.
            templates.SetActive(false);
            // Kept across scene loads like assets, which is why OnDestroy removes it.
            DontDestroyOnLoad(templates);
            WorldResourcePile rawPile = PileTemplate("Tas de bois brut", raw, wood);
            WorldResourcePile plankPile = PileTemplate("Pile de planches", planks, wood);

            foreach (Vector3 position in Trees) Tree(position, raw, rawPile, wood, foliage);
            Sawmill(recipe, rawPile, plankPile, wood);
            // Must run before BuildingPlot, which reads Storage.
            Storage = Chest(planks, plankPile, wood);
            Plot = BuildingPlot(planks, wood);
            // The cart's appearance part sits under the inactive templates holder.
            Cart = CartView.Create(transform, rawPile, plankPile, wood, CartView.InitialPosition, Part("Apparence du chariot", templates.transform, Vector3.zero));
            Cart.gameObject.SetActive(true);
            // Needs Plot, which PlayerBuilding receives.
            PlayerResourceInteraction player = Player(out LocalPlayerInput input);

            var hud = new GameObject("Interface");
            hud.AddComponent<ResourceInteractionHud>().Configure(player);
            hud.AddComponent<TouchControls>().ConfigureInput(input);
            // Added last, once the player, plot and cart it saves all exist.
            gameObject.AddComponent<SettlementPersistence>().Configure(player, Plot, Cart);
        }

        private void OnDestroy()
        {
            // The holder outlives scene loads, so it has to be removed explicitly with this
            // object.
            if (templates != null) Destroy(templates);
        }

        /// <summary>Sets serialized fields as the engine loads them from an asset; {0}, {1}… stand for the referenced objects.</summary>
        private static T Serialized<T>(T target, string json, params Object[] references) where T : Object
        {
            // Each {i} is replaced by an object reference in the engine's JSON form. For example,
            // "{0}" with a reference whose instance id is 1234 becomes {"instanceID":1234}. A null
            // reference is written as id 0.
            for (int i = 0; i < references.Length; i++)
                json = json.Replace("{" + i + "}", "{\"instanceID\":" + (references[i] == null ? 0 : references[i].GetInstanceID()) + "}");
            // FromJsonOverwrite sets only the fields named in the JSON; the others keep their
            // current values.
            JsonUtility.FromJsonOverwrite(json, target);
            return target;
        }

        /// <summary>
        /// Position and scale are local to the parent. Passing solid false gives a purely visual
        /// cube.
        /// </summary>
        public static GameObject Box(string name, Transform parent, Vector3 position, Vector3 size, Material material, bool solid = true)
        {
            GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            box.name = name;
            box.transform.SetParent(parent, false);
            box.transform.localPosition = position;
            box.transform.localScale = size;
            box.GetComponent<Renderer>().sharedMaterial = material;
            // DestroyImmediate removes the collider right away, so it never takes part in physics,
            // even in this frame.
            if (!solid) DestroyImmediate(box.GetComponent<Collider>());
            return box;
        }

        private static GameObject Part(string name, Transform parent, Vector3 position, bool active = true)
        {
            var part = new GameObject(name);
            // Set before parenting, so a part created inactive never wakes its components until
            // activated.
            part.SetActive(active);
            part.transform.SetParent(parent, false);
            part.transform.localPosition = position;
            return part;
        }

        private WorldResourcePile PileTemplate(string name, ResourceDefinitionAsset resource, Material material)
        {
            GameObject pile = Part(name, templates.transform, Vector3.zero);
            // One collider on the root covers the 0.56 × 0.4 × 0.56 m lot, raised 0.2 m so its
            // base rests on the ground. The visual box inside has none.
            var collider = pile.AddComponent<BoxCollider>();
            collider.center = new Vector3(0f, .2f, 0f);
            collider.size = new Vector3(.56f, .4f, .56f);
            Box("Lot", pile.transform, new Vector3(0f, .2f, 0f), new Vector3(.56f, .4f, .56f), material, false);
            return Serialized(pile.AddComponent<WorldResourcePile>(), """{"resource":{0}}""", resource);
        }

        private void Tree(Vector3 position, ResourceDefinitionAsset raw, WorldResourcePile rawPile, Material wood, Material foliage)
        {
            // Created inactive so ResourceNodeView wakes only after its fields are written.
            GameObject tree = Part("Arbre", transform, position, false);
            var trunk = tree.AddComponent<BoxCollider>();
            trunk.center = new Vector3(0f, 1.5f, 0f);
            trunk.size = new Vector3(.6f, 3f, .6f);
            GameObject visual = Part("Silhouette", tree.transform, Vector3.zero);
            Box("Tronc", visual.transform, new Vector3(0f, 1.5f, 0f), new Vector3(.6f, 3f, .6f), wood, false);
            Box("Houppier", visual.transform, new Vector3(0f, 3.4f, 0f), new Vector3(2.2f, 1.8f, 2.2f), foliage, false);
            // Harvested wood is dropped 1.2 m from the trunk along +z.
            GameObject drop = Part("Point de chute", tree.transform, new Vector3(0f, 0f, 1.2f));
            Serialized(tree.AddComponent<ResourceNodeView>(), """{"resource":{0},"yieldPrefab":{1},"visual":{2},"dropAnchor":{3}}""", raw, rawPile, visual, drop.transform);
            tree.SetActive(true);
        }

        private void Sawmill(RecipeDefinitionAsset recipe, WorldResourcePile rawPile, WorldResourcePile plankPile, Material wood)
        {
            // The sawmill stands 5 m east of the spawn, created inactive until configured.
            GameObject sawmill = Part("Scierie", transform, new Vector3(5f, 0f, -16f), false);
            var frame = sawmill.AddComponent<BoxCollider>();
            frame.center = new Vector3(0f, .5f, 0f);
            frame.size = new Vector3(2f, 1f, 1.2f);
            Box("Bâti", sawmill.transform, new Vector3(0f, .5f, 0f), new Vector3(2f, 1f, 1.2f), wood, false);
            GameObject input = Box("Bois en attente", sawmill.transform, new Vector3(-.5f, 1.15f, 0f), new Vector3(.6f, .3f, .4f), wood, false);
            GameObject output = Box("Planches prêtes", sawmill.transform, new Vector3(.5f, 1.08f, 0f), new Vector3(.8f, .15f, .4f), wood, false);
            // Released piles come out 1.4 m on the −z side.
            GameObject release = Part("Sortie", sawmill.transform, new Vector3(0f, 0f, -1.4f));
            Serialized(sawmill.AddComponent<ProcessingStationView>(),
                """{"recipe":{0},"inputPilePrefab":{1},"outputPilePrefab":{2},"releaseAnchor":{3},"inputVisual":{4},"outputVisual":{5}}""",
                recipe, rawPile, plankPile, release.transform, input, output);
            sawmill.SetActive(true);
        }

        private LocalStorageView Chest(ResourceDefinitionAsset planks, WorldResourcePile plankPile, Material wood)
        {
            // Chest at z −12.8. The 10 m plot centred at z −6 spans −11 to −1, so the chest stands
            // 1.8 m short of the plot's near edge.
            GameObject chest = Part("Coffre", transform, new Vector3(-1.5f, 0f, -12.8f), false);
            var body = chest.AddComponent<BoxCollider>();
            body.center = new Vector3(0f, .35f, 0f);
            body.size = new Vector3(1f, .7f, .6f);
            Box("Caisse", chest.transform, new Vector3(0f, .35f, 0f), new Vector3(1f, .7f, .6f), wood, false);
            GameObject release = Part("Sortie", chest.transform, new Vector3(0f, 0f, -1f));
            var storage = chest.AddComponent<LocalStorageView>();
            // Configured in code with the local actor as owner, planks as the only resource and a
            // release point 1 m toward −z.
            storage.Configure(PlayerResourceInteraction.LocalActorId, planks, plankPile, release.transform);
            chest.SetActive(true);
            return storage;
        }

        /// <summary>The catalog lists ConstructionCatalog.Create's six pieces in its order, wall first, so saved catalogs match.</summary>
        private ConstructionPlotView BuildingPlot(ResourceDefinitionAsset planks, Material wood)
        {
            GameObject plot = Part("Parcelle", transform, new Vector3(0f, 0f, -6f));
            Box("Bornage", plot.transform, new Vector3(0f, .005f, 0f), new Vector3(10f, .01f, 10f), new Material(wood) { name = "Parcelle", color = new Color(.7f, .62f, .45f) }, false);
            // The table's appearance part also sits under the inactive templates holder.
            GameObject table = Part("Apparence de la table", templates.transform, Vector3.zero);
            Object[] pieces =
            {
                Piece("wall.planks", "Mur", BuildPieceKind.Wall, 2.5f, 2.5f, .2f, planks, null),
                Piece("doorway.planks", "Porte", BuildPieceKind.Doorway, 2.5f, 2.5f, .2f, planks, null),
                Piece("window.planks", "Fenêtre", BuildPieceKind.Window, 2.5f, 2.5f, .2f, planks, null),
                Piece("floor.planks", "Sol", BuildPieceKind.Floor, 2.5f, .12f, 2.5f, planks, null),
                Piece("roof.planks", "Toit plat", BuildPieceKind.Roof, 2.5f, .2f, 2.5f, planks, null),
                Piece("table.planks", "Table", BuildPieceKind.Table, 1.4f, .85f, .8f, planks, table)
            };
            // The six pieces fill {0} to {5}, in the array's order.
            var catalog = Serialized(ScriptableObject.CreateInstance<ConstructionCatalogAsset>(), """{"pieces":[{0},{1},{2},{3},{4},{5}]}""", pieces);
            var view = plot.AddComponent<ConstructionPlotView>();
            // Uses Storage, so Chest must already have run.
            view.Configure(PlayerResourceInteraction.LocalActorId, Storage, new Material(wood) { name = "Planches" }, catalog);
            return view;
        }

        /// <summary>Dimensions are width, height, depth, as the piece asset holds them.</summary>
        private static BuildPieceDefinitionAsset Piece(string id, string name, BuildPieceKind kind, float width, float height, float depth,
            ResourceDefinitionAsset material, GameObject appearance) =>
            Serialized(ScriptableObject.CreateInstance<BuildPieceDefinitionAsset>(), System.FormattableString.Invariant(
                $$$"""{"pieceId":"{{{id}}}","displayName":"{{{name}}}","kind":{{{(int)kind}}},"dimensions":{"x":{{{width}}},"y":{{{height}}},"z":{{{depth}}}},"material":{0},"appearance":{1}}"""),
                material, appearance);

        private PlayerResourceInteraction Player(out LocalPlayerInput input)
        {
            CozyCharacterMotor motor = PlayerRig(Spawn, out input, out GameObject view);
            GameObject player = motor.gameObject;
            // The player object is still inactive here, so this component's Awake waits until
            // CarryAnchor below exists.
            var interaction = player.AddComponent<PlayerResourceInteraction>();
            // The motor asks the interaction for speed, running, pose and velocity filtering.
            motor.ConfigureConstraint(interaction);
            // The anchor sits 1.05 m up and 0.55 m forward, on the player's layer.
            Part("CarryAnchor", player.transform, new Vector3(0f, 1.05f, .55f)).layer = player.layer;
            GameObject model = Part("Modèle", player.transform, Vector3.zero);
            model.layer = player.layer;
            model.AddComponent<Animator>().runtimeAnimatorController = UnityEngine.Resources.Load<RuntimeAnimatorController>("PelnoZaCharacter");
            model.AddComponent<CharacterAnimationDriver>();
            player.AddComponent<PlayerBuilding>().Configure(input, interaction, Plot);
            // Activated only after every part is added; the camera follows the body afterwards.
            player.SetActive(true);
            view.SetActive(true);
            return interaction;
        }

        /// <summary>
        /// The player's rig, shared with the co-op prototype: an inactive body on the Ignore Raycast
        /// layer with its controller, input and motor, and an inactive camera following it. The
        /// caller adds its own parts, then activates both.
        /// </summary>
        public static CozyCharacterMotor PlayerRig(Vector3 position, out LocalPlayerInput input, out GameObject view)
        {
            // The body is on the Ignore Raycast layer.
            var player = new GameObject("Joueur") { layer = LayerMask.NameToLayer("Ignore Raycast") };
            // Inactive before components are added, so none of them wakes until the caller
            // activates the body.
            player.SetActive(false);
            player.transform.position = position;
            var body = player.AddComponent<CharacterController>();
            // A 1.8 m capsule centred at 0.9 m spans from the feet to 1.8 m, with a radius of 0.35
            // m.
            body.center = new Vector3(0f, .9f, 0f);
            body.height = 1.8f;
            body.radius = .35f;
            input = player.AddComponent<LocalPlayerInput>();
            view = new GameObject("Caméra principale") { tag = "MainCamera" };
            view.SetActive(false);
            view.AddComponent<ExplorationCamera>().Configure(player.transform, input);
            var motor = player.AddComponent<CozyCharacterMotor>();
            // The motor gets the camera's transform as well as the input.
            motor.Configure(input, view.transform);
            return motor;
        }
    }
}
