/*
 * Caches the game's loaded sprites, materials and TextMeshPro font assets in three name-keyed
 * tables, built by enumerating every loaded object of each type. The typed accessors all go
 * through one lookup. That lookup scans on first use and re-scans on a miss at most once every
 * three seconds. The named helpers build on those accessors to pick panel, button, ornament and
 * font assets. Invalidate drops everything, so the next request starts from a fresh scan.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using TMPro;
using UnityEngine;

namespace MelsaNex.UiKit;

/// <summary>
/// Resolves the game's own sprites, materials and fonts by name so every widget can adopt the
/// game's visible presentation. Assets are found by enumerating every loaded object of each type.
/// </summary>
internal sealed class AssetCatalog
{
    private readonly Dictionary<string, Sprite> _sprites = new();
    private readonly Dictionary<string, Material> _materials = new();
    private readonly Dictionary<string, TMP_FontAsset> _fonts = new();
    /// <summary>
    /// _scanned gates the first scan; _nextRescan is the realtime clock value before which a lookup
    /// miss returns null instead of scanning again.
    /// </summary>
    private bool _scanned;
    private float _nextRescan;
    /// <summary>
    /// Resolved default font, kept once found so Font does not repeat its fallback chain.
    /// </summary>
    private TMP_FontAsset _font;

    public void Invalidate()
    {
        _sprites.Clear();
        _materials.Clear();
        _fonts.Clear();
        _scanned = false;
        _nextRescan = 0;
        _font = null;
    }

    private void Scan()
    {
        // Tables are rebuilt from scratch on each scan, so entries from the previous scan do not
        // linger.
        _sprites.Clear();
        _materials.Clear();
        _fonts.Clear();
        foreach (var asset in Resources.FindObjectsOfTypeAll(Il2CppType.From(typeof(Sprite))))
        {
            var sprite = asset?.TryCast<Sprite>();
            // TryAdd keeps the first object found for a name; later objects with the same name are
            // ignored, and unnamed objects are skipped.
            if (sprite != null && !string.IsNullOrEmpty(sprite.name))
                _sprites.TryAdd(sprite.name, sprite);
        }
        foreach (var asset in Resources.FindObjectsOfTypeAll(Il2CppType.From(typeof(Material))))
        {
            var material = asset?.TryCast<Material>();
            if (material != null && !string.IsNullOrEmpty(material.name))
                _materials.TryAdd(material.name, material);
        }
        foreach (var asset in Resources.FindObjectsOfTypeAll(Il2CppType.From(typeof(TMP_FontAsset))))
        {
            var font = asset?.TryCast<TMP_FontAsset>();
            if (font != null && !string.IsNullOrEmpty(font.name))
                _fonts.TryAdd(font.name, font);
        }
        _scanned = true;
        // Opens the three-second window: a miss within it returns null without scanning, so
        // repeated requests for a name that never loads cost at most one scan per window.
        _nextRescan = Time.realtimeSinceStartup + 3f;
    }

    private void EnsureScanned()
    {
        if (!_scanned) Scan();
    }

    /// <summary>
    /// Shared lookup behind the typed accessors: serve from the cached name table, re-scanning
    /// at most once every three seconds when an unknown name is requested — assets load lazily
    /// and this makes the first request after a scene change work without a restart.
    /// </summary>
    private T Lookup<T>(Dictionary<string, T> map, string name) where T : UnityEngine.Object
    {
        if (string.IsNullOrEmpty(name)) return null;
        EnsureScanned();
        // An entry whose object now compares equal to null counts as a miss and falls through to
        // the re-scan check.
        if (map.TryGetValue(name, out var asset) && asset != null) return asset;
        if (Time.realtimeSinceStartup < _nextRescan) return null;
        Scan();
        return map.TryGetValue(name, out asset) && asset != null ? asset : null;
    }

    public Sprite Sprite(string name) => Lookup(_sprites, name);

    public Material Material(string name) => Lookup(_materials, name);

    public TMP_FontAsset FontAsset(string name) => Lookup(_fonts, name);

    /// <summary>
    /// Deferred iterator: the scan runs on first enumeration, not at the call. The contains
    /// argument filters by case-insensitive substring, and null yields every name.
    /// </summary>
    public IEnumerable<string> SpriteNames(string contains = null)
    {
        EnsureScanned();
        foreach (var entry in _sprites)
        {
            if (entry.Value != null
                && (contains == null || entry.Key.IndexOf(contains, StringComparison.OrdinalIgnoreCase) >= 0))
                yield return entry.Key;
        }
    }

    public TMP_FontAsset Font
    {
        get
        {
            // Resolution order is the named game font, then the font of the first active live
            // text, then TMP's default. Only a non-null result is cached, and a throwing default
            // yields null.
            if (_font != null) return _font;
            var named = FontAsset("Main-Font-Normal");
            if (named != null) return _font = named;
            var live = FontFromLive();
            if (live != null) return _font = live;
            try { return _font = TMP_Settings.defaultFontAsset; } catch { return null; }
        }
    }

    public Material FontShadowMaterial => Material("Main-Font-Normal-Shadow");

    /// <summary>
    /// If Background-3 is missing, its lookup may already have re-scanned, so the Background-4
    /// fallback in the same three-second window is served from that fresh table.
    /// </summary>
    public Sprite PanelSprite => Sprite("Background-3") ?? Sprite("Background-4");

    internal enum ButtonVariant { Regular = 1, Selected = 2 }
    internal enum ButtonState { Ready = 0, Hovered = 1, Pressed = 2, Disabled = 3 }

    /// <summary>
    /// The state is formatted by its name, so Regular and Hovered request 'Button-1-Hovered'.
    /// </summary>
    public Sprite ButtonSprite(ButtonVariant variant, ButtonState state)
        => Sprite($"Button-{(int)variant}-{state}");

    public Sprite Ornament(OrnamentStyle style) => style switch
    {
        OrnamentStyle.Border => Sprite("Ornament-1"),
        OrnamentStyle.BorderWithTwoCorners => Sprite("Ornament-2"),
        OrnamentStyle.BorderWithFourCorners => Sprite("Ornament-5"),
        OrnamentStyle.Classic => Sprite("Ornament-3"),
        _ => null
    };

    private TMP_FontAsset FontFromLive()
    {
        try
        {
            foreach (var text in UnityEngine.Object.FindObjectsOfType<TMP_Text>())
            {
                if (text != null && text.font != null && text.gameObject.activeInHierarchy)
                    return text.font;
            }
        }
        catch { }
        return null;
    }

    /// <summary>The warm white default text colour.</summary>
    public static readonly Color DefaultTextColor = new(0.969f, 0.940f, 0.893f);
}
