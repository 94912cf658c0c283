/// <summary>
/// Where a field-menu sub-panel sits and slides in from; the panel manager shows at
/// most one panel of each kind at a time.
/// </summary>
public enum PanelType
{
    Left,
    Right,
    Bottom,
    Fullscreen,
}
