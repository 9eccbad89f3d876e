/*
 * Checks the Host's instrument jobs over a connected session: connect and identify, versions and
 * settings, wake and sleep, serial numbers, clock setting, card listing, export and format, and
 * how calls fail once no instrument answers. Connected is shared with the deployment tests. It
 * relays a connect message and expects the three replies in a fixed order before handing the
 * session back. Each test disposes its session through await using.
 */
using System.Text.Json;

namespace TalvoLia.Tests;

/// <summary>The Host's instrument jobs, run by a client against the Device stand-in.</summary>
public class DeviceTests
{
    /// <summary>
    /// Culture is passed on to HostSession unchanged, and type must match the acronym the
    /// instrument reports.
    /// </summary>
    internal static async Task<HostSession> Connected(string type = "PPS", string? culture = null)
    {
        var _Session = new HostSession(type, culture);
        // If any expected reply differs or never arrives, the session is disposed before the
        // exception is rethrown, so a failed connect leaves nothing running.
        try
        {
            // Connect is relayed, not asked, because three replies follow: connection type, device
            // definition, then the connect result.
            _Session.Client.Connection.InvokeAsync("relayMessageToHost", _Session.Number, $"connect:[\"{_Session.DevicePath}\"]").Wait();
            Assert.Equal("USB", _Session.Next("ConnectionTypeRead").GetProperty("connection").GetProperty("connectionType").GetString());
            Assert.Equal(type, _Session.Next("DeviceDefinitionRead").GetProperty("deviceDefinition").GetProperty("deviceId").GetProperty("acronym").GetString());
            Assert.True(_Session.Next("connect").GetBoolean());
            return _Session;
        }
        catch
        {
            await _Session.DisposeAsync();
            throw;
        }
    }

    [Fact]
    public async Task Connects_identifies_and_reserializes_the_instrument()
    {
        await using var _Session = await Connected();
        Assert.Contains($"LastUsedCOMport:{_Session.DevicePath}", _Session.Ask("readsettings", "readsettings").GetString());
        Assert.Equal("2.5.1", _Session.Ask("ReadVersion", "VersionRead").GetProperty("version").GetProperty("t36Version").GetString());
        Assert.True(_Session.Ask("Wake", "Wake").GetBoolean());
        Assert.True(_Session.Ask("Sleep", "Sleep").GetBoolean());

        // With a wrong first argument the serial number stays unchanged; with the right one the
        // change succeeds.
        Assert.False(_Session.Ask("SetSerialNumber:[\"wrong\",\"PPS-0042\"]", "SerialNumberChanged").GetProperty("values").GetProperty("changedSuccessfully").GetBoolean());
        Assert.True(_Session.Ask("SetSerialNumber:[\"talvolia\",\"PPS-0042\"]", "SerialNumberChanged").GetProperty("values").GetProperty("changedSuccessfully").GetBoolean());
        Assert.Equal("PPS-0042", _Session.Ask("ReserializeDeviceDefinition", "DeviceDefinitionRead").GetProperty("deviceDefinition").GetProperty("deviceId").GetProperty("serialNumber").GetString());

        _Session.Client.Connection.InvokeAsync("relayMessageToHost", _Session.Number, "disconnect").Wait();
        // After disconnect, instrument calls are answered with an error rather than a result.
        Assert.StartsWith("error:ReadVersion: No instrument connected", _Session.Send("ReadVersion", "error:"));
    }

    [Fact]
    public async Task A_port_with_no_instrument_is_refused_and_leaves_none_connected()
    {
        await using var _Session = new HostSession();
        // The session was never connected to a running instrument, so the connect result is false.
        Assert.False(_Session.Ask($"connect:[\"{_Session.DevicePath}\"]", "connect", 60000).GetBoolean());
        Assert.StartsWith("error:Wake: No instrument connected", _Session.Send("Wake", "error:"));
    }

    [Fact]
    public async Task Sets_the_instrument_clock_and_ignores_a_malformed_date()
    {
        await using var _Session = await Connected();
        DateTime _Before = _Session.Ask("ReadDeviceTime", "DeviceTimeRead").GetProperty("deviceTime").GetDateTime();
        // Before any write, the instrument clock is within two minutes of the local clock.
        Assert.True(Math.Abs((_Before - DateTime.Now).TotalMinutes) < 2);

        // The time is given as year-month-day-hour-minute-second joined by dashes, and reads back
        // within 10 s of the value set.
        DateTime _Set = _Session.Ask("WriteDeviceTime:[\"2026-12-10-08-30-00\"]", "DeviceTimeRead").GetProperty("deviceTime").GetDateTime();
        Assert.InRange(_Set, new DateTime(2026, 12, 10, 8, 30, 0), new DateTime(2026, 12, 10, 8, 30, 10));

        // A slash-and-colon date is ignored, so the clock only keeps running from the value set
        // above.
        DateTime _Unchanged = _Session.Ask("WriteDeviceTime:[\"10/12/2026 8:30\"]", "DeviceTimeRead").GetProperty("deviceTime").GetDateTime();
        Assert.InRange(_Unchanged, _Set, _Set.AddSeconds(15));
    }

    [Fact]
    public async Task Reads_formats_and_exports_the_card()
    {
        await using var _Session = await Connected();
        File.WriteAllText(Path.Combine(_Session.CardFolder, "notes.json"), "{\"a\":1}");
        Directory.CreateDirectory(Path.Combine(_Session.CardFolder, "data"));
        for (int _N = 0; _N < 700; _N++)   // a tree larger than SignalR's default 32 KB message
            File.WriteAllText(Path.Combine(_Session.CardFolder, "data", $"sample_file_number_{_N}.txt"), "1");
        JsonElement _Card = _Session.Ask("ReadCardItems", "CardItemRead");
        Assert.Contains("/data/sample_file_number_699.txt", Paths(_Card));
        Assert.Contains("/notes.json", Paths(_Card));
        Assert.Contains("/config/device_definition.json", Paths(_Card));

        // The test-data export lists files from the card, including the one written above.
        Assert.Contains("/notes.json", Paths(_Session.Ask("ExportTestDataSD:[\"\"]", "DownloadTestDeploymentData")));

        _Session.Client.Connection.InvokeAsync("relayMessageToHost", _Session.Number, "FormatCard").Wait();
        // Formatting rewrites the device definition first, then sends a fresh card listing, then
        // the format result, so the replies are read in that order.
        Assert.Equal("PPS", _Session.Next("DeviceDefinitionRead", 60000).GetProperty("deviceDefinition").GetProperty("deviceId").GetProperty("acronym").GetString());
        JsonElement _Formatted = _Session.Next("CardItemRead", 60000);
        Assert.DoesNotContain("/notes.json", Paths(_Formatted));
        Assert.Contains("/config/device_definition.json", Paths(_Formatted));
        Assert.True(_Session.Next("FormatCard", 60000).GetBoolean());

        // an instrument that no longer answers: the read fails and the tree read before is not given again
        Assert.True(_Session.Device!.Stop());
        Assert.False(_Session.Ask("ReadCardItems", "ReadCardItems", 90000).GetBoolean());
    }

    /// <summary>
    /// Returns each entry of the reply's "paths" array as a string.
    /// </summary>
    private static IEnumerable<string?> Paths(JsonElement _CardItem) => _CardItem.GetProperty("paths").EnumerateArray().Select(_P => _P.GetString());
}
