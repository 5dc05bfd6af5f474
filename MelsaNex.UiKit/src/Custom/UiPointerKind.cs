namespace MelsaNex.UiKit.Custom
{
    /// <summary>The kind of a <see cref="UiPointerEvent"/>.</summary>
    public enum UiPointerKind
    {
        Click,
        Down,
        Drag,
        Enter,
        Exit,
        Move,
        Up,
    }
}
