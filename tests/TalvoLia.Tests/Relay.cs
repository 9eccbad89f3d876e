/*
 * Starts programs of the build as child processes and joins the relay hub as SignalR clients, so
 * tests drive the real executables. RunningProgram queues every stdout and stderr line and also
 * appends it to a log under the data home. WaitForLine takes lines off that queue, so a line
 * consumed by one wait is gone for the next. RelayClient turns hub callbacks into two queues that
 * WaitFor drains the same way. A test picks a port with FreePort, starts the Server on it, waits
 * for its ready line, then connects clients.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.SignalR.Client;

namespace TalvoLia.Tests;

/// <summary>A program of the build (Server, Host, Device) started as a user starts it, with its output collected.</summary>
public sealed class RunningProgram : IDisposable
{
    private readonly Process _Process;
    /// <summary>
    /// Every output line in arrival order, shared by both streams; WaitForLine removes what it
    /// reads.
    /// </summary>
    public readonly BlockingCollection<string> Lines = new();

    public RunningProgram(string assemblyName, string arguments, string dataHome, string? culture = null)
    {
        // the apphost, as the install starts it (the Host finds its refs/ next to its own executable)
        var _Info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, assemblyName), arguments)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        _Info.Environment["XDG_DATA_HOME"] = dataHome;
        // Without a culture the child runs in invariant globalization mode; with one, invariant
        // mode is off and LC_ALL selects it.
        _Info.Environment["DOTNET_SYSTEM_GLOBALIZATION_INVARIANT"] = culture == null ? "1" : "0";
        if (culture != null) _Info.Environment["LC_ALL"] = culture;
        _Process = new Process { StartInfo = _Info };
        string _Log = Path.Combine(dataHome, assemblyName + ".log");
        // One handler serves both streams, which are read on separate threads; the lock keeps
        // their appends to the same log file from interleaving.
        DataReceivedEventHandler _Collect = (_, e) => { if (e.Data != null) { Lines.Add(e.Data); lock (Lines) File.AppendAllText(_Log, e.Data + "\n"); } };
        _Process.OutputDataReceived += _Collect;
        _Process.ErrorDataReceived += _Collect;
        _Process.Start();
        // a test that fails half way leaves no program running
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Dispose();
        _Process.BeginOutputReadLine();
        _Process.BeginErrorReadLine();
    }

    public string WaitForLine(Func<string, bool> match, int timeoutMs = 20000)
    {
        var _Watch = Stopwatch.StartNew();
        // The remaining time shrinks as non-matching lines are taken and dropped, so timeoutMs
        // bounds the whole wait, not each line: with 20000 and a stray line at 15000 ms, the next
        // take gets 5000.
        while (Lines.TryTake(out string? _Line, Math.Max(0, timeoutMs - (int)_Watch.ElapsedMilliseconds)))
            if (match(_Line)) return _Line;
        throw new TimeoutException("No matching line.");
    }

    public bool Stop(int timeoutMs = 10000)
    {
        // The program is asked to exit through its standard input; false means it was still
        // running after timeoutMs, and Dispose then kills it.
        _Process.StandardInput.WriteLine("stop");
        return _Process.WaitForExit(timeoutMs);
    }

    public void Dispose()
    {
        // Kills the whole process tree; the exception is ignored so Dispose can run twice, from a
        // using block and at process exit.
        try { _Process.Kill(true); } catch (InvalidOperationException) { }
    }

    public static int FreePort()
    {
        var _Listener = new TcpListener(IPAddress.Loopback, 0);
        _Listener.Start();
        // Port 0 lets the system pick a free port, and the listener is stopped so the started
        // program can bind it.
        int _Port = ((IPEndPoint)_Listener.LocalEndpoint).Port;
        _Listener.Stop();
        return _Port;
    }
}

/// <summary>A client of the relay, as the web UI joins it.</summary>
public sealed class RelayClient : IAsyncDisposable
{
    public readonly HubConnection Connection;
    public readonly BlockingCollection<string> Messages = new();
    /// <summary>
    /// Only the message text of messageRelayed goes to Messages; the other callbacks go to Calls as
    /// "name:id" strings that WaitFor matches by prefix.
    /// </summary>
    public readonly BlockingCollection<string> Calls = new();

    public RelayClient(int port)
    {
        Connection = new HubConnectionBuilder().WithUrl($"http://127.0.0.1:{port}/talvoLiaHub").Build();
        Connection.On<string, string, ulong, string>("messageRelayed", (_, _, _, message) => Messages.Add(message));
        Connection.On<string>("startedAsHost", id => Calls.Add("startedAsHost:" + id));
        Connection.On<string>("startedAsClient", id => Calls.Add("startedAsClient:" + id));
        Connection.On("disconnect", () => Calls.Add("disconnect"));
        // Blocks until connected, so a new client can invoke hub methods at once.
        Connection.StartAsync().Wait();
    }

    public string Send(string hostNumber, string message, string expectedPrefix, int timeoutMs = 20000)
    {
        Connection.InvokeAsync("relayMessageToHost", hostNumber, message).Wait();
        // Messages arriving before one with the expected prefix are discarded.
        return WaitFor(Messages, expectedPrefix, timeoutMs);
    }

    public static string WaitFor(BlockingCollection<string> queue, string prefix, int timeoutMs = 20000)
    {
        var _Watch = Stopwatch.StartNew();
        // An empty prefix matches whatever item comes first.
        while (queue.TryTake(out string? _Item, Math.Max(0, timeoutMs - (int)_Watch.ElapsedMilliseconds)))
            if (_Item.StartsWith(prefix)) return _Item;
        throw new TimeoutException($"Nothing starting with '{prefix}'.");
    }

    public async ValueTask DisposeAsync() => await Connection.DisposeAsync();
}
