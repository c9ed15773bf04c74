/*
 * Builds a UI Toolkit overlay in Start from a cloned panel settings asset. It has a bottom-left
 * panel for the carried load, prompt, details, feedback and a progress bar, and a top panel of
 * action buttons. Update keeps looking up the scene's SettlementBootstrap, the player's
 * PlayerBuilding and the settlement's SettlementPersistence until both components exist. It then
 * builds the construction catalog once and refreshes every label each frame. The player reference,
 * serialized or set through Configure, must be present when Start runs; otherwise no document is
 * created and Update returns at once.
 */
using System.Linq;
using PelnoZa.Gameplay.Resources;
using PelnoZa.Simulation;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace PelnoZa.UI
{
    public sealed class ResourceInteractionHud : MonoBehaviour
    {
        /// <summary>
        /// Supplies the carried stack, prompt, details, feedback and progress values, and owns the
        /// PlayerBuilding component used for construction.
        /// </summary>
        [SerializeField] private PlayerResourceInteraction player;

        private UIDocument document;
        /// <summary>
        /// Clone of the loaded asset, owned by this component and destroyed in OnDestroy, so the
        /// shared asset is left untouched.
        /// </summary>
        private PanelSettings settings;
        private Label load;
        private Label action;
        private Label detail;
        private Label feedback;
        private Label construction;
        private Label saveStatus;
        private ProgressBar progress;
        private VisualElement catalog;
        /// <summary>
        /// These three start null and are filled by the lookup in Update; building and persistence
        /// both gate the per-frame refresh.
        /// </summary>
        private PlayerBuilding building;
        private SettlementBootstrap settlement;
        private SettlementPersistence persistence;
        /// <summary>
        /// Timed override for the feedback label: while Time.unscaledTime is below messageUntil,
        /// message is shown instead of the player's feedback, and it still expires when timeScale
        /// is zero.
        /// </summary>
        private string message;
        private float messageUntil;

        /// <summary>
        /// Only assigns the reference. Calling it after Start has already returned early leaves the
        /// HUD without a document.
        /// </summary>
        public void Configure(PlayerResourceInteraction interaction)
        {
            player = interaction;
        }

        /// <summary>
        /// Creates a rounded, bordered box, appends it to root and returns it so labels and rows
        /// can be nested inside.
        /// </summary>
        private VisualElement Panel(VisualElement root)
        {
            var panel = new VisualElement();
            panel.style.backgroundColor = new Color(0.025f, 0.07f, 0.15f, 0.92f);
            panel.style.borderTopLeftRadius = panel.style.borderTopRightRadius = panel.style.borderBottomLeftRadius = panel.style.borderBottomRightRadius = 16;
            panel.style.borderLeftWidth = panel.style.borderRightWidth = panel.style.borderTopWidth = panel.style.borderBottomWidth = 1;
            panel.style.borderLeftColor = panel.style.borderRightColor = panel.style.borderTopColor = panel.style.borderBottomColor = new Color(0.22f, 0.62f, 0.8f);
            panel.style.paddingTop = panel.style.paddingBottom = 12;
            panel.style.paddingLeft = panel.style.paddingRight = 16;
            panel.style.marginBottom = 10;
            root.Add(panel);
            return panel;
        }

        /// <summary>
        /// Normal white-space lets long strings wrap within the panel width instead of overflowing.
        /// </summary>
        private Label Text(VisualElement parent, string value = "", int size = 16)
        {
            var label = new Label(value);
            label.style.fontSize = size;
            label.style.color = new Color(0.88f, 0.95f, 1f);
            label.style.whiteSpace = WhiteSpace.Normal;
            label.style.marginBottom = 5;
            parent.Add(label);
            return label;
        }

        /// <summary>
        /// Every button routes its callback through this wrapper. An exception is caught rather
        /// than passed on, and its message is shown as the timed feedback for five seconds.
        /// </summary>
        private Button Button(VisualElement parent, string value, System.Action callback)
        {
            var button = new Button(() =>
            {
                try { callback(); }
                catch (System.Exception exception)
                {
                    message = exception.Message;
                    messageUntil = Time.unscaledTime + 5f;
                }
            }) { text = value };
            button.style.height = 32; button.style.marginRight = 6; button.style.marginBottom = 5;
            button.style.backgroundColor = new Color(0.07f, 0.28f, 0.44f); button.style.color = Color.white;
            button.style.borderTopLeftRadius = button.style.borderBottomRightRadius = 8;
            parent.Add(button);
            return button;
        }

        private void Start()
        {
            if (player == null) return;

            // A missing asset throws here, which ends Start before any document exists.
            var panelAsset = Resources.Load<PanelSettings>("PelnoZaPanel");
            if (panelAsset == null) throw new System.InvalidOperationException("PelnoZaPanel asset missing.");
            settings = Instantiate(panelAsset);
            document = gameObject.AddComponent<UIDocument>();
            document.panelSettings = settings;
            var root = document.rootVisualElement;
            // Ignoring picking on the root and layout containers lets pointer input fall through
            // empty HUD areas to the scene, while buttons keep their default picking.
            root.pickingMode = PickingMode.Ignore;
            root.style.unityFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            var left = new VisualElement();
            left.style.position = Position.Absolute;
            left.style.left = 18;
            // Raised to 210 when touch controls are requested, so it sits above them; otherwise 18
            // from the bottom.
            left.style.bottom = TouchControls.Requested ? 210 : 18;
            // Half the screen width at most, capped at 580 pixels on wide screens.
            left.style.width = Length.Percent(48);
            left.style.maxWidth = 580;
            left.pickingMode = PickingMode.Ignore;
            root.Add(left);
            var leftPanel = Panel(left);
            Text(leftPanel, "PELNOZA  ·  Exploration", 22).style.color = new Color(1f, 0.82f, 0.4f);
            load = Text(leftPanel);
            action = Text(leftPanel, "", 18);
            detail = Text(leftPanel);
            feedback = Text(leftPanel);
            progress = new ProgressBar { lowValue = 0, highValue = 100 };
            leftPanel.Add(progress);

            // Anchored 18 pixels from the top, left and right, so this band spans the screen
            // width.
            var topRight = new VisualElement();
            topRight.style.position = Position.Absolute;
            topRight.style.top = 18;
            topRight.style.left = 18;
            topRight.style.right = 18;
            topRight.pickingMode = PickingMode.Ignore;
            root.Add(topRight);
            var topPanel = Panel(topRight);
            construction = Text(topPanel);
            var actions = new VisualElement();
            actions.style.flexDirection = FlexDirection.Row;
            actions.style.flexWrap = Wrap.Wrap;
            topPanel.Add(actions);
            Button(actions, "Construction · B", () => building.ToggleBuildMode());
            Button(actions, "Sauvegarder · F5", () => persistence.Save());
            Button(actions, "Charger · F9", () => persistence.Load());
            Button(actions, "Coopération locale", () => SceneManager.LoadScene("PelnoZa_CoopPrototype"));
            saveStatus = Text(topPanel, "", 13);
            // Empty until Update finds the building and persistence components; shown only in
            // build mode.
            catalog = new VisualElement();
            topPanel.Add(catalog);
        }

        private void Update()
        {
            if (document == null || player == null) return;
            // Retried each frame until both components exist. After that the block is skipped, so
            // the catalog is built exactly once. SingleOrDefault gives null when no
            // SettlementBootstrap exists and throws when there is more than one.
            if (building == null || persistence == null)
            {
                settlement = gameObject.scene.GetRootGameObjects()
                    .SelectMany(go => go.GetComponentsInChildren<SettlementBootstrap>()).SingleOrDefault();
                building = player.GetComponent<PlayerBuilding>();
                if (settlement != null) persistence = settlement.GetComponent<SettlementPersistence>();
                if (building == null || persistence == null) return;
                var filterRow = new VisualElement(); filterRow.style.flexDirection = FlexDirection.Row; catalog.Add(filterRow);
                var row = new VisualElement(); row.style.flexDirection = FlexDirection.Row; row.style.flexWrap = Wrap.Wrap; catalog.Add(row);
                Button(filterRow, "Tout", () => FilterPieces(row, null));
                Button(filterRow, "Structure", () => FilterPieces(row, "structure"));
                Button(filterRow, "Mobilier", () => FilterPieces(row, "mobilier"));
                for (int i = 0; i < settlement.Plot.Catalog.Length; i++)
                {
                    // The loop variable is copied because C# closures over a for variable share
                    // one variable. Without the copy, every button would select the index after
                    // the last piece.
                    int index = i;
                    var piece = settlement.Plot.Catalog[i];
                    var button = Button(row, settlement.Plot.AuthoredCatalog.Piece(i).DisplayName + " · " + piece.Cost + " planches", () => building.SelectPiece(index));
                    // FilterPieces matches on this class: Table pieces count as mobilier, all
                    // other kinds as structure.
                    button.AddToClassList(piece.Kind == BuildPieceKind.Table ? "mobilier" : "structure");
                    // The "0.##" format keeps up to two decimals and drops trailing zeros, e.g.
                    // width 2.5, depth 1, cost 3 gives "2.5 × 1 m · 3 planches du coffre".
                    button.tooltip = piece.Width.ToString("0.##") + " × " + piece.Depth.ToString("0.##") + " m · " + piece.Cost + " planches du coffre";
                }
                var tools = new VisualElement(); tools.style.flexDirection = FlexDirection.Row; catalog.Add(tools);
                Button(tools, "Tourner", () => building.RotatePreview());
                Button(tools, "Grille", () => building.ToggleGrid());
                Button(tools, "Ancrages", () => building.ToggleAnchors());
                // The placement result is copied into the timed message for three seconds so it
                // stays visible in the left panel.
                Button(tools, "Placer", () => { building.ConfirmPreview(); message = building.Feedback; messageUntil = Time.unscaledTime + 3f; });
                Button(tools, "Annuler", () => building.CancelPreview());
            }
            if (building == null || persistence == null) return;
            var stack = player.State.CarriedStack;
            // Grams are divided by 1000 for display, e.g. 2500 grams shows as 2.5 kg.
            load.text = stack == null ? "Mains libres" : stack.Resource.DisplayName + " · " + stack.Quantity + " unités · " + (player.State.MassGrams / 1000f) + " kg";
            action.text = player.Prompt;
            detail.text = player.ContextDetails;
            feedback.text = Time.unscaledTime < messageUntil ? message : player.Feedback;
            construction.text = building.IsBuilding ? building.Feedback : "Récolter → transporter → transformer → construire";
            saveStatus.text = persistence.Status + " · Coffre : " + settlement.Storage.State.Quantity + "/6 planches";
            catalog.style.display = building.IsBuilding ? DisplayStyle.Flex : DisplayStyle.None;
            // Takes the larger of the two progress values and scales it by 100 to fit the 0 to 100
            // range set in Start, e.g. harvest 0.4 and station 0 give 40.
            progress.value = Mathf.Max(player.HarvestProgress, player.StationProgress) * 100f;
            // Hidden whenever no harvest or station work is in progress.
            progress.style.display = progress.value > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// With a null category every child is shown; otherwise only buttons carrying that class
        /// name stay visible.
        /// </summary>
        private static void FilterPieces(VisualElement row, string category)
        {
            foreach (var element in row.Children())
                element.style.display = category == null || element.ClassListContains(category) ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private void OnDestroy()
        {
            // Settings is null when Start returned early, so there is nothing to release in that
            // case.
            if (settings != null) Destroy(settings);
        }
    }
}
