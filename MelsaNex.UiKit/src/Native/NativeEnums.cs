namespace MelsaNex.UiKit.Native;

/// <summary>The game's Settings pages a block can be added to; Lobby is the match-start settings box.</summary>
public enum SettingsPage
{
    Game,
    Video,
    Audio,
    Input,
    Lobby,
}

public enum SettingsRowKind
{
    Header,
    Toggle,
    Slider,
    Dropdown,
    Button,
    Buttons,
    Stepper,
    Info,
    Key,
    Text,
    ReadOnly,
    Clock,
}

/// <summary>
/// Lifecycle of a native attachment. A new handle is Created until its first refresh.
/// </summary>
public enum NativeState
{
    Created,
    Pending,
    WaitingForTarget,
    Attached,
    Detached,
    Failed,
    Unsupported,
    Disposed,
}

public enum NativeDetachReason
{
    SceneChanged,
    TargetLost,
    Unsupported,
}
