namespace MelsaNex.UiKit;

/// <summary>Where a custom window sits relative to the game's own UI.</summary>
public enum Layer {
  AboveGame,
  BehindGame,
  Game,
}

/// <summary>Whether widgets are skinned from the game's own controls or built by the kit.</summary>
public enum TemplatePolicy {
  PreferNative,
  ManagedOnly,
  NativeOnly,
}

/// <summary>The ornament overlay drawn over a window's frame.</summary>
public enum OrnamentStyle {
  None,
  Classic,
  Gradient,
  Border,
  BorderWithTwoCorners,
  BorderWithFourCorners,
}
