using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;

/// <summary>The seat an AI process takes: every decision the player would make is sent to it over a
/// local socket instead.
///
/// One JSON object per line, both ways. The game judges every answer the way it judges the player's:
/// an action that isn't up, or a target that isn't fair, is refused using the game's own rules and
/// replaced with a random legal one. Nothing the client sends is trusted.
///
/// This listens on loopback only.</summary>
public class RemoteBattlePolicy : IBattlePolicy, IDisposable
{
    private readonly TcpListener listener;
    private readonly System.Random fallbackRng;

    private TcpClient client;
    private StreamReader reader;
    private StreamWriter writer;

    public RemoteBattlePolicy(int port, System.Random fallbackRng)
    {
        this.fallbackRng = fallbackRng;
        // Binding to IPAddress.Loopback means only processes on this machine can connect. Starting
        // the listener here lets a client connect before WaitForConnection begins accepting.
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
    }

    /// <summary>Suspends until the AI process connects or the timeout passes. Call once before the
    /// first battle.</summary>
    public IEnumerator WaitForConnection(float timeoutSeconds)
    {
        // The accept runs asynchronously so the coroutine can poll once per frame instead of
        // blocking the main thread. The deadline uses real time, so it still runs out when the
        // time scale is zero.
        var accepting = listener.BeginAcceptTcpClient(null, null);
        var deadline = Time.realtimeSinceStartup + timeoutSeconds;
        while (!accepting.IsCompleted && Time.realtimeSinceStartup < deadline)
            yield return null;
        // On timeout, reader and writer stay null. Every later request then logs and yields null,
        // so each choice falls back to a random legal one.
        if (!accepting.IsCompleted)
        {
            Debug.LogError("[RemoteBattlePolicy] No AI client connected before the timeout.");
            yield break;
        }

        client = listener.EndAcceptTcpClient(accepting);
        var stream = client.GetStream();
        reader = new StreamReader(stream, Encoding.UTF8);
        // UTF8Encoding(false) writes no byte-order mark, so the client's first line starts with
        // JSON. AutoFlush sends each line at once, and "\n" fixes the terminator on every
        // platform.
        writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
    }

    public bool IsConnected => client != null && client.Connected;

    public IEnumerator ChooseAction(IBattleState bc, BattleObservation observation, Action<ActionInstance> submit)
    {
        BattleActionResponse response = null;
        yield return RequestResponse(observation, r => response = r);

        ActionInstance chosen = null;
        // An action counts only if the current unit has that id, its cooldown is zero or less and its
        // canCast allows it. This is the same test the fallback uses.
        if (response != null && !string.IsNullOrEmpty(response.ActionId))
            if (bc.currentUnit.ActiveActions.TryGetValue(response.ActionId, out var candidate) &&
                candidate.currentCooldown <= 0 && LuaCombatRules.EvaluateCanCast(bc.currentUnit, candidate))
                chosen = candidate;

        // If no action is usable, chosen stays null and null is submitted.
        if (chosen == null)
        {
            var usable = bc.currentUnit.ActiveActions.Values.Where(a => a.currentCooldown <= 0 && LuaCombatRules.EvaluateCanCast(bc.currentUnit, a)).ToList();
            if (usable.Count > 0)
            {
                chosen = usable[fallbackRng.Next(usable.Count)];
                Debug.LogWarning($"[RemoteBattlePolicy] Invalid/missing action '{response?.ActionId}' from AI client; falling back to '{chosen.Id}'.");
            }
        }

        submit(chosen);
    }

    public IEnumerator ChooseTarget(IBattleState bc, BattleObservation observation, Action<BattleUnit> submit)
    {
        BattleActionResponse response = null;
        yield return RequestResponse(observation, r => response = r);

        BattleUnit chosen = null;
        // The target must be one of the battle's candidates for the current action, match the sent
        // id, and pass the hover check for the action's targeting.
        if (response != null)
            chosen = bc.GetTargetCandidates(bc.currentAction).FirstOrDefault(u =>
                u.UnitID == response.TargetUnitId && bc.IsValidHoverTarget(u, bc.currentAction.Targeting));

        // If no unit qualifies, null is submitted.
        if (chosen == null)
        {
            var valid = bc.GetTargetCandidates(bc.currentAction).Where(u => bc.IsValidHoverTarget(u, bc.currentAction.Targeting)).ToList();
            if (valid.Count > 0)
            {
                chosen = valid[fallbackRng.Next(valid.Count)];
                Debug.LogWarning($"[RemoteBattlePolicy] Invalid/missing target (unit {response?.TargetUnitId}) from AI client; falling back to a random valid target.");
            }
        }

        submit(chosen);
    }

    public IEnumerator OnBattleEnd(BattleEndSummary summary)
    {
        if (writer == null) yield break;
        var json = JsonUtility.ToJson(summary);
        bool sent = false;
        Exception error = null;
        // The write runs off the main thread so a stalled socket can't freeze the frame. sent is
        // set in finally, so the loop below ends even when the write throws.
        var thread = new System.Threading.Thread(() =>
        {
            try { writer.WriteLine(json); }
            catch (Exception e) { error = e; }
            finally { sent = true; }
        }) { IsBackground = true };
        thread.Start();
        while (!sent) yield return null;
        if (error != null)
            Debug.LogError($"[RemoteBattlePolicy] Failed to send battle_end: {error.Message}");
    }

    /// <summary>
    /// Sends one observation line and reads exactly one reply line. onResponse gets null when there
    /// is no client, the I/O fails, the connection closed, the line is empty, or parsing throws.
    /// </summary>
    private IEnumerator RequestResponse(BattleObservation observation, Action<BattleActionResponse> onResponse)
    {
        if (reader == null || writer == null)
        {
            Debug.LogError("[RemoteBattlePolicy] No AI client connected.");
            onResponse(null);
            yield break;
        }

        var requestJson = JsonUtility.ToJson(observation);
        string responseLine = null;
        Exception error = null;
        bool done = false;
        // The blocking socket I/O runs on a background thread; the coroutine only polls `done` here
        // and never issues a socket call itself.
        var thread = new System.Threading.Thread(() =>
        {
            try
            {
                writer.WriteLine(requestJson);
                // ReadLine returns null once the client closes the stream; that case is handled
                // with the empty reply below.
                responseLine = reader.ReadLine();
            }
            catch (Exception e) { error = e; }
            finally { done = true; }
        }) { IsBackground = true };
        thread.Start();
        while (!done)
            yield return null;

        if (error != null)
        {
            Debug.LogError($"[RemoteBattlePolicy] Socket I/O failed: {error.Message}");
            onResponse(null);
            yield break;
        }
        if (string.IsNullOrEmpty(responseLine))
        {
            Debug.LogWarning("[RemoteBattlePolicy] AI client closed the connection or sent an empty reply.");
            onResponse(null);
            yield break;
        }

        BattleActionResponse response = null;
        // Fields missing from the reply keep their defaults; a reply with no ActionId is then
        // refused and replaced by the caller.
        try { response = JsonUtility.FromJson<BattleActionResponse>(responseLine); }
        catch (Exception e) { Debug.LogError($"[RemoteBattlePolicy] Failed to parse AI response '{responseLine}': {e.Message}"); }
        onResponse(response);
    }

    public void Dispose()
    {
        // The reader and writer share the client's stream, so disposing them closes it before the
        // client and listener go.
        reader?.Dispose();
        writer?.Dispose();
        client?.Close();
        listener?.Stop();
    }
}
