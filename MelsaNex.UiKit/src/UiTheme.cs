namespace MelsaNex.UiKit;

using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// Read-only access to the game's own textures, fonts, and sprites through
/// runtime lookup keyed by name.
/// </summary>
public sealed class UiTheme {
  private readonly AssetCatalog _assets;

  internal UiTheme(AssetCatalog assets) {
    _assets = assets;
  }

  /// <summary>The game's default TextMeshPro font, or null before it exists.</summary>
  public TMP_FontAsset? Font =>
    UiGuard.Func("theme.font", () => _assets.Font);

  /// <summary>The shadowed font material matching <see cref="Font"/>, or null.</summary>
  public Material? FontMaterial =>
    UiGuard.Func("theme.material", () => _assets.FontShadowMaterial);

  /// <summary>
  /// Font and its matching material come back together or not at all.
  /// Callers that set a custom font check this first; on false they leave
  /// the font field untouched.
  /// </summary>
  internal bool TryGetFontPair(out TMP_FontAsset? font, out Material? material) {
    // Both outs are cleared first, so a throw from the catalog still leaves them null alongside
    // the false result.
    font = null;
    material = null;
    try {
      return _assets.TryGetFontPair(out font, out material);
    } catch (Exception ex) {
      UiGuard.Report("theme.font-pair", ex);
      return false;
    }
  }

  /// <summary>The game's default text color.</summary>
  public Color TextColor => AssetCatalog.DefaultTextColor;

  /// <summary>Named sprite lookup; null instead of throwing.</summary>
  public Sprite? Sprite(string name) =>
    UiGuard.Func("theme.sprite", () => _assets.Sprite(name ?? string.Empty));

  /// <summary>Icon lookup: identical to <see cref="Sprite"/> (game icons are plain sprites).</summary>
  public Sprite? Icon(string name) =>
    UiGuard.Func("theme.icon", () => _assets.Sprite(name ?? string.Empty));

  /// <summary>Game ornament sprite for a style, or null.</summary>
  public Sprite? Ornament(OrnamentStyle style) =>
    UiGuard.Func("theme.ornament", () => _assets.Ornament(style));

  /// <summary>Diagnostic: all known sprite names containing <paramref name="contains"/>.</summary>
  public IEnumerable<string> SpriteNames(string? contains = null) {
    try {
      // The names are copied into a new list so any enumeration error is raised here inside the
      // try, not later in the caller.
      return new List<string>(_assets.SpriteNames(contains));
    } catch (Exception ex) {
      UiGuard.Report("theme.sprite-names", ex);
      return Array.Empty<string>();
    }
  }

  internal Sprite? Panel => UiGuard.Func("theme.panel", () => _assets.PanelSprite);

  /// <summary>Themed button sprite by variant and state, or null.</summary>
  internal Sprite? Button(AssetCatalog.ButtonVariant variant, AssetCatalog.ButtonState state) =>
    UiGuard.Func("theme.button", () => _assets.ButtonSprite(variant, state));
}
