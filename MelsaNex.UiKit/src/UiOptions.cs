namespace MelsaNex.UiKit;

/// <summary>Runtime options.</summary>
internal sealed class UiOptions {
  /// <summary>Initial template policy.</summary>
  public TemplatePolicy? Templates { get; init; }

  /// <summary>Whether the built-in demo is created at startup.</summary>
  public bool EnableDemo { get; init; }

  /// <summary>The layer used when a scope does not request one.</summary>
  public Layer DefaultLayer { get; init; } = Layer.AboveGame;
}
