using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

/// <summary>
/// Line-delimited JSON over a TCP socket bound to loopback.
///
/// Every connection runs on its own thread and only hands its requests to
/// the game through a queue, which the game drains on its own loop. All
/// this class does is frame lines and carry the replies back, so the game
/// never waits on a slow client and a stalled client never stalls the game.
/// </summary>
public sealed class AgentServer : IDisposable
{
    readonly TcpListener listener;
    // Stdio mode has nowhere to accept on, so there's one stream pair instead.
    readonly Stream stdout;
    readonly object stdoutLock = new object();
    readonly Thread acceptThread;
    readonly ConcurrentQueue<Request> queue = new ConcurrentQueue<Request>();
    // Raised when a request arrives, so a waiting game wakes the instant
    // there is one.
    readonly AutoResetEvent arrived = new AutoResetEvent(false);
    volatile bool stopping;

    public int Port { get; }

    /// <summary>
    /// True once the client has closed its end of the standard input.
    /// </summary>
    public bool InputClosed { get; private set; }

    /// <summary>
    /// A request waiting for the game, which <see cref="AgentWaits"/> reads
    /// to end a wait that can't move until one is answered.
    /// </summary>
    public bool HasPending => !queue.IsEmpty;

    public AgentServer(int port)
    {
        Port = port;
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();

        // Background, so a blocked accept never holds the process open at exit.
        acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "AgentServer accept" };
        acceptThread.Start();
    }

    /// <summary>
    /// Protocol over the game's own standard streams, for when loopback is
    /// blocked entirely, which leaves no way to drive the game over a socket.
    /// </summary>
    AgentServer(Stream input, Stream output)
    {
        stdout = output;
        new Thread(() =>
        {
            try { ReadStdio(new StreamReader(input, new System.Text.UTF8Encoding(false))); }
            catch (Exception e) { if (!stopping) Debug.Log($"[Agent] Standard input: {e.Message}"); }
            finally
            {
                // Set in finally so a read error counts as a closed input just as end of stream
                // does.
                InputClosed = true;
                // The one thing a later wait can still be waiting for is an
                // agent that's gone.
                arrived.Set();
            }
        }) { IsBackground = true, Name = "AgentServer stdio" }.Start();
    }

    /// <summary>
    /// Takes over the standard streams. Call this before anything else writes
    /// to the console: once the agent holds stdout, stray output inside the
    /// process would mix with the protocol.
    /// </summary>
    public static AgentServer OverStdio()
    {
        return new AgentServer(Console.OpenStandardInput(), Console.OpenStandardOutput());
    }

    /// <summary>
    /// Lines on stdout in this form are replies, so an agent can tell them
    /// apart from anything else the process prints.
    /// </summary>
    public const string StdioReplyMark = "@rjagent ";

    void ReadStdio(TextReader reader)
    {
        while (!stopping)
        {
            string line = reader.ReadLine();
            if (line == null) return;
            if (string.IsNullOrWhiteSpace(line)) continue;

            // Replies on this path are written the moment they're made, since there's no
            // connection thread to wait for them.
            queue.Enqueue(new Request { Line = line, WriteNow = WriteStdio });
            arrived.Set();
        }
    }

    void WriteStdio(string reply)
    {
        // Each reply is one marked line, encoded without a byte order mark so the first reply
        // starts with the mark.
        var bytes = new System.Text.UTF8Encoding(false).GetBytes($"{StdioReplyMark}{reply}\n");
        // The lock keeps replies from concurrent callers whole on the one shared stream.
        lock (stdoutLock)
        {
            try
            {
                stdout.Write(bytes, 0, bytes.Length);
                stdout.Flush();
            }
            catch (Exception e) { if (!stopping) Debug.Log($"[Agent] Standard output: {e.Message}"); }
        }
    }

    public bool TryDequeue(out Request request) => queue.TryDequeue(out request);

    /// <summary>
    /// Sleeps until a request arrives or the timeout runs out, returning the
    /// instant something arrives.
    /// </summary>
    public void WaitForRequest(int milliseconds)
    {
        // The event is an auto-reset one set once per arrival, so a request already queued is
        // checked first instead of relying on a leftover signal.
        if (queue.IsEmpty) arrived.WaitOne(milliseconds);
    }

    void AcceptLoop()
    {
        while (!stopping)
        {
            TcpClient client;
            // Stopping the listener makes this throw, which is how the loop ends on shutdown.
            try { client = listener.AcceptTcpClient(); }
            catch
            {
                if (stopping) break;
                // Transient accept errors shouldn't kill the server.
                Thread.Sleep(50);
                continue;
            }

            // One thread per client, so a slow client only blocks its own replies.
            new Thread(() => Serve(client)) { IsBackground = true, Name = "AgentServer client" }.Start();
        }
    }

    void Serve(TcpClient client)
    {
        try
        {
            client.NoDelay = true;
            using var stream = client.GetStream();
            using var reader = new StreamReader(stream, new System.Text.UTF8Encoding(false));
            using var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false))
            {
                AutoFlush = true,
                NewLine = "\n",
            };
            Serve(reader, writer);
        }
        catch (Exception e)
        {
            // A client dropping mid-reply is routine for a test harness.
            if (!stopping) Debug.Log($"[Agent] A client dropped: {e.Message}");
        }
        finally
        {
            client.Close();
        }
    }

    void Serve(TextReader reader, TextWriter writer)
    {
        while (!stopping)
        {
            string line = reader.ReadLine();
            if (line == null) return;          // client closed the connection
            if (string.IsNullOrWhiteSpace(line)) continue;

            var request = new Request { Line = line };
            queue.Enqueue(request);
            arrived.Set();
            // Blocks this client's thread until the game replies, so one client has at most one
            // request in flight.
            writer.WriteLine(request.WaitForReply());
        }
    }

    /// <summary>
    /// Only queued requests are answered; a request already dequeued by the game still waits on the
    /// game's own reply.
    /// </summary>
    public void Dispose()
    {
        stopping = true;
        try { listener?.Stop(); } catch (Exception) { }

        // Anyone still waiting on a reply gets one rather than hanging forever.
        while (queue.TryDequeue(out var request))
            request.Reply(@"{""ok"":false,""error"":""server shutting down""}");
    }

    public sealed class Request
    {
        public string Line;
        string reply;
        // Set on the stdio path, where there's no socket to write to later and
        // the reply has to go out the moment it's made.
        internal Action<string> WriteNow;

        /// <summary>
        /// Socket requests hand the reply to the waiting connection thread; stdio ones write it
        /// straight away.
        /// </summary>
        public void Reply(string line)
        {
            if (WriteNow != null) { WriteNow(line); return; }
            reply = line;
            done.Set();
        }

        internal string WaitForReply()
        {
            done.Wait();
            return reply;
        }

        readonly ManualResetEventSlim done = new ManualResetEventSlim();
    }
}
