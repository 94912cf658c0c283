/// <summary>
/// The screens the <see cref="ScreenHost"/> opens, one prefab each.
/// </summary>
public enum GameScreen
{
    Title,
    Map,
    Recruit,
    Battle,
}
