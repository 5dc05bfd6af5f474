/*
 * Caches the game's loaded sprites, materials and TextMeshPro fonts by name for UI code, and
 * supplies a font with a matching shadow material for text. Name lookups fill all three maps in
 * one Resources.FindObjectsOfTypeAll pass on first use. After a miss they allow one more full pass
 * per Invalidate cycle. The font pair is resolved separately: first from a visible game text, then
 * from the named font asset or TextMeshPro's default. Matches checks that the material samples the
 * font's atlas.
 */
using System.Collections.Generic;
using System.Linq;
using MelsaNex.UiKit.Native;
using TMPro;
using UnityEngine;

namespace MelsaNex.UiKit;

internal sealed class AssetCatalog
{
    internal enum ButtonState
    {
        Ready,
        Hovered,
        Pressed,
        Disabled
    }

    /// <summary>
    /// The numeric value, not the name, goes into the sprite name; Selected with Hovered builds
    /// "Button-2-Hovered".
    /// </summary>
    internal enum ButtonVariant
    {
        Regular = 1,
        Selected = 2
    }

    public static readonly Color DefaultTextColor = new Color(0.969f, 0.940f, 0.893f, 1f);

    private readonly Dictionary<string, Sprite> _sprites = new();
    private readonly Dictionary<string, Material> _materials = new();
    private readonly Dictionary<string, TMP_FontAsset> _fonts = new();
    private bool _scanned;
    /// <summary>
    /// Allows exactly one extra scan after a miss until Invalidate resets it, so repeated lookups
    /// of absent names do not rescan every time.
    /// </summary>
    private bool _rescannedThisScene;
    // Live-text fallback: holds a (font, shadow material) pair observed on game text
    // when the catalog scan missed it. Validated with Matches() before use.
    private TMP_FontAsset _font;
    private Material _fontMaterial;
    /// <summary>
    /// Real-time instant before which EnsureFontPair will not search live text again; zero lets the
    /// first call search at once.
    /// </summary>
    private float _nextFontDonorScan;

    // The game's UI font pair: Main-Font-Normal together with its
    // Main-Font-Normal-Shadow material, which carries the font atlas.
    private const string FontName = "Main-Font-Normal";
    private const string FontShadowMaterialName = "Main-Font-Normal-Shadow";

    /// <summary>
    /// Returns the catalog to its unscanned state, so the next lookup rescans instead of serving
    /// objects that may since have been unloaded.
    /// </summary>
    public void Invalidate()
    {
        _sprites.Clear();
        _materials.Clear();
        _fonts.Clear();
        _scanned = false;
        _rescannedThisScene = false;
        _font = null;
        _fontMaterial = null;
        _nextFontDonorScan = 0;
    }

    /// <summary>
    /// The finally block reports the duration even when ScanNow throws; any pass of 15 ms or more
    /// is logged with the sprite count.
    /// </summary>
    private void Scan()
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        try { ScanNow(); }
        finally
        {
            // FindObjectsOfTypeAll is a heavyweight engine call; surface any cost.
            if (stopwatch.ElapsedMilliseconds >= 15)
                UiLog.Warn($"slow: asset catalog scan took {stopwatch.ElapsedMilliseconds} ms ({_sprites.Count} sprites)");
        }
    }

    private void ScanNow()
    {
        // The maps are rebuilt from scratch so objects unloaded since the last pass drop out; for
        // duplicate names TryAdd keeps the first object returned, and nameless objects are
        // skipped.
        _sprites.Clear();
        _materials.Clear();
        _fonts.Clear();

        foreach (var unityObject in Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.From(typeof(Sprite))))
        {
            var sprite = unityObject?.TryCast<Sprite>();
            if (sprite is not null && !string.IsNullOrEmpty(sprite.name))
                _sprites.TryAdd(sprite.name, sprite);
        }

        foreach (var unityObject in Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.From(typeof(Material))))
        {
            var material = unityObject?.TryCast<Material>();
            if (material is not null && !string.IsNullOrEmpty(material.name))
                _materials.TryAdd(material.name, material);
        }

        foreach (var unityObject in Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.From(typeof(TMP_FontAsset))))
        {
            var font = unityObject?.TryCast<TMP_FontAsset>();
            if (font is not null && !string.IsNullOrEmpty(font.name))
                _fonts.TryAdd(font.name, font);
        }

        _scanned = true;
    }

    private void EnsureScanned()
    {
        if (!_scanned) Scan();
    }

    /// <summary>
    /// Null or empty names return null without scanning. A hit is checked with Unity's null test,
    /// so a destroyed object counts as missing; a miss triggers one full rescan, and later misses
    /// return null until Invalidate.
    /// </summary>
    private T Lookup<T>(Dictionary<string, T> map, string name) where T : UnityEngine.Object
    {
        if (string.IsNullOrEmpty(name)) return null;
        EnsureScanned();
        if (map.TryGetValue(name, out var value) && value != null) return value;

        if (_rescannedThisScene) return null;
        _rescannedThisScene = true;
        Scan();
        return map.TryGetValue(name, out value) && value != null ? value : null;
    }

    public Sprite Sprite(string name) => Lookup(_sprites, name);
    public Material Material(string name) => Lookup(_materials, name);
    public TMP_FontAsset FontAsset(string name) => Lookup(_fonts, name);

    /// <summary>
    /// Null matches every live sprite; otherwise the filter is a case-insensitive substring test.
    /// </summary>
    public IEnumerable<string> SpriteNames(string contains = null)
    {
        EnsureScanned();
        foreach (var pair in _sprites)
            if (pair.Value != null && (contains == null || pair.Key.IndexOf(contains, System.StringComparison.OrdinalIgnoreCase) >= 0))
                yield return pair.Key;
    }

    public TMP_FontAsset Font
    {
        get { return EnsureFontPair() ? _font : null; }
    }

    public Material FontShadowMaterial
    {
        get { return EnsureFontPair() ? _fontMaterial : null; }
    }

    // Atomic pair for text; never mix a font from one source with a material
    // searched from another.
    public bool TryGetFontPair(out TMP_FontAsset font, out Material material)
    {
        bool ok = EnsureFontPair();
        font = ok ? _font : null;
        material = ok ? _fontMaterial : null;
        return ok;
    }

    // The shadow material is bound to a specific font atlas; pairing it with another
    // font clips letters. Resolve the pair together, refreshing while it stays live.
    private bool EnsureFontPair()
    {
        // A cached pair is reused when the material is the font's own or samples its atlas; a
        // destroyed font or material fails Unity's null test and forces re-resolution.
        if (_font != null && _fontMaterial != null
            && (_fontMaterial == _font.material || Matches(_font, _fontMaterial)))
            return true;

        // A game text that is already on screen is a perfect donor; re-check as
        // soon as one appears.
        if (Time.realtimeSinceStartup >= _nextFontDonorScan)
        {
            // The next search time is advanced before searching, so live text is scanned at most
            // once per second of real time whether or not it succeeds; a failed search at 12.3 s
            // blocks another until 13.3 s.
            _nextFontDonorScan = Time.realtimeSinceStartup + 1f;
            if (PairFromLiveText(out var font, out var material))
            {
                _font = font;
                _fontMaterial = material;
                return true;
            }
        }

        // An already cached font is kept and only its material re-resolved; otherwise the named
        // asset, then TextMeshPro's default, read inside a try so any exception just leaves it
        // null.
        var asset = _font != null ? _font : FontAsset(FontName);
        if (asset == null)
        {
            try { asset = TMP_Settings.defaultFontAsset; }
            catch { asset = null; }
        }
        if (asset == null) { _font = null; _fontMaterial = null; return false; }

        var shadow = ShadowMaterialFor(asset);
        _font = asset;
        // Without a matching shadow material the font's own material is used; false comes back
        // only if that is missing too.
        _fontMaterial = shadow ?? asset.material;
        return _fontMaterial != null;
    }

    // Font and shadow material taken together from a game text object that is
    // actually rendering.
    private static bool PairFromLiveText(out TMP_FontAsset font, out Material material)
    {
        // Inactive objects, this kit's own texts, texts with another font name or material prefix,
        // and pairs failing Matches are skipped; the first survivor wins, and any exception yields
        // false.
        font = null;
        material = null;
        try
        {
            foreach (var text in Object.FindObjectsOfType<TMP_Text>())
            {
                if (text == null || !text.gameObject.activeInHierarchy) continue;
                if (Staging.IsOurs(text.transform)) continue;
                var candidateFont = text.font;
                var candidateMaterial = text.fontSharedMaterial;
                if (candidateFont == null || candidateMaterial == null) continue;
                if (candidateFont.name != FontName) continue;
                if (!candidateMaterial.name.StartsWith(FontShadowMaterialName, System.StringComparison.Ordinal)) continue;
                if (!Matches(candidateFont, candidateMaterial)) continue;
                font = candidateFont;
                material = candidateMaterial;
                return true;
            }
        }
        catch { }
        return false;
    }

    private static Material ShadowMaterialFor(TMP_FontAsset font)
    {
        try
        {
            // Searches every loaded material, not the catalog's map, for the first shadow-prefixed
            // one sampling this font's atlas; null when none is found or on error.
            foreach (var unityObject in Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.From(typeof(Material))))
            {
                var material = unityObject?.TryCast<Material>();
                if (material is null) continue;
                if (!material.name.StartsWith(FontShadowMaterialName, System.StringComparison.Ordinal)) continue;
                if (Matches(font, material)) return material;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Compares the material's main texture, read through TextMeshPro's main texture property when
    /// present, with the font atlas by instance ID. With no atlas only the font's own material
    /// matches; any exception counts as no match.
    /// </summary>
    private static bool Matches(TMP_FontAsset font, Material material)
    {
        try
        {
            var atlas = font.atlasTexture;
            if (atlas == null) return material == font.material;
            var main = material.HasProperty(ShaderUtilities.ID_MainTex)
                ? material.GetTexture(ShaderUtilities.ID_MainTex)
                : material.mainTexture;
            return main != null && main.GetInstanceID() == atlas.GetInstanceID();
        }
        catch { return false; }
    }

    public Sprite PanelSprite => Sprite("Background-3") ?? Sprite("Background-4");

    public Sprite ButtonSprite(ButtonVariant variant, ButtonState state)
        => Sprite($"Button-{(int)variant}-{state}");

    /// <summary>
    /// Unlisted styles give null, as do styles whose sprite is not loaded.
    /// </summary>
    public Sprite Ornament(OrnamentStyle style) => style switch
    {
        OrnamentStyle.Border => Sprite("Ornament-1"),
        OrnamentStyle.BorderWithTwoCorners => Sprite("Ornament-2"),
        OrnamentStyle.BorderWithFourCorners => Sprite("Ornament-5"),
        OrnamentStyle.Classic => Sprite("Ornament-3"),
        _ => null
    };
}
