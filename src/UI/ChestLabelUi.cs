/*
 * Shows a side panel beside the open container in the inventory screen, but only while that
 * container is a supported chest with a sorter in range; otherwise it hides the panel and resets
 * search and option state. The panel is built once from the screen's own background, fonts and a
 * button template, then kept in static fields and reused for every chest. After that, Draw
 * refreshes the button texts only when the chest changes or its network data revision changes.
 * Clicks go to Select/Toggle handlers, which write through ChestLabelManager and, once IsWritten
 * reports a completed write, re-sync the texts through SyncState. One expanded area below the
 * controls holds either the category grid, the taxonomy browser or the search results, and
 * SetOptionsMode chooses which one shows and resizes the panel to match.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CheckMyStuff.Barrel;
using CheckMyStuff.Classification;
using Runeskald.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace CheckMyStuff.UI
{
    /// <summary>
    /// Static class, so one panel and all browsing, search and sync state are shared by every call
    /// and reused from one container to the next.
    /// </summary>
    public static class ChestLabelUi
    {
        /// <summary>
        /// One taxonomy node collected by BuildSearchIndex: Name is the display text matched
        /// against the search, and Parent is the label shown in smaller text under it on a result
        /// button.
        /// </summary>
        private sealed class SearchEntry
        {
            public CheckMyStuffCategory Category;
            public ItemTaxonomyPath Path;
            public string Name;
            public string Parent;
        }

        /// <summary>
        /// None collapses the panel; Category shows the category grid; Subcategory and Search both
        /// show the subcategory root, which Search fills with results instead of taxonomy rows.
        /// </summary>
        private enum OptionsMode { None, Category, Subcategory, Search }

        private const float PanelWidth = 350f;
        /// <summary>
        /// Both option roots sit this far below the panel top, so their content at y -226 lands at
        /// -260 in panel space, just under the status text (-225 to -257).
        /// </summary>
        private const float SearchShift = 34f;
        /// <summary>
        /// Height that ends just below the status text, which spans -225 to -257.
        /// </summary>
        private const float CollapsedHeight = 266f;
        /// <summary>
        /// Tall enough for the navigation buttons: -470 minus 36 in root space, plus the 34 shift,
        /// ends at -540.
        /// </summary>
        private const float ExpandedHeight = 559f;
        /// <summary>
        /// Serves as the panel's gap from the container's right edge and as the left margin of most
        /// controls.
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
        private static TMP_InputField s_searchField;
        /// <summary>
        /// Holds the trimmed field text; searches run only when it has at least two characters.
        /// </summary>
        private static string s_searchText = string.Empty;
        private static int s_searchPage;
        /// <summary>
        /// Cached result of BuildSearchIndex; set to null when the field gains focus so the next
        /// search rebuilds it.
        /// </summary>
        private static List<SearchEntry> s_searchIndex;
        /// <summary>
        /// Category name the cached index was built for, or "*" when it covers every selectable
        /// category.
        /// </summary>
        private static string s_searchIndexKey;
        /// <summary>
        /// Key of the path picked from the search results; the matching taxonomy row is drawn
        /// highlighted until a new search or a container change clears it.
        /// </summary>
        private static string s_highlightKey;

        /// <summary>
        /// Reports whether the search field currently has keyboard focus, and is false while the
        /// field does not exist.
        /// </summary>
        internal static bool IsSearchFocused => s_searchField != null && s_searchField.isFocused;
        /// <summary>
        /// Reads a non-public field through reflection; the value is null when no such field
        /// exists, and ValidateContract checks for that.
        /// </summary>
        private static readonly FieldInfo CurrentContainerField = typeof(InventoryGui).GetField("m_currentContainer", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Container the panel currently serves; it is null while the panel is hidden, and every
        /// click handler returns early in that case.
        /// </summary>
        private static Container s_lastContainer;
        private static OptionsMode s_optionsMode = OptionsMode.None;
        /// <summary>
        /// Limits the template warning to one per run of failed creations, and is reset after a
        /// panel is built.
        /// </summary>
        private static bool s_createFailureLogged;
        /// <summary>
        /// Captured in TryCreatePanel so option buttons built later match the first ones in style
        /// and font.
        /// </summary>
        private static Button s_buttonTemplate;
        private static Image s_backgroundSource;
        private static TMP_FontAsset s_bodyFont;
        /// <summary>
        /// Category that the current browse path and page belong to; when a different category is
        /// requested, the path and page are reset.
        /// </summary>
        private static CheckMyStuffCategory? s_subcategoryOptionsCategory;
        /// <summary>
        /// Current taxonomy level being listed, and below it the page within that level.
        /// </summary>
        private static ItemTaxonomyPath s_taxonomyBrowsePath;
        private static int s_taxonomyPage;
        private const int TaxonomyPageSize = 8;
        private const float CheckboxSize = 18f;
        /// <summary>
        /// Container and data revision last pushed into the button texts, so Draw re-syncs only
        /// when one of them changes.
        /// </summary>
        private static Container s_syncedContainer;
        private static uint s_syncedRevision;

        /// <summary>
        /// Throws when the reflected field is missing or is not of type Container, since
        /// GetCurrentContainer depends on it.
        /// </summary>
        public static void ValidateContract()
        {
            if (CurrentContainerField == null || CurrentContainerField.FieldType != typeof(Container))
                throw new InvalidOperationException("InventoryGui.m_currentContainer contract is unavailable.");
        }

        /// <summary>
        /// Each call checks whether the panel should show, creates it if needed, resets transient
        /// state on a container switch and re-syncs when the label data may have changed.
        /// </summary>
        public static void Draw()
        {
            InventoryGui gui = InventoryGui.instance;
            // Any missing inventory part or a closed inventory hides the panel and clears
            // s_lastContainer.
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
            if (!BarrelController.HasSorterInRange(container.transform.position))
            {
                HidePanel();
                return;
            }
            // A failed creation returns without hiding anything; the next call tries again,
            // because s_panel is still null.
            if (s_panel == null && !TryCreatePanel(gui)) return;
            // Switching chests clears the search, the highlight and any open options, so nothing
            // from the previous chest carries over.
            if (container != s_lastContainer)
            {
                s_lastContainer = container;
                ClearSearchField();
                s_highlightKey = null;
                SetOptionsMode(OptionsMode.None);
            }
            ZNetView network = container.GetComponent<ZNetView>();
            // Revision 0 stands for "no valid network data" here.
            uint revision = network != null && network.IsValid() && network.GetZDO() != null
                ? network.GetZDO().DataRevision : 0;
            // Revision 0 forces a sync on every call because changes can't be detected. Example:
            // the same chest at revision 5 is skipped, and at revision 6 it syncs once.
            if (container != s_syncedContainer || revision != s_syncedRevision || revision == 0)
            {
                s_syncedContainer = container; s_syncedRevision = revision;
                SyncState(container);
            }
            if (!s_panel.activeSelf) s_panel.SetActive(true);
        }

        /// <summary>
        /// Gathers the style sources from the inventory screen; if the container rect, the player
        /// background or either font is missing, it logs, creates nothing and returns false. A
        /// missing button template is allowed, because CreateNativeButton falls back to the
        /// background sprite.
        /// </summary>
        private static bool TryCreatePanel(InventoryGui gui)
        {
            RectTransform container = gui.m_container;
            RectTransform player = gui.m_player;
            // The "Bkg" child is required as the background source; the "sunken" inset is
            // optional.
            Transform playerBkgTransform = player.Find("Bkg");
            Image playerBackground = playerBkgTransform != null ? playerBkgTransform.GetComponent<Image>() : null;
            Transform sunken = player.Find("sunken");
            Image sunkenInset = sunken != null ? sunken.GetComponent<Image>() : null;
            // Falls back to the first font found on any text in the screen when the named font is
            // absent.
            TMP_FontAsset titleFont = FindFont(gui, "Valheim-Norsebold") ?? FindAnyNativeFont(gui);
            TMP_FontAsset bodyFont = FindFont(gui, "Valheim-AveriaSansLibre") ?? FindAnyNativeFont(gui);
            Button buttonTemplate = FindNativeButtonTemplate(gui);
            if (container == null || playerBackground == null || titleFont == null || bodyFont == null)
            {
                LogCreateFailure(container, playerBackground, titleFont, bodyFont, buttonTemplate);
                return false;
            }
            s_buttonTemplate = buttonTemplate; s_backgroundSource = playerBackground; s_bodyFont = bodyFont;

            GameObject panel = new GameObject("CheckMyStuffChestLabelPanel",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            // Parented to the container rect so the panel follows it, with worldPositionStays
            // false so it keeps its local layout.
            panel.transform.SetParent(container, false);
            SetLayerRecursively(panel, gui.gameObject.layer);
            RectTransform panelRect = panel.GetComponent<RectTransform>();
            // Top-right anchor with a top-left pivot puts the panel's top-left corner at the
            // container's top-right, moved PanelGap to the right.
            panelRect.anchorMin = new Vector2(1f, 1f); panelRect.anchorMax = new Vector2(1f, 1f);
            panelRect.pivot = new Vector2(0f, 1f);
            panelRect.anchoredPosition = new Vector2(PanelGap, 0f);
            panelRect.sizeDelta = new Vector2(PanelWidth, CollapsedHeight);

            // Copies the player background's style so the panel shares its
            // sprite and rendering material.
            Image image = panel.GetComponent<Image>();
            CopyImageStyle(playerBackground, image);
            image.color = Color.white; image.raycastTarget = true;

            if (sunkenInset != null)
            {
                GameObject inset = CreateImage("CheckMyStuffNativeInset", panelRect);
                RectTransform insetRect = inset.GetComponent<RectTransform>();
                insetRect.anchorMin = new Vector2(0f, 1f); insetRect.anchorMax = new Vector2(0f, 1f);
                insetRect.pivot = new Vector2(0f, 1f);
                // The 334 by 218 inset runs from below the title (-38) to -256 and sits behind the
                // controls; SetAsFirstSibling makes it draw before all of its siblings.
                insetRect.anchoredPosition = new Vector2(8f, -38f);
                insetRect.sizeDelta = new Vector2(334f, 218f);
                Image insetImage = inset.GetComponent<Image>(); CopyImageStyle(sunkenInset, insetImage);
                insetImage.color = new Color(1f, 1f, 1f, 0.78f); insetImage.raycastTarget = false;
                inset.transform.SetAsFirstSibling();
            }

            TMP_Text title = CreateNativeText(titleFont, panelRect, "CheckMyStuffTitle", "CHECKMYSTUFF",
                new Vector2(PanelGap, -7f), new Vector2(326f, 36f), 23f,
                TextAlignmentOptions.Center, new Color(1f, 0.718f, 0.36f, 1f));
            Shadow titleShadow = title.gameObject.AddComponent<Shadow>();
            titleShadow.effectColor = new Color(0f, 0f, 0f, 0.78f); titleShadow.effectDistance = new Vector2(2f, -2f);

            CreateNativeText(bodyFont, panelRect, "CheckMyStuffCategoryLabel", "Category",
                new Vector2(14f, -44f), new Vector2(220f, CheckboxSize), 13f,
                TextAlignmentOptions.Left, new Color(0.92f, 0.82f, 0.65f, 1f));
            s_categoryButton = CreateNativeButton(buttonTemplate, playerBackground, bodyFont, panelRect,
                "CheckMyStuffCategoryButton", "Unassigned", new Vector2(PanelGap, -63f),
                new Vector2(326f, 36f), () => ToggleOptions(OptionsMode.Category));
            s_categoryButtonText = s_categoryButton.GetComponentInChildren<TMP_Text>(true);
            CreateNativeText(bodyFont, panelRect, "CheckMyStuffSubcategoryLabel", "Subcategory",
                new Vector2(14f, -98f), new Vector2(220f, CheckboxSize), 13f,
                TextAlignmentOptions.Left, new Color(0.92f, 0.82f, 0.65f, 1f));
            s_subcategoryButton = CreateNativeButton(buttonTemplate, playerBackground, bodyFont, panelRect,
                "CheckMyStuffSubcategoryButton", "All Types", new Vector2(PanelGap, -117f),
                new Vector2(326f, 36f), () => ToggleOptions(OptionsMode.Subcategory));
            s_subcategoryButtonText = s_subcategoryButton.GetComponentInChildren<TMP_Text>(true);
            // Replaces the autosizing that CreateNativeButton sets with a fixed 13pt single line,
            // ending in an ellipsis when the selection text is too wide.
            if (s_subcategoryButtonText != null)
            {
                s_subcategoryButtonText.enableAutoSizing = false;
                s_subcategoryButtonText.fontSize = 13f;
                s_subcategoryButtonText.textWrappingMode = TextWrappingModes.NoWrap;
                s_subcategoryButtonText.overflowMode = TextOverflowModes.Ellipsis;
                s_subcategoryButtonText.margin = new Vector4(8f, 0f, 8f, 0f);
            }
            s_enabledButton = CreateNativeButton(buttonTemplate, playerBackground, bodyFont, panelRect,
                "CheckMyStuffEnabledButton", "Enabled: OFF", new Vector2(PanelGap, -155f),
                new Vector2(326f, 36f), ToggleEnabled);
            s_enabledButtonText = s_enabledButton.GetComponentInChildren<TMP_Text>(true);
            // The search field may fail to build; the rest of the panel works without it, and the
            // log line below reports which case happened.
            CreateSearchField(panelRect, gui.gameObject.layer);
            s_statusText = CreateNativeText(bodyFont, panelRect, "CheckMyStuffStatus", "Choose a category to label this chest.",
                new Vector2(PanelGap, -225f), new Vector2(326f, 32f), 11f,
                TextAlignmentOptions.Center, new Color(0.88f, 0.78f, 0.62f, 0.95f));
            s_categoryOptionsRoot = CreateOptionsRoot(panelRect, "CheckMyStuffCategoryOptions", gui.gameObject.layer);
            s_subcategoryOptionsRoot = CreateOptionsRoot(panelRect, "CheckMyStuffSubcategoryOptions", gui.gameObject.layer);
            // The category grid is built once here, while the subcategory root is filled on demand
            // by RebuildTaxonomyOptions or ShowSearchResults.
            BuildCategoryOptions();
            // s_panelRect must be set before SetOptionsMode so the collapsed height is applied.
            // The panel stays inactive until Draw has synced it.
            s_panel = panel; s_panelRect = panelRect; SetOptionsMode(OptionsMode.None); panel.SetActive(false);
            s_createFailureLogged = false;
            if (CheckMyStuffPlugin.Log != null)
                CheckMyStuffPlugin.Log.LogInfo("CheckMyStuff chest label UI initialized with native Category + Subcategory + Enabled controls" + (s_searchField != null ? " + Search." : "; the search field is not available."));
            return true;
        }

        /// <summary>
        /// Creates an empty container covering the expanded area, moved down by SearchShift;
        /// children are placed from its top-left corner.
        /// </summary>
        private static RectTransform CreateOptionsRoot(Transform parent, string name, int layer)
        {
            GameObject root = new GameObject(name, typeof(RectTransform));
            root.transform.SetParent(parent, false); SetLayerRecursively(root, layer);
            RectTransform rect = root.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f); rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f); rect.anchoredPosition = new Vector2(0f, -SearchShift);
            rect.sizeDelta = new Vector2(PanelWidth, ExpandedHeight);
            return rect;
        }

        /// <summary>
        /// Lays out the categories in two columns: index i goes to column i % 2 and row i / 2, so i
        /// = 5 lands at x 12 + 166 = 178 and y -226 - 80 = -306.
        /// </summary>
        private static void BuildCategoryOptions()
        {
            if (s_categoryOptionsRoot == null) return;
            CheckMyStuffCategory[] categories = CheckMyStuffCategoryNames.GetSelectableCategories();
            for (int i = 0; i < categories.Length; i++)
            {
                CheckMyStuffCategory category = categories[i];
                int column = i % 2; int row = i / 2;
                CheckMyStuffCategory capturedCategory = category;
                CreateNativeButton(s_buttonTemplate, s_backgroundSource, s_bodyFont, s_categoryOptionsRoot,
                    "CheckMyStuffCategory_" + category, CheckMyStuffCategoryNames.ToDisplayName(category),
                    new Vector2(PanelGap + column * 166f, -226f - row * 40f),
                    new Vector2(158f, 36f), () => SelectCategory(capturedCategory));
            }
            // A single page with no next action, so CreateNavigation uses the category root and
            // disables Next; Previous just closes the grid.
            CreateNavigation(0, 1, () => SetOptionsMode(OptionsMode.None), null);
        }

        /// <summary>
        /// Keeps the current browse path and page when the same category is shown again, and starts
        /// from the initial browse path at page 0 for a new category.
        /// </summary>
        private static void RebuildSubcategoryOptions(CheckMyStuffCategory category)
        {
            if (s_subcategoryOptionsRoot == null) return;
            if (!s_subcategoryOptionsCategory.HasValue || s_subcategoryOptionsCategory.Value != category)
            {
                s_taxonomyBrowsePath = ItemTaxonomy.GetInitialBrowsePath(category);
                s_taxonomyPage = 0;
            }
            s_subcategoryOptionsCategory = category;
            RebuildTaxonomyOptions(category, s_taxonomyBrowsePath, s_taxonomyPage);
        }

        /// <summary>
        /// Lists one page of children of the given taxonomy level, each with a tick box, plus the
        /// All Types and Clear All buttons and navigation. Branch rows drill down a level, and
        /// final rows select themselves.
        /// </summary>
        private static void RebuildTaxonomyOptions(CheckMyStuffCategory category, ItemTaxonomyPath parent, int page)
        {
            if (s_subcategoryOptionsRoot == null) return;
            // A null parent becomes a path with every part null.
            var browsePath = parent ?? new ItemTaxonomyPath(null, null, null, null, null);
            // A final choice below the initial level can't be listed, so the parent is shown
            // instead, at the page that holds this entry. Example: index 11 gives page 11 / 8 = 1,
            // and index -1 (not found) gives page 0.
            if (ItemTaxonomy.IsFinalChoice(category, browsePath) && browsePath.Depth > ItemTaxonomy.GetInitialBrowsePath(category).Depth)
            {
                var editableParent = browsePath.Parent();
                int labelIndex = ItemTaxonomy.GetChildren(category, editableParent).IndexOf(browsePath.GetPart(browsePath.Depth - 1));
                RebuildTaxonomyOptions(category, editableParent, Math.Max(0, labelIndex) / TaxonomyPageSize);
                return;
            }
            ClearOptionButtons(s_subcategoryOptionsRoot);
            s_subcategoryOptionsCategory = category;
            s_taxonomyBrowsePath = browsePath;
            List<string> children = ItemTaxonomy.GetChildren(category, s_taxonomyBrowsePath);
            ChestLabelState state = null;
            // When no label can be read, state stays null and every tick box is left empty.
            if (s_lastContainer != null) ChestLabelManager.TryRead(s_lastContainer, out state);
            // Ceiling division with at least one page: 0 children give 1 page and 17 children give
            // (17 + 7) / 8 = 3. The requested page is then clamped into range.
            int pageCount = Math.Max(1, (children.Count + TaxonomyPageSize - 1) / TaxonomyPageSize);
            s_taxonomyPage = Math.Max(0, Math.Min(page, pageCount - 1));
            int firstIndex = s_taxonomyPage * TaxonomyPageSize;
            int lastIndex = Math.Min(children.Count, firstIndex + TaxonomyPageSize);
            for (int i = firstIndex; i < lastIndex; i++)
            {
                string childPart = children[i];
                // Positions in the grid are counted per page, so each page fills rows starting at
                // y -270, below the All Types and Clear All row at -226.
                int localIndex = i - firstIndex; ItemTaxonomyPath childPath = s_taxonomyBrowsePath.WithChild(childPart);
                bool finalChoice = ItemTaxonomy.IsFinalChoice(category, childPath);
                // Final choices replace the selection with that path; other entries open their own
                // children at page 0.
                Button row = CreateNativeButton(s_buttonTemplate, s_backgroundSource, s_bodyFont, s_subcategoryOptionsRoot, "CheckMyStuffTaxonomy_" + s_taxonomyPage + "_" + localIndex, ItemTaxonomy.GetOptionDisplayName(childPart), new Vector2(PanelGap + (localIndex % 2) * 166f, -270f - (localIndex / 2) * 40f), new Vector2(158f, 36f), finalChoice ? (Action)(() => SelectTaxonomyPath(childPath)) : (Action)(() => RebuildTaxonomyOptions(category, childPath, 0)));
                TMP_Text rowText = row.GetComponentInChildren<TMP_Text>(true);
                // Highlighting uses a key comparison, so a path rebuilt from the search result
                // still matches its row.
                if (rowText != null && s_highlightKey != null && TaxonomyOrganization.Key(childPath) == s_highlightKey)
                {
                    rowText.color = new Color(1f, 0.92f, 0.25f, 1f);
                    rowText.fontStyle |= FontStyles.Bold | FontStyles.Underline;
                    Image rowBackground = row.GetComponent<Image>();
                    if (rowBackground != null) rowBackground.color = Color.Lerp(rowBackground.color, Color.white, 0.35f);
                }
                // On the stretched label, a width of -26 with a +13 shift frees a 26-unit strip on
                // the left for the tick box at x 4 to 22.
                if (rowText != null)
                {
                    rowText.rectTransform.anchoredPosition = new Vector2(13f, 0f);
                    rowText.rectTransform.sizeDelta = new Vector2(-26f, 0f);
                }
                // The tick box is a separate button nested in the row; it shows "X" when ticked,
                // and its y of -9 centres it in the 36-unit row.
                CreateNativeButton(s_buttonTemplate, s_backgroundSource, s_bodyFont, row.transform, "CheckMyStuffTick_" + s_taxonomyPage + "_" + localIndex, IsTicked(state, childPath) ? "X" : string.Empty, new Vector2(4f, -9f), new Vector2(CheckboxSize, CheckboxSize), () => ToggleTaxonomyPath(category, childPath));
            }
            // While browsing, the subcategory button shows the level being browsed instead of the
            // saved selection; SyncState restores it when the options close.
            UpdateBrowseIndicator(category, s_taxonomyBrowsePath);
            // A local copy is captured because s_taxonomyBrowsePath changes on later rebuilds. At
            // depth 0 "All Types" resets the selection; deeper, it selects the level being
            // browsed.
            var selectedPath = s_taxonomyBrowsePath;
            if (selectedPath.Depth == 0)
                CreateNativeButton(s_buttonTemplate, s_backgroundSource, s_bodyFont, s_subcategoryOptionsRoot, "CheckMyStuffTaxonomyAllTypes", "All Types", new Vector2(PanelGap, -226f), new Vector2(158f, 36f), SelectAllTypes);
            else
                CreateNativeButton(s_buttonTemplate, s_backgroundSource, s_bodyFont, s_subcategoryOptionsRoot, "CheckMyStuffTaxonomyUse", "All Types", new Vector2(PanelGap, -226f), new Vector2(158f, 36f), () => SelectTaxonomyPath(selectedPath));
            CreateNativeButton(s_buttonTemplate, s_backgroundSource, s_bodyFont, s_subcategoryOptionsRoot, "CheckMyStuffTaxonomyClearAll", "Clear All", new Vector2(178f, -226f), new Vector2(158f, 36f), () => ClearAllSelections(category));
            // Previous steps back one page, then up one level to the page holding that level's
            // label, and at the initial level closes the options and re-syncs the button texts.
            // Next goes one page forward and is disabled on the last page.
            CreateNavigation(s_taxonomyPage, pageCount, () =>
            {
                if (s_taxonomyPage > 0) RebuildTaxonomyOptions(category, s_taxonomyBrowsePath, s_taxonomyPage - 1);
                else if (s_taxonomyBrowsePath.Depth > ItemTaxonomy.GetInitialBrowsePath(category).Depth)
                {
                    var parent = s_taxonomyBrowsePath.Parent();
                    List<string> parentChildren = ItemTaxonomy.GetChildren(category, parent);
                    string selectedLabel = s_taxonomyBrowsePath.GetPart(s_taxonomyBrowsePath.Depth - 1);
                    int targetPage = Math.Max(0, parentChildren.IndexOf(selectedLabel)) / TaxonomyPageSize;
                    RebuildTaxonomyOptions(category, parent, targetPage);
                }
                else
                {
                    SetOptionsMode(OptionsMode.None);
                    if (s_lastContainer != null) SyncState(s_lastContainer);
                }
            }, () => RebuildTaxonomyOptions(category, s_taxonomyBrowsePath, s_taxonomyPage + 1));
        }

        /// <summary>
        /// The root is chosen by whether next is given: the category grid passes null, and the
        /// taxonomy browser and search results pass an action. Example: page 1 of 3 renders
        /// "1..2..3", with "2" coloured.
        /// </summary>
        private static void CreateNavigation(int page, int count, Action previous, Action next)
        {
            Transform optionsRoot = next == null ? s_categoryOptionsRoot : s_subcategoryOptionsRoot;
            var tokens = new List<string>();
            for (int i = 0; i < count; i++) tokens.Add(i == page ? "<color=#FFD479>" + (i + 1) + "</color>" : (i + 1).ToString());
            // Page numbers sit at y -440 and the buttons at -470, below the last of the four
            // two-button rows (-270 - 3 * 40 - 36 = -426).
            TMP_Text pageText = CreateNativeText(s_bodyFont, optionsRoot, "CheckMyStuffPageNumbers", string.Join("..", tokens.ToArray()), new Vector2(PanelGap, -440f), new Vector2(326f, 24f), 12f, TextAlignmentOptions.Center, Color.white);
            pageText.enableAutoSizing = true; pageText.fontSizeMin = 8f; pageText.fontSizeMax = 12f;
            CreateNativeButton(s_buttonTemplate, s_backgroundSource, s_bodyFont, optionsRoot, "CheckMyStuffTaxonomyPrevious", "Previous", new Vector2(PanelGap, -470f), new Vector2(158f, 36f), previous);
            CreateNativeButton(s_buttonTemplate, s_backgroundSource, s_bodyFont, optionsRoot, "CheckMyStuffTaxonomyNext", "Next", new Vector2(180f, -470f), new Vector2(158f, 36f), () => { if (next != null) next(); }).interactable = next != null && page + 1 < count;
        }

        /// <summary>
        /// This also removes the page numbers, the header and the navigation buttons, because they
        /// are children of the same root.
        /// </summary>
        private static void ClearOptionButtons(Transform root)
        {
            // Deactivate at once and destroy, so a rebuild never shows buttons
            // from a previous mode/page.
            for (int i = root.childCount - 1; i >= 0; i--)
            {
                Transform child = root.GetChild(i);
                if (child != null) { child.gameObject.SetActive(false); UnityEngine.Object.Destroy(child.gameObject); }
            }
        }

        /// <summary>
        /// Clicking the button of the mode that is already open closes it. Opening the subcategory
        /// view starts browsing from the stored selection, or from the category's initial path, at
        /// page 0.
        /// </summary>
        private static void ToggleOptions(OptionsMode requested)
        {
            OptionsMode target = s_optionsMode == requested ? OptionsMode.None : requested;
            // Needed because closing the browser must run SyncState again to replace the browse
            // indicator with the saved selection text.
            bool leavingOpenSubcategory = s_optionsMode == OptionsMode.Subcategory && target != OptionsMode.Subcategory;
            if (target == OptionsMode.Subcategory && s_lastContainer != null
                && ChestLabelManager.TryRead(s_lastContainer, out ChestLabelState openState) && openState != null)
            {
                s_taxonomyBrowsePath = openState.Selection ?? ItemTaxonomy.GetInitialBrowsePath(openState.Category);
                s_taxonomyPage = 0;
                RebuildSubcategoryOptions(openState.Category);
            }
            SetOptionsMode(target);
            if (leavingOpenSubcategory && s_lastContainer != null) SyncState(s_lastContainer);
        }

        private static void UpdateBrowseIndicator(
            CheckMyStuffCategory category, ItemTaxonomyPath browsePath)
        {
            string text = ItemTaxonomy.GetSelectionDisplayName(category, browsePath);
            if (s_subcategoryButtonText != null) s_subcategoryButtonText.text = text;
        }

        /// <summary>
        /// Only one root is active at a time, and the panel height follows: collapsed for None,
        /// expanded for every other mode.
        /// </summary>
        private static void SetOptionsMode(OptionsMode mode)
        {
            s_optionsMode = mode;
            if (s_categoryOptionsRoot != null) s_categoryOptionsRoot.gameObject.SetActive(mode == OptionsMode.Category);
            if (s_subcategoryOptionsRoot != null) s_subcategoryOptionsRoot.gameObject.SetActive(mode == OptionsMode.Subcategory || mode == OptionsMode.Search);
            if (s_panelRect != null) s_panelRect.sizeDelta = new Vector2(PanelWidth, mode == OptionsMode.None ? CollapsedHeight : ExpandedHeight);
        }

        /// <summary>
        /// On a completed write it resets browsing to the new category's initial path, collapses
        /// the options and refreshes the texts. An Asked or failed write leaves the panel
        /// unchanged, and Draw re-syncs later once the revision changes.
        /// </summary>
        private static void SelectCategory(CheckMyStuffCategory category)
        {
            Container container = s_lastContainer; if (container == null) return;
            if (!IsWritten(ChestLabelManager.SetCategory(container, category), "Could not write chest category " + CheckMyStuffCategoryNames.ToDisplayName(category) + ".")) return;
            s_taxonomyBrowsePath = ItemTaxonomy.GetInitialBrowsePath(category); s_taxonomyPage = 0; RebuildSubcategoryOptions(category); SetOptionsMode(OptionsMode.None); SyncState(container);
        }

        /// <summary>
        /// Does nothing on an unlabelled chest; otherwise it resets the selection under the current
        /// category and collapses the options.
        /// </summary>
        private static void SelectAllTypes()
        {
            Container container = s_lastContainer; if (container == null || !ChestLabelManager.TryRead(container, out ChestLabelState state)) return;
            if (!IsWritten(ChestLabelManager.SetAllTypes(container, state.Category), "Could not reset the chest taxonomy selection.")) return;
            SetOptionsMode(OptionsMode.None); SyncState(container);
        }

        /// <summary>
        /// Makes the same write as SelectAllTypes, but keeps the browser open and redraws the
        /// current page so every tick box shows empty.
        /// </summary>
        private static void ClearAllSelections(CheckMyStuffCategory category)
        {
            Container container = s_lastContainer;
            if (container == null || !ChestLabelManager.TryRead(container, out ChestLabelState state) || state == null)
                return;
            if (!IsWritten(ChestLabelManager.SetAllTypes(container, state.Category),
                    "Could not clear chest label selections.")) return;
            RebuildTaxonomyOptions(category, s_taxonomyBrowsePath, s_taxonomyPage);
            SyncState(container);
        }

        /// <summary>
        /// Compares organization keys, not references, so equal paths built separately count as
        /// ticked. A null state or path counts as unticked.
        /// </summary>
        private static bool IsTicked(ChestLabelState state, ItemTaxonomyPath path)
        {
            if (state == null || path == null) return false;
            string key = TaxonomyOrganization.Key(path);
            foreach (ItemTaxonomyPath ticked in state.Selections)
                if (TaxonomyOrganization.Key(ticked) == key) return true;
            return false;
        }

        /// <summary>
        /// SetTick first works out the new tick list locally; a null list means the change is
        /// refused, and a message is shown without writing. The write itself goes through
        /// ToggleSelection, and the local list is used only for the null check and the empty-list
        /// notice.
        /// </summary>
        private static void ToggleTaxonomyPath(CheckMyStuffCategory category, ItemTaxonomyPath path)
        {
            Container container = s_lastContainer;
            if (container == null || path == null || !ChestLabelManager.TryRead(container, out ChestLabelState state) || state == null) return;
            bool nextPath = !IsTicked(state, path);
            List<ItemTaxonomyPath> ticked = ChestLabelManager.SetTick(
                state.Selections, path, nextPath, out bool changed);
            if (ticked == null)
            {
                if (Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                        "Tick entries on one level only: untick the others first.", 0, null);
                return;
            }
            if (!IsWritten(ChestLabelManager.ToggleSelection(
                    container, state.Category, path, nextPath), "Could not write chest label selections.")) return;
            // Unticking the last entry reverts the container to take everything.
            if (ticked.Count == 0 && Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    "Nothing ticked: this chest now takes all " + CheckMyStuffCategoryNames.ToDisplayName(state.Category) + ".",
                    0, null);
            RebuildTaxonomyOptions(category, s_taxonomyBrowsePath, s_taxonomyPage);
            SyncState(container);
        }

        /// <summary>
        /// Replaces the selection with this single path and collapses the options; it does nothing
        /// on an unlabelled chest or a null path.
        /// </summary>
        private static void SelectTaxonomyPath(ItemTaxonomyPath selection)
        {
            Container container = s_lastContainer;
            if (container == null || selection == null || !ChestLabelManager.TryRead(container, out ChestLabelState state) || state == null) return;
            if (!IsWritten(ChestLabelManager.SelectOnly(container, state.Category, selection), "Could not write chest taxonomy selection: " + ItemTaxonomy.GetSelectionDisplayName(state.Category, selection))) return;
            SetOptionsMode(OptionsMode.None); SyncState(container);
        }

        /// <summary>
        /// Flips the stored Enabled flag. An unlabelled chest is ignored here, and SyncState also
        /// makes the button non-interactable in that case.
        /// </summary>
        private static void ToggleEnabled()
        {
            Container container = s_lastContainer; if (container == null || !ChestLabelManager.TryRead(container, out ChestLabelState state)) return;
            if (!IsWritten(ChestLabelManager.SetEnabled(container, !state.Enabled), "Could not update chest Enabled state.")) return;
            SyncState(container);
        }

        /// <summary>
        /// Builds the field 326 wide at y -193, between the Enabled button and the status text. It
        /// wires typing to live results, submit to jumping to the first match, and focus to
        /// dropping the cached index so it is rebuilt.
        /// </summary>
        private static void CreateSearchField(RectTransform panelRect, int layer)
        {
            s_searchField = GameUI.CreateInputField(panelRect, string.Empty, null, new Vector2(PanelWidth - 2 * PanelGap, 30f));
            if (s_searchField == null) { if (CheckMyStuffPlugin.Log != null) CheckMyStuffPlugin.Log.LogWarning("CheckMyStuff chest label search field could not be created."); return; }
            s_searchField.gameObject.name = "CheckMyStuffSearchField";
            var fieldRect = (RectTransform)s_searchField.transform;
            fieldRect.anchorMin = new Vector2(0f, 1f); fieldRect.anchorMax = new Vector2(0f, 1f); fieldRect.pivot = new Vector2(0f, 1f);
            fieldRect.anchoredPosition = new Vector2(PanelGap, -193f);
            SetLayerRecursively(s_searchField.gameObject, layer);
            s_searchField.characterLimit = 40; s_searchField.pointSize = 14f;
            if (s_searchField.placeholder is TMP_Text placeholder) placeholder.text = "Search labels...";
            s_searchField.onValueChanged.AddListener(OnSearchChanged);
            s_searchField.onSubmit.AddListener(_ => GoToFirstSearchResult());
            s_searchField.onSelect.AddListener(_ => { s_searchIndex = null; });
        }

        /// <summary>
        /// SetTextWithoutNotify clears the text without calling OnSearchChanged, so clearing never
        /// changes the options mode by itself.
        /// </summary>
        private static void ClearSearchField()
        {
            s_searchText = string.Empty; s_searchPage = 0;
            if (s_searchField == null) return;
            s_searchField.SetTextWithoutNotify(string.Empty);
            if (s_searchField.isFocused) s_searchField.DeactivateInputField();
        }

        /// <summary>
        /// Text shorter than two characters after trimming closes the results, but only when
        /// results are showing: "a" closes them and "ax" searches. Every change goes back to the
        /// first page.
        /// </summary>
        private static void OnSearchChanged(string value)
        {
            s_searchText = (value ?? string.Empty).Trim(); s_searchPage = 0;
            if (s_searchText.Length < 2)
            {
                if (s_optionsMode == OptionsMode.Search) SetOptionsMode(OptionsMode.None);
                return;
            }
            ShowSearchResults();
        }

        /// <summary>
        /// Searches only the chest's own category when it is labelled, and every selectable
        /// category otherwise. Prefix matches come before substring matches, and each group keeps
        /// index order. Example: "bow" puts "Bows" ahead of "Crossbows".
        /// </summary>
        private static List<SearchEntry> FindSearchMatches()
        {
            ChestLabelState state = null;
            bool hasState = s_lastContainer != null && ChestLabelManager.TryRead(s_lastContainer, out state) && state != null;
            string cacheKey = hasState ? state.Category.ToString() : "*";
            // The cache is reused until its scope key changes or focusing the field resets it.
            if (s_searchIndex == null || s_searchIndexKey != cacheKey)
            {
                s_searchIndex = BuildSearchIndex(hasState ? new[] { state.Category } : CheckMyStuffCategoryNames.GetSelectableCategories());
                s_searchIndexKey = cacheKey;
            }
            var beginsWith = new List<SearchEntry>();
            var contains = new List<SearchEntry>();
            foreach (SearchEntry entry in s_searchIndex)
            {
                // Case-insensitive ordinal search: position 0 means the name starts with the text,
                // and -1 means no match.
                int position = entry.Name.IndexOf(s_searchText, StringComparison.OrdinalIgnoreCase);
                if (position == 0) beginsWith.Add(entry);
                else if (position > 0) contains.Add(entry);
            }
            beginsWith.AddRange(contains);
            return beginsWith;
        }

        /// <summary>
        /// Walks each category's taxonomy breadth-first from its initial browse path and records
        /// every child as an entry. Children starting with "@" and paths at depth 5 or more are
        /// recorded but not expanded.
        /// </summary>
        private static List<SearchEntry> BuildSearchIndex(CheckMyStuffCategory[] categories)
        {
            var entries = new List<SearchEntry>();
            foreach (CheckMyStuffCategory category in categories)
            {
                var queue = new Queue<ItemTaxonomyPath>();
                queue.Enqueue(ItemTaxonomy.GetInitialBrowsePath(category));
                while (queue.Count > 0)
                {
                    ItemTaxonomyPath parent = queue.Dequeue();
                    // For levels of depth 0 or 1 the parent label is the category's display name;
                    // deeper levels use the display name of their last part.
                    string parentName = parent.Depth > 1
                        ? ItemTaxonomy.GetOptionDisplayName(parent.GetPart(parent.Depth - 1))
                        : CheckMyStuffCategoryNames.ToDisplayName(category);
                    foreach (string child in ItemTaxonomy.GetChildren(category, parent))
                    {
                        ItemTaxonomyPath path = parent.WithChild(child);
                        entries.Add(new SearchEntry
                        {
                            Category = category, Path = path,
                            Name = ItemTaxonomy.GetOptionDisplayName(child), Parent = parentName
                        });
                        if (!child.StartsWith("@", StringComparison.Ordinal) && path.Depth < 5)
                            queue.Enqueue(path);
                    }
                }
            }
            return entries;
        }

        /// <summary>
        /// Replaces the subcategory root's content with a header row at -226, one page of up to
        /// eight result buttons, and navigation, then switches to Search mode so the root shows and
        /// the panel expands.
        /// </summary>
        private static void ShowSearchResults()
        {
            if (s_subcategoryOptionsRoot == null) return;
            List<SearchEntry> matches = FindSearchMatches();
            ClearOptionButtons(s_subcategoryOptionsRoot);
            // Starting a search clears any highlight left from an earlier pick.
            s_highlightKey = null;
            // Same ceiling and clamp as the taxonomy pages: 9 matches give 2 pages, and a stale
            // page number is pulled back into range.
            int pageCount = Math.Max(1, (matches.Count + TaxonomyPageSize - 1) / TaxonomyPageSize);
            s_searchPage = Math.Max(0, Math.Min(s_searchPage, pageCount - 1));
            int firstIndex = s_searchPage * TaxonomyPageSize;
            int lastIndex = Math.Min(matches.Count, firstIndex + TaxonomyPageSize);
            CreateNativeText(s_bodyFont, s_subcategoryOptionsRoot, "CheckMyStuffSearchHeader",
                matches.Count == 0
                    ? "Nothing matches \"" + s_searchText + "\"."
                    : matches.Count + (matches.Count == 1 ? " match" : " matches") + " for \"" + s_searchText + "\": pick one to open its page.",
                new Vector2(PanelGap, -226f), new Vector2(326f, 36f), 12f,
                TextAlignmentOptions.Center, new Color(0.92f, 0.82f, 0.65f, 1f));
            for (int i = firstIndex; i < lastIndex; i++)
            {
                SearchEntry entry = matches[i]; int localIndex = i - firstIndex;
                Button button = CreateNativeButton(s_buttonTemplate, s_backgroundSource, s_bodyFont, s_subcategoryOptionsRoot,
                    "CheckMyStuffSearchResult_" + localIndex, entry.Name,
                    new Vector2(PanelGap + (localIndex % 2) * 166f, -270f - (localIndex / 2) * 40f),
                    new Vector2(158f, 36f), () => GoToSearchResult(entry));
                TMP_Text rowText = button.GetComponentInChildren<TMP_Text>(true);
                // Overwrites the plain label with two lines: the name, then the parent label in
                // smaller, tinted text.
                if (rowText != null) rowText.text = entry.Name + "\n<size=75%><color=#C9B48A>" + entry.Parent + "</color></size>";
            }
            // Previous on the first results page clears the field and closes the results; Next
            // advances one page.
            CreateNavigation(s_searchPage, pageCount, () =>
            {
                if (s_searchPage > 0) { s_searchPage--; ShowSearchResults(); }
                else { ClearSearchField(); SetOptionsMode(OptionsMode.None); }
            }, () => { s_searchPage++; ShowSearchResults(); });
            SetOptionsMode(OptionsMode.Search);
        }

        /// <summary>
        /// Runs on submit and uses the same two-character minimum as live search.
        /// </summary>
        private static void GoToFirstSearchResult()
        {
            if (s_searchText.Length < 2) return;
            List<SearchEntry> matches = FindSearchMatches();
            if (matches.Count > 0) GoToSearchResult(matches[0]);
        }

        /// <summary>
        /// Opens the taxonomy page that holds the picked entry, with that entry highlighted. An
        /// unlabelled chest is first labelled with the entry's category; if that write does not
        /// complete, nothing more happens.
        /// </summary>
        private static void GoToSearchResult(SearchEntry entry)
        {
            Container container = s_lastContainer;
            if (container == null || entry == null) return;
            bool hasState = ChestLabelManager.TryRead(container, out ChestLabelState state) && state != null;
            // An unassigned chest is retypable: pick the match's category first.
            if (!hasState || state.Category != entry.Category)
            {
                if (hasState) return; // typed to another supported type: never alter it
                SelectCategory(entry.Category);
                // Reads the label again because SelectCategory reports nothing back; if the write
                // was only asked for, the category won't match yet and the jump stops here.
                if (!ChestLabelManager.TryRead(container, out state) || state == null || state.Category != entry.Category) return;
            }
            var parent = entry.Path.Parent();
            // The index within the parent's children gives the page, for example index 9 gives
            // page 1; a missing label falls back to page 0.
            int labelIndex = Math.Max(0, ItemTaxonomy.GetChildren(entry.Category, parent).IndexOf(entry.Path.GetPart(entry.Path.Depth - 1)));
            // The field is cleared before the rebuild so no search text is left, and the highlight
            // key is set before the rebuild so the new rows can use it.
            ClearSearchField();
            s_highlightKey = TaxonomyOrganization.Key(entry.Path);
            RebuildTaxonomyOptions(entry.Category, parent, labelIndex / TaxonomyPageSize);
            SetOptionsMode(OptionsMode.Subcategory);
        }

        /// <summary>
        /// Pushes the stored label into the button texts and states. An unlabelled chest shows
        /// "Unassigned" and "All Types", disables the subcategory and Enabled buttons and shows the
        /// prompt.
        /// </summary>
        private static void SyncState(Container container)
        {
            bool labelled = ChestLabelManager.TryRead(container, out ChestLabelState state);
            string categoryText = labelled ? CheckMyStuffCategoryNames.ToDisplayName(state.Category) : "Unassigned";
            // Tick selections are shown as a combined display name; without a selection the stored
            // Subcategory string is shown as is, except that "AllTypes" becomes "All Types".
            string subcategoryText = labelled
                ? state.Selection != null
                    ? ItemTaxonomy.GetSelectionsDisplayName(state.Category, state.Selections)
                    : (state.Subcategory != "AllTypes" ? state.Subcategory : "All Types")
                : "All Types";
            if (s_categoryButtonText != null) s_categoryButtonText.text = categoryText;
            if (s_subcategoryButton != null) s_subcategoryButton.interactable = labelled;
            if (s_subcategoryButtonText != null) s_subcategoryButtonText.text = subcategoryText;
            if (s_enabledButton != null) s_enabledButton.interactable = labelled;
            if (s_enabledButtonText != null) s_enabledButtonText.text = "Enabled: " + (labelled && state.Enabled ? "ON" : "OFF");
            // Rebuilds the taxonomy browser only when the label's category differs from the one
            // being browsed, and never while results are showing, since both use the same root.
            if (labelled && s_optionsMode != OptionsMode.Search && (!s_subcategoryOptionsCategory.HasValue || s_subcategoryOptionsCategory.Value != state.Category))
                RebuildSubcategoryOptions(state.Category);
            // Reruns the search when the cached index covers a different scope from the chest's
            // category, for example after labelling an unassigned chest whose index was built as
            // "*".
            if (labelled && s_optionsMode == OptionsMode.Search && s_searchText.Length >= 2 && s_searchIndexKey != state.Category.ToString())
                ShowSearchResults(); // keep the results on the right main category
            if (s_statusText != null)
                s_statusText.text = labelled ? string.Empty : "Choose a category to label this chest.";
            // In the open browser, the browse indicator goes back over the selection text written
            // above.
            if (labelled && s_optionsMode == OptionsMode.Subcategory) UpdateBrowseIndicator(state.Category, s_taxonomyBrowsePath);
        }

        /// <summary>
        /// Tries the listed screen buttons in order, then any button under the screen including
        /// inactive ones. It returns null when none has an image with a sprite.
        /// </summary>
        private static Button FindNativeButtonTemplate(InventoryGui gui)
        {
            if (gui == null) return null;
            // Pick a button whose native foreground image actually exists.
            Button[] preferred = { gui.m_takeAllButton, gui.m_stackAllButton, gui.m_dropButton, gui.m_craftButton, gui.m_tabCraft, gui.m_tabUpgrade };
            for (int i = 0; i < preferred.Length; i++) if (IsUsableButtonTemplate(preferred[i])) return preferred[i];
            Button[] descendants = gui.GetComponentsInChildren<Button>(true);
            for (int i = 0; i < descendants.Length; i++) if (IsUsableButtonTemplate(descendants[i])) return descendants[i];
            return null;
        }

        private static bool IsUsableButtonTemplate(Button button)
        {
            if (button == null) return false; Image image = button.GetComponent<Image>();
            return image != null && image.sprite != null;
        }

        /// <summary>
        /// The text component is added while the object is inactive and its font is set before
        /// activation, so it first becomes active with this font. The rect is anchored at the
        /// parent's top-left.
        /// </summary>
        private static TMP_Text CreateNativeText(TMP_FontAsset font, Transform parent, string name, string value,
            Vector2 anchoredPosition, Vector2 size, float fontSize, TextAlignmentOptions alignment, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer));
            go.SetActive(false); go.AddComponent<TextMeshProUGUI>().font = font; go.SetActive(true);
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f); rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = anchoredPosition; rect.sizeDelta = size;
            TextMeshProUGUI text = go.GetComponent<TextMeshProUGUI>();
            text.text = value; text.font = font; text.fontSize = fontSize; text.alignment = alignment;
            text.color = color; text.raycastTarget = false; text.overflowMode = TextOverflowModes.Ellipsis;
            return text;
        }

        /// <summary>
        /// Takes the template's sprite, colour and transition colours. Without a template it uses
        /// the fallback background with a fixed brown tint, and without either the Image stays at
        /// its defaults. The label is stretched to fill the button and autosized between 9 and 13.
        /// </summary>
        private static Button CreateNativeButton(Button template, Image fallbackImage, TMP_FontAsset font,
            Transform parent, string name, string label, Vector2 anchoredPosition,
            Vector2 size, Action action)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button))
            {
                layer = parent.gameObject.layer
            };
            go.transform.SetParent(parent, false);
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f); rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = anchoredPosition; rect.sizeDelta = size;
            Image image = go.GetComponent<Image>();
            Image templateImage = template != null ? template.GetComponent<Image>() : null;
            if (templateImage != null) { CopyImageStyle(templateImage, image); image.color = templateImage.color; }
            else if (fallbackImage != null) { CopyImageStyle(fallbackImage, image); image.color = new Color(0.50f, 0.35f, 0.22f, 0.95f); }
            Button button = go.GetComponent<Button>();
            button.targetGraphic = image;
            if (template != null)
            {
                button.transition = template.transition; button.colors = template.colors;
                button.spriteState = template.spriteState; button.navigation = template.navigation;
            }
            button.onClick.RemoveAllListeners();
            // The action is wrapped, so it is looked up and invoked only at click time.
            button.onClick.AddListener(() => action());
            TMP_Text text = CreateNativeText(font, rect, name + "_Text", label, Vector2.zero,
                size, 13f, TextAlignmentOptions.Center, new Color(0.96f, 0.84f, 0.60f, 1f));
            text.enableAutoSizing = true; text.fontSizeMin = 9f; text.fontSizeMax = text.fontSize;
            RectTransform textRect = text.rectTransform;
            textRect.anchorMin = Vector2.zero; textRect.anchorMax = Vector2.one;
            textRect.pivot = new Vector2(0.5f, 0.5f); textRect.anchoredPosition = Vector2.zero;
            textRect.sizeDelta = Vector2.zero;
            return button;
        }

        private static GameObject CreateImage(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>
        /// Copies sprite and rendering settings but not colour, which each caller sets.
        /// </summary>
        private static void CopyImageStyle(Image source, Image destination)
        {
            if (source == null || destination == null) return;
            destination.sprite = source.sprite; destination.overrideSprite = source.overrideSprite;
            destination.type = source.type; destination.preserveAspect = source.preserveAspect;
            destination.fillCenter = source.fillCenter; destination.material = source.material;
            destination.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
        }

        /// <summary>
        /// Returns the first font whose asset name matches exactly (ordinal), searching inactive
        /// children as well.
        /// </summary>
        private static TMP_FontAsset FindFont(InventoryGui gui, string fontName)
        {
            if (gui == null) return null;
            TMP_Text[] texts = gui.GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < texts.Length; i++)
                if (texts[i] != null && texts[i].font != null && string.Equals(texts[i].font.name, fontName, StringComparison.Ordinal))
                    return texts[i].font;
            return null;
        }

        private static TMP_FontAsset FindAnyNativeFont(InventoryGui gui)
        {
            if (gui == null) return null;
            TMP_Text[] texts = gui.GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < texts.Length; i++) if (texts[i] != null && texts[i].font != null) return texts[i].font;
            return null;
        }

        /// <summary>
        /// Depth-first over the whole hierarchy.
        /// </summary>
        private static void SetLayerRecursively(GameObject root, int layer)
        {
            if (root == null) return;
            root.layer = layer; Transform transform = root.transform;
            for (int i = 0; i < transform.childCount; i++) SetLayerRecursively(transform.GetChild(i).gameObject, layer);
        }

        /// <summary>
        /// Logs only whether each required piece was found, once until a panel is built.
        /// </summary>
        private static void LogCreateFailure(RectTransform containerRect, Image backgroundSource, TMP_FontAsset titleFont, TMP_FontAsset bodyFont, Button buttonTemplate)
        {
            if (s_createFailureLogged || CheckMyStuffPlugin.Log == null) return;
            CheckMyStuffPlugin.Log.LogWarning("CheckMyStuff native chest UI template audit failed. container=" + (containerRect != null) + " playerBkg=" + (backgroundSource != null) + " titleFont=" + (titleFont != null) + " bodyFont=" + (bodyFont != null) + " buttonTemplate=" + (buttonTemplate != null) + ". The panel will retry on later frames.");
            s_createFailureLogged = true;
        }

        /// <summary>
        /// The as cast yields null when the field holds something other than a Container.
        /// </summary>
        private static Container GetCurrentContainer(InventoryGui gui)
        {
            if (gui == null || CurrentContainerField == null) return null;
            return CurrentContainerField.GetValue(gui) as Container;
        }

        /// <summary>
        /// Clearing s_lastContainer and s_syncedContainer makes the next Draw treat even the same
        /// chest as a switch, so the search and options start fresh and the texts are synced again.
        /// </summary>
        private static void HidePanel()
        {
            s_lastContainer = null; s_syncedContainer = null;
            ClearSearchField();
            SetOptionsMode(OptionsMode.None);
            if (s_panel != null && s_panel.activeSelf) s_panel.SetActive(false);
        }

        /// <summary>
        /// Only Written lets the caller refresh the panel. Asked shows a notice that the change is
        /// pending and returns false, and any other result is logged with the given message.
        /// </summary>
        private static bool IsWritten(LabelWriteResult result, string failure)
        {
            if (result == LabelWriteResult.Written) return true;
            if (result == LabelWriteResult.Asked)
            {
                if (Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(
                        MessageHud.MessageType.Center,
                        "Asking the game that controls this chest; the label changes when it answers.",
                        0, null);
                return false;
            }
            LogWriteFailure(failure);
            return false;
        }

        private static void LogWriteFailure(string message)
        {
            if (CheckMyStuffPlugin.Log != null) CheckMyStuffPlugin.Log.LogWarning(message);
        }
    }
}
