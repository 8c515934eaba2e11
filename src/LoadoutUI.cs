using System.Collections.Generic;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BazaarLoadout
{
    // In‑game Loadout Station.

    public class LoadoutUI : MonoBehaviour
    {
        private static LoadoutUI instance;

        private NetworkUser user;
        /// <summary>
        /// selectedBody is what the user picked. lastBuiltBody is the body the loadout rows were
        /// last built for, and LateUpdate compares the two.
        /// </summary>
        private BodyIndex selectedBody = BodyIndex.None;
        private BodyIndex lastBuiltBody = BodyIndex.None;
        private bool awaitingHost;
        private float awaitingSince;
        /// <summary>
        /// Seconds of unscaled time to wait for OnApplyResult before giving up.
        /// </summary>
        private const float HostReplyTimeout = 8f;

        private RectTransform window;
        private RectTransform survivorContent;
        private RectTransform loadoutContent;
        private LayoutElement survivorAreaElement;
        private LayoutElement loadoutAreaElement;
        private TextMeshProUGUI statusText;
        private Image lockedSurvivorCheckbox;
        private Image lockedChoiceCheckbox;

        private readonly List<SurvivorEntry> survivorEntries = new List<SurvivorEntry>();
        private readonly List<ChoiceEntry> choiceEntries = new List<ChoiceEntry>();

        // Survivors fill rows of six up to eight, so the grid caps at 48 and
        // then gains a vertical scroll.
        private const float WindowWidth = 1180f;
        private const float MaxWindowHeight = 1000f;
        private const int WindowPadding = 24;

        private const int SurvivorColumns = 6;
        private const int MaxSurvivorRows = 8;
        private const int MaxLoadoutRows = 6;
        private const int GridPadding = 8;
        private const float GridSpacing = 6f;

        // Tall enough for a survivor's name at full size.
        private const float SurvivorCellHeight = 38f;
        // Square choices.
        private const float ChoiceSize = 48f;
        // A row as tall as a choice square, so there is no dead space between
        // one skill and the next.
        private const float ChoiceRowHeight = 60f;
        private const float RowLabelWidth = 130f;
        // The visible width of a section's grid or list.
        //
        // This is written out rather than measured, and that is deliberate. A
        // width derived from the parent's rect comes out different depending on
        // when it is read: BuildSurvivorButtons runs while the window is still
        // being laid out, so a measured width could read the Canvas's own
        // default size instead of the window's.
        private const float ViewportWidth = 1132f;
        // Title, both headers, status line, button row and padding. Everything
        // in the window that is not the two scroll areas, used to work out how
        // tall they may grow.
        private const float Chrome = 290f;

        public static bool IsOpen => instance != null;

        // Locked characters and choices are requested independently. The host
        // enforces the actual rule, because it is the only party with the real
        // unlockable state.
        private static bool ShowLockedSurvivors => IsHost && Plugin.ShowLockedSurvivors.Value;
        private static bool ShowLockedChoices => IsHost && Plugin.ShowLockedChoices.Value;

        // Whether this client will apply a swap directly, or ask the server that
        // owns the game state. NetworkServer.active is the honest test.
        private static bool IsHost => UnityEngine.Networking.NetworkServer.active;

        private struct ChoiceEntry
        {
            public Image background;
            // <0 marks a skin, anything else is a skill slot.
            public int slot;
            /// <summary>
            /// For a skill slot this is the variant index. For a skin it is the skin index.
            /// </summary>
            public int index;
            public bool unlocked;
        }

        private struct SurvivorEntry
        {
            public Image background;
            public BodyIndex bodyIndex;
        }

        public static void Toggle(NetworkUser forUser)
        {
            if (IsOpen) { Close(); } else { Open(forUser); }
        }

        public static void Open(NetworkUser forUser)
        {
            Close();
            if (!forUser) { return; }

            // 1920x1080 reference with a match of 0.5 means a 3840x2160 display
            // gets a factor of exactly 2.
            var canvasObject = new GameObject("BazaarLoadoutUI");
            // Components added to an inactive object get no Awake or OnEnable until it is
            // activated. The event system, cursor and LoadoutUI components therefore start only
            // after user, selectedBody and the whole hierarchy are in place.
            canvasObject.SetActive(false);

            // The screen itself stays 3840x2160, but everything drawn doubles.
            var canvas = canvasObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sort order draws this overlay above overlay canvases with lower values.
            canvas.sortingOrder = 500;

            var scaler = canvasObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;

            canvasObject.AddComponent<GraphicRaycaster>();

            // A screen space overlay with nothing backing it produces
            // "No event systems found" every Update. The game's own MP event
            // system is registered whenever a local user exists, so point one at
            // the player's and fall back to the main event system otherwise.
            var mpProvider = canvasObject.AddComponent<MPEventSystemProvider>();
            mpProvider.fallBackToMainEventSystem = true;
            canvasObject.AddComponent<MPEventSystemLocator>();

            // Clarifies the mouse cursor has switched onto the menu
            var cursorOpener = canvasObject.AddComponent<CursorOpener>();

            var behaviour = canvasObject.AddComponent<LoadoutUI>();
            behaviour.user = forUser;
            var ownBody = forUser.master ? forUser.master.GetBody() : null;
            // The body currently being played wins. Without one, the user's preferred body is
            // used.
            behaviour.selectedBody = ownBody ? ownBody.bodyIndex : forUser.bodyIndexPreference;
            behaviour.Build(canvasObject);
            // Assigned only after Build, so nothing that checks IsOpen sees a half-built window.
            instance = behaviour;

            canvasObject.SetActive(true);

            cursorOpener.forceCursorForGamePad = true;
            var eventSystem = forUser.localUser?.eventSystem;
            if (eventSystem)
            {
                mpProvider.eventSystem = eventSystem;
            }
        }

        public static void Close()
        {
            // Destroy is deferred, so instance is cleared straight away instead. IsOpen turns
            // false at once, and a Toggle in the same frame opens rather than closes.
            if (instance) { Destroy(instance.gameObject); }
            instance = null;
        }

        /// <summary>
        /// Called with the host's answer to a client request. Success closes the window.
        /// </summary>
        public static void OnApplyResult(NetworkUser forUser, bool success, string message)
        {
            // Replies for a different user, or with no window open, are ignored.
            if (!instance || instance.user != forUser) { return; }
            instance.awaitingHost = false;
            // A refusal leaves the window open, and awaitingHost was already cleared so Apply
            // works again. An empty message gets a generic text.
            if (success) { Close(); } else { instance.SetStatus(string.IsNullOrEmpty(message) ? "The host refused the change." : message); }
        }

        private void OnDestroy()
        {
            // Open calls Close and then builds a new window in the same frame, but Destroy only
            // runs at the end of that frame. This check stops the old window's late OnDestroy from
            // clearing the new one.
            if (instance == this) { instance = null; }
        }

        // -------------------- construction ---------------------------------

        private void Build(GameObject root)
        {
            // A full-screen image dims the game and, as a raycast target, takes clicks that land
            // outside the window.
            CreateStretched("Backdrop", root.transform, new Color(0f, 0f, 0f, 0.72f));

            window = CreatePanel("Window", root.transform, WindowColor);
            window.anchorMin = new Vector2(0.5f, 0.5f);
            window.anchorMax = new Vector2(0.5f, 0.5f);
            window.pivot = new Vector2(0.5f, 0.5f);
            window.anchoredPosition = Vector2.zero;
            // 700 is only a starting value. ApplyLayout sets the height to Chrome plus both areas.
            window.sizeDelta = new Vector2(WindowWidth, 700f); // height refined after rows exist

            var vLayout = window.gameObject.AddComponent<VerticalLayoutGroup>();
            vLayout.padding = new RectOffset(WindowPadding, WindowPadding, 20, 20);
            vLayout.spacing = 10f;
            vLayout.childControlWidth = true;
            vLayout.childControlHeight = true;
            vLayout.childForceExpandWidth = true;
            vLayout.childForceExpandHeight = false;

            CreateLabel("Title", window, "LOADOUT STATION", 34f, FontStyles.Bold, 46f);

            lockedSurvivorCheckbox = CreateHeaderRow(window, "SurvivorHeader", "Survivor",
                "Show locked characters", OnToggleShowLockedSurvivors);

            survivorContent = CreateScrollArea(window, "SurvivorArea", out survivorAreaElement, true);
            // The grid gets at least the full viewport width, and more if its
            // cells and gaps need it.
            survivorContent.sizeDelta = new Vector2(Mathf.Max(ViewportWidth, SurvivorGridWidth), survivorContent.sizeDelta.y);
            var grid = survivorContent.gameObject.AddComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(SurvivorCellWidth, SurvivorCellHeight);
            grid.spacing = new Vector2(GridSpacing, GridSpacing);
            grid.padding = new RectOffset(GridPadding, GridPadding, GridPadding, GridPadding);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = SurvivorColumns;
            grid.childAlignment = TextAnchor.UpperCenter;

            // Sits above the loadout rows and under them there is the action row.
            lockedChoiceCheckbox = CreateHeaderRow(window, "LoadoutHeader", "Skills and Skins",
                "Show locked skills & skins", OnToggleShowLockedChoices);

            loadoutContent = CreateScrollArea(window, "LoadoutArea", out loadoutAreaElement, true);
            var rows = loadoutContent.gameObject.AddComponent<VerticalLayoutGroup>();
            rows.padding = new RectOffset(GridPadding, GridPadding, GridPadding, GridPadding);
            rows.spacing = GridSpacing;
            rows.childControlWidth = true;
            rows.childControlHeight = true;
            rows.childForceExpandWidth = true;
            rows.childForceExpandHeight = false;

            statusText = CreateLabel("Status", window, "Pick a survivor, skills and skin, then Apply.", 18f, FontStyles.Italic, 28f);
            statusText.color = DimTextColor;

            CreateButtonRow(window);

            UpdateCheckboxes();
            BuildSurvivorButtons(); // also calls ApplyLayout once the area heights are known
            RebuildLoadoutRows();   // and again here, so each area is sized for its own content
        }

        // Title on the left and a checkbox on the right. Only the host can
        // click the checkbox.
        private Image CreateHeaderRow(RectTransform parent, string name, string title, string caption, UnityAction onToggle)
        {
            var row = CreateChildRect(name, parent);
            AddFixedHeight(row, 32f);

            var titleRect = CreateChildRect("Label", row);
            titleRect.anchorMin = Vector2.zero;
            titleRect.anchorMax = new Vector2(0.55f, 1f);
            titleRect.offsetMin = Vector2.zero;
            titleRect.offsetMax = Vector2.zero;
            var titleText = ConfigureText(titleRect, title, 22f, FontStyles.Bold);
            titleText.alignment = TextAlignmentOptions.Left;

            var toggleRect = CreateChildRect("Toggle", row);
            toggleRect.anchorMin = new Vector2(0.55f, 0f);
            toggleRect.anchorMax = Vector2.one;
            toggleRect.offsetMin = Vector2.zero;
            toggleRect.offsetMax = Vector2.zero;

            // Only the host gets a clickable toggle. Clients see the same box with "(host only)"
            // in the caption.
            if (IsHost)
            {
                var hit = toggleRect.gameObject.AddComponent<Image>();
                // Fully transparent, but still a raycast target, so the whole right part of the
                // header takes the click.
                hit.color = new Color(0f, 0f, 0f, 0f);
                var button = toggleRect.gameObject.AddComponent<Button>();
                button.targetGraphic = hit;
                button.onClick.AddListener(onToggle);
            }

            var box = CreatePanel("Box", toggleRect, ButtonIdle);
            box.anchorMin = new Vector2(1f, 0.5f);
            box.anchorMax = new Vector2(1f, 0.5f);
            box.pivot = new Vector2(1f, 0.5f);
            box.sizeDelta = new Vector2(20f, 20f);
            box.anchoredPosition = new Vector2(-4f, 0f);

            var captionRect = CreateChildRect("Caption", toggleRect);
            captionRect.anchorMin = Vector2.zero;
            captionRect.anchorMax = Vector2.one;
            captionRect.offsetMin = Vector2.zero;
            captionRect.offsetMax = new Vector2(-30f, 0f);
            var captionText = ConfigureText(captionRect, IsHost ? caption : caption + " (host only)", 17f, FontStyles.Normal);
            captionText.alignment = TextAlignmentOptions.Right;
            captionText.color = DimTextColor;

            // The box's Image is returned so UpdateCheckboxes can recolour it.
            return box.GetComponent<Image>();
        }

        private RectTransform CreateScrollArea(RectTransform parent, string name, out LayoutElement heightElement, bool horizontal = false)
        {
            var scrollObject = CreateChildRect(name, parent);
            // A section's size is whatever its content needs, up to the cap
            // ApplyLayout works out, and the LayoutElement it drives is what the
            // window's layout group reads.
            heightElement = AddFixedHeight(scrollObject, 100f);

            var scroll = scrollObject.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = horizontal;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;

            var viewport = CreatePanel("Viewport", scrollObject, PanelColor);
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.offsetMin = Vector2.zero;
            viewport.offsetMax = Vector2.zero;
            // Clips the content to the viewport, so scrolled rows do not draw over the rest of the
            // window.
            viewport.gameObject.AddComponent<RectMask2D>();
            scroll.viewport = viewport;

            var content = CreateChildRect("Content", viewport);
            if (horizontal)
            {
                // Pinned to the viewport's top-left corner and given an explicit
                // width, so the content can grow sideways past the viewport
                // instead of being squeezed into it.
                content.anchorMin = new Vector2(0f, 1f);
                content.anchorMax = new Vector2(0f, 1f);
                content.pivot = new Vector2(0f, 1f);
                // This width is overwritten later, for survivors in Build and for the loadout by
                // ResizeLoadoutWidth.
                content.sizeDelta = new Vector2(ViewportWidth, 0f);
            }
            else
            {
                content.anchorMin = new Vector2(0f, 1f);
                content.anchorMax = new Vector2(1f, 1f);
                content.pivot = new Vector2(0.5f, 1f);
            }
            content.anchoredPosition = Vector2.zero;
            scroll.content = content;

            var fitter = content.gameObject.AddComponent<ContentSizeFitter>();
            // Only the height follows the content. The width stays as set, so sideways scrolling
            // keeps working.
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            return content;
        }

        private void CreateButtonRow(RectTransform parent)
        {
            var row = CreateChildRect("Buttons", parent);
            AddFixedHeight(row, 52f);

            var layout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 12f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = true;

            CreateActionButton(row, "Apply", ButtonActive, OnApplyClicked);
            CreateActionButton(row, "Close", ButtonIdle, Close);
        }

        // Gives each section room for every one of its buttons, up to a cap, and
        // shrinks whichever is larger until the whole window fits.
        private void ApplyLayout()
        {
            // The row count rounds up, with a minimum of one even when the list is empty. For
            // example, 20 survivors / 6 = 3.33, which becomes 4 rows.
            int survivorRows = Mathf.Clamp(Mathf.CeilToInt(survivorEntries.Count / (float)SurvivorColumns), 1, MaxSurvivorRows);
            // The count includes the EmptyNote child, so a survivor with nothing to choose still
            // reserves one row. A missing content rect counts as one row too.
            int loadoutRows = Mathf.Clamp(loadoutContent ? loadoutContent.childCount : 1, 1, MaxLoadoutRows);

            // Loadout rows give way first, down to 3, and then survivor rows, also down to 3. With
            // the maximums, 290 + 362 (8 survivor rows) + 406 (6 loadout rows) = 1058, which is
            // over 1000. Dropping to 5 loadout rows gives 290 + 362 + 340 = 992, which fits. If
            // both are at 3 and it still does not fit, the loop stops and the window is left
            // oversized.
            while (Chrome + GridHeight(survivorRows, SurvivorCellHeight) + GridHeight(loadoutRows, ChoiceRowHeight) > MaxWindowHeight)
            {
                if (loadoutRows > 3) { loadoutRows--; }
                else if (survivorRows > 3) { survivorRows--; }
                else { break; }
            }

            float survivorHeight = GridHeight(survivorRows, SurvivorCellHeight);
            float loadoutHeight = GridHeight(loadoutRows, ChoiceRowHeight);

            if (survivorAreaElement) { survivorAreaElement.preferredHeight = survivorHeight; survivorAreaElement.minHeight = survivorHeight; }
            if (loadoutAreaElement) { loadoutAreaElement.preferredHeight = loadoutHeight; loadoutAreaElement.minHeight = loadoutHeight; }
            if (window) { window.sizeDelta = new Vector2(WindowWidth, Chrome + survivorHeight + loadoutHeight); }
        }

        // Cells + the two padding edges + the gaps between rows. Taken once
        // rather than re-measured, because at this point the layout that
        // positions the cells has not run at all.
        private static float GridHeight(int rows, float cellHeight)
        {
            // For 4 survivor rows this is 16 + 4 * 38 + 3 * 6 = 186. For 1 row it is just the
            // padding plus one cell, with no gap.
            return (2f * GridPadding) + (rows * cellHeight) + ((rows - 1) * GridSpacing);
        }

        // Survivors whose prefab has no CharacterBody are not playable, so they
        // appear in neither mode.
        private List<SurvivorDef> GetVisibleSurvivors()
        {
            var result = new List<SurvivorDef>();
            bool showLocked = ShowLockedSurvivors;
            foreach (var survivor in LoadoutQuery.GetSurvivors())
            {
                // Survivors without a body index are dropped before the lock filter is applied.
                if (LoadoutQuery.GetBodyIndex(survivor) == BodyIndex.None) { continue; }
                if (!showLocked && !LoadoutQuery.IsSurvivorUnlocked(survivor)) { continue; }
                result.Add(survivor);
            }
            return result;
        }

        private void BuildSurvivorButtons()
        {
            survivorEntries.Clear();
            DestroyChildren(survivorContent);

            foreach (var survivor in GetVisibleSurvivors())
            {
                var bodyIndex = LoadoutQuery.GetBodyIndex(survivor);
                var unlocked = LoadoutQuery.IsSurvivorUnlocked(survivor);

                var buttonObject = CreatePanel("Survivor_" + survivor.cachedName, survivorContent,
                    unlocked ? ButtonIdle : ButtonLocked);
                var background = buttonObject.GetComponent<Image>();
                var button = buttonObject.gameObject.AddComponent<Button>();
                button.targetGraphic = background;

                var name = LoadoutQuery.GetSurvivorName(survivor);
                var label = CreateLabelIn(buttonObject, unlocked ? name : name + " (locked)", 16f, FontStyles.Normal);
                // Names vary a lot in length, so shrink them to fit the cell
                // instead of cutting them off.
                label.enableAutoSizing = true;
                label.fontSizeMin = 9f;
                label.fontSizeMax = 16f;
                if (!unlocked) { label.color = DimTextColor; }

                // Each button captures its own bodyIndex, declared inside the loop.
                button.onClick.AddListener(() => OnSurvivorClicked(bodyIndex));
                survivorEntries.Add(new SurvivorEntry { background = background, bodyIndex = bodyIndex });
            }
            ApplyLayout();
        }

        private void RebuildLoadoutRows()
        {
            choiceEntries.Clear();
            DestroyChildren(loadoutContent);

            var body = selectedBody;
            // Recorded before the early return, so LateUpdate sees the body as built and does not
            // rebuild every frame while nothing is selected.
            lastBuiltBody = body;
            if (body == BodyIndex.None) { ApplyLayout(); return; }
            bool showLocked = ShowLockedChoices;

            // One row per visible skill slot.
            int slotCount = LoadoutQuery.GetSkillSlotCount(body);
            for (int slot = 0; slot < slotCount; slot++)
            {
                if (LoadoutQuery.IsSlotHidden(body, slot)) { continue; }

                int variantCount = LoadoutQuery.GetVariantCount(body, slot);
                // A slot with a single variant offers no choice, so it gets no row.
                if (variantCount <= 1) { continue; }

                RectTransform row = null;
                for (int i = 0; i < variantCount; i++)
                {
                    var unlockable = LoadoutQuery.GetVariantUnlockable(body, slot, i);
                    var unlocked = LoadoutQuery.HasUnlockable(unlockable);
                    if (!unlocked && !showLocked) { continue; }

                    // The row is made on the first visible variant only. A slot whose every
                    // variant is filtered out leaves no empty row behind.
                    row = row ?? CreateChoiceRow(LoadoutQuery.GetSlotLabel(body, slot));
                    // The icon comes from the variant's own skill.
                    var variantSkill = LoadoutQuery.GetVariantSkillDef(body, slot, i);
                    AddChoiceButton(row, slot, i, variantSkill ? variantSkill.icon : null,
                        LoadoutQuery.GetVariantName(body, slot, i), unlocked);
                }
            }

            int skinCount = LoadoutQuery.GetSkinCount(body);
            if (skinCount > 1)
            {
                RectTransform row = null;
                for (int i = 0; i < skinCount; i++)
                {
                    var skin = SkinCatalog.GetBodySkinDef(body, i);
                    // A body with no skin def at an index still gets a choice there, counted as
                    // unlocked.
                    var unlocked = !skin || LoadoutQuery.HasUnlockable(skin.unlockableDef);
                    if (!unlocked && !showLocked) { continue; }

                    row = row ?? CreateChoiceRow("Skin");
                    // Slot -1 tags the entry as a skin. OnChoiceClicked and UpdateChoiceHighlights
                    // branch on that sign.
                    AddChoiceButton(row, -1, i, skin ? skin.icon : null, LoadoutQuery.GetSkinName(body, i), unlocked);
                }
            }

            if (loadoutContent.childCount == 0)
            {
                var none = CreateChildRect("EmptyNote", loadoutContent);
                AddFixedHeight(none, 40f);
                var label = CreateLabelIn(none, "This survivor has no selectable skills or skins.", 17f, FontStyles.Italic);
                label.color = DimTextColor;
            }

            // Highlights, then width, then height. ApplyLayout has to run last, once the row count
            // is final.
            UpdateChoiceHighlights();
            ResizeLoadoutWidth();
            ApplyLayout();
        }

        private RectTransform CreateChoiceRow(string label)
        {
            var row = CreatePanel("Row_" + label, loadoutContent, RowColor);
            AddFixedHeight(row, ChoiceRowHeight);

            // The label takes a fixed strip on the left of the row, and the
            // choices fill the rest.
            var labelRect = CreateChildRect("SlotLabel", row);
            labelRect.anchorMin = new Vector2(0f, 0f);
            labelRect.anchorMax = new Vector2(0f, 1f);
            labelRect.pivot = new Vector2(0f, 0.5f);
            labelRect.sizeDelta = new Vector2(RowLabelWidth, 0f);
            labelRect.anchoredPosition = new Vector2(10f, 0f);
            var text = ConfigureText(labelRect, label, 18f, FontStyles.Bold);
            text.alignment = TextAlignmentOptions.Left;
            text.enableAutoSizing = true;
            text.fontSizeMin = 11f;
            text.fontSizeMax = 18f;
            text.overflowMode = TextOverflowModes.Ellipsis;

            var container = CreateChildRect("Choices", row);
            container.anchorMin = Vector2.zero;
            container.anchorMax = Vector2.one;
            container.offsetMin = new Vector2(RowLabelWidth + 16f, 6f);
            container.offsetMax = new Vector2(-GridPadding, -6f);

            var hLayout = container.gameObject.AddComponent<HorizontalLayoutGroup>();
            hLayout.spacing = GridSpacing;
            hLayout.childControlWidth = true;
            hLayout.childControlHeight = true;
            hLayout.childForceExpandWidth = false;
            hLayout.childForceExpandHeight = true;
            hLayout.childAlignment = TextAnchor.MiddleLeft;

            return container;
        }

        // The widest row decides the width every row is laid out to, and never
        // less than the viewport.
        private void ResizeLoadoutWidth()
        {
            if (!loadoutContent) { return; }

            float width = ViewportWidth;
            for (int i = 0; i < loadoutContent.childCount; i++)
            {
                var choices = loadoutContent.GetChild(i).Find("Choices");
                // The EmptyNote has no Choices child, so it never widens the content.
                if (!choices || choices.childCount == 0) { continue; }

                // The sum mirrors the insets of the Choices container in CreateChoiceRow: the
                // label strip, 16 before the choices and GridPadding after them. 18 choices need
                // 130 + 864 + 102 + 24 = 1120, which fits. 20 need 1228, so the content widens and
                // scrolls sideways.
                float needed = RowLabelWidth + (choices.childCount * ChoiceSize)
                    + ((choices.childCount - 1) * GridSpacing) + 16f + GridPadding;
                width = Mathf.Max(width, needed);
            }

            loadoutContent.sizeDelta = new Vector2(width, loadoutContent.sizeDelta.y);
        }

        private void AddChoiceButton(RectTransform row, int slot, int index, Sprite icon, string name, bool unlocked)
        {
            var buttonObject = CreatePanel("Choice_" + index, row, unlocked ? ButtonIdle : ButtonLocked);
            // Together with childForceExpandWidth off in the row, this keeps each choice 48 wide,
            // square with the row's inner height.
            var layout = buttonObject.gameObject.AddComponent<LayoutElement>();
            layout.preferredWidth = ChoiceSize;
            layout.minWidth = ChoiceSize;

            var background = buttonObject.GetComponent<Image>();
            if (icon)
            {
                var iconRect = CreateChildRect("Icon", buttonObject);
                iconRect.anchorMin = Vector2.zero;
                iconRect.anchorMax = Vector2.one;
                iconRect.offsetMin = new Vector2(4f, 4f);
                iconRect.offsetMax = new Vector2(-4f, -4f);
                var image = iconRect.gameObject.AddComponent<Image>();
                image.sprite = icon;
                // The icon lets clicks through to the button's background, which is the button's
                // target graphic.
                image.raycastTarget = false;
                image.color = unlocked ? Color.white : new Color(1f, 1f, 1f, 0.35f);
            }
            else
            {
                // No icon (skins with none set): fall back to a numeric label.
                var label = CreateLabelIn(buttonObject, index.ToString(), 18f, FontStyles.Bold);
                label.color = unlocked ? TextColor : DimTextColor;
            }

            var button = buttonObject.gameObject.AddComponent<Button>();
            button.targetGraphic = background;
            button.onClick.AddListener(() => OnChoiceClicked(slot, index, name, unlocked));

            // The name shows in the status line while the pointer is over the
            // button.
            string hoverName = unlocked ? name : name + " (locked)";
            var trigger = buttonObject.gameObject.AddComponent<EventTrigger>();
            var enter = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
            enter.callback.AddListener(_ => SetStatus(hoverName));
            trigger.triggers.Add(enter);

            choiceEntries.Add(new ChoiceEntry { background = background, slot = slot, index = index, unlocked = unlocked });
        }

        // -------------------- choices --------------------------------------

        private void OnToggleShowLockedSurvivors()
        {
            // The toggle only gets a Button on the host, and this check keeps that rule for any
            // other caller.
            if (!IsHost) { return; }
            Plugin.ShowLockedSurvivors.Value = !Plugin.ShowLockedSurvivors.Value;
            UpdateCheckboxes();
            BuildSurvivorButtons();
            SetStatus(Plugin.ShowLockedSurvivors.Value ? "Showing locked characters." : "Hiding locked characters.");
        }

        private void OnToggleShowLockedChoices()
        {
            if (!IsHost) { return; }
            Plugin.ShowLockedChoices.Value = !Plugin.ShowLockedChoices.Value;
            UpdateCheckboxes();
            RebuildLoadoutRows();
            SetStatus(Plugin.ShowLockedChoices.Value ? "Showing locked skills and skins." : "Hiding locked skills and skins.");
        }

        private void UpdateCheckboxes()
        {
            if (lockedSurvivorCheckbox)
            {
                lockedSurvivorCheckbox.color = ShowLockedSurvivors ? ButtonActive : ButtonIdle;
            }
            if (lockedChoiceCheckbox)
            {
                lockedChoiceCheckbox.color = ShowLockedChoices ? ButtonActive : ButtonIdle;
            }
        }

        private void OnSurvivorClicked(BodyIndex bodyIndex)
        {
            if (!user) { return; }
            selectedBody = bodyIndex;
            RebuildLoadoutRows();
            SetStatus("Selected " + BodyCatalog.GetBodyName(bodyIndex) + ". Press Apply to rebuild.");
        }

        private void OnChoiceClicked(int slot, int index, string name, bool unlocked)
        {
            // The whole loadout is copied out, one choice is changed, and the whole loadout is
            // written back, so the other slots keep their values.
            var profile = user ? user.localUser?.userProfile : null;
            var body = selectedBody;
            if (profile == null || body == BodyIndex.None) { return; }

            // Only the profile's preference is set here. Whether a locked pick
            // is honoured is the host's decision.
            var loadout = new Loadout();
            profile.CopyLoadout(loadout);
            if (slot < 0)
            {
                loadout.bodyLoadoutManager.SetSkinIndex(body, (uint)index);
            }
            else
            {
                loadout.bodyLoadoutManager.SetSkillVariant(body, slot, (uint)index);
            }
            profile.SetLoadout(loadout);

            UpdateChoiceHighlights();
            SetStatus(unlocked
                ? name + " selected. Press Apply to rebuild."
                : name + " selected (locked). Press Apply to rebuild.");
        }

        // -------------------- apply ----------------------------------------

        private void OnApplyClicked()
        {
            if (!user) { Close(); return; }
            // Only one request may be in flight. This clears on a host reply or on the timeout in
            // Update.
            if (awaitingHost) { return; }

            var target = selectedBody;
            if (target == BodyIndex.None) { SetStatus("Pick a survivor first."); return; }

            // The host applies the profile's loadout directly; a client asks
            // the host to do it.
            if (!IsHost) { RequestFromHost(target); return; }

            string failure;
            // On failure the window stays open and shows the reason. It closes only after a
            // successful swap.
            if (!SwapService.ApplyFromProfile(user, target, out failure)) { SetStatus(failure); return; }
            if (!string.IsNullOrEmpty(SwapService.LastNotice)) { Plugin.Log.LogInfo(SwapService.LastNotice); }
            Close();
        }

        // Clients cannot swap anything, because only the server owns the bodies
        // and networks them.
        private void RequestFromHost(BodyIndex target)
        {
            var profile = user.localUser?.userProfile;
            if (profile == null) { SetStatus("No profile to read a loadout from."); return; }

            var loadout = new Loadout();
            profile.CopyLoadout(loadout);

            // Held until the host answers.
            ClientHudCleanup.OnRequestSent();

            StationNetwork.RequestApply(user, target, loadout);
            awaitingHost = true;
            // Unscaled time keeps the timeout counting while the game's time scale is 0.
            awaitingSince = Time.unscaledTime;
            SetStatus("Asking the host...");
        }

        private void SetStatus(string message)
        {
            if (statusText) { statusText.text = message; }
        }

        // -------------------- events & refresh -----------------------------

        private void Update()
        {
            // The window closes itself whenever the user, their master, or the master's current
            // body is gone.
            if (user == null || user.master == null || !user.master.GetBody())
            {
                Close();
                return;
            }

            // After 8 seconds without OnApplyResult, the wait is dropped so Apply can be pressed
            // again. The refused path is then taken to match the OnRequestSent made when the
            // request went out.
            if (awaitingHost && Time.unscaledTime - awaitingSince > HostReplyTimeout)
            {
                awaitingHost = false;
                // Called only on timeout here, as the counterpart to OnRequestSent.
                ClientHudCleanup.OnSwapRefused();
                SetStatus("No answer from the host. Everyone needs the same version of BazaarLoadout.");
            }

            // Escape closes the window without applying anything.
            if (UnityEngine.Input.GetKeyDown(KeyCode.Escape)) { Close(); }
        }

        // Rebuilds the loadout rows when the selected survivor changed, and
        // highlights the selected survivor.
        private void LateUpdate()
        {
            var body = selectedBody;
            // The loadout rows always follow selectedBody, even if it changes without a click.
            if (body != lastBuiltBody) { RebuildLoadoutRows(); }

            for (int i = 0; i < survivorEntries.Count; i++)
            {
                var entry = survivorEntries[i];
                if (entry.background) { entry.background.color = entry.bodyIndex == body ? ButtonActive : ButtonIdle; }
            }
        }

        private void UpdateChoiceHighlights()
        {
            var profile = user ? user.localUser?.userProfile : null;
            var body = selectedBody;
            if (profile == null || body == BodyIndex.None) { return; }

            var loadout = new Loadout();
            profile.CopyLoadout(loadout);
            var manager = loadout.bodyLoadoutManager;

            for (int i = 0; i < choiceEntries.Count; i++)
            {
                var entry = choiceEntries[i];
                if (!entry.background) { continue; }
                // The current pick is read back from the profile each time, not from the last
                // click.
                int current = entry.slot < 0
                    ? (int)manager.GetSkinIndex(body)
                    : (int)manager.GetSkillVariant(body, entry.slot);
                // The pick stays visible on a locked choice, so the menu never
                // claims your saved skin or skill has changed.
                entry.background.color = entry.index == current
                    ? ButtonActive
                    : (entry.unlocked ? ButtonIdle : ButtonLocked);
            }
        }

        // -------------------- small UI helpers -----------------------------

        private static void DestroyChildren(RectTransform parent)
        {
            if (!parent) { return; }
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                Destroy(parent.GetChild(i).gameObject);
            }
            // Destroy waits for the end of the frame; what is built next must not count them.
            parent.DetachChildren();
        }

        private static RectTransform CreateChildRect(string name, Transform parent)
        {
            var child = new GameObject(name, typeof(RectTransform));
            child.transform.SetParent(parent, false);
            return (RectTransform)child.transform;
        }

        private static RectTransform CreatePanel(string name, Transform parent, Color color)
        {
            var panel = CreateChildRect(name, parent);
            panel.gameObject.AddComponent<Image>().color = color;
            return panel;
        }

        private static void CreateStretched(string name, Transform parent, Color color)
        {
            var rect = CreatePanel(name, parent, color);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        private static LayoutElement AddFixedHeight(RectTransform rect, float height)
        {
            var layout = rect.gameObject.AddComponent<LayoutElement>();
            layout.preferredHeight = height;
            layout.minHeight = height;
            return layout;
        }

        private static TextMeshProUGUI CreateLabel(string name, RectTransform parent, string text, float size, FontStyles style, float height)
        {
            var rect = CreateChildRect(name, parent);
            AddFixedHeight(rect, height);
            return ConfigureText(rect, text, size, style);
        }

        private static TextMeshProUGUI CreateLabelIn(RectTransform parent, string text, float size, FontStyles style)
        {
            var rect = CreateChildRect("Label", parent);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(6f, 2f);
            rect.offsetMax = new Vector2(-6f, -2f);
            return ConfigureText(rect, text, size, style);
        }

        private static TextMeshProUGUI ConfigureText(RectTransform rect, string text, float size, FontStyles style)
        {
            var label = rect.gameObject.AddComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = size;
            label.fontStyle = style;
            label.color = TextColor;
            label.alignment = TextAlignmentOptions.Center;
            // Text never takes pointer events, so clicks reach the button underneath.
            label.raycastTarget = false;
            return label;
        }

        private static void CreateActionButton(RectTransform parent, string text, Color color, UnityAction onClick)
        {
            var buttonObject = CreatePanel("Button_" + text, parent, color);
            var button = buttonObject.gameObject.AddComponent<Button>();
            button.targetGraphic = buttonObject.GetComponent<Image>();
            button.onClick.AddListener(onClick);
            CreateLabelIn(buttonObject, text, 22f, FontStyles.Bold);
        }

        // Six cells and their gaps fit inside the viewport, less one pixel.
        private static readonly float SurvivorCellWidth = Mathf.Floor((ViewportWidth - (2f * GridPadding) - ((SurvivorColumns - 1) * GridSpacing)) / SurvivorColumns) - 1f;
        private static readonly float SurvivorGridWidth = (2f * GridPadding) + (SurvivorColumns * SurvivorCellWidth) +
            ((SurvivorColumns - 1) * GridSpacing);

        // Palette: near-black surfaces, muted grey text, gold for anything
        // being acted on.
        private static readonly Color WindowColor = new Color(0.07f, 0.08f, 0.10f, 0.97f);
        private static readonly Color PanelColor = new Color(0.12f, 0.13f, 0.16f, 0.90f);
        private static readonly Color RowColor = new Color(0.16f, 0.17f, 0.21f, 0.85f);
        private static readonly Color ButtonIdle = new Color(0.18f, 0.19f, 0.23f, 1f);
        private static readonly Color ButtonActive = new Color(0.90f, 0.58f, 0.16f, 1f);
        private static readonly Color ButtonLocked = new Color(0.14f, 0.14f, 0.16f, 1f);
        private static readonly Color TextColor = new Color(0.90f, 0.91f, 0.94f, 1f);
        private static readonly Color DimTextColor = new Color(0.55f, 0.56f, 0.60f, 1f);
    }
}
