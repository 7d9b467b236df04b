/*
 * Shows a barrel panel in place of the inventory's container panel and uses it to store the
 * player's bag items into labeled chests. The panel is built once, lazily, by reusing the
 * inventory GUI's own sprites, fonts and buttons. Draw runs every frame and closes the barrel when
 * the local player or GUI is missing, the inventory is hidden, a container is open, or the player
 * is more than five units away. Category buttons call SortingEngine directly, while Store All
 * first counts storable items and asks for confirmation. All state is static: one panel, one
 * confirmation overlay, one status line, and the last barrel shown.
 */
using System;
using CheckMyStuff.Barrel;
using CheckMyStuff.Classification;
using CheckMyStuff.Routing;
using TextMeshProUGUI = TMPro.TextMeshProUGUI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CheckMyStuff.UI
{
    public static class BarrelUi
    {
        /// <summary>
        /// Fixed panel size; only the anchors and position follow the container panel.
        /// </summary>
        private const float PanelWidth = 360f;
        private const float PanelHeight = 454f;
        /// <summary>
        /// The same limit appears in RouteCategory as the squared value 25.
        /// </summary>
        private const float MaxUseDistance = 5f;

        /// <summary>
        /// Remains null until TryCreatePanel succeeds; after that one panel is reused for every
        /// barrel.
        /// </summary>
        private static GameObject s_panel;
        private static RectTransform s_panelRect;
        private static GameObject s_confirmRoot;
        private static TMP_Text s_confirmText;
        private static TMP_Text s_statusText;
        /// <summary>
        /// Compared by reference so the status line resets when a different barrel becomes active;
        /// HidePanel clears it, so reopening the same barrel also resets the status.
        /// </summary>
        private static BarrelController s_lastController;
        /// <summary>
        /// Lets a failed panel build log its warning only once, until a build succeeds.
        /// </summary>
        private static bool s_createFailureLogged;

        public static void Draw()
        {
            BarrelController controller = BarrelController.Active;
            InventoryGui gui = InventoryGui.instance;
            // With no active barrel there is nothing to close, so the panel is only hidden.
            if (controller == null)
            {
                HidePanel();
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null || gui == null)
            {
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
            if (gui.IsContainerOpen())
            {
                BarrelController.Close();
                HidePanel();
                return;
            }
            // CloseUi also hides the inventory. For example, 5.2 units away closes everything,
            // while exactly 5 stays open.
            if (Vector3.Distance(player.transform.position, controller.transform.position) > MaxUseDistance)
            {
                CloseUi();
                return;
            }
            if (s_panel == null)
            {
                // Creation is retried every frame until it succeeds; on failure nothing is shown.
                if (!TryCreatePanel(gui))
                {
                    return;
                }
            }
            if (!ReferenceEquals(controller, s_lastController))
            {
                s_lastController = controller;
                if (s_statusText != null) s_statusText.text = "Choose Store All or a category to store bag items.";
            }

            // Position is re-copied every frame so the panel follows any change to the container
            // rect before it is shown.
            SyncPanelPosition(gui);
            if (!s_panel.activeSelf)
            {
                s_panel.SetActive(true);
            }
        }

        /// <summary>
        /// Needs the GUI's container and player panels; the player panel's "Bkg" image and at least
        /// one font are required. The "sunken" image and the button template are optional.
        /// </summary>
        private static bool TryCreatePanel(InventoryGui gui)
        {
            if (gui == null || gui.m_container == null || gui.m_player == null)
            {
                LogCreateFailure("InventoryGui container/player panel unavailable.");
                return false;
            }

            RectTransform container = gui.m_container;
            RectTransform player = gui.m_player;
            Transform playerBackgroundTransform = player.Find("Bkg");
            Image playerBackground = playerBackgroundTransform != null
                ? playerBackgroundTransform.GetComponent<Image>() : null;
            Transform playerSunkenTransform = player.Find("sunken");
            Image playerSunken = playerSunkenTransform != null
                ? playerSunkenTransform.GetComponent<Image>() : null;
            TMP_FontAsset titleFont = FindFont(gui, "Valheim-Norsebold");
            TMP_FontAsset bodyFont = FindFont(gui, "Valheim-AveriaSansLibre");
            // The first font found anywhere under the GUI stands in for either named font that is
            // missing.
            TMP_FontAsset fallbackFont = FindAnyNativeFont(gui);
            if (titleFont == null) titleFont = fallbackFont;
            if (bodyFont == null) bodyFont = fallbackFont;
            // May be null; buttons then fall back to the background image style with a fixed tint.
            Button nativeButtonTemplate = FindNativeButtonTemplate(gui);

            // A missing button template is logged for information only and does not stop creation.
            if (playerBackground == null || titleFont == null || bodyFont == null)
            {
                LogCreateFailure("Native barrel UI assets unavailable: background=" + (playerBackground != null) + " titleFont=" + (titleFont != null) + " bodyFont=" + (bodyFont != null) + " button=" + (nativeButtonTemplate != null));
                return false;
            }

            GameObject root = new GameObject(
                "CheckMyStuffBarrelPanel", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            root.transform.SetParent(container.parent, false);
            // Placed right after the container so it draws above it. The clamp keeps the index
            // within the parent's children, which now include the new root.
            root.transform.SetSiblingIndex(Mathf.Min(container.GetSiblingIndex() + 1, container.parent.childCount - 1));
            // At this point the root has no children; the elements added later inherit the
            // parent's layer when they are created.
            SetLayerRecursively(root, gui.gameObject.layer);
            RectTransform rootRect = root.GetComponent<RectTransform>();
            rootRect.anchorMin = container.anchorMin;
            rootRect.anchorMax = container.anchorMax;
            rootRect.pivot = container.pivot;
            rootRect.anchoredPosition = container.anchoredPosition;
            rootRect.sizeDelta = new Vector2(PanelWidth, PanelHeight);

            Image rootImage = root.GetComponent<Image>();
            CopyImageStyle(playerBackground, rootImage);
            // CopyImageStyle does not copy color, so the tint is set here explicitly.
            rootImage.color = Color.white;
            rootImage.raycastTarget = true;

            if (playerSunken != null)
            {
                GameObject insetObject = CreateImage("CheckMyStuffBarrelInset", rootRect);
                RectTransform insetRect = insetObject.GetComponent<RectTransform>();
                insetRect.anchorMin = new Vector2(0f, 1f);
                insetRect.anchorMax = new Vector2(0f, 1f);
                insetRect.pivot = new Vector2(0f, 1f);
                insetRect.anchoredPosition = new Vector2(10f, -44f);
                insetRect.sizeDelta = new Vector2(340f, 392f);
                Image insetImage = insetObject.GetComponent<Image>();
                CopyImageStyle(playerSunken, insetImage);
                insetImage.color = new Color(1f, 1f, 1f, 0.72f);
                // The inset is moved behind every other child and ignores raycasts, so it never
                // takes clicks meant for the panel.
                insetImage.raycastTarget = false;
                insetObject.transform.SetAsFirstSibling();
            }

            TMP_Text title = CreateNativeText(titleFont, rootRect, "CheckMyStuffBarrelTitle", "CHECKMYSTUFF",
                new Vector2(12f, -8f), new Vector2(336f, 30f), 25f, TextAlignmentOptions.Center,
                new Color(1f, 0.718f, 0.36f, 1f));
            Shadow titleShadow = title.gameObject.AddComponent<Shadow>();
            titleShadow.effectColor = new Color(0f, 0f, 0f, 0.78f);
            titleShadow.effectDistance = new Vector2(2f, -2f);
            CreateNativeText(bodyFont, rootRect, "CheckMyStuffBarrelSubtitle", "STORE BAG ITEMS BY CATEGORY",
                new Vector2(14f, -48f), new Vector2(332f, 26f), 13f, TextAlignmentOptions.Center,
                new Color(0.88f, 0.76f, 0.57f, 1f));

            CreateNativeButton(nativeButtonTemplate, playerBackground, bodyFont, rootRect, "CheckMyStuffStoreAll",
                "Store All", new Vector2(14f, -86f), new Vector2(163f, 36f), ConfirmStoreAll);

            CheckMyStuffCategory[] selectableCategories = CheckMyStuffCategoryNames.GetSelectableCategories();
            // Two-column grid, 169 apart horizontally and 44 apart vertically. Index 3, for
            // example, gives column 1 and row 1, which places the button at (183, -174).
            for (int index = 0; index < selectableCategories.Length; index++)
            {
                CheckMyStuffCategory category = selectableCategories[index];
                int column = index % 2;
                int row = index / 2;
                CheckMyStuffCategory capturedCategory = category;
                CreateNativeButton(nativeButtonTemplate, playerBackground, bodyFont, rootRect, "CheckMyStuffStore_" + category,
                    CheckMyStuffCategoryNames.ToDisplayName(category),
                    new Vector2(14f + column * 169f, -130f - row * 44f), new Vector2(163f, 36f),
                    () => RouteCategory(capturedCategory));
            }

            s_statusText = CreateNativeText(bodyFont, rootRect, "CheckMyStuffBarrelStatus",
                "Choose Store All or a category to store bag items.", new Vector2(14f, -320f), new Vector2(332f, 52f),
                12f, TextAlignmentOptions.Center, new Color(0.92f, 0.82f, 0.65f, 1f));
            CreateNativeButton(nativeButtonTemplate, playerBackground, bodyFont, rootRect, "CheckMyStuffBarrelClose",
                "Close", new Vector2(14f, -384f), new Vector2(332f, 38f), CloseUi);

            // Built after the buttons, so the overlay is the panel's last child and covers them.
            CreateConfirmDialog(rootRect, nativeButtonTemplate, playerBackground, playerSunken, titleFont, bodyFont);

            s_panel = root;
            s_panelRect = rootRect;
            // The panel starts inactive; Draw activates it after syncing its position.
            root.SetActive(false);
            // Cleared so a later failed rebuild would log again.
            s_createFailureLogged = false;
            if (CheckMyStuffPlugin.Log != null)
            {
                CheckMyStuffPlugin.Log.LogInfo("CheckMyStuff barrel UI initialized on the native Valheim inventory layer at the container-panel position.");
            }
            return true;
        }


        private static void SyncPanelPosition(InventoryGui gui)
        {
            if (gui == null || gui.m_container == null || s_panelRect == null)
            {
                return;
            }

            RectTransform container = gui.m_container;
            s_panelRect.anchorMin = container.anchorMin;
            s_panelRect.anchorMax = container.anchorMax;
            s_panelRect.pivot = container.pivot;
            s_panelRect.anchoredPosition = container.anchoredPosition;
            s_panelRect.sizeDelta = new Vector2(PanelWidth, PanelHeight);
        }

        /// <summary>
        /// Does nothing unless a barrel is active, a local player exists and the dialog was built.
        /// A count of zero or less shows a status message instead of the dialog.
        /// </summary>
        private static void ConfirmStoreAll()
        {
            BarrelController controller = BarrelController.Active;
            Player player = Player.m_localPlayer;
            if (controller == null || player == null || s_confirmRoot == null)
            {
                return;
            }

            int count = SortingEngine.CountStorable(player, controller.transform);
            if (count <= 0)
            {
                if (s_statusText != null) s_statusText.text = "Nothing to store: no bag items match an enabled labeled chest in range.";
                return;
            }
            // Singular form only for exactly one item, for example "store 1 item?" versus "store 3
            // items?".
            s_confirmText.text = "Are you sure you want to store " + count + " item" + (count == 1 ? "" : "s") + "?";
            // Moved to the top again so it covers every sibling.
            s_confirmRoot.transform.SetAsLastSibling();
            s_confirmRoot.SetActive(true);
        }

        private static void HideConfirm()
        {
            if (s_confirmRoot != null && s_confirmRoot.activeSelf)
            {
                s_confirmRoot.SetActive(false);
            }
        }

        private static void CreateConfirmDialog(RectTransform panelRect, Button buttonTemplate, Image backgroundSource,
            Image sunkenSource, TMP_FontAsset titleFont, TMP_FontAsset bodyFont)
        {
            // The overlay stretches over the whole panel and takes raycasts, so while it is shown
            // the panel buttons underneath cannot be clicked.
            GameObject overlay = CreateImage("CheckMyStuffConfirm", panelRect);
            RectTransform overlayRect = overlay.GetComponent<RectTransform>();
            overlayRect.anchorMin = Vector2.zero;
            overlayRect.anchorMax = Vector2.one;
            overlayRect.pivot = new Vector2(0.5f, 0.5f);
            overlayRect.anchoredPosition = Vector2.zero;
            overlayRect.sizeDelta = Vector2.zero;
            Image overlayImage = overlay.GetComponent<Image>();
            overlayImage.color = new Color(0f, 0f, 0f, 0.6f);
            overlayImage.raycastTarget = true;

            GameObject boxObject = CreateImage("CheckMyStuffConfirmBox", overlayRect);
            RectTransform boxRect = boxObject.GetComponent<RectTransform>();
            boxRect.anchorMin = new Vector2(0f, 1f);
            boxRect.anchorMax = new Vector2(0f, 1f);
            boxRect.pivot = new Vector2(0f, 1f);
            boxRect.anchoredPosition = new Vector2(20f, -140f);
            boxRect.sizeDelta = new Vector2(320f, 170f);
            Image boxImage = boxObject.GetComponent<Image>();
            // Uses the sunken style when it exists, otherwise the panel background.
            CopyImageStyle(sunkenSource != null ? sunkenSource : backgroundSource, boxImage);
            boxImage.color = Color.white;
            boxImage.raycastTarget = true;

            CreateNativeText(titleFont, boxRect, "CheckMyStuffConfirmTitle", "Store All", new Vector2(10f, -10f),
                new Vector2(300f, 30f), 20f, TextAlignmentOptions.Center,
                new Color(1f, 0.718f, 0.36f, 1f));
            s_confirmText = CreateNativeText(bodyFont, boxRect, "CheckMyStuffConfirmText", string.Empty,
                new Vector2(10f, -46f), new Vector2(300f, 52f), 15f, TextAlignmentOptions.Center,
                new Color(0.92f, 0.82f, 0.65f, 1f));
            CreateNativeButton(buttonTemplate, backgroundSource, bodyFont, boxRect, "CheckMyStuffConfirmYes",
                "Yes", new Vector2(14f, -112f), new Vector2(140f, 40f), () => { HideConfirm(); RouteCategory(null); });
            CreateNativeButton(buttonTemplate, backgroundSource, bodyFont, boxRect, "CheckMyStuffConfirmNo",
                "No", new Vector2(166f, -112f), new Vector2(140f, 40f), HideConfirm);
            s_confirmRoot = overlay;
            overlay.SetActive(false);
        }

        private static void RouteCategory(CheckMyStuffCategory? category)
        {
            BarrelController controller = BarrelController.Active;
            Player player = Player.m_localPlayer;
            // The conditions are checked again at click time, since the state may have changed
            // after the last Draw. 25 is the squared form of the 5-unit limit, and the area access
            // check must pass at the barrel's position.
            if (controller == null || player == null || !InventoryGui.IsVisible() || InventoryGui.instance == null ||
                InventoryGui.instance.IsContainerOpen() ||
                (player.transform.position - controller.transform.position).sqrMagnitude > 25f ||
                !PrivateArea.CheckAccess(controller.transform.position, 0f, false, false))
            {
                return;
            }

            // Sorts one category when a value is given, otherwise all bag items.
            SortingResult result = category.HasValue
                ? SortingEngine.SortCategory(player, controller.transform, category.Value)
                : SortingEngine.SortAll(player, controller.transform);
            if (s_statusText == null)
            {
                return;
            }
            // For example: "Store All: moved 12 item(s) from 3 stack(s) into 2 chest(s)."
            s_statusText.text = (category.HasValue ? CheckMyStuffCategoryNames.ToDisplayName(category.Value) : "Store All")
                + ": moved " + result.ItemsMoved + " item(s) from " + result.StacksTouched
                + " stack(s) into " + result.ChestsUsed + " chest(s).";
            // The "did not fit" note appears only when some stacks were eligible and some were
            // left over.
            if (result.EligibleStacks > 0 && result.RemainingStacks > 0)
            {
                s_statusText.text += " " + result.RemainingStacks + " stack(s) did not fit (matching chests full).";
            }
        }


        /// <summary>
        /// Closing the barrel also closes the inventory when it is visible.
        /// </summary>
        private static void CloseUi()
        {
            BarrelController.Close();
            HidePanel();
            if (InventoryGui.instance != null && InventoryGui.IsVisible())
            {
                InventoryGui.instance.Hide();
            }
        }

        private static Button FindNativeButtonTemplate(InventoryGui gui)
        {
            if (gui == null)
            {
                return null;
            }

            // Known vanilla buttons are tried in this order before searching the whole GUI.
            Button[] standardButtons = new Button[]
            {
                gui.m_takeAllButton,
                gui.m_stackAllButton,
                gui.m_dropButton,
                gui.m_craftButton,
                gui.m_tabCraft,
                gui.m_tabUpgrade
            };
            for (int index = 0; index < standardButtons.Length; index++)
            {
                if (IsUsableButtonTemplate(standardButtons[index]))
                {
                    return standardButtons[index];
                }
            }

            // The search includes inactive children; the first button with a sprite wins.
            Button[] allButtons = gui.GetComponentsInChildren<Button>(true);
            for (int index = 0; index < allButtons.Length; index++)
            {
                if (IsUsableButtonTemplate(allButtons[index]))
                {
                    return allButtons[index];
                }
            }
            return null;
        }

        /// <summary>
        /// A usable button has an Image with a sprite to copy.
        /// </summary>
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
        /// Builds a button anchored at its top-left corner. It takes its sprite and color from the
        /// template when the template has an Image, otherwise the fallback style with a brown tint.
        /// With neither, it keeps a default Image. Transition, colors, sprite state and navigation
        /// are copied only when a template exists.
        /// </summary>
        private static Button CreateNativeButton(Button template, Image fallbackImage, TMP_FontAsset font,
            Transform parent, string name, string label, Vector2 anchoredPosition, Vector2 size, Action action)
        {
            GameObject buttonObject = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button))
            {
                layer = parent.gameObject.layer
            };
            RectTransform rect = buttonObject.GetComponent<RectTransform>();
            buttonObject.transform.SetParent(parent, false);
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = anchoredPosition;
            rect.sizeDelta = size;

            Image destinationImage = buttonObject.GetComponent<Image>();
            Image sourceImage = template != null ? template.GetComponent<Image>() : null;
            if (sourceImage != null)
            {
                CopyImageStyle(sourceImage, destinationImage);
                destinationImage.color = sourceImage.color;
            }
            else if (fallbackImage != null)
            {
                CopyImageStyle(fallbackImage, destinationImage);
                destinationImage.color = new Color(0.44f, 0.30f, 0.20f, 0.96f);
            }
            Button destinationButton = buttonObject.GetComponent<Button>();
            destinationButton.targetGraphic = destinationImage;
            if (template != null)
            {
                destinationButton.transition = template.transition;
                destinationButton.colors = template.colors;
                destinationButton.spriteState = template.spriteState;
                destinationButton.navigation = template.navigation;
            }
            destinationButton.onClick.RemoveAllListeners();
            // The action is wrapped so the click event calls the delegate passed in.
            destinationButton.onClick.AddListener(() => action());

            TMP_Text text = CreateNativeText(font, rect, name + "_Text", label, Vector2.zero, size, 14f,
                TextAlignmentOptions.Center, new Color(0.96f, 0.84f, 0.60f, 1f));
            // The label fills the whole button and auto-sizes between 9 and 14 points.
            RectTransform textRect = text.rectTransform;
            text.enableAutoSizing = true;
            text.fontSizeMin = 9f;
            text.fontSizeMax = 14f;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.pivot = new Vector2(0.5f, 0.5f);
            textRect.anchoredPosition = Vector2.zero;
            textRect.sizeDelta = Vector2.zero;
            return destinationButton;
        }

        /// <summary>
        /// Text is anchored at its top-left corner and ignores raycasts so it never blocks clicks.
        /// Text that overflows ends with an ellipsis.
        /// </summary>
        private static TMP_Text CreateNativeText(TMP_FontAsset font, Transform parent, string name, string value,
            Vector2 anchoredPosition, Vector2 size, float fontSize, TextAlignmentOptions alignment, Color color)
        {
            GameObject textObject = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI))
            {
                layer = parent.gameObject.layer
            };
            textObject.transform.SetParent(parent, false);
            RectTransform rect = textObject.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = anchoredPosition;
            rect.sizeDelta = size;
            TextMeshProUGUI text = textObject.GetComponent<TextMeshProUGUI>();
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
        /// Returns the first font asset, active or inactive, whose name matches exactly under an
        /// ordinal comparison, or null.
        /// </summary>
        private static TMP_FontAsset FindFont(InventoryGui gui, string fontName)
        {
            if (gui == null)
                return null;

            TMP_Text[] texts = gui.GetComponentsInChildren<TMP_Text>(true);
            for (int index = 0; index < texts.Length; index++)
            {
                if (texts[index] != null && texts[index].font != null &&
                    string.Equals(texts[index].font.name, fontName, StringComparison.Ordinal))
                    return texts[index].font;
            }
            return null;
        }

        private static TMP_FontAsset FindAnyNativeFont(InventoryGui gui)
        {
            if (gui == null)
                return null;

            TMP_Text[] texts = gui.GetComponentsInChildren<TMP_Text>(true);
            for (int index = 0; index < texts.Length; index++)
            {
                if (texts[index] != null && texts[index].font != null)
                    return texts[index].font;
            }
            return null;
        }

        private static GameObject CreateImage(string name, Transform parent)
        {
            GameObject image = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image))
            {
                layer = parent.gameObject.layer
            };
            image.transform.SetParent(parent, false);
            return image;
        }

        /// <summary>
        /// Copies only the sprite and rendering settings; color and raycast settings are left to
        /// the caller.
        /// </summary>
        private static void CopyImageStyle(Image source, Image destination)
        {
            if (source == null || destination == null)
                return;

            destination.sprite = source.sprite;
            destination.overrideSprite = source.overrideSprite;
            destination.type = source.type;
            destination.preserveAspect = source.preserveAspect;
            destination.fillCenter = source.fillCenter;
            destination.material = source.material;
            destination.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
        }

        /// <summary>
        /// Applies the layer depth-first to the object and all of its descendants.
        /// </summary>
        private static void SetLayerRecursively(GameObject root, int layer)
        {
            if (root == null) return;
            root.layer = layer;
            Transform transform = root.transform;
            for (int index = 0; index < transform.childCount; index++)
            {
                SetLayerRecursively(transform.GetChild(index).gameObject, layer);
            }
        }

        /// <summary>
        /// Also hides the confirmation dialog and forgets the last barrel, so the next opening
        /// starts with the default status text.
        /// </summary>
        private static void HidePanel()
        {
            s_lastController = null;
            HideConfirm();
            if (s_panel != null && s_panel.activeSelf)
            {
                s_panel.SetActive(false);
            }
        }

        /// <summary>
        /// Logs only the first failure until a successful build clears the flag.
        /// </summary>
        private static void LogCreateFailure(string message)
        {
            if (s_createFailureLogged || CheckMyStuffPlugin.Log == null)
                return;

            CheckMyStuffPlugin.Log.LogWarning("CheckMyStuff native barrel UI could not initialize: " + message);
            s_createFailureLogged = true;
        }
    }
}
