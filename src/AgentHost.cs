using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Hosts the agent protocol. Started from the command line with <c>-rjAgent stdio</c> (the
/// protocol over the standard streams, replies marked "@rjagent ") or <c>-rjAgent &lt;port&gt;</c>
/// (line-delimited JSON over TCP on loopback), with <c>-rjHeadless</c> for a session that walks
/// the run without its screens and <c>-rjAgentOut</c> for where the traces go. It puts the game in
/// agent mode, hands each request to the session one at a time, ticks the session at the end of
/// every frame, and quits when the agent's input closes.
/// </summary>
[DefaultExecutionOrder(10000)]
public sealed class AgentHost : MonoBehaviour
{
    /// <summary>Where the session writes its traces.</summary>
    public string OutDir { get; private set; }

    AgentServer server;
    AgentSession session;
    bool headless;
    bool busy;
    bool shutDown;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Boot()
    {
        string[] args = Environment.GetCommandLineArgs();
        string mode = ArgValue(args, "-rjAgent");
        if (mode == null) return;

        AgentServer server;
        if (string.Equals(mode, "stdio", StringComparison.OrdinalIgnoreCase))
        {
            // The standard streams are taken before anything else writes to them; stray console
            // output goes to standard error from here on, away from the replies.
            server = AgentServer.OverStdio();
            Console.SetOut(Console.Error);
        }
        else if (int.TryParse(mode, out int port) && port > 0 && port < 65536)
        {
            server = new AgentServer(port);
        }
        else
        {
            Debug.LogError($"[Agent] -rjAgent takes 'stdio' or a port number, not '{mode}'.");
            Application.Quit(2);
            return;
        }

        string outDir = ArgValue(args, "-rjAgentOut");
        if (string.IsNullOrEmpty(outDir)) outDir = Path.Combine(Application.persistentDataPath, "agent");

        var go = new GameObject("AgentHost");
        DontDestroyOnLoad(go);
        AgentHost host = go.AddComponent<AgentHost>();
        host.server = server;
        host.headless = Array.Exists(args, a => string.Equals(a, "-rjHeadless", StringComparison.OrdinalIgnoreCase));
        host.OutDir = outDir;

        // Agent mode: no waits for eyes, battles simulated between decisions, frames uncapped,
        // the game clock raised.
        AgentMode.Active = true;
        Wait.Instant = true;
        BattleSim.Active = true;
        Application.targetFrameRate = -1;
        Application.runInBackground = true;
        Time.timeScale = AgentMode.TimeScale;

        host.session = new AgentSession(host, outDir, host.headless);
        AgentWaits.Watch(server);
        Debug.Log(server.Port > 0 ? $"[Agent] Listening on 127.0.0.1:{server.Port}" : "[Agent] Listening on the standard streams");
    }

    static string ArgValue(string[] args, string name)
    {
        for (int i = 0; i < args.Length - 1; i++)
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
        return null;
    }

    void Update()
    {
        AgentMode.ApplySpeed();
        if (busy) return;

        if (server.TryDequeue(out AgentServer.Request request))
        {
            busy = true;
            StartCoroutine(Serve(request));
            return;
        }
        if (server.InputClosed)
        {
            Application.Quit(0);
            return;
        }
        AgentWaits.IdleUntilRequest();
    }

    void LateUpdate()
    {
        session?.Tick();
    }

    /// <summary>
    /// One request, start to reply. Nested waits are stepped here rather than handed to the
    /// engine, so a request the game throws on at any depth still gets an answer.
    /// </summary>
    IEnumerator Serve(AgentServer.Request request)
    {
        var stack = new Stack<IEnumerator>();
        stack.Push(session.Handle(request.Line, request.Reply));
        while (stack.Count > 0)
        {
            object step;
            try
            {
                if (!stack.Peek().MoveNext())
                {
                    stack.Pop();
                    continue;
                }
                step = stack.Peek().Current;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                request.Reply(AgentSession.ErrorReply("the game failed on that request: " + e.Message));
                break;
            }
            if (step is IEnumerator nested) stack.Push(nested);
            else yield return step;
        }
        busy = false;
    }

    void OnApplicationQuit() => Shutdown();

    void OnDestroy() => Shutdown();

    void Shutdown()
    {
        if (shutDown) return;
        shutDown = true;
        AgentWaits.Watch(null);
        session?.Dispose();
        server?.Dispose();
        if (headless) HeadlessRun.Forget();
    }
}
