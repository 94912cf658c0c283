/// <summary>
/// Marks an agent phase that has no frames to wait for: it reads the game's state directly
/// (a headless session), so its decision is taken the moment it is ready instead of after its
/// screen has held still for a few frames.
/// </summary>
public interface IFramelessPhase
{
}
