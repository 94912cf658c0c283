/// <summary>
/// The waits of an agent session that only a request can end. Between requests nothing is
/// decided, so the host idles the frame until one arrives (or a short while passes) instead of
/// spinning an uncapped loop; and anything waiting on the agent can ask whether a request is
/// already in.
/// </summary>
public static class AgentWaits
{
    /// <summary>How long one idle frame may wait for a request, in milliseconds.</summary>
    private const int IdleMilliseconds = 20;

    private static AgentServer server;

    /// <summary>The server whose queue the waits watch; null when no agent session runs.</summary>
    public static void Watch(AgentServer agentServer) => server = agentServer;

    /// <summary>A request is waiting for the game, or the agent has gone and never will send one.</summary>
    public static bool RequestPending => server != null && (server.HasPending || server.InputClosed);

    /// <summary>Holds the frame until a request arrives or the idle time passes.</summary>
    public static void IdleUntilRequest()
    {
        if (server != null && !RequestPending) server.WaitForRequest(IdleMilliseconds);
    }
}
