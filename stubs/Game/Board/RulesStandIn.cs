// Stand-in for the game's Rules screen prefab and its Technologies asset (the game itself is not available here).
using DiceKingdoms.Game;
using DiceKingdoms.Meta;
using DiceKingdoms.Interface;
using UnityEngine;
using UnityEngine.UI;

namespace DiceKingdoms
{
    public static class RulesStandIn
    {
        private static Technologies _technologies;

        // Rules (Rules): Title, Civilization (TMP_Dropdown + Dropdown), Preview (PlayerSkins)/Skins, Tech Tree, Close Button.
        public static GameObject Build(Transform parent)
        {
            var screen = BoardUi.Node("Rules", parent, 1000f, 700f);
            screen.SetActive(false);
            screen.AddComponent<Image>();
            GameControls.Layout<VerticalLayoutGroup>(screen, 12f, controlSize: true);
            BoardUi.Text("Title", screen.transform, "Rules", 400f, 48f);

            var dropdown = GameControls.Dropdown(screen.transform, "Civilization");

            var previewGo = BoardUi.Node("Preview", screen.transform, 320f, 48f);
            var preview = previewGo.AddComponent<PlayerSkins>();
            preview.label = BoardUi.Text("Skins", previewGo.transform, string.Empty, 320f);

            var rules = screen.AddComponent<Rules>();
            rules.civilizationDropdown = dropdown;
            rules.technologies = LoadTechnologies();
            rules.preview = preview;
            rules.techTreeText = BoardUi.Text("Tech Tree", screen.transform, string.Empty, 900f, 200f);
            BoardUi.CloseButton(screen);
            return screen;
        }

        public static bool Open()
        {
            var screens = Object.FindObjectsOfType<Rules>(true);
            if (screens.Length == 0) return false;
            screens[0].gameObject.SetActive(true);
            return true;
        }

        // The game loads this asset once; it is made again after the engine has been reset.
        private static Technologies LoadTechnologies()
        {
            if (_technologies != null) return _technologies;
            _technologies = ScriptableObject.CreateInstance<Technologies>();
            _technologies.name = "Technologies";
            _technologies.trees = new[]
            {
                new TechTree("Common", "Fishing", "Farming", "Masonry", "Sailing"),
                new TechTree("Farmers", "Irrigation", "Granaries", "Windmills"),
                new TechTree("Fishers", "Nets", "Harbours", "Lighthouses"),
                new TechTree("Miners", "Tunnels", "Smelting", "Forges"),
                new TechTree("Traders", "Markets", "Caravans", "Banking"),
            };
            return _technologies;
        }
    }
}
