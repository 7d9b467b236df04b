/*
 * Builds and runs the barrel panel that replaces the container panel beside the open inventory.
 * Draw runs every frame. It hides the panel, and usually closes the barrel, when there is no
 * active barrel, no local player or inventory GUI, the inventory is hidden, a real container is
 * open, or the player is more than 5 units away. Otherwise it builds the panel once, copying
 * sprites, fonts and button styling from the inventory's own widgets, and keeps it on the
 * container panel's rect. Category buttons and the confirmed Store All go through RouteCategory,
 * which checks the same conditions again, calls SortingEngine and writes a summary into the shared
 * status text. All state is static and the one panel is reused for every barrel.
 */
using System;
using CheckMyStuff.Barrel;
using CheckMyStuff.Classification;
using CheckMyStuff.Routing;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CheckMyStuff.UI
{
    public static class BarrelUi
    {
        /// <summary>
        /// Panel size in UI units. Every child below is placed from the panel's top-left corner
        /// with negative y going down.
        /// </summary>
        private const float PanelWidth = 360.0f;
        private const float PanelHeight = 454.0f;
        /// <summary>
        /// World-space distance. Draw compares it directly, and RouteCategory compares the squared
        /// distance against 25.
        /// </summary>
        private const float MaxUseDistance = 5.0f;

        /// <summary>
        /// Null until TryCreatePanel succeeds. It is built once and shown or hidden from then on.
        /// </summary>
        private static GameObject s_panel;
        private static RectTransform s_panelRect;
        private static GameObject s_confirmRoot;
        private static TMP_Text s_confirmText;
        private static TMP_Text s_statusText;
        /// <summary>
        /// Lets Draw notice a different barrel. HidePanel clears it, so reopening even the same
        /// barrel resets the status line.
        /// </summary>
        private static BarrelController s_lastController;
        /// <summary>
        /// Draw retries creation every frame while it fails, so this keeps the failure warning to
        /// one log line until a build succeeds.
        /// </summary>
        private static bool s_createFailureLogged;

        public static void Draw()
        {
            BarrelController controller = BarrelController.Active;
            InventoryGui gui = InventoryGui.instance;
            // Only hides here. There is no controller to close.
            if (controller == null)
            {
                HidePanel();
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null || gui == null)
            {
                // The barrel is closed as well as hidden, so it does not stay active while its
                // panel cannot show.
                BarrelController.Close();
                HidePanel();
                return;
            }
            if (!InventoryGui.IsVisible())
            {
                BarrelController.Close();
                HidePanel();
                return;
            }
            // A real container uses the same screen spot the barrel panel copies, so the barrel
            // gives way to it.
            if (gui.IsContainerOpen())
            {
                BarrelController.Close();
                HidePanel();
                return;
            }
            // Only this exit uses CloseUi, which also hides the whole inventory. The other exits
            // leave the inventory as it is.
            if (Vector3.Distance(player.transform.position, controller.transform.position) > MaxUseDistance)
            {
                CloseUi();
                return;
            }

            // When creation fails nothing is shown this frame, and the next Draw tries again.
            if (s_panel == null && !TryCreatePanel(gui))
                return;

            // The status line resets when the barrel changes or when the panel shows again after
            // HidePanel.
            if (!ReferenceEquals(controller, s_lastController))
            {
                s_lastController = controller;
                if (s_statusText != null) s_statusText.text = "Choose Store All or a category to store bag items.";
            }

            // Anchors and position are copied from the container panel every frame, so the barrel
            // panel follows any layout change. Activation comes after that, so the panel never
            // shows at a stale spot.
            SyncPanelPosition(gui);
            if (!s_panel.activeSelf) s_panel.SetActive(true);
        }

        private static bool TryCreatePanel(InventoryGui gui)
        {
            // Both inventory panels are needed. The container supplies placement, and the player
            // panel supplies the background art.
            if (gui == null || gui.m_container == null || gui.m_player == null)
            {
                LogCreateFailure("InventoryGui container/player panel unavailable.");
                return false;
            }

            RectTransform opened = gui.m_container;
            RectTransform playerPanel = gui.m_player;
            // "Bkg" is required for the panel background. "sunken" is optional and only adds the
            // inset and the dialog art.
            Transform background = playerPanel.Find("Bkg");
            Image backgroundSource = background != null ? background.GetComponent<Image>() : null;
            Transform sunken = playerPanel.Find("sunken");
            Image sunkenSource = sunken != null ? sunken.GetComponent<Image>() : null;
            // Font choice runs from an exact ordinal name match, to any font whose name holds
            // "Norse" in any case, to the first font found. Title and body text share the result.
            // usingNordicFont only decides which log line is written.
            TMP_FontAsset titleFont = FindFont(gui, "Valheim-Norsebold") ?? FindFontContaining(gui, "Norse");
            bool usingNordicFont = titleFont != null;
            if (titleFont == null) titleFont = FindAnyNativeFont(gui);
            TMP_FontAsset bodyFont = titleFont;
            // May be null. Buttons then fall back to the background image, so the button flag
            // appears only in the log and never stops creation.
            Button nativeButtonTemplate = FindNativeButtonTemplate(gui);
            if (backgroundSource == null || titleFont == null || bodyFont == null)
            {
                LogCreateFailure("Native barrel UI assets unavailable: background=" + (backgroundSource != null) + " titleFont=" + (titleFont != null) + " bodyFont=" + (bodyFont != null) + " button=" + (nativeButtonTemplate != null));
                return false;
            }

            GameObject root = new GameObject("CheckMyStuffBarrelPanel", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            // The panel becomes a sibling of the container panel, placed just after it so it draws
            // on top. The index is clamped to the last slot. For example, with the container at
            // index 2 and 6 children after adding, it gets min(3, 5) = 3.
            root.transform.SetParent(opened.parent, false);
            root.transform.SetSiblingIndex(Mathf.Min(opened.GetSiblingIndex() + 1, opened.parent.childCount - 1));
            // Only the root exists at this point. Children created later take their parent's layer
            // in their own helpers.
            SetLayerRecursively(root, gui.gameObject.layer);

            RectTransform panelRect = root.GetComponent<RectTransform>();
            panelRect.anchorMin = opened.anchorMin;
            panelRect.anchorMax = opened.anchorMax;
            panelRect.pivot = opened.pivot;
            panelRect.anchoredPosition = opened.anchoredPosition;
            // Anchors and pivot come from the container, but the size is fixed.
            panelRect.sizeDelta = new Vector2(PanelWidth, PanelHeight);
            Image panelImage = root.GetComponent<Image>();
            CopyImageStyle(backgroundSource, panelImage);
            // White leaves the copied sprite's own colors unchanged.
            panelImage.color = Color.white;
            panelImage.raycastTarget = true;

            if (sunkenSource != null)
            {
                // The inset starts 10 units in and 44 down, sized 340 by 392. Set as first
                // sibling, it draws behind every text and button.
                GameObject inset = CreateImage("CheckMyStuffBarrelInset", panelRect);
                RectTransform insetRect = inset.GetComponent<RectTransform>();
                insetRect.anchorMin = new Vector2(0.0f, 1.0f);
                insetRect.anchorMax = new Vector2(0.0f, 1.0f);
                insetRect.pivot = new Vector2(0.0f, 1.0f);
                insetRect.anchoredPosition = new Vector2(10.0f, -44.0f);
                insetRect.sizeDelta = new Vector2(PanelWidth - 20.0f, PanelHeight - 62.0f);
                Image insetImage = inset.GetComponent<Image>();
                CopyImageStyle(sunkenSource, insetImage);
                insetImage.color = new Color(1.0f, 1.0f, 1.0f, 0.72f);
                insetImage.raycastTarget = false;
                inset.transform.SetAsFirstSibling();
            }

            TMP_Text title = CreateNativeText(titleFont, panelRect, "CheckMyStuffBarrelTitle", "CHECKMYSTUFF", new Vector2(12.0f, -8.0f), new Vector2(PanelWidth - 24.0f, 30.0f), 25.0f, TextAlignmentOptions.Center, new Color(1.0f, 0.718f, 0.36f, 1.0f));
            Shadow titleShadow = title.gameObject.AddComponent<Shadow>();
            titleShadow.effectColor = new Color(0.0f, 0.0f, 0.0f, 0.78f);
            titleShadow.effectDistance = new Vector2(2.0f, -2.0f);
            CreateNativeText(bodyFont, panelRect, "CheckMyStuffBarrelSubtitle", "STORE BAG ITEMS BY CATEGORY", new Vector2(14.0f, -48.0f), new Vector2(PanelWidth - 28.0f, 26.0f), 13.0f, TextAlignmentOptions.Center, new Color(0.88f, 0.76f, 0.57f, 1.0f));

            // Category buttons form two columns 163 wide with a 6 gap, so the second column starts
            // at 14 + 169 = 183 and ends at 346, leaving 14 free on the right. Rows are 44 apart
            // and start one row below Store All.
            const float buttonWidth = 163.0f;
            const float buttonHeight = 36.0f;
            const float gap = 6.0f;
            const float firstX = 14.0f;
            const float firstY = -86.0f;

            CreateNativeButton(nativeButtonTemplate, backgroundSource, bodyFont, panelRect, "CheckMyStuffStoreAll", "Store All", new Vector2(firstX, firstY), new Vector2(buttonWidth, buttonHeight), ConfirmStoreAll);

            CheckMyStuffCategory[] selectable = CheckMyStuffCategoryNames.GetSelectableCategories();
            for (int index = 0; index < selectable.Length; ++index)
            {
                CheckMyStuffCategory category = selectable[index];
                // Example: index 3 gives column 1 and row 1, so x = 183 and y = -86 - 44 - 44 =
                // -174.
                int column = index % 2;
                int row = index / 2;
                // Each button's lambda holds its own category value and passes it to
                // RouteCategory.
                CheckMyStuffCategory capturedCategory = category;
                CreateNativeButton(
                    nativeButtonTemplate,
                    backgroundSource,
                    bodyFont,
                    panelRect,
                    "CheckMyStuffStore_" + category,
                    CheckMyStuffCategoryNames.ToDisplayName(category),
                    new Vector2(firstX + column * (buttonWidth + gap), firstY - 44.0f - row * 44.0f),
                    new Vector2(buttonWidth, buttonHeight),
                    () => RouteCategory(capturedCategory));
            }

            s_statusText = CreateNativeText(bodyFont, panelRect, "CheckMyStuffBarrelStatus", "Choose Store All or a category to store bag items.", new Vector2(14.0f, -320.0f), new Vector2(PanelWidth - 28.0f, 52.0f), 12.0f, TextAlignmentOptions.Center, new Color(0.92f, 0.82f, 0.65f, 1.0f));
            CreateNativeButton(nativeButtonTemplate, backgroundSource, bodyFont, panelRect, "CheckMyStuffBarrelClose", "Close", new Vector2(14.0f, -384.0f), new Vector2(PanelWidth - 28.0f, 38.0f), CloseUi);
            // Built last so the overlay is the last child and covers everything before it.
            CreateConfirmDialog(panelRect, nativeButtonTemplate, backgroundSource, sunkenSource, titleFont, bodyFont);

            s_panel = root;
            s_panelRect = panelRect;
            // Built hidden. Draw activates it only after syncing its position.
            root.SetActive(false);
            // If the inventory GUI is destroyed together with the panel, Unity's null comparison
            // makes s_panel null and the next Draw rebuilds it. Clearing the flag lets a new
            // failure be logged again.
            s_createFailureLogged = false;
            if (CheckMyStuffPlugin.Log != null)
            {
                CheckMyStuffPlugin.Log.LogInfo("CheckMyStuff barrel UI initialized on the native Valheim inventory layer at the container-panel position.");
                if (usingNordicFont) CheckMyStuffPlugin.Log.LogInfo("CheckMyStuff barrel UI font: " + titleFont.name + ".");
                else CheckMyStuffPlugin.Log.LogWarning("CheckMyStuff barrel UI could not find the game's Nordic font; using " + titleFont.name + ".");
            }
            return true;
        }

        private static void SyncPanelPosition(InventoryGui gui)
        {
            // Does nothing until the panel exists.
            if (gui == null || gui.m_container == null || s_panelRect == null) return;
            RectTransform opened = gui.m_container;
            s_panelRect.anchorMin = opened.anchorMin;
            s_panelRect.anchorMax = opened.anchorMax;
            s_panelRect.pivot = opened.pivot;
            s_panelRect.anchoredPosition = opened.anchoredPosition;
            s_panelRect.sizeDelta = new Vector2(PanelWidth, PanelHeight);
        }

        private static void ConfirmStoreAll()
        {
            BarrelController controller = BarrelController.Active;
            Player player = Player.m_localPlayer;
            // Requires the dialog to have been built, which happens inside TryCreatePanel.
            if (controller == null || player == null || s_confirmRoot == null)
                return;

            // With zero storable items the dialog never opens and only the status line changes.
            int eligible = SortingEngine.CountStorable(player, controller.transform);
            if (eligible <= 0)
            {
                if (s_statusText != null)
                    s_statusText.text = "Nothing to store: no bag items match an enabled labeled chest in range.";
                return;
            }

            // Example: 1 gives "store 1 item?" and 3 gives "store 3 items?".
            s_confirmText.text = "Are you sure you want to store " + eligible + " item" + (eligible == 1 ? "" : "s") + "?";
            // Moved to the end again on each open so the overlay stays above every other child of
            // the panel.
            s_confirmRoot.transform.SetAsLastSibling();
            s_confirmRoot.SetActive(true);
        }

        private static void HideConfirm()
        {
            if (s_confirmRoot != null && s_confirmRoot.activeSelf)
                s_confirmRoot.SetActive(false);
        }

        private static void CreateConfirmDialog(
            RectTransform panelRect, Button buttonTemplate, Image backgroundSource, Image sunkenSource,
            TMP_FontAsset titleFont, TMP_FontAsset bodyFont)
        {
            // The overlay stretches over the whole panel, with anchors 0 to 1 and a zero size
            // delta. Its 60% black, click-catching image blocks the panel buttons while the dialog
            // is up.
            GameObject root = CreateImage("CheckMyStuffConfirm", panelRect);
            RectTransform rootRect = root.GetComponent<RectTransform>();
            rootRect.anchorMin = Vector2.zero;
            rootRect.anchorMax = Vector2.one;
            rootRect.pivot = new Vector2(0.5f, 0.5f);
            rootRect.anchoredPosition = Vector2.zero;
            rootRect.sizeDelta = Vector2.zero;
            Image overlay = root.GetComponent<Image>();
            overlay.color = new Color(0.0f, 0.0f, 0.0f, 0.6f);
            overlay.raycastTarget = true;

            GameObject dialog = CreateImage("CheckMyStuffConfirmBox", rootRect);
            RectTransform dialogRect = dialog.GetComponent<RectTransform>();
            dialogRect.anchorMin = new Vector2(0.0f, 1.0f);
            dialogRect.anchorMax = new Vector2(0.0f, 1.0f);
            dialogRect.pivot = new Vector2(0.0f, 1.0f);
            // The box is 320 by 170, placed 20 in and 140 down from the panel's top-left.
            dialogRect.anchoredPosition = new Vector2(20.0f, -140.0f);
            dialogRect.sizeDelta = new Vector2(PanelWidth - 40.0f, 170.0f);
            Image dialogImage = dialog.GetComponent<Image>();
            // Uses the sunken art when it was found and the main background otherwise.
            CopyImageStyle(sunkenSource != null ? sunkenSource : backgroundSource, dialogImage);
            dialogImage.color = Color.white;
            dialogImage.raycastTarget = true;

            CreateNativeText(titleFont, dialogRect, "CheckMyStuffConfirmTitle", "Store All", new Vector2(10.0f, -10.0f), new Vector2(PanelWidth - 60.0f, 30.0f), 20.0f, TextAlignmentOptions.Center, new Color(1.0f, 0.718f, 0.36f, 1.0f));
            s_confirmText = CreateNativeText(bodyFont, dialogRect, "CheckMyStuffConfirmText", string.Empty, new Vector2(10.0f, -46.0f), new Vector2(PanelWidth - 60.0f, 52.0f), 15.0f, TextAlignmentOptions.Center, new Color(0.92f, 0.82f, 0.65f, 1.0f));

            // Yes closes the dialog first, then passes null, which RouteCategory treats as store
            // all. No only closes the dialog.
            CreateNativeButton(buttonTemplate, backgroundSource, bodyFont, dialogRect, "CheckMyStuffConfirmYes", "Yes", new Vector2(14.0f, -112.0f), new Vector2(140.0f, 40.0f), () => { HideConfirm(); RouteCategory(null); });
            CreateNativeButton(buttonTemplate, backgroundSource, bodyFont, dialogRect, "CheckMyStuffConfirmNo", "No", new Vector2(166.0f, -112.0f), new Vector2(140.0f, 40.0f), HideConfirm);

            s_confirmRoot = root;
            root.SetActive(false);
        }

        private static void RouteCategory(CheckMyStuffCategory? category)
        {
            BarrelController controller = BarrelController.Active;
            Player player = Player.m_localPlayer;
            // A click can come between frames, so every Draw condition is checked again, plus ward
            // access at the barrel's position. Any failed check returns silently and leaves the
            // status text as it was.
            if (controller == null || player == null || !InventoryGui.IsVisible() || InventoryGui.instance == null ||
                InventoryGui.instance.IsContainerOpen() ||
                (player.transform.position - controller.transform.position).sqrMagnitude > MaxUseDistance * MaxUseDistance ||
                !PrivateArea.CheckAccess(controller.transform.position, 0f, false, false))
            {
                return;
            }

            // Null selects SortAll. A category selects SortCategory for that category only.
            SortingResult result = category.HasValue
                ? SortingEngine.SortCategory(player, controller.transform, category.Value)
                : SortingEngine.SortAll(player, controller.transform);

            if (s_statusText == null) return;
            // Example: "Store All: moved 12 item(s) from 3 stack(s) into 2 chest(s)."
            s_statusText.text = (category.HasValue ? CheckMyStuffCategoryNames.ToDisplayName(category.Value) : "Store All") +
                ": moved " + result.ItemsMoved + " item(s) from " + result.StacksTouched + " stack(s) into " + result.ChestsUsed + " chest(s).";
            // The leftover note needs both eligible stacks and remaining stacks, so nothing is
            // added when nothing matched a chest.
            if (result.EligibleStacks > 0 && result.RemainingStacks > 0)
                s_statusText.text += " " + result.RemainingStacks + " stack(s) did not fit (matching chests full).";
            // Whatever MultiplayerNote returns is appended as is.
            s_statusText.text += result.MultiplayerNote();
        }

        private static void CloseUi()
        {
            // Closing the controller means the next Draw finds no active barrel and keeps the
            // panel hidden. The inventory is then hidden only if it is still visible.
            BarrelController.Close();
            HidePanel();
            if (InventoryGui.instance != null && InventoryGui.IsVisible())
                InventoryGui.instance.Hide();
        }

        private static Button FindNativeButtonTemplate(InventoryGui gui)
        {
            if (gui == null) return null;
            // Known inventory buttons are tried in this order, and the first one whose image has a
            // sprite wins.
            Button[] preferred = new Button[] {
                gui.m_takeAllButton, gui.m_stackAllButton, gui.m_dropButton, gui.m_craftButton, gui.m_tabCraft, gui.m_tabUpgrade
            };
            for (int index = 0; index < preferred.Length; ++index)
                if (IsUsableButtonTemplate(preferred[index])) return preferred[index];

            // The fallback also searches inactive children and takes the first usable button in
            // hierarchy order.
            Button[] fallback = gui.GetComponentsInChildren<Button>(true);
            for (int index = 0; index < fallback.Length; ++index)
                if (IsUsableButtonTemplate(fallback[index])) return fallback[index];
            return null;
        }

        private static bool IsUsableButtonTemplate(Button button)
        {
            if (button == null) return false;
            Image image = button.GetComponent<Image>();
            // A button with no image sprite would give copied buttons no visible art.
            return image != null && image.sprite != null;
        }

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
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button)) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            RectTransform rectTransform = go.GetComponent<RectTransform>();
            rectTransform.anchorMin = new Vector2(0.0f, 1.0f);
            rectTransform.anchorMax = new Vector2(0.0f, 1.0f);
            rectTransform.pivot = new Vector2(0.0f, 1.0f);
            rectTransform.anchoredPosition = anchoredPosition;
            rectTransform.sizeDelta = size;

            Image image = go.GetComponent<Image>();
            Image templateImage = template != null ? template.GetComponent<Image>() : null;
            // Image source order: the template's sprite and color, then the fallback image tinted
            // brown, then Unity's plain default image when both are missing.
            if (templateImage != null)
            {
                CopyImageStyle(templateImage, image);
                image.color = templateImage.color;
            }
            else if (fallbackImage != null)
            {
                CopyImageStyle(fallbackImage, image);
                image.color = new Color(0.44f, 0.30f, 0.20f, 0.96f);
            }

            Button button = go.GetComponent<Button>();
            button.targetGraphic = image;
            // Copying the transition, tints, sprite swaps and navigation makes hover and press
            // look like the inventory's own buttons.
            if (template != null)
            {
                button.transition = template.transition;
                button.colors = template.colors;
                button.spriteState = template.spriteState;
                button.navigation = template.navigation;
            }
            button.onClick.RemoveAllListeners();
            // The listener wraps the action, so each click calls whatever delegate was passed in.
            button.onClick.AddListener(() => action());

            // The label fills the whole button through stretched anchors and a zero size delta.
            // Auto-sizing shrinks long category names from 14 down to 9.
            TMP_Text text = CreateNativeText(font, rectTransform, name + "_Text", label, Vector2.zero, size, 14.0f, TextAlignmentOptions.Center, new Color(0.96f, 0.84f, 0.6f, 1.0f));
            RectTransform textRect = text.rectTransform;
            text.enableAutoSizing = true;
            text.fontSizeMin = 9.0f;
            text.fontSizeMax = 14.0f;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.pivot = new Vector2(0.5f, 0.5f);
            textRect.anchoredPosition = Vector2.zero;
            textRect.sizeDelta = Vector2.zero;
            return button;
        }

        private static TMP_Text CreateNativeText(TMP_FontAsset font, Transform parent, string name, string value, Vector2 anchoredPosition, Vector2 size, float fontSize, TextAlignmentOptions alignment, Color color)
        {
            // Configure the TMP text before activation so its Awake cannot use a missing/default font.
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer));
            go.SetActive(false);
            TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
            text.font = font;
            go.layer = parent.gameObject.layer;
            // Passing false keeps the local layout values instead of holding the world position
            // under the new parent.
            go.transform.SetParent(parent, false);
            go.SetActive(true);
            RectTransform rectTransform = go.GetComponent<RectTransform>();
            rectTransform.anchorMin = new Vector2(0.0f, 1.0f);
            rectTransform.anchorMax = new Vector2(0.0f, 1.0f);
            rectTransform.pivot = new Vector2(0.0f, 1.0f);
            rectTransform.anchoredPosition = anchoredPosition;
            rectTransform.sizeDelta = size;
            text.text = value;
            // The font is set again after activation along with the other text settings.
            text.font = font;
            text.fontSize = fontSize;
            text.alignment = alignment;
            text.color = color;
            text.raycastTarget = false;
            // Text too long for its rect ends in an ellipsis rather than spilling past it.
            text.overflowMode = TextOverflowModes.Ellipsis;
            return text;
        }

        private static TMP_FontAsset FindFont(InventoryGui gui, string fontName)
        {
            if (gui == null) return null;
            // Includes inactive texts and returns the first exact, case-sensitive name match in
            // hierarchy order.
            TMP_Text[] texts = gui.GetComponentsInChildren<TMP_Text>(true);
            for (int index = 0; index < texts.Length; ++index)
            {
                TMP_Text text = texts[index];
                if (text != null && text.font != null && string.Equals(text.font.name, fontName, StringComparison.Ordinal)) return text.font;
            }
            return null;
        }

        private static TMP_FontAsset FindFontContaining(InventoryGui gui, string part)
        {
            if (gui == null) return null;
            TMP_Text[] texts = gui.GetComponentsInChildren<TMP_Text>(true);
            for (int index = 0; index < texts.Length; ++index)
            {
                TMP_Text text = texts[index];
                // Case-insensitive substring match. The first hit in hierarchy order wins.
                if (text != null && text.font != null && text.font.name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0) return text.font;
            }
            return null;
        }

        private static TMP_FontAsset FindAnyNativeFont(InventoryGui gui)
        {
            if (gui == null) return null;
            TMP_Text[] texts = gui.GetComponentsInChildren<TMP_Text>(true);
            for (int index = 0; index < texts.Length; ++index)
            {
                TMP_Text text = texts[index];
                // The last fallback is any font used anywhere under the inventory GUI.
                if (text != null && text.font != null) return text.font;
            }
            return null;
        }

        private static GameObject CreateImage(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image)) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            return go;
        }

        private static void CopyImageStyle(Image source, Image destination)
        {
            // Copies the sprite, slicing and material but not the color, so every caller sets the
            // color itself afterwards.
            if (source == null || destination == null) return;
            destination.sprite = source.sprite;
            destination.overrideSprite = source.overrideSprite;
            destination.type = source.type;
            destination.preserveAspect = source.preserveAspect;
            destination.fillCenter = source.fillCenter;
            destination.material = source.material;
            destination.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
        }

        private static void SetLayerRecursively(GameObject root, int layer)
        {
            if (root == null) return;
            root.layer = layer;
            Transform transform = root.transform;
            for (int index = 0; index < transform.childCount; ++index) SetLayerRecursively(transform.GetChild(index).gameObject, layer);
        }

        private static void HidePanel()
        {
            // Clearing this makes the next Draw that shows the panel reset the status line. The
            // confirm dialog is also closed, so it never reappears by itself.
            s_lastController = null;
            HideConfirm();
            if (s_panel != null && s_panel.activeSelf) s_panel.SetActive(false);
        }

        private static void LogCreateFailure(string message)
        {
            // Skipped after the first warning until a successful build clears the flag, and
            // skipped while the logger is not yet set.
            if (s_createFailureLogged || CheckMyStuffPlugin.Log == null) return;
            CheckMyStuffPlugin.Log.LogWarning("CheckMyStuff native barrel UI could not initialize: " + message);
            s_createFailureLogged = true;
        }
    }
}
