// Stand-in for the game's art assets: blank named placeholder sprites, the UI font with its shadow material, the interface sounds (the game is not available here).
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace DiceKingdoms.Interface
{
    public static class GameSprites
    {
        private static readonly string[] Names =
        {
            "Background-3", "Background-4",
            "Button-1-Ready", "Button-1-Hovered", "Button-1-Pressed", "Button-1-Disabled",
            "Button-2-Ready", "Button-2-Hovered", "Button-2-Pressed", "Button-2-Disabled",
            "Ornament-1", "Ornament-2", "Ornament-3", "Ornament-5",
            "Misc-Check", "Misc-Cross", "settings", "hammer", "scoreboard", "rules"
        };

        private static readonly Dictionary<string, Sprite> Sprites = new();
        private static Texture2D _blank;
        private static TMP_FontAsset _font;
        private static Material _shadow;
        private static AudioClip _hover;
        private static AudioClip _click;

        public static Sprite Get(string name)
        {
            Ensure();
            return Sprites.TryGetValue(name, out var sprite) && sprite != null ? sprite : Make(name);
        }

        private static Sprite Make(string name)
        {
            var sprite = Sprite.Create(_blank, new Rect(0, 0, _blank.width, _blank.height), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = name;
            Sprites[name] = sprite;
            return sprite;
        }

        public static TMP_FontAsset Font { get { Ensure(); return _font; } }
        public static Material FontShadow { get { Ensure(); return _shadow; } }
        public static AudioClip HoverSound { get { Ensure(); return _hover; } }
        public static AudioClip ClickSound { get { Ensure(); return _click; } }

        // Loads the art once; anything destroyed since (e.g. by an engine reset) is made again.
        public static void Ensure()
        {
            if (_blank == null)
            {
                _blank = new Texture2D(4, 4) { name = "Placeholder" };
                Sprites.Clear();
            }
            foreach (var name in Names)
                if (!Sprites.TryGetValue(name, out var sprite) || sprite == null) Make(name);
            if (_font == null || _shadow == null)
            {
                var atlas = new Texture2D(512, 512) { name = "Main-Font-Normal Atlas" };
                _font = ScriptableObject.CreateInstance<TMP_FontAsset>();
                _font.name = "Main-Font-Normal";
                _font.atlasTexture = atlas;
                var shader = Shader.Find("TextMeshPro/Distance Field");
                _font.material = new Material(shader) { name = "Main-Font-Normal Material", mainTexture = atlas };
                _shadow = new Material(shader) { name = "Main-Font-Normal-Shadow", mainTexture = atlas };
            }
            if (_hover == null) _hover = AudioClip.Create("Interface-Hover", 2205, 1, 44100, false);
            if (_click == null) _click = AudioClip.Create("Interface-Click", 2205, 1, 44100, false);
        }
    }
}
