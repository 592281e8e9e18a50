/*
 * Builds and maintains a small panel beside the open container in the inventory screen. The panel
 * holds a button that toggles the nearby-storage mode and a text field that edits the storage
 * radius. Each Update call receives the current InventoryGui and first discards widgets built for
 * a different gui. It then hides the panel when the feature is off, no chest is open or the
 * container is inactive. Otherwise it creates the widgets once and refreshes their text, tooltips
 * and layout. Create fills the static fields that Update, CommitRadius and Position read, and
 * Cleanup destroys the widgets and clears the references.
 */
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InventoryTweaks
{
    internal static class NearbyStorageUi
    {
        /// <summary>
        /// The gui the widgets were built for. Passing a different gui to Update forces Cleanup and
        /// a rebuild.
        /// </summary>
        private static InventoryGui owner;
        /// <summary>
        /// Parent of both widgets, placed under the container. Update checks whether it exists to
        /// decide if Create must run.
        /// </summary>
        private static GameObject root;
        private static Button modeButton;
        private static TMP_Text modeText;
        private static TMP_InputField radiusInput;
        private static UITooltip modeTip;
        private static UITooltip radiusTip;

        internal static void Update(InventoryGui gui)
        {
            // Both checks use Unity's object-to-bool conversion, so destroyed objects count as
            // missing as well as null ones.
            if (!gui || !gui.m_container)
            {
                return;
            }

            if (owner != gui)
            {
                // Cleanup nulls root, so the visible branch below rebuilds everything under the
                // new gui.
                Cleanup();
            }

            bool visible =
                NearbyStorage.Enabled.Value &&
                NearbyStorage.OpenChest(gui) &&
                gui.m_container.gameObject.activeSelf;
            if (!visible)
            {
                // The panel is only deactivated, not destroyed, so the same widgets come back when
                // it is visible again.
                if (root)
                {
                    root.SetActive(false);
                }
                return;
            }

            if (!root)
            {
                Create(gui);
            }

            root.SetActive(true);
            // Labels and tooltips are reassigned on every visible call, so a mode change made
            // elsewhere shows on the button without a rebuild.
            modeText.text = ModText.StorageMode(NearbyStorage.Mode.Value);
            modeTip.m_topic = ModText.StorageModeTitle;
            modeTip.m_text = ModText.StorageModeHint;
            radiusTip.m_topic = ModText.StorageRadiusTitle;
            radiusTip.m_text = ModText.StorageRadiusHint;
            // The field is not rewritten while it has focus, so the user's partial input survives.
            // "0.##" prints at most two decimals, for example 20 becomes "20" and 12.5 becomes
            // "12.5".
            if (!radiusInput.isFocused)
            {
                radiusInput.SetTextWithoutNotify(StorageTransferRules.NormalizeRadius(NearbyStorage.Radius.Value)
                    .ToString("0.##", CultureInfo.InvariantCulture));
            }

            Position();
        }

        /// <summary>
        /// Copies the stack-all button's image, colors and text so the new controls match it. The
        /// radius field then copies the mode button's image and label in turn.
        /// </summary>
        private static void Create(InventoryGui gui)
        {
            owner = gui;
            root = new GameObject("InventoryTweaks_NearbyStorage", typeof(RectTransform));
            root.transform.SetParent(gui.m_container, false);

            Button source = gui.m_stackAllButton;
            GameObject modeObject = new GameObject("InventoryTweaks_StorageMode",
                typeof(RectTransform), typeof(Image), typeof(InventoryActionButton));
            modeObject.transform.SetParent(root.transform, false);
            Image modeImage = modeObject.GetComponent<Image>();
            Image sourceImage = source.targetGraphic as Image;
            if (sourceImage)
            {
                modeImage.sprite = sourceImage.sprite;
                modeImage.type = sourceImage.type;
                modeImage.color = sourceImage.color;
                modeImage.material = sourceImage.material;
                modeImage.pixelsPerUnitMultiplier = sourceImage.pixelsPerUnitMultiplier;
            }

            ColorBlock colors = source.colors;
            SpriteState spriteState = source.spriteState;
            InventoryActionButton mode = modeObject.GetComponent<InventoryActionButton>();
            mode.targetGraphic = modeImage;
            mode.colors = colors;
            mode.spriteState = spriteState;
            // An Animation transition becomes ColorTint; any other transition type is kept as is.
            mode.transition = source.transition == Selectable.Transition.Animation
                ? Selectable.Transition.ColorTint : source.transition;
            mode.Command = InventoryButtonAction.ToggleNearbyStorageMode;
            Navigation navigation = mode.navigation;
            // With navigation off, keyboard or gamepad focus does not move onto the button. The
            // same struct is reused for the radius field below.
            navigation.mode = Navigation.Mode.None;
            mode.navigation = navigation;
            modeButton = mode;

            // The label is a copy of the source button's text, including an inactive one. It is
            // stretched over the button with a 4 by 2 pixel inset and does not catch raycasts, so
            // clicks reach the button.
            modeText = Object.Instantiate(source.GetComponentInChildren<TMP_Text>(true), modeObject.transform, false);
            RectTransform modeTextRect = (RectTransform)modeText.transform;
            modeTextRect.anchorMin = Vector2.zero;
            modeTextRect.anchorMax = Vector2.one;
            modeTextRect.offsetMin = new Vector2(4f, 2f);
            modeTextRect.offsetMax = new Vector2(-4f, -2f);
            modeText.enableAutoSizing = true;
            modeText.fontSizeMin = 10f;
            modeText.fontSizeMax = 15f;
            modeText.raycastTarget = false;
            modeTip = modeButton.gameObject.AddComponent<UITooltip>();
            InventoryUi.ConfigureTooltip(modeTip, gui, source);

            GameObject radiusObject = new GameObject("InventoryTweaks_StorageRadius",
                typeof(RectTransform), typeof(Image));
            // The object stays inactive while the input field and its parts are attached. It is
            // enabled at the end, once the viewport and text component are assigned.
            radiusObject.SetActive(false);
            radiusObject.transform.SetParent(root.transform, false);
            Image radiusImage = radiusObject.GetComponent<Image>();
            if (modeImage)
            {
                radiusImage.sprite = modeImage.sprite;
                radiusImage.type = modeImage.type;
                radiusImage.color = modeImage.color;
                radiusImage.material = modeImage.material;
                radiusImage.pixelsPerUnitMultiplier = modeImage.pixelsPerUnitMultiplier;
            }

            radiusInput = radiusObject.AddComponent<TMP_InputField>();
            radiusInput.targetGraphic = radiusImage;
            radiusInput.colors = colors;
            radiusInput.navigation = navigation;

            // RectMask2D clips the typed value to the field, inset 6 by 3 pixels.
            GameObject viewport = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D));
            viewport.transform.SetParent(radiusObject.transform, false);
            RectTransform viewportRect = (RectTransform)viewport.transform;
            viewportRect.anchorMin = Vector2.zero;
            viewportRect.anchorMax = Vector2.one;
            viewportRect.offsetMin = new Vector2(6f, 3f);
            viewportRect.offsetMax = new Vector2(-6f, -3f);
            // Copy of the mode label, set to a fixed white size-15 font so the radius does not
            // auto-size.
            TMP_Text radiusValue = Object.Instantiate(modeText, viewport.transform, false);
            radiusValue.name = "Value";
            radiusValue.enableAutoSizing = false;
            radiusValue.fontSize = 15f;
            radiusValue.color = Color.white;
            radiusValue.alignment = TextAlignmentOptions.Center;
            radiusValue.raycastTarget = false;
            RectTransform valueRect = (RectTransform)radiusValue.transform;
            valueRect.anchorMin = Vector2.zero;
            valueRect.anchorMax = Vector2.one;
            valueRect.offsetMin = valueRect.offsetMax = Vector2.zero;
            radiusInput.textViewport = viewportRect;
            radiusInput.textComponent = radiusValue;
            radiusInput.lineType = TMP_InputField.LineType.SingleLine;
            // At most seven characters can be typed, for example "1234.56".
            radiusInput.characterLimit = 7;
            radiusInput.customCaretColor = true;
            radiusInput.caretColor = Color.white;
            // The value is committed only when editing ends, not on every keystroke.
            radiusInput.onEndEdit.AddListener(CommitRadius);
            radiusTip = radiusObject.AddComponent<UITooltip>();
            InventoryUi.ConfigureTooltip(radiusTip, gui, source);
            radiusObject.SetActive(true);
        }

        /// <summary>
        /// Parses the text and, on success, stores the radius and saves the plugin config. In every
        /// case the field is rewritten from the stored setting, so rejected input reverts to the
        /// previous radius.
        /// </summary>
        private static void CommitRadius(string text)
        {
            float value;
            if (StorageTransferRules.TryReadRadius(text, out value))
            {
                NearbyStorage.Radius.Value = value;
                InventoryTweaksPlugin.Instance.Config.Save();
            }
            radiusInput.SetTextWithoutNotify(StorageTransferRules.NormalizeRadius(NearbyStorage.Radius.Value)
                .ToString("0.##", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Root is anchored at the container's top-right corner with its own top-left as pivot,
        /// which puts it 8 pixels right of the container and 8 pixels below its top edge. The 68
        /// pixel height is the 30 pixel button, an 8 pixel gap and the 30 pixel field, which starts
        /// 38 pixels down.
        /// </summary>
        private static void Position()
        {
            RectTransform rect = (RectTransform)root.transform;
            rect.anchorMin = rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(8f, -8f);
            rect.sizeDelta = new Vector2(70f, 68f);

            Place((RectTransform)modeButton.transform, Vector2.zero, 70f, 30f);
            Place((RectTransform)radiusInput.transform, new Vector2(0f, -38f), 70f, 30f);
        }

        /// <summary>
        /// Pins the child's top-left corner to the parent's top-left corner, offset by position.
        /// </summary>
        private static void Place(RectTransform rect, Vector2 position, float width, float height)
        {
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// Object.Destroy also removes the child widgets. The references are nulled at once, so a
        /// later Update sees root as missing even before Unity finishes the destroy.
        /// </summary>
        internal static void Cleanup()
        {
            if (root)
            {
                Object.Destroy(root);
            }
            root = null;
            owner = null;
            modeButton = null;
            radiusInput = null;
        }
    }
}
