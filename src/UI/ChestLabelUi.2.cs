/*
 * Adds a panel beside the open chest's inventory window where the player assigns the chest a
 * category, browses and ticks taxonomy entries under it, and switches the label's Enabled flag.
 * Draw is the entry point: it checks that the inventory GUI is showing a supported chest with a
 * sorter in range, builds the panel once from the GUI's own sprites, fonts and buttons, and calls
 * SyncState when the chest or its ZDO data revision changes. All state sits in static fields, so
 * there is one shared panel, and s_lastContainer is the chest every click handler reads and
 * writes. Each click writes through ChestLabelManager, then rebuilds the option grid it changed
 * and re-reads the label with SyncState.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CheckMyStuff.Barrel;
using CheckMyStuff.Classification;
using Jotunn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CheckMyStuff.UI
{
    /// <summary>
    /// All members are static, so the panel, the cached templates and the browse position are
    /// shared by every chest; switching chests reuses the same controls rather than creating new
    /// ones.
    /// </summary>
    public static class ChestLabelUi
    {
        /// <summary>
        /// Reflection handle on InventoryGui's private m_currentContainer field. It is null if the
        /// field does not exist; ValidateContract turns that into an exception, while
        /// GetCurrentContainer just returns null.
        /// </summary>
        private static readonly FieldInfo CurrentContainerField = typeof(InventoryGui).GetField(
            "m_currentContainer",
            BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Every width inside the panel is derived from this value: full-width rows are PanelWidth
        /// - 24 = 326 wide, leaving 12 units on each side.
        /// </summary>
        private const float PanelWidth = 350f;
        /// <summary>
        /// Collapsed height fits the rows down to the status text, which ends at 191 + 32 = 223
        /// units below the top.
        /// </summary>
        private const float CollapsedHeight = 232f;
        /// <summary>
        /// Expanded height fits the option grids, whose Previous/Next row ends at 470 + 36 = 506
        /// units below the top.
        /// </summary>
        private const float ExpandedHeight = 525f;
        /// <summary>
        /// Used both as the gap between the chest window and the panel and as the left inset of
        /// most controls.
        /// </summary>
        private const float PanelGap = 12f;
        private static GameObject s_panel;
        private static RectTransform s_panelRect;
        private static RectTransform s_categoryOptionsRoot;
        private static RectTransform s_subcategoryOptionsRoot;
        private static Button s_categoryButton;
        private static Button s_subcategoryButton;
        private static Button s_enabledButton;
        private static TMP_Text s_categoryButtonText;
        private static TMP_Text s_subcategoryButtonText;
        private static TMP_Text s_enabledButtonText;
        private static TMP_Text s_statusText;
        /// <summary>
        /// Chest the panel currently targets; a change of chest closes any open grid, and HidePanel
        /// clears it so click handlers do nothing while hidden.
        /// </summary>
        private static Container s_lastContainer;
        private static OptionsMode s_optionsMode = OptionsMode.None;
        /// <summary>
        /// Keeps a failed panel creation from logging on every call; TryCreatePanel clears it once
        /// creation succeeds.
        /// </summary>
        private static bool s_createFailureLogged;
        /// <summary>
        /// These three are cached by TryCreatePanel so the option grids, rebuilt later from click
        /// handlers, can create buttons with the same look.
        /// </summary>
        private static Button s_buttonTemplate;
        private static Image s_backgroundSource;
        private static TMP_FontAsset s_bodyFont;
        /// <summary>
        /// Category the subcategory grid was last built for; null until the first build. A
        /// different category resets the browse path and page.
        /// </summary>
        private static CheckMyStuffCategory? s_subcategoryOptionsCategory;
        /// <summary>
        /// Current position in the taxonomy grid: the path whose children are listed and the
        /// zero-based page among them.
        /// </summary>
        private static ItemTaxonomyPath s_taxonomyBrowsePath;
        private static int s_taxonomyPage;
        /// <summary>
        /// Eight options per page, laid out as two columns by four rows.
        /// </summary>
        private const int TaxonomyPageSize = 8;
        private const float CheckboxSize = 18f;
        /// <summary>
        /// Chest and ZDO data revision last passed to SyncState; Draw compares against them to skip
        /// refreshes when nothing changed.
        /// </summary>
        private static Container s_syncedContainer;
        private static uint s_syncedRevision;

        private enum OptionsMode
        {
            None,
            Category,
            Subcategory
        }

        /// <summary>
        /// Throws when the reflected field is missing or is not of type Container, so a mismatch
        /// can be reported once instead of the panel silently never appearing.
        /// </summary>
        public static void ValidateContract()
        {
            if (CurrentContainerField == null || CurrentContainerField.FieldType != typeof(Container))
            {
                throw new InvalidOperationException("InventoryGui.m_currentContainer contract is unavailable.");
            }
        }

        /// <summary>
        /// Decides whether the panel should be visible for the current chest and keeps its texts in
        /// step with the chest's stored label; every rejected case goes through HidePanel.
        /// </summary>
        public static void Draw()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_container == null || gui.m_player == null || !InventoryGui.IsVisible())
            {
                HidePanel();
                return;
            }

            Container container = GetCurrentContainer(gui);
            if (container == null || !ChestLabelManager.IsSupportedChest(container))
            {
                HidePanel();
                return;
            }

            // The panel is offered only when a sorter is in range of the chest's position;
            // otherwise the chest is treated as if it could not be labelled.
            if (!BarrelController.HasSorterInRange(container.transform.position))
            {
                HidePanel();
                return;
            }

            // If creation fails this returns without showing anything, and the next Draw call
            // tries to create the panel again.
            if (s_panel == null && !TryCreatePanel(gui))
            {
                return;
            }

            // Opening a different chest closes whichever option grid was open for the previous
            // one.
            if (!ReferenceEquals(container, s_lastContainer))
            {
                s_lastContainer = container;
                SetOptionsMode(OptionsMode.None);
            }

            ZNetView view = container.GetComponent<ZNetView>();
            // The revision is 0 when the view is invalid or has no ZDO.
            uint syncedRevision = view != null && view.IsValid() && view.GetZDO() != null ? view.GetZDO().DataRevision : 0;
            // A sync runs when the chest changes, when its revision changes (5 then 6 after a
            // remote write triggers one, 5 again does not), or on every call while the revision is
            // 0, since then there is nothing to compare.
            if (!ReferenceEquals(container, s_syncedContainer) || syncedRevision != s_syncedRevision || syncedRevision == 0)
            {
                s_syncedContainer = container;
                s_syncedRevision = syncedRevision;
                SyncState(container);
            }

            // Activation comes after SyncState so the panel never appears showing the default
            // texts of a fresh or previous chest.
            if (!s_panel.activeSelf)
            {
                s_panel.SetActive(true);
            }
        }

        /// <summary>
        /// Builds the whole panel once, copying sprites, fonts and button styles from the inventory
        /// GUI so it matches the game's look. Returns false, leaving s_panel null, when a required
        /// piece is missing.
        /// </summary>
        private static bool TryCreatePanel(InventoryGui gui)
        {
            RectTransform containerRect = gui.m_container;
            RectTransform playerRect = gui.m_player;
            // The "Bkg" and "sunken" children of the player inventory panel supply the background
            // and inset sprites.
            Transform backgroundTransform = playerRect.Find("Bkg");
            Image backgroundSource = backgroundTransform != null ? backgroundTransform.GetComponent<Image>() : null;
            Transform insetTransform = playerRect.Find("sunken");
            Image insetSource = insetTransform != null ? insetTransform.GetComponent<Image>() : null;
            // Fonts are matched by asset name among the GUI's texts; when a named font is not
            // found, the first font any GUI text uses is used instead.
            TMP_FontAsset titleFont = FindFont(gui, "Valheim-Norsebold");
            TMP_FontAsset bodyFont = FindFont(gui, "Valheim-AveriaSansLibre");
            TMP_FontAsset fallbackFont = FindAnyNativeFont(gui);
            if (titleFont == null)
            {
                titleFont = fallbackFont;
            }
            if (bodyFont == null)
            {
                bodyFont = fallbackFont;
            }
            // The template may be null; CreateNativeButton then falls back to the background
            // sprite with a brown tint.
            Button buttonTemplate = FindNativeButtonTemplate(gui);

            // Container rect, background and both fonts are required; a missing button template
            // alone does not stop creation.
            if (containerRect == null || backgroundSource == null || titleFont == null || bodyFont == null)
            {
                LogCreateFailure(containerRect, backgroundSource, titleFont, bodyFont, buttonTemplate);
                return false;
            }
            s_buttonTemplate = buttonTemplate;
            s_backgroundSource = backgroundSource;
            s_bodyFont = bodyFont;

            GameObject panel = new GameObject(
                "CheckMyStuffChestLabelPanel",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image));

            // Parented to the chest window so it moves and hides with it; worldPositionStays false
            // keeps the local layout values below as given.
            panel.transform.SetParent(containerRect, false);
            SetLayerRecursively(panel, gui.gameObject.layer);
            RectTransform rect = panel.GetComponent<RectTransform>();
            // Anchored at the chest window's top-right corner with a top-left pivot, so the
            // panel's left edge sits 12 units right of the window and the tops line up.
            rect.anchorMin = new Vector2(1f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(PanelGap, 0f);
            rect.sizeDelta = new Vector2(PanelWidth, CollapsedHeight);

            Image image = panel.GetComponent<Image>();
            CopyImageStyle(backgroundSource, image);
            // White leaves the copied sprite in its own colours.
            image.color = Color.white;
            // The background takes pointer hits over the whole panel area.
            image.raycastTarget = true;

            // Create the inset before any reusable controls so it can never be
            // accidentally stacked above a clickable Category/Subcategory button.
            if (insetSource != null)
            {
                // The inset spans x 8 to 342 (350 minus 8 on each side) and from 38 to 222 units
                // below the top, framing the Category, Subcategory and Enabled rows.
                GameObject inset = CreateImage("CheckMyStuffNativeInset", rect);
                RectTransform insetRect = inset.GetComponent<RectTransform>();
                insetRect.anchorMin = new Vector2(0f, 1f);
                insetRect.anchorMax = new Vector2(0f, 1f);
                insetRect.pivot = new Vector2(0f, 1f);
                insetRect.anchoredPosition = new Vector2(8f, -38f);
                insetRect.sizeDelta = new Vector2(334f, 184f);

                Image insetImage = inset.GetComponent<Image>();
                CopyImageStyle(insetSource, insetImage);
                // Drawn at 78% opacity, and with raycastTarget off it never intercepts clicks
                // meant for the buttons over it.
                insetImage.color = new Color(1f, 1f, 1f, 0.78f);
                insetImage.raycastTarget = false;
                inset.transform.SetAsFirstSibling();
            }

            TMP_Text title = CreateNativeText(
                titleFont,
                rect,
                "CheckMyStuffTitle",
                "CHECKMYSTUFF",
                new Vector2(PanelGap, -7f),
                new Vector2(PanelWidth - 24f, 36f),
                23f,
                TextAlignmentOptions.Center,
                new Color(1f, 0.718f, 0.36f, 1f));
            // Shadow offset two units right and two down behind the title.
            Shadow titleShadow = title.gameObject.AddComponent<Shadow>();
            titleShadow.effectColor = new Color(0f, 0f, 0f, 0.78f);
            titleShadow.effectDistance = new Vector2(2f, -2f);
            CreateNativeText(
                bodyFont,
                rect,
                "CheckMyStuffCategoryLabel",
                "Category",
                new Vector2(14f, -44f),
                new Vector2(220f, CheckboxSize),
                13f,
                TextAlignmentOptions.Left,
                new Color(0.92f, 0.82f, 0.65f, 1f));

            // Clicking toggles the category grid; the "Unassigned" label is replaced by SyncState.
            s_categoryButton = CreateNativeButton(
                buttonTemplate,
                backgroundSource,
                bodyFont,
                rect,
                "CheckMyStuffCategoryButton",
                "Unassigned",
                new Vector2(PanelGap, -63f),
                new Vector2(PanelWidth - 24f, 36f),
                delegate { ToggleOptions(OptionsMode.Category); });
            // Includes inactive children, so the label created inside the button by
            // CreateNativeButton is found.
            s_categoryButtonText = s_categoryButton.GetComponentInChildren<TMP_Text>(true);

            CreateNativeText(
                bodyFont,
                rect,
                "CheckMyStuffSubcategoryLabel",
                "Subcategory",
                new Vector2(14f, -98f),
                new Vector2(220f, CheckboxSize),
                13f,
                TextAlignmentOptions.Left,
                new Color(0.92f, 0.82f, 0.65f, 1f));

            s_subcategoryButton = CreateNativeButton(
                buttonTemplate,
                backgroundSource,
                bodyFont,
                rect,
                "CheckMyStuffSubcategoryButton",
                "All Types",
                new Vector2(PanelGap, -117f),
                new Vector2(PanelWidth - 24f, 36f),
                delegate { ToggleOptions(OptionsMode.Subcategory); });
            s_subcategoryButtonText = s_subcategoryButton.GetComponentInChildren<TMP_Text>(true);

            // Overrides the autosizing CreateNativeButton set up: the subcategory label keeps 13
            // point on one line and cuts long selection names with an ellipsis, with 8 units of
            // margin on each side.
            if (s_subcategoryButtonText != null)
            {
                s_subcategoryButtonText.enableAutoSizing = false;
                s_subcategoryButtonText.fontSize = 13f;
                s_subcategoryButtonText.textWrappingMode = TextWrappingModes.NoWrap;
                s_subcategoryButtonText.overflowMode = TextOverflowModes.Ellipsis;
                s_subcategoryButtonText.margin = new Vector4(8f, 0f, 8f, 0f);
            }

            // Starts as OFF and interactable; SyncState sets the real state and disables it until
            // the chest has a label.
            s_enabledButton = CreateNativeButton(
                buttonTemplate,
                backgroundSource,
                bodyFont,
                rect,
                "CheckMyStuffEnabledButton",
                "Enabled: OFF",
                new Vector2(PanelGap, -155f),
                new Vector2(PanelWidth - 24f, 36f),
                ToggleEnabled);
            s_enabledButtonText = s_enabledButton.GetComponentInChildren<TMP_Text>(true);

            // Status line under the buttons; SyncState empties it once the chest has a category.
            s_statusText = CreateNativeText(
                bodyFont,
                rect,
                "CheckMyStuffStatus",
                "Choose a category to label this chest.",
                new Vector2(PanelGap, -191f),
                new Vector2(PanelWidth - 24f, 32f),
                11f,
                TextAlignmentOptions.Center,
                new Color(0.88f, 0.78f, 0.62f, 0.95f));

            // Both roots cover the full expanded area. The category list is fixed, so its buttons
            // are built here once; the subcategory grid is built later by
            // RebuildSubcategoryOptions.
            s_categoryOptionsRoot = CreateOptionsRoot(rect, "CheckMyStuffCategoryOptions", gui.gameObject.layer);
            s_subcategoryOptionsRoot = CreateOptionsRoot(rect, "CheckMyStuffSubcategoryOptions", gui.gameObject.layer);
            BuildCategoryOptions();

            // Assigned only after every control exists, so Draw's null check keeps retrying until
            // creation has fully succeeded.
            s_panel = panel;
            s_panelRect = rect;
            // Sizes the panel to its collapsed height and hides both option roots before first
            // display.
            SetOptionsMode(OptionsMode.None);
            panel.SetActive(false);
            // Reset so that a later failed creation would log its audit again.
            s_createFailureLogged = false;
            if (CheckMyStuffPlugin.Log != null)
            {
                CheckMyStuffPlugin.Log.LogInfo("CheckMyStuff chest label UI initialized with native Category + Subcategory + Enabled controls.");
            }

            return true;
        }

        /// <summary>
        /// Creates a container for one option grid, anchored to the panel's top-left corner and as
        /// large as the expanded panel, so child offsets such as -226 are measured from the panel's
        /// top.
        /// </summary>
        private static RectTransform CreateOptionsRoot(Transform parent, string name, int layer)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            SetLayerRecursively(go, layer);
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(PanelWidth, ExpandedHeight);
            return rect;
        }

        /// <summary>
        /// Lays out every selectable category two per row, starting just below the collapsed
        /// controls at 226 units down. For example index 5 gives column 1 and row 2, placing the
        /// button at x 178, y -306.
        /// </summary>
        private static void BuildCategoryOptions()
        {
            if (s_categoryOptionsRoot == null)
            {
                return;
            }

            CheckMyStuffCategory[] categories = CheckMyStuffCategoryNames.GetSelectableCategories();
            for (int index = 0; index < categories.Length; index++)
            {
                CheckMyStuffCategory category = categories[index];
                int column = index % 2;
                int row = index / 2;
                // Each delegate captures its own category, so every button selects the category it
                // shows.
                CheckMyStuffCategory capturedCategory = category;
                CreateNativeButton(
                    s_buttonTemplate,
                    s_backgroundSource,
                    s_bodyFont,
                    s_categoryOptionsRoot,
                    "CheckMyStuffCategory_" + category,
                    CheckMyStuffCategoryNames.ToDisplayName(category),
                    new Vector2(PanelGap + (column * 166f), -226f - (row * 40f)),
                    new Vector2(158f, 36f),
                    delegate { SelectCategory(capturedCategory); });
            }

            // The category list has navigation too; Previous closes the options.
            CreateNavigation(0, 1, delegate { SetOptionsMode(OptionsMode.None); }, null);
        }

        /// <summary>
        /// Builds the subcategory grid for a category. When the category differs from the one last
        /// built, the browse path is reset to the category's initial path and page 0, replacing any
        /// path the caller set; otherwise the current path and page are kept.
        /// </summary>
        private static void RebuildSubcategoryOptions(CheckMyStuffCategory category)
        {
            if (s_subcategoryOptionsRoot == null)
            {
                return;
            }

            if (!s_subcategoryOptionsCategory.HasValue || s_subcategoryOptionsCategory.Value != category)
            {
                s_taxonomyBrowsePath = ItemTaxonomy.GetInitialBrowsePath(category);
                s_taxonomyPage = 0;
            }

            s_subcategoryOptionsCategory = category;
            RebuildTaxonomyOptions(category, s_taxonomyBrowsePath, s_taxonomyPage);
        }

        /// <summary>
        /// Rebuilds the taxonomy grid for the children of parent on the given page, with a tick box
        /// on each option, the All Types and Clear All row, and page navigation. Option buttons
        /// either drill one level down or, for a final choice, save it as the selection.
        /// </summary>
        private static void RebuildTaxonomyOptions(CheckMyStuffCategory category, ItemTaxonomyPath parent, int page)
        {
            if (s_subcategoryOptionsRoot == null)
            {
                return;
            }

            // A null parent is treated as the empty path with all five parts unset.
            ItemTaxonomyPath safeParent = parent ?? new ItemTaxonomyPath(null, null, null, null, null);
            // A final choice is never browsed into; show the page of its parent
            // that contains it instead.
            if (ItemTaxonomy.IsFinalChoice(category, safeParent) &&
                safeParent.Depth > ItemTaxonomy.GetInitialBrowsePath(category).Depth)
            {
                // Worked example: if the final entry is at index 11 among its parent's children,
                // the parent is shown on page 11 / 8 = 1; an index of -1 (not found) falls back to
                // page 0.
                ItemTaxonomyPath finalParent = safeParent.Parent();
                int index = ItemTaxonomy.GetChildren(category, finalParent).IndexOf(safeParent.GetPart(safeParent.Depth - 1));
                RebuildTaxonomyOptions(category, finalParent, Math.Max(0, index) / TaxonomyPageSize);
                return;
            }

            // All previous buttons, including the navigation row, are removed before the new grid
            // is drawn.
            ClearOptionButtons(s_subcategoryOptionsRoot);
            s_subcategoryOptionsCategory = category;
            s_taxonomyBrowsePath = safeParent;
            List<string> options = ItemTaxonomy.GetChildren(category, s_taxonomyBrowsePath);
            // State is only used to mark ticks; it stays null with no chest or a failed read, so
            // no box shows X.
            ChestLabelState state = null;
            if (s_lastContainer != null)
            {
                ChestLabelManager.TryRead(s_lastContainer, out state);
            }
            // Ceiling division with a minimum of one page: 17 options give (17 + 7) / 8 = 3 pages,
            // and 0 options still give 1.
            int pageCount = Math.Max(1, (options.Count + TaxonomyPageSize - 1) / TaxonomyPageSize);
            // Clamps the requested page; asking for page 5 of 3 lands on page 2, and a negative
            // page lands on 0.
            s_taxonomyPage = Math.Max(0, Math.Min(page, pageCount - 1));
            int start = s_taxonomyPage * TaxonomyPageSize;
            // For page 2 of 17 options, start is 16 and end is Math.Min(17, 24) = 17, so only one
            // button is drawn.
            int end = Math.Min(options.Count, start + TaxonomyPageSize);
            for (int optionIndex = start; optionIndex < end; optionIndex++)
            {
                string option = options[optionIndex];
                int displayIndex = optionIndex - start;
                // Columns sit at x 12 and 178; rows go down 40 units from y -270, so the fourth
                // row at -390 stays above the page numbers at -440.
                int column = displayIndex % 2;
                int row = displayIndex / 2;
                ItemTaxonomyPath childPath = s_taxonomyBrowsePath.WithChild(option);
                // Computed per child, so each button's click either saves that path or opens its
                // children on page 0.
                bool finalChoice = ItemTaxonomy.IsFinalChoice(category, childPath);
                Button optionButton = CreateNativeButton(
                    s_buttonTemplate,
                    s_backgroundSource,
                    s_bodyFont,
                    s_subcategoryOptionsRoot,
                    "CheckMyStuffTaxonomy_" + s_taxonomyPage + "_" + displayIndex,
                    ItemTaxonomy.GetOptionDisplayName(option),
                    new Vector2(PanelGap + (column * 166f), -270f - (row * 40f)),
                    new Vector2(158f, 36f),
                    delegate
                    {
                        if (finalChoice)
                        {
                            SelectTaxonomyPath(childPath);
                        }
                        else
                        {
                            RebuildTaxonomyOptions(category, childPath, 0);
                        }
                    });
                // The label is 26 units narrower and shifted 13 right, so its left edge moves in
                // by 26 and leaves room for the 18-unit tick box at x 4.
                TMP_Text optionText = optionButton.GetComponentInChildren<TMP_Text>(true);
                if (optionText != null)
                {
                    optionText.rectTransform.anchoredPosition = new Vector2(13f, 0f);
                    optionText.rectTransform.sizeDelta = new Vector2(-26f, 0f);
                }

                // Tick box nested inside the option button, centred vertically in the 36-unit row
                // (9 + 18 + 9). It shows X when the child path's key matches a saved selection and
                // toggles that path on click.
                CreateNativeButton(
                    s_buttonTemplate,
                    s_backgroundSource,
                    s_bodyFont,
                    optionButton.transform,
                    "CheckMyStuffTick_" + s_taxonomyPage + "_" + displayIndex,
                    IsTicked(state, childPath) ? "X" : string.Empty,
                    new Vector2(4f, -9f),
                    new Vector2(CheckboxSize, CheckboxSize),
                    delegate { ToggleTaxonomyPath(category, childPath); });
            }

            // While the grid is open, the subcategory button shows where the player is browsing
            // rather than the saved selection.
            UpdateBrowseIndicator(category, s_taxonomyBrowsePath);
            // Copied into a local so the button saves the path browsed when the grid was built,
            // not whatever s_taxonomyBrowsePath holds later.
            ItemTaxonomyPath selectedPath = s_taxonomyBrowsePath;
            // Both branches show "All Types" in the same spot: at the top level it resets the
            // chest to AllTypes, while one level or more down it saves the browsed path itself as
            // the selection.
            if (selectedPath.Depth == 0)
            {
                CreateNativeButton(
                    s_buttonTemplate,
                    s_backgroundSource,
                    s_bodyFont,
                    s_subcategoryOptionsRoot,
                    "CheckMyStuffTaxonomyAllTypes",
                    "All Types",
                    new Vector2(PanelGap, -226f),
                    new Vector2(158f, 36f),
                    SelectAllTypes);
            }
            else
            {
                CreateNativeButton(
                    s_buttonTemplate,
                    s_backgroundSource,
                    s_bodyFont,
                    s_subcategoryOptionsRoot,
                    "CheckMyStuffTaxonomyUse",
                    "All Types",
                    new Vector2(PanelGap, -226f),
                    new Vector2(158f, 36f),
                    delegate { SelectTaxonomyPath(selectedPath); });
            }
            // Sits beside the All Types button at x 178.
            CreateNativeButton(
                s_buttonTemplate,
                s_backgroundSource,
                s_bodyFont,
                s_subcategoryOptionsRoot,
                "CheckMyStuffTaxonomyClearAll",
                "Clear All",
                new Vector2(178f, -226f),
                new Vector2(158f, 36f),
                delegate { ClearAllSelections(category); });
            // Previous steps back in three stages: to the previous page; else, if deeper than the
            // category's initial path, up to the parent on the page holding the entry just left
            // (index 9 gives page 1); else it closes the grid and resyncs the button text.
            CreateNavigation(s_taxonomyPage, pageCount, delegate {
                    if (s_taxonomyPage > 0)
                    {
                        RebuildTaxonomyOptions(category, s_taxonomyBrowsePath, s_taxonomyPage - 1);
                    }
                    else if (s_taxonomyBrowsePath.Depth > ItemTaxonomy.GetInitialBrowsePath(category).Depth)
                    {
                        ItemTaxonomyPath parentPath = s_taxonomyBrowsePath.Parent();
                        List<string> parentChoices = ItemTaxonomy.GetChildren(category, parentPath);
                        string backedPart = s_taxonomyBrowsePath.GetPart(s_taxonomyBrowsePath.Depth - 1);
                        int returnPage = Math.Max(0, parentChoices.IndexOf(backedPart)) / TaxonomyPageSize;
                        RebuildTaxonomyOptions(category, parentPath, returnPage);
                    }
                    else
                    {
                        SetOptionsMode(OptionsMode.None);
                        if (s_lastContainer != null) SyncState(s_lastContainer);
                    }
                }, delegate { RebuildTaxonomyOptions(category, s_taxonomyBrowsePath, s_taxonomyPage + 1); });
        }

        /// <summary>
        /// Draws the page number strip and the Previous/Next row for an option grid. A null next
        /// means the category grid, which receives these controls; any other value targets the
        /// subcategory grid.
        /// </summary>
        private static void CreateNavigation(int page, int count, Action previous, Action next)
        {
            Transform parent = next == null ? (Transform)s_categoryOptionsRoot : s_subcategoryOptionsRoot;
            List<string> labels = new List<string>();
            for (int index = 0; index < count; index++)
            {
                // The current page is highlighted with a rich-text colour tag; page 1 of 3 joins
                // to "1..<color=#FFD479>2</color>..3".
                labels.Add(index == page ? "<color=#FFD479>" + (index + 1) + "</color>" : (index + 1).ToString());
            }
            TMP_Text numbers = CreateNativeText(
                s_bodyFont,
                parent,
                "CheckMyStuffPageNumbers",
                string.Join("..", labels.ToArray()),
                new Vector2(PanelGap, -440f),
                new Vector2(PanelWidth - 24f, 24f),
                12f,
                TextAlignmentOptions.Center,
                Color.white);
            numbers.enableAutoSizing = true;
            // Long page strips may shrink down to eight point while the
            // Previous/Next buttons remain full size.
            numbers.fontSizeMin = 8f;
            numbers.fontSizeMax = 12f;

            CreateNativeButton(
                s_buttonTemplate,
                s_backgroundSource,
                s_bodyFont,
                parent,
                "CheckMyStuffTaxonomyPrevious",
                "Previous",
                new Vector2(PanelGap, -470f),
                new Vector2(158f, 36f),
                previous);
            // Next is wrapped in a null check because CreateNativeButton calls its action without
            // checking it.
            Button nextButton = CreateNativeButton(
                s_buttonTemplate,
                s_backgroundSource,
                s_bodyFont,
                parent,
                "CheckMyStuffTaxonomyNext",
                "Next",
                new Vector2(180f, -470f),
                new Vector2(158f, 36f),
                delegate { if (next != null) { next(); } });
            // Keep the control visible but make an unavailable direction read as unavailable.
            nextButton.interactable = next != null && page + 1 < count;
        }

        /// <summary>
        /// Removes every child of an option root, walking from the last child back to the first.
        /// </summary>
        private static void ClearOptionButtons(Transform root)
        {
            for (int index = root.childCount - 1; index >= 0; index--)
            {
                Transform child = root.GetChild(index);
                if (child != null)
                {
                    // Destroy is deferred until frame end, so deactivate now.
                    child.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(child.gameObject);
                }
            }
        }

        /// <summary>
        /// Clicking the button of the open grid closes it; clicking the other button switches to
        /// that grid.
        /// </summary>
        private static void ToggleOptions(OptionsMode requested)
        {
            OptionsMode next = s_optionsMode == requested ? OptionsMode.None : requested;
            bool pathPopupClosing = s_optionsMode == OptionsMode.Subcategory && next != OptionsMode.Subcategory;
            // Opening the subcategory grid starts at the saved selection, or the category's
            // initial path when there is none, on page 0; a saved final choice is then shown on
            // its parent's page by RebuildTaxonomyOptions.
            if (next == OptionsMode.Subcategory && s_lastContainer != null && ChestLabelManager.TryRead(s_lastContainer, out ChestLabelState state) && state != null)
            {
                s_taxonomyBrowsePath = state.Selection ?? ItemTaxonomy.GetInitialBrowsePath(state.Category);
                s_taxonomyPage = 0;
                RebuildSubcategoryOptions(state.Category);
            }
            SetOptionsMode(next);
            if (pathPopupClosing && s_lastContainer != null)
            {
                // Closing restores the saved selection on the subcategory button.
                SyncState(s_lastContainer);
            }
        }

        private static void UpdateBrowseIndicator(CheckMyStuffCategory category, ItemTaxonomyPath browsePath)
        {
            string display = ItemTaxonomy.GetSelectionDisplayName(category, browsePath);
            if (s_subcategoryButtonText != null)
            {
                s_subcategoryButtonText.text = display;
            }
        }

        /// <summary>
        /// Shows only the option root for the mode and sizes the panel to 232 units high with no
        /// grid open, or 525 with either grid.
        /// </summary>
        private static void SetOptionsMode(OptionsMode mode)
        {
            s_optionsMode = mode;
            if (s_categoryOptionsRoot != null)
            {
                s_categoryOptionsRoot.gameObject.SetActive(mode == OptionsMode.Category);
            }
            if (s_subcategoryOptionsRoot != null)
            {
                s_subcategoryOptionsRoot.gameObject.SetActive(mode == OptionsMode.Subcategory);
            }
            if (s_panelRect != null)
            {
                s_panelRect.sizeDelta = new Vector2(PanelWidth, mode == OptionsMode.None ? CollapsedHeight : ExpandedHeight);
            }
        }

        /// <summary>
        /// Writes the new category with subcategory "AllTypes", keeping the chest's Enabled flag,
        /// or false if it had no label yet. Then it rebuilds the subcategory grid for the new
        /// category, closes the grid and refreshes the texts.
        /// </summary>
        private static void SelectCategory(CheckMyStuffCategory category)
        {
            Container container = s_lastContainer;
            if (container == null)
            {
                return;
            }

            bool currentEnabled = ChestLabelManager.TryRead(container, out ChestLabelState currentState) && currentState.Enabled;
            if (!ChestLabelManager.TryWrite(container, category, "AllTypes", currentEnabled))
            {
                LogWriteFailure("Could not write chest category " + CheckMyStuffCategoryNames.ToDisplayName(category) + ".");
                return;
            }

            s_taxonomyBrowsePath = ItemTaxonomy.GetInitialBrowsePath(category);
            s_taxonomyPage = 0;
            RebuildSubcategoryOptions(category);
            SetOptionsMode(OptionsMode.None);
            SyncState(container);
        }

        /// <summary>
        /// Resets the subcategory to "AllTypes" while keeping the category and Enabled flag; a
        /// chest with no readable label is left as it is.
        /// </summary>
        private static void SelectAllTypes()
        {
            Container container = s_lastContainer;
            if (container == null)
            {
                return;
            }

            if (!ChestLabelManager.TryRead(container, out ChestLabelState currentState))
            {
                return;
            }

            if (!ChestLabelManager.TryWrite(container, currentState.Category, "AllTypes", currentState.Enabled))
            {
                LogWriteFailure("Could not reset the chest taxonomy selection.");
                return;
            }

            SetOptionsMode(OptionsMode.None);
            SyncState(container);
        }

        /// <summary>
        /// Writes an empty selection list under the chest's stored category. The grid is then
        /// rebuilt on the same path and page so every tick box shows empty.
        /// </summary>
        private static void ClearAllSelections(CheckMyStuffCategory category)
        {
            Container container = s_lastContainer;
            if (container == null || !ChestLabelManager.TryRead(container, out ChestLabelState currentState) || currentState == null)
            {
                return;
            }

            if (!ChestLabelManager.TryWriteSelections(container, currentState.Category, new ItemTaxonomyPath[0], currentState.Enabled))
            {
                LogWriteFailure("Could not clear chest label selections.");
                return;
            }

            // Keep the chest in its current category, but remove every tick.
            // The chest takes everything again.
            RebuildTaxonomyOptions(category, s_taxonomyBrowsePath, s_taxonomyPage);
            SyncState(container);
        }

        /// <summary>
        /// Compares paths by their TaxonomyOrganization key rather than by reference, with a linear
        /// scan of the saved selections; false for a null state or path.
        /// </summary>
        private static bool IsTicked(ChestLabelState state, ItemTaxonomyPath path)
        {
            if (state == null || path == null)
            {
                return false;
            }
            string key = TaxonomyOrganization.Key(path);
            foreach (ItemTaxonomyPath selected in state.Selections)
            {
                if (TaxonomyOrganization.Key(selected) == key) return true;
            }
            return false;
        }

        /// <summary>
        /// Adds or removes one path in the chest's selection list. A path is only added when it has
        /// the same depth as the entries already ticked: with A/B ticked (depth 2), ticking A/B/C
        /// (depth 3) shows a message and writes nothing.
        /// </summary>
        private static void ToggleTaxonomyPath(CheckMyStuffCategory category, ItemTaxonomyPath path)
        {
            Container container = s_lastContainer;
            if (container == null || path == null || !ChestLabelManager.TryRead(container, out ChestLabelState state) || state == null)
            {
                return;
            }

            // Works on a copy so nothing changes in the state if the write is rejected.
            List<ItemTaxonomyPath> updated = new List<ItemTaxonomyPath>(state.Selections);
            string key = TaxonomyOrganization.Key(path);
            int existing = updated.FindIndex(p => TaxonomyOrganization.Key(p) == key);
            if (existing >= 0)
            {
                updated.RemoveAt(existing);
            }
            else
            {
                // Ticks are only allowed on one depth at a time.
                if (updated.Count > 0 && updated[0].Depth != path.Depth)
                {
                    if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Tick entries on one level only: untick the others first.");
                    return;
                }
                updated.Add(path);
            }

            if (!ChestLabelManager.TryWriteSelections(container, state.Category, updated, state.Enabled))
            {
                LogWriteFailure("Could not write chest label selections.");
                return;
            }

            // Removing the last tick leaves an empty list, which the message reports as taking the
            // whole category.
            if (updated.Count == 0 && Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Nothing ticked: this chest now takes all " + CheckMyStuffCategoryNames.ToDisplayName(state.Category) + ".");
            }

            // Rebuilds the same path and page so the tick marks reflect the saved list.
            RebuildTaxonomyOptions(category, s_taxonomyBrowsePath, s_taxonomyPage);
            SyncState(container);
        }

        /// <summary>
        /// Saves one path as the chest's whole selection, keeping category and Enabled, then closes
        /// the grid.
        /// </summary>
        private static void SelectTaxonomyPath(ItemTaxonomyPath selection)
        {
            Container container = s_lastContainer;
            if (container == null || selection == null || !ChestLabelManager.TryRead(container, out ChestLabelState state) || state == null)
            {
                return;
            }

            if (!ChestLabelManager.TryWriteSelection(container, state.Category, selection, state.Enabled))
            {
                LogWriteFailure("Could not write chest taxonomy selection: " + ItemTaxonomy.GetSelectionDisplayName(state.Category, selection));
                return;
            }

            SetOptionsMode(OptionsMode.None);
            SyncState(container);
        }

        /// <summary>
        /// Flips only the Enabled flag; nothing happens when the chest has no readable label.
        /// </summary>
        private static void ToggleEnabled()
        {
            Container container = s_lastContainer;
            if (container == null || !ChestLabelManager.TryRead(container, out ChestLabelState state))
            {
                return;
            }

            if (!ChestLabelManager.TrySetEnabled(container, !state.Enabled))
            {
                LogWriteFailure("Could not update chest Enabled state.");
                return;
            }

            SyncState(container);
        }

        /// <summary>
        /// Re-reads the chest's label and pushes it into the button texts, the status line and the
        /// buttons' interactable flags. It is called after every write and whenever Draw sees a new
        /// chest or revision.
        /// </summary>
        private static void SyncState(Container container)
        {
            bool hasState = ChestLabelManager.TryRead(container, out ChestLabelState state);
            string categoryText = hasState ? CheckMyStuffCategoryNames.ToDisplayName(state.Category) : "Unassigned";
            // With no label the text is "All Types"; with a Selection it lists all Selections;
            // otherwise it shows the Subcategory value, turning "AllTypes" into "All Types".
            string subcategoryText = !hasState
                ? "All Types"
                : state.Selection != null ? ItemTaxonomy.GetSelectionsDisplayName(state.Category, state.Selections)
                : (state.Subcategory != "AllTypes" ? state.Subcategory : "All Types");

            if (s_categoryButtonText != null)
            {
                s_categoryButtonText.text = categoryText;
            }

            // The Subcategory and Enabled buttons stay disabled until a category has been
            // assigned.
            if (s_subcategoryButton != null)
            {
                s_subcategoryButton.interactable = hasState;
            }

            if (s_subcategoryButtonText != null)
            {
                s_subcategoryButtonText.text = subcategoryText;
            }

            if (s_enabledButton != null)
            {
                s_enabledButton.interactable = hasState;
            }

            if (s_enabledButtonText != null)
            {
                s_enabledButtonText.text = "Enabled: " + (hasState && state.Enabled ? "ON" : "OFF");
            }

            // Rebuild the options only when the category changed, so the active
            // page is kept otherwise.
            if (hasState && (!s_subcategoryOptionsCategory.HasValue || s_subcategoryOptionsCategory.Value != state.Category))
            {
                RebuildSubcategoryOptions(state.Category);
            }

            if (s_statusText != null)
            {
                s_statusText.text = hasState ? string.Empty : "Choose a category to label this chest.";
            }
            // While the subcategory grid is open, the button keeps showing the browse location
            // instead of the saved selection written just above.
            if (hasState && s_optionsMode == OptionsMode.Subcategory) UpdateBrowseIndicator(state.Category, s_taxonomyBrowsePath);
        }

        /// <summary>
        /// Picks a button to copy styling from: first the fixed InventoryGui buttons in the listed
        /// order, then any button under the GUI including inactive ones. Returns the first whose
        /// Image has a sprite, or null.
        /// </summary>
        private static Button FindNativeButtonTemplate(InventoryGui gui)
        {
            if (gui == null)
            {
                return null;
            }

            Button[] stableCandidates = {
                gui.m_takeAllButton,
                gui.m_stackAllButton,
                gui.m_dropButton,
                gui.m_craftButton,
                gui.m_tabCraft,
                gui.m_tabUpgrade
            };

            foreach (Button candidate in stableCandidates)
            {
                if (IsUsableButtonTemplate(candidate))
                {
                    return candidate;
                }
            }

            Button[] dynamicCandidates = gui.GetComponentsInChildren<Button>(true);
            for (int index = 0; index < dynamicCandidates.Length; index++)
            {
                if (IsUsableButtonTemplate(dynamicCandidates[index]))
                {
                    return dynamicCandidates[index];
                }
            }

            return null;
        }

        private static bool IsUsableButtonTemplate(Button button)
        {
            if (button == null)
            {
                return false;
            }

            Image image = button.GetComponent<Image>();
            return image != null && image.sprite != null;
        }

        /// <summary>
        /// Creates a TextMeshPro label anchored at its parent's top-left corner and on the parent's
        /// layer. Raycasting is off so text never blocks clicks on the buttons beneath it, and
        /// overflow ends in an ellipsis.
        /// </summary>
        private static TMP_Text CreateNativeText(
            TMP_FontAsset font,
            Transform parent,
            string name,
            string value,
            Vector2 anchoredPosition,
            Vector2 size,
            float fontSize,
            TextAlignmentOptions alignment,
            Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI))
            {
                layer = parent.gameObject.layer
            };

            go.transform.SetParent(parent, false);
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = anchoredPosition;
            rect.sizeDelta = size;

            TextMeshProUGUI text = go.GetComponent<TextMeshProUGUI>();
            text.text = value;
            text.font = font;
            text.fontSize = fontSize;
            text.alignment = alignment;
            text.color = color;
            text.raycastTarget = false;
            text.overflowMode = TextOverflowModes.Ellipsis;
            return text;
        }

        /// <summary>
        /// Creates a button styled after the template when it has an Image, otherwise after the
        /// fallback image with a brown tint, otherwise with a plain Image. The click calls action
        /// directly, so action must not be null.
        /// </summary>
        private static Button CreateNativeButton(
            Button template,
            Image fallbackImage,
            TMP_FontAsset font,
            Transform parent,
            string name,
            string label,
            Vector2 anchoredPosition,
            Vector2 size,
            Action action)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button))
            {
                layer = parent.gameObject.layer
            };

            go.transform.SetParent(parent, false);
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = anchoredPosition;
            rect.sizeDelta = size;

            Image image = go.GetComponent<Image>();
            Image templateImage = template != null ? template.GetComponent<Image>() : null;
            if (templateImage != null)
            {
                CopyImageStyle(templateImage, image);
                image.color = templateImage.color;
            }
            else if (fallbackImage != null)
            {
                CopyImageStyle(fallbackImage, image);
                image.color = new Color(0.5f, 0.35f, 0.22f, 0.95f);
            }

            Button button = go.GetComponent<Button>();
            button.targetGraphic = image;
            if (template != null)
            {
                // Copies the template's highlight and press behaviour along with its navigation
                // settings.
                button.transition = template.transition;
                button.colors = template.colors;
                button.spriteState = template.spriteState;
                button.navigation = template.navigation;
            }

            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(delegate { action(); });

            // The label is created at the button's size and then stretched to fill it exactly,
            // auto-sizing between 9 point and its starting 13 point.
            TMP_Text text = CreateNativeText(
                font,
                rect,
                name + "_Text",
                label,
                Vector2.zero,
                size,
                13f,
                TextAlignmentOptions.Center,
                new Color(0.96f, 0.84f, 0.6f, 1f));
            text.enableAutoSizing = true;
            text.fontSizeMin = 9f;
            text.fontSizeMax = text.fontSize;
            RectTransform textRect = text.rectTransform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.pivot = new Vector2(0.5f, 0.5f);
            textRect.anchoredPosition = Vector2.zero;
            textRect.sizeDelta = Vector2.zero;

            return button;
        }

        /// <summary>
        /// Bare Image object on the parent's layer; callers set position, size and style.
        /// </summary>
        private static GameObject CreateImage(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image))
            {
                layer = parent.gameObject.layer
            };
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>
        /// Copies only the sprite and how it is drawn; colour and raycastTarget are left for the
        /// caller to set.
        /// </summary>
        private static void CopyImageStyle(Image source, Image destination)
        {
            if (source == null || destination == null)
            {
                return;
            }

            destination.sprite = source.sprite;
            destination.overrideSprite = source.overrideSprite;
            destination.type = source.type;
            destination.preserveAspect = source.preserveAspect;
            destination.fillCenter = source.fillCenter;
            destination.material = source.material;
            destination.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
        }

        /// <summary>
        /// Returns the font of the first text under the GUI, inactive ones included, whose font
        /// asset name matches exactly, or null.
        /// </summary>
        private static TMP_FontAsset FindFont(InventoryGui gui, string fontName)
        {
            if (gui == null)
            {
                return null;
            }

            TMP_Text[] texts = gui.GetComponentsInChildren<TMP_Text>(true);
            for (int index = 0; index < texts.Length; index++)
            {
                TMP_Text text = texts[index];
                if (text == null || text.font == null)
                {
                    continue;
                }

                if (string.Equals(text.font.name, fontName, StringComparison.Ordinal))
                {
                    return text.font;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the font of the first text found under the GUI that has one, used when a named
        /// font is missing.
        /// </summary>
        private static TMP_FontAsset FindAnyNativeFont(InventoryGui gui)
        {
            if (gui == null)
            {
                return null;
            }

            TMP_Text[] texts = gui.GetComponentsInChildren<TMP_Text>(true);
            for (int index = 0; index < texts.Length; index++)
            {
                TMP_Text text = texts[index];
                if (text != null && text.font != null)
                {
                    return text.font;
                }
            }
            return null;
        }

        /// <summary>
        /// Sets the layer on the object and all its descendants, depth first.
        /// </summary>
        private static void SetLayerRecursively(GameObject root, int layer)
        {
            if (root == null)
            {
                return;
            }

            root.layer = layer;
            Transform transform = root.transform;
            for (int index = 0; index < transform.childCount; index++)
            {
                SetLayerRecursively(transform.GetChild(index).gameObject, layer);
            }
        }

        /// <summary>
        /// Logs once which required pieces were found, each as True or False, so a missing
        /// background or font can be identified; later failures stay quiet until a creation
        /// succeeds.
        /// </summary>
        private static void LogCreateFailure(RectTransform containerRect, Image backgroundSource, TMP_FontAsset titleFont, TMP_FontAsset bodyFont, Button buttonTemplate)
        {
            if (s_createFailureLogged || CheckMyStuffPlugin.Log == null)
            {
                return;
            }

            CheckMyStuffPlugin.Log.LogWarning(
                "CheckMyStuff native chest UI template audit failed. " +
                "container=" + (containerRect != null) +
                " playerBkg=" + (backgroundSource != null) +
                " titleFont=" + (titleFont != null) +
                " bodyFont=" + (bodyFont != null) +
                " buttonTemplate=" + (buttonTemplate != null) +
                ". The panel will retry on later frames.");
            s_createFailureLogged = true;
        }

        /// <summary>
        /// Returns null when the GUI or the reflected field is missing, and the as cast gives null
        /// for any value that is not a Container.
        /// </summary>
        private static Container GetCurrentContainer(InventoryGui gui)
        {
            if (gui == null || CurrentContainerField == null)
            {
                return null;
            }

            return CurrentContainerField.GetValue(gui) as Container;
        }

        /// <summary>
        /// Clears both the targeted and the synced chest so the next Draw that shows the panel runs
        /// SyncState, and closes any grid; the panel itself is kept for reuse.
        /// </summary>
        private static void HidePanel()
        {
            s_lastContainer = null;
            s_syncedContainer = null;
            SetOptionsMode(OptionsMode.None);
            if (s_panel != null && s_panel.activeSelf)
            {
                s_panel.SetActive(false);
            }
        }

        /// <summary>
        /// Write failures are only logged; the panel texts are not changed.
        /// </summary>
        private static void LogWriteFailure(string message)
        {
            if (CheckMyStuffPlugin.Log != null)
            {
                CheckMyStuffPlugin.Log.LogWarning(message);
            }
        }
    }
}
