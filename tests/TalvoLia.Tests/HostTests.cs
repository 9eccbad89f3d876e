/*
 * Starts fresh processes for one test in a fixed order: an optional Device, a Server on a free
 * port, and a Host pointed at that server. It then joins a relay client to the host number the
 * Host printed. Send, Ask and Next read the answers from the client's queues.
 */
using System.Text.Json;

namespace TalvoLia.Tests;

/// <summary>Server and Host started from the build as the README starts them, and a client that joins the host.</summary>
public sealed class HostSession : IAsyncDisposable
{
    /// <summary>
    /// Each session gets its own temp folder, which every program it starts shares as its data
    /// home.
    /// </summary>
    public readonly string DataHome = Directory.CreateTempSubdirectory("talvolia-host").FullName;
    public readonly RunningProgram Server, Host;
    public readonly RunningProgram? Device;
    public string DevicePath => Path.Combine(DataHome, "ttyTalvoLia");
    public string CardFolder => Path.Combine(DataHome, "card");
    public readonly RelayClient Client;
    public readonly string Number;

    public HostSession(string deviceType = null, string? culture = null)
    {
        if (deviceType != null)
        {
            Directory.CreateDirectory(CardFolder);
            Device = new RunningProgram("Device", $"{DevicePath} --type {deviceType} --card {CardFolder}", DataHome);
            // The Device must report it is ready before the Server and Host start.
            Device.WaitForLine(_L => _L.Contains(" ready on "));
        }
        int _Port = RunningProgram.FreePort();
        Server = new RunningProgram("Server", _Port.ToString(), DataHome);
        Server.WaitForLine(_L => _L == "Server Running.");
        Host = new RunningProgram("Host", $"127.0.0.1 {_Port}", DataHome, culture);
        // "Connected as host 42." splits so that the fourth word is "42.", and trimming the period
        // leaves 42.
        Number = Host.WaitForLine(_L => _L.StartsWith("Connected as host ")).Split(' ')[3].TrimEnd('.');
        Host.WaitForLine(_L => _L == "Host Running.");
        Client = new RelayClient(_Port);
        Client.Connection.InvokeAsync("startAsClient", Number).Wait();
        // Joining is complete only once startedAsClient has come back on the Calls queue.
        RelayClient.WaitFor(Client.Calls, "startedAsClient:");
    }

    public string Send(string message, string expectedPrefix, int timeoutMs = 20000) => Client.Send(Number, message, expectedPrefix, timeoutMs);

    /// <summary>Sends a message and returns the JSON of the first answer or event with that name.</summary>
    public JsonElement Ask(string message, string answer, int timeoutMs = 30000) => JsonDocument.Parse(Send(message, answer + ":", timeoutMs).Substring(answer.Length + 1)).RootElement;

    /// <summary>
    /// Sends nothing; it waits for the next message with that name and parses the JSON after its
    /// "name:" prefix.
    /// </summary>
    public JsonElement Next(string answer, int timeoutMs = 30000) => JsonDocument.Parse(RelayClient.WaitFor(Client.Messages, answer + ":", timeoutMs).Substring(answer.Length + 1)).RootElement;

    /// <summary>
    /// Disposes the client first, then the Host, the Server and the Device.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Client.DisposeAsync();
        Host.Dispose();
        Server.Dispose();
        Device?.Dispose();
    }
}

public class HostTests
{
    [Fact]
    public async Task Starts_as_host_answers_ports_and_settings_and_stops()
    {
        await using var _Session = new HostSession();
        Assert.StartsWith("getports:[", _Session.Send("getports", "getports:"));
        // No answer is awaited here; the readsettings that follows shows the value was stored, and
        // the Settings.txt check shows it was written to disk.
        await _Session.Client.Connection.InvokeAsync("relayMessageToHost", _Session.Number, "writesetting:[\"LastUsedCOMport\",\"/tmp/ttyTalvoLiaTest\"]");
        Assert.Contains("LastUsedCOMport:/tmp/ttyTalvoLiaTest", _Session.Send("readsettings", "readsettings:"));
        Assert.Contains("LastUsedCOMport:/tmp/ttyTalvoLiaTest", File.ReadAllText(Path.Combine(_Session.DataHome, "TalvoLia", "Settings.txt")));
        Assert.True(_Session.Host.Stop());
    }

    [Fact]
    public async Task Refuses_what_it_cannot_run()
    {
        await using var _Session = new HostSession();
        Assert.StartsWith("error:NoSuchCommand: Unknown command", _Session.Send("NoSuchCommand", "error:"));
        Assert.StartsWith("error:WriteDeviceTime: Wrong arguments", _Session.Send("WriteDeviceTime:[1,2,3]", "error:"));
        Assert.StartsWith("error:ReadDeviceTime: No instrument connected", _Session.Send("ReadDeviceTime", "error:"));
        // A malformed JSON argument comes back as an error for that command.
        Assert.StartsWith("error:getports:", _Session.Send("getports:{", "error:"));
    }
}
