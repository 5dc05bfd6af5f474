// Stand-in for the game's UI prefabs: builds its label/icon buttons, toggles, drop-downs and texts with the game's components (the game is not available here).
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DiceKingdoms.Interface
{
    public static class GameControls
    {
        public const int UiLayer = 5;

        public static RectTransform Rect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform)) { layer = UiLayer };
            var rt = go.GetComponent<RectTransform>();
            if (parent != null) rt.SetParent(parent, false);
            return rt;
        }

        public static RectTransform Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            return rt;
        }

        // A horizontal or vertical layout group that does not stretch its children (and sizes them only when asked).
        public static T Layout<T>(GameObject go, float spacing, TextAnchor alignment = TextAnchor.UpperLeft, bool controlSize = false)
            where T : HorizontalOrVerticalLayoutGroup
        {
            var group = go.AddComponent<T>();
            group.childAlignment = alignment;
            group.spacing = spacing;
            group.childControlWidth = group.childControlHeight = controlSize;
            group.childForceExpandWidth = group.childForceExpandHeight = false;
            return group;
        }

        public static Image AddImage(GameObject go, string sprite)
        {
            var image = go.AddComponent<Image>();
            image.sprite = GameSprites.Get(sprite);
            image.type = Image.Type.Sliced;
            return image;
        }

        public static TextMeshProUGUI PlainText(Transform parent, string name, string text, float fontSize)
        {
            var rt = Rect(name, parent);
            var tmp = rt.gameObject.AddComponent<TextMeshProUGUI>();
            tmp.font = GameSprites.Font;
            tmp.fontSharedMaterial = GameSprites.FontShadow;
            tmp.fontSize = fontSize;
            tmp.color = new Color(0.969f, 0.940f, 0.893f, 1f);
            tmp.raycastTarget = false;
            tmp.text = text ?? string.Empty;
            return tmp;
        }

        public static Label Text(Transform parent, string name, string text, float fontSize)
        {
            var tmp = PlainText(parent, name, text, fontSize);
            var label = tmp.gameObject.AddComponent<Label>();
            label.visual = tmp;
            label.Text = new StructuredText(text);
            return label;
        }

        // The game's text button: "<name>" [Image, Button, BaseButton, ButtonLabel, HasToolTip] / "Top" / "Label".
        public static GameObject LabelButton(Transform parent, string name, string text, System.Action click, string tooltip = null)
        {
            var go = ButtonBase(parent, name, new Vector2(160f, 32f), 1, tooltip);
            var top = Stretch(Rect("Top", go.transform));
            var label = Text(top, "Label", text, 18f);
            Stretch(label.GetComponent<RectTransform>());
            label.visual.alignment = TextAlignmentOptions.Center;
            go.AddComponent<ButtonLabel>().label = label;
            Wire(go, click);
            return go;
        }

        // The game's icon button: "<name>" [Image, Button, BaseButton, ButtonIcon, HasToolTip] / "Top" / "Icon" [Image].
        public static GameObject IconButton(Transform parent, string name, Sprite icon, string tooltip, System.Action click)
        {
            var go = ButtonBase(parent, name, new Vector2(40f, 40f), 2, tooltip);
            var top = Stretch(Rect("Top", go.transform));
            var iconRect = Rect("Icon", top);
            iconRect.sizeDelta = new Vector2(28f, 28f);
            var image = iconRect.gameObject.AddComponent<Image>();
            image.preserveAspect = true;
            image.raycastTarget = false;
            var buttonIcon = go.AddComponent<ButtonIcon>();
            buttonIcon.image = image;
            buttonIcon.Icon = icon;
            Wire(go, click);
            return go;
        }

        public static Toggle Toggle(Transform parent, string name, bool value)
        {
            var rt = Rect(name, parent);
            rt.sizeDelta = new Vector2(32f, 32f);
            AddImage(rt.gameObject, "Button-1-Ready");
            var check = Rect("Checkmark", rt);
            Stretch(check);
            var checkImage = AddImage(check.gameObject, "Misc-Check");
            checkImage.type = Image.Type.Simple;
            checkImage.raycastTarget = false;
            var toggle = rt.gameObject.AddComponent<Toggle>();
            toggle.checkmark = check.gameObject;
            toggle.Value = value;
            return toggle;
        }

        // "<name>" [Image, TMP_Dropdown, Dropdown] / "Label", "Arrow", "Template" (inactive) / "Viewport" / "Content" / "Item" [Toggle] / "Item Label".
        public static Dropdown Dropdown(Transform parent, string name)
        {
            var rt = Rect(name, parent);
            rt.sizeDelta = new Vector2(220f, 32f);
            var face = AddImage(rt.gameObject, "Button-1-Ready");
            var caption = PlainText(rt, "Label", string.Empty, 16f);
            caption.alignment = TextAlignmentOptions.MidlineLeft;
            var captionRect = Stretch(caption.rectTransform);
            captionRect.offsetMin = new Vector2(10f, 0f);
            captionRect.offsetMax = new Vector2(-30f, 0f);
            var arrow = Rect("Arrow", rt);
            arrow.anchorMin = arrow.anchorMax = new Vector2(1f, 0.5f);
            arrow.sizeDelta = new Vector2(20f, 20f);
            arrow.anchoredPosition = new Vector2(-16f, 0f);
            AddImage(arrow.gameObject, "Button-2-Ready").raycastTarget = false;

            var template = Rect("Template", rt);
            template.anchorMin = new Vector2(0f, 0f);
            template.anchorMax = new Vector2(1f, 0f);
            template.pivot = new Vector2(0.5f, 1f);
            template.sizeDelta = new Vector2(0f, 150f);
            AddImage(template.gameObject, "Background-4");
            var viewport = Stretch(Rect("Viewport", template));
            var content = Rect("Content", viewport);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.sizeDelta = new Vector2(0f, 28f);
            var item = Rect("Item", content);
            item.anchorMin = new Vector2(0f, 0.5f);
            item.anchorMax = new Vector2(1f, 0.5f);
            item.sizeDelta = new Vector2(0f, 28f);
            var itemFace = AddImage(item.gameObject, "Button-1-Hovered");
            var itemToggle = item.gameObject.AddComponent<UnityEngine.UI.Toggle>();
            itemToggle.targetGraphic = itemFace;
            var itemLabel = PlainText(item, "Item Label", string.Empty, 16f);
            Stretch(itemLabel.rectTransform).offsetMin = new Vector2(10f, 0f);
            template.gameObject.SetActive(false);

            var tmp = rt.gameObject.AddComponent<TMP_Dropdown>();
            tmp.targetGraphic = face;
            tmp.template = template;
            tmp.captionText = caption;
            tmp.itemText = itemLabel;
            var dropdown = rt.gameObject.AddComponent<Dropdown>();
            dropdown.dropdown = tmp;
            return dropdown;
        }

        private static GameObject ButtonBase(Transform parent, string name, Vector2 size, int variant, string tooltip)
        {
            var rt = Rect(name, parent);
            rt.sizeDelta = size;
            var go = rt.gameObject;
            var face = AddImage(go, $"Button-{variant}-Ready");
            var button = go.AddComponent<Button>();
            button.targetGraphic = face;
            button.transition = Selectable.Transition.SpriteSwap;
            button.spriteState = new SpriteState
            {
                highlightedSprite = GameSprites.Get($"Button-{variant}-Hovered"),
                pressedSprite = GameSprites.Get($"Button-{variant}-Pressed"),
                selectedSprite = GameSprites.Get($"Button-{variant}-Ready"),
                disabledSprite = GameSprites.Get($"Button-{variant}-Disabled"),
            };
            var game = go.AddComponent<BaseButton>();
            game.unityButton = button;
            game.audioSources = AudioSources.instance;
            game.hoverSound = GameSprites.HoverSound;
            game.clickSound = GameSprites.ClickSound;
            if (!string.IsNullOrWhiteSpace(tooltip)) go.AddComponent<HasToolTip>().initialText = tooltip;
            return go;
        }

        private static void Wire(GameObject go, System.Action click)
        {
            if (click != null) go.GetComponent<BaseButton>().onClick = new Il2CppSystem.Action(click);
        }
    }
}
