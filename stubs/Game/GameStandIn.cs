// Stand-in for the game's scenes: builds the main menu and the match as the game loads them (the game is not available here).
using DiceKingdoms.Interface;
using DiceKingdoms.Meta;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DiceKingdoms
{
    public static class GameStandIn
    {
        public static void Install()
        {
            ConfirmModal.ForgetDismissed();
            SettingValues.Clear();
            EngineLoop.RegisterScene("menu", BuildMenu);
            EngineLoop.RegisterScene("match", BuildMatch);
        }

        // Clicks the game's own button for the screen; false when the current scene has none.
        public static bool Open(string screen)
        {
            BaseButton button = null;
            var menu = Object.FindObjectOfType<MainMenu>();
            var hud = Object.FindObjectOfType<Interface.Interface>();
            switch (screen)
            {
                case "settings":
                    button = menu != null ? menu.settingsButton : hud != null ? hud.settingsButton : null;
                    break;
                case "rules":
                    button = menu != null ? menu.rulesButton : hud != null ? hud.rulesButton : null;
                    break;
                case "scoreboard":
                    button = hud != null ? hud.scoreboardButton : null;
                    break;
            }
            return button != null && PointerInput.Click(button.gameObject);
        }

        // Main Menu (Canvas, MainMenu): Title, Top Right/Top Right Buttons/{Rules, Settings}, Rules, Settings, Confirm Modal, Tooltips.
        private static void BuildMenu()
        {
            var canvas = Common("Main Menu");
            var title = GameControls.Text(canvas, "Title", "Main Menu", 64f);
            var titleRect = title.GetComponent<RectTransform>();
            titleRect.anchorMin = titleRect.anchorMax = new Vector2(0.5f, 0.75f);
            titleRect.sizeDelta = new Vector2(800f, 80f);
            title.visual.alignment = TMPro.TextAlignmentOptions.Center;

            var bar = Bar(canvas, "Top Right", "Top Right Buttons");
            var menu = canvas.gameObject.AddComponent<MainMenu>();
            menu.rulesButton = GameControls.LabelButton(bar, "Rules", "Rules", null, "How to play").GetComponent<BaseButton>();
            menu.settingsButton = GameControls.IconButton(bar, "Settings", GameSprites.Get("settings"), "Settings", null).GetComponent<BaseButton>();
            Screens(canvas);
        }

        // Interface (Canvas, Interface): Meta/Buttons/{Scoreboard, Rules, Settings}, Scoreboard, Rules, Settings, Confirm Modal, Tooltips.
        private static void BuildMatch()
        {
            var canvas = Common("Interface");
            var bar = Bar(canvas, "Meta", "Buttons");
            var hud = canvas.gameObject.AddComponent<Interface.Interface>();
            hud.scoreboardButton = GameControls.IconButton(bar, "Scoreboard", GameSprites.Get("scoreboard"), "Scoreboard", null).GetComponent<BaseButton>();
            hud.rulesButton = GameControls.LabelButton(bar, "Rules", "Rules", null, "How to play").GetComponent<BaseButton>();
            hud.settingsButton = GameControls.IconButton(bar, "Settings", GameSprites.Get("settings"), "Settings", null).GetComponent<BaseButton>();
            ScoreboardStandIn.Build(canvas);
            Screens(canvas);
        }

        // The scene's event system, interface sounds and root canvas.
        private static Transform Common(string canvasName)
        {
            GameSprites.Ensure();
            var events = new GameObject("EventSystem");
            events.AddComponent<EventSystem>();
            events.AddComponent<StandaloneInputModule>();
            var audio = new GameObject("Audio");
            audio.AddComponent<AudioSource>();
            audio.AddComponent<AudioSources>();

            var root = GameControls.Rect(canvasName, null);
            var canvas = root.gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 0;
            var scaler = root.gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;
            root.gameObject.AddComponent<GraphicRaycaster>();
            return root;
        }

        // A bar pinned to the top right corner, its buttons laid out from right to left.
        private static Transform Bar(Transform canvas, string holderName, string barName)
        {
            var holder = Pin(GameControls.Rect(holderName, canvas), Vector2.one, new Vector2(600f, 40f), new Vector2(-16f, -16f));
            holder.pivot = Vector2.one;
            var bar = GameControls.Stretch(GameControls.Rect(barName, holder));
            GameControls.Layout<HorizontalLayoutGroup>(bar.gameObject, 8f, TextAnchor.MiddleRight);
            return bar;
        }

        // The screens both scenes carry, then the dialog and the tooltip above them.
        private static void Screens(Transform canvas)
        {
            RulesStandIn.Build(canvas);
            SettingsStandIn.Build(canvas);
            BuildConfirmModal(canvas);
            BuildToolTips(canvas);
        }

        // Confirm Modal (ConfirmModal, inactive) / Window / {Icon, Text, Buttons/{No, Yes, OK}, Dont Show Again/{Toggle, Label}}.
        private static void BuildConfirmModal(Transform canvas)
        {
            var root = GameControls.Stretch(GameControls.Rect("Confirm Modal", canvas));
            root.gameObject.SetActive(false);
            root.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);
            var window = GameControls.Rect("Window", root);
            window.sizeDelta = new Vector2(640f, 360f);
            GameControls.AddImage(window.gameObject, "Background-3");

            var icon = GameControls.Text(window, "Icon", string.Empty, 64f);
            Pin(icon.GetComponent<RectTransform>(), new Vector2(0.5f, 1f), new Vector2(96f, 96f), new Vector2(0f, -70f));
            icon.visual.alignment = TMPro.TextAlignmentOptions.Center;

            var text = GameControls.Text(window, "Text", string.Empty, 22f);
            Pin(text.GetComponent<RectTransform>(), new Vector2(0.5f, 0.5f), new Vector2(560f, 120f), new Vector2(0f, -10f));
            text.visual.alignment = TMPro.TextAlignmentOptions.Center;

            var buttons = Pin(GameControls.Rect("Buttons", window), new Vector2(0.5f, 0f), new Vector2(560f, 40f), new Vector2(0f, 40f));
            GameControls.Layout<HorizontalLayoutGroup>(buttons.gameObject, 16f, TextAnchor.MiddleCenter);

            var modal = root.gameObject.AddComponent<ConfirmModal>();
            modal.iconLabel = icon;
            modal.textLabel = text;
            modal.noButton = GameControls.LabelButton(buttons, "No", "No", null).GetComponent<BaseButton>();
            modal.yesButton = GameControls.LabelButton(buttons, "Yes", "Yes", null).GetComponent<BaseButton>();
            modal.okButton = GameControls.LabelButton(buttons, "OK", "OK", null).GetComponent<BaseButton>();

            var dontShow = Pin(GameControls.Rect("Dont Show Again", window), new Vector2(0.5f, 0f), new Vector2(320f, 32f), new Vector2(0f, 90f));
            var toggle = GameControls.Toggle(dontShow, "Toggle", false);
            toggle.GetComponent<RectTransform>().anchorMin = toggle.GetComponent<RectTransform>().anchorMax = new Vector2(0f, 0.5f);
            var label = GameControls.Text(dontShow, "Label", "Don't show again", 18f);
            Pin(label.GetComponent<RectTransform>(), new Vector2(0f, 0.5f), new Vector2(260f, 32f), new Vector2(48f, 0f)).pivot = new Vector2(0f, 0.5f);
            modal.dontShowAgain = toggle;
        }

        // Anchors rect at one point of its parent, with a fixed size and offset from there.
        private static RectTransform Pin(RectTransform rect, Vector2 anchor, Vector2 size, Vector2 position)
        {
            rect.anchorMin = rect.anchorMax = anchor;
            rect.sizeDelta = size;
            rect.anchoredPosition = position;
            return rect;
        }

        // Tooltips (ToolTips) / Tooltip (ToolTip, inactive) / Text.
        private static void BuildToolTips(Transform canvas)
        {
            var holder = GameControls.Stretch(GameControls.Rect("Tooltips", canvas));
            var tip = GameControls.Rect("Tooltip", holder);
            tip.gameObject.SetActive(false);
            tip.anchorMin = tip.anchorMax = Vector2.zero;
            tip.pivot = new Vector2(0f, 1f);
            tip.sizeDelta = new Vector2(280f, 48f);
            GameControls.AddImage(tip.gameObject, "Background-4").raycastTarget = false;
            var text = GameControls.PlainText(tip, "Text", string.Empty, 18f);
            GameControls.Stretch(text.rectTransform).offsetMin = new Vector2(8f, 4f);
            var component = tip.gameObject.AddComponent<ToolTip>();
            component.label = text;
            holder.gameObject.AddComponent<ToolTips>().toolTip = component;
        }
    }
}
