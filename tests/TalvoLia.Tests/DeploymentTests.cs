/*
 * Drives a connected session through whole deployment cycles by sending Host messages and checking
 * the replies in the order they arrive: write a schedule, prepare, begin, cancel, end, done, then
 * offload and dataset switching, plus an adaptive run in its own class. Events builds the events
 * JSON, with start times already due. Send only relays a message, so its replies must then be
 * taken with session.Next. Status and PollUntil read the nested deployment status object. The
 * Deployment text is edited by replacing its closing "2}", which occurs only in numberOfEvents, so
 * Replace("2}", "1}") turns a two-event deployment into a one-event one.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using static TalvoLia.Tests.DeploymentTests;

namespace TalvoLia.Tests;

/// <summary>Schedules, deployments, adaptive deployments and offload (H6–H9), run by a client against the Device stand-in.
/// The stand-in pumps one second per minute of pumping (volume / flow rate).</summary>
public class DeploymentTests
{
    /// <summary>
    /// numberOfEvents is the last field, so its "2}" is the only such substring and tests rewrite
    /// the event count with a plain Replace.
    /// </summary>
    internal const string Deployment = "{\"description\":\"Lake run\",\"minEventCount\":1,\"maxEventCount\":24,\"numberOfEvents\":2}";
    /// <summary>
    /// Two sections per event, Sample and Water Flush, both at flow 100. By the
    /// one-second-per-minute rule, a 300 Sample pumps for 3 s and the 50 Water Flush for 0.5 s. %V
    /// is replaced per event by Events.
    /// </summary>
    const string Pps = "{\"text\":\"Sample\",\"values\":[{\"text\":\"Volume\",\"value\":%V},{\"text\":\"Flow Rate\",\"value\":100},{\"text\":\"Minimum Flow Rate\",\"value\":10},{\"text\":\"Time Limit\",\"value\":30}]},"
        + "{\"text\":\"Water Flush\",\"values\":[{\"text\":\"Volume\",\"value\":50},{\"text\":\"Flow Rate\",\"value\":100}]}";
    /// <summary>
    /// A single Sample section at flow 10000, so a 20000 volume pumps for about 2 s.
    /// </summary>
    const string Wts = "{\"text\":\"Sample\",\"values\":[{\"text\":\"Volume\",\"value\":%V},{\"text\":\"Flow Rate\",\"value\":10000},{\"text\":\"Minimum Flow Rate\",\"value\":1000},{\"text\":\"Time Limit\",\"value\":30}]}";

    /// <summary>The UI's events JSON: one event per sample volume, all starting a minute ago; <paramref name="sections"/> has %V for the volume.</summary>
    static string Events(string sections, params int[] volumes)
    {
        // Local time a minute back, so every event is already due when the schedule is written.
        DateTime _T = DateTime.Now.AddMinutes(-1);
        string _Start = $"{{\"text\":\"Start Time\",\"values\":[{{\"text\":\"Month\",\"value\":{_T.Month}}},{{\"text\":\"Day\",\"value\":{_T.Day}}},{{\"text\":\"Year\",\"value\":{_T.Year}}},"
            + $"{{\"text\":\"Hour\",\"value\":{_T.Hour}}},{{\"text\":\"Minute\",\"value\":{_T.Minute}}},{{\"text\":\"Second\",\"value\":{_T.Second}}}]}}";
        // Events are numbered from 1 by position. For example, Events(Pps, 300, 400) yields event
        // 1 with Volume 300 and event 2 with Volume 400, both sharing the same Start Time section.
        return "{\"events\":[" + string.Join(",", volumes.Select((_V, _I) => $"{{\"eventNumber\":{_I + 1},\"properties\":[{_Start},{sections.Replace("%V", _V.ToString())}]}}")) + "]}";
    }

    /// <summary>
    /// Waits only for the relay call itself, not for any reply. The caller reads each reply with
    /// session.Next, in arrival order.
    /// </summary>
    internal static void Send(HostSession session, string message) => session.Client.Connection.InvokeAsync("relayMessageToHost", session.Number, message).Wait();

    /// <summary>
    /// Waits up to 60000 for the DeploymentStatusRead reply and unwraps its outer "status". The
    /// returned element still holds its own "status" string beside the progress and messages.
    /// </summary>
    internal static JsonElement Status(HostSession session, string message) => session.Ask(message, "DeploymentStatusRead", 60000).GetProperty("status");

    /// <summary>Polls the deployment status, as the UI does, until it reads <paramref name="status"/>.</summary>
    internal static JsonElement PollUntil(HostSession session, string status)
    {
        // The sleep sits in the loop's step clause, so the first poll is immediate and later ones
        // are 300 ms apart, until a 40-second deadline.
        for (var _Until = DateTime.Now.AddSeconds(40); DateTime.Now < _Until; Thread.Sleep(300))
        {
            JsonElement _Status = Status(session, "ReadDeploymentStatus:[true,false,true]");
            if (_Status.GetProperty("status").GetString() == status) return _Status;
        }
        throw new TimeoutException($"Status {status} not reached.");
    }

    /// <summary>
    /// Takes the first progress entry whose label matches; First throws if the label is absent.
    /// </summary>
    static int Progress(JsonElement status, string label) => status.GetProperty("eventProgress").EnumerateArray().First(_P => _P.GetProperty("label").GetString() == label).GetProperty("progress").GetInt32();

    /// <summary>
    /// Projects one string property from each array item, with the null warning suppressed.
    /// </summary>
    internal static IEnumerable<string> Texts(JsonElement items, string property) => items.EnumerateArray().Select(_I => _I.GetProperty(property).GetString()!);

    [Theory]
    [InlineData("PPS", Pps, new[] { 300, 400 })]
    [InlineData("WTS-LV", Wts, new[] { 20000 })]
    public async Task Writes_a_schedule_and_reads_back_the_same_with_the_init_report(string type, string sections, int[] volumes)
    {
        await using var _Session = await DeviceTests.Connected(type);
        JsonElement _Default = _Session.Ask("ReadSchedule", "ScheduleRead").GetProperty("deployment");
        // The default schedule allows 24 events for PPS and 1 for WTS-LV, which is why the theory
        // varies the event count per type.
        Assert.Equal(type == "PPS" ? 24 : 1, _Default.GetProperty("maxEventCount").GetInt32());
        Assert.Contains("Sample", Texts(_Default.GetProperty("procedures"), "name"));

        // With two volumes the count stays 2, and with one it becomes "numberOfEvents":1}.
        string _Events = Events(sections, volumes), _Deployment = Deployment.Replace("2}", $"{volumes.Length}}}");
        JsonElement _Read = _Session.Ask($"WriteSchedule:[{_Deployment},{_Events}]", "ScheduleRead", 60000);
        Assert.Equal("Lake run", _Read.GetProperty("deployment").GetProperty("description").GetString());
        // The read-back "events" property wraps an object that has its own "events" array, the
        // same shape as the written JSON, so both sides are parsed the same way.
        JsonArray _Written = JsonNode.Parse(_Events)!["events"]!.AsArray(), _Back = JsonNode.Parse(_Read.GetProperty("events").GetRawText())!["events"]!.AsArray();
        Assert.Equal(_Written.Count, _Back.Count);
        for (int i = 0; i < _Written.Count; i++)
            Assert.True(JsonNode.DeepEquals(_Written[i]!["properties"], _Back[i]!["properties"]), _Back[i]!.ToJsonString());

        // The init report follows the ScheduleRead reply, so Next picks it up without sending
        // anything.
        JsonElement _Report = _Session.Next("SystemInitLogRead").GetProperty("systemInitLog").GetProperty("systemInitMessages");
        Assert.Contains(_Report.EnumerateArray(), _E => _E.GetProperty("entryType").GetString() == "Deployment" && _E.GetProperty("parameter").GetString() == "Number of Events" && _E.GetProperty("value").GetString() == volumes.Length.ToString());
        Assert.Contains(_Report.EnumerateArray(), _E => _E.GetProperty("entryType").GetString() == "Configuration" && _E.GetProperty("parameter").GetString() == "Pump");
    }

    [Fact]
    public async Task An_event_that_cannot_be_written_or_run_changes_nothing_and_the_poll_reads_prep_failed()
    {
        await using var _Session = await DeviceTests.Connected();
        // Drops the Water Flush section, so the event holds only Start Time and Sample.
        string _NoFlush = Events(Pps, 300).Replace(",{\"text\":\"Water Flush\",\"values\":[{\"text\":\"Volume\",\"value\":50},{\"text\":\"Flow Rate\",\"value\":100}]}", "");
        // The refused write must leave no event_* files in the card's deployment folder.
        Assert.StartsWith("error:WriteSchedule:", _Session.Send($"WriteSchedule:[{Deployment},{_NoFlush}]", "error:"));
        Assert.Empty(Directory.GetFiles(Path.Combine(_Session.CardFolder, "deployment"), "event_*"));

        // Here the write itself is accepted. The 5000 volume is out of range only at prep, so the
        // report flags Event 2 and the prep that follows fails.
        Send(_Session, $"WriteSchedule:[{Deployment},{Events(Pps, 300, 5000)}]");
        JsonElement _Report = _Session.Next("SystemInitLogRead", 60000).GetProperty("systemInitLog").GetProperty("systemInitMessages");
        Assert.Contains(_Report.EnumerateArray(), _E => _E.GetProperty("parameter").GetString() == "Event 2" && _E.GetProperty("value").GetString() == "Sample Volume 5000 is outside 10..2000");

        JsonElement _Status = Status(_Session, "DeploymentPrep");
        Assert.Equal("PrepFailed", _Status.GetProperty("status").GetString());
        Assert.Contains(_Status.GetProperty("deploymentStatusMessages").EnumerateArray(), _M => _M.GetProperty("messageType").GetString() == "Error" && _M.GetProperty("isPrep").GetBoolean());
    }

    [Fact]
    public async Task Runs_a_deployment_through_prep_progress_cancel_event_end_and_done()
    {
        await using var _Session = await DeviceTests.Connected();
        // Sample volumes 2000 and 1500 at flow 100 pump for about 20 s and 15 s. That leaves time
        // to see partial progress, and event 2 still ends inside PollUntil's 40 s.
        _Session.Ask($"WriteSchedule:[{Deployment},{Events(Pps, 2000, 1500)}]", "SystemInitLogRead", 60000);
        Assert.Equal("PrepComplete", Status(_Session, "DeploymentPrep").GetProperty("status").GetString());
        Assert.Equal("NotDeployed", Status(_Session, "DeploymentCancelPrep").GetProperty("status").GetString());

        JsonElement _Begun = Status(_Session, $"DeploymentBegin:[{Deployment}]");
        Assert.Equal("ExecutingEvent", _Begun.GetProperty("status").GetString());
        Assert.Equal(1, _Begun.GetProperty("eventNumber").GetInt32());
        Assert.Equal(2, _Begun.GetProperty("numberOfEvents").GetInt32());
        // The 0.5 s flush has already reached 100 when the begin reply comes.
        Assert.Equal(100, Progress(_Begun, "Water Flush"));
        Thread.Sleep(1000);
        // After one second the sample must have advanced past its reading at begin, yet not
        // finished its roughly 20 s run.
        Assert.InRange(Progress(PollUntil(_Session, "ExecutingEvent"), "Sample"), Progress(_Begun, "Sample") + 1, 99);

        // Canceling the current event moves straight on to event 2 rather than ending the run.
        JsonElement _Next = Status(_Session, "DeploymentCancelEvent");
        Assert.Equal(("ExecutingEvent", 2), (_Next.GetProperty("status").GetString(), _Next.GetProperty("eventNumber").GetInt32()));
        Send(_Session, "DeploymentEnd");
        // DeploymentEnd waits for the current event to finish. The end reply comes first, then a
        // Canceling status, and the run reads Canceled only after event 2 completes.
        Assert.Contains("Canceling Deployment After Event Is Completed", _Session.Next("DeploymentEndRead").GetProperty("response").GetString());
        Assert.Equal("Canceling", _Session.Next("DeploymentStatusRead").GetProperty("status").GetProperty("status").GetString());
        Assert.Contains("Event 2 completed", Texts(PollUntil(_Session, "Canceled").GetProperty("deploymentStatusMessages"), "message"));

        Send(_Session, "DeploymentDone");
        Assert.Equal("NotDeployed", _Session.Next("DeploymentStatusRead").GetProperty("status").GetProperty("status").GetString());
        // DeploymentDone moves the run into exactly one archive folder, which keeps the per-event
        // summary.
        string _Archive = Assert.Single(Directory.GetDirectories(Path.Combine(_Session.CardFolder, "deployment_data_archive")));
        Assert.True(File.Exists(Path.Combine(_Archive, "event_2_summary.json")));
    }

    [Fact]
    public async Task Offloads_the_events_that_ran_and_their_archive()
    {
        await using var _Session = await DeviceTests.Connected();
        string _One = Deployment.Replace("2}", "1}");
        // One event of 300 pumps for about 3 s.
        _Session.Ask($"WriteSchedule:[{_One},{Events(Pps, 300)}]", "SystemInitLogRead", 60000);
        // The begin reply for this short single event already reads Completed.
        Assert.Equal("Completed", Status(_Session, $"DeploymentBegin:[{_One}]").GetProperty("status").GetString());

        JsonElement _Offload = _Session.Ask("ReadOffload", "OffloadRead", 60000).GetProperty("offload");
        Assert.Equal("Lake run", _Offload.GetProperty("info").GetProperty("description").GetString());
        Assert.Contains("Event 1 completed", Texts(_Offload.GetProperty("log"), "message"));
        JsonElement _File = Assert.Single(_Offload.GetProperty("files").EnumerateArray());
        Assert.Equal("event_1_summary.json", _File.GetProperty("name").GetString());
        Assert.Contains(_File.GetProperty("eventData").EnumerateArray(), _D => _D.GetProperty("description").GetString() == "Sample Volume" && _D.GetProperty("value").GetString() == "300");
        Assert.Equal(4, _File.GetProperty("extraData").EnumerateArray().Single(_E => _E.GetProperty("description").GetString() == "Pumping Data").GetProperty("data").GetArrayLength());
        // A separate ReadOffload result follows the OffloadRead data, so it is taken with Next.
        Assert.True(_Session.Next("ReadOffload").GetBoolean());
        // read again from what the Host keeps: delivered and answered as a success
        Assert.True(_Session.Ask("ReadOffload:[true]", "ReadOffload").GetBoolean());

        JsonElement _Details = _Session.Ask("DownloadEventDetails:[1]", "EventDetailsRead").GetProperty("offload").GetProperty("files")[0].GetProperty("extraData");
        // Details come in pumping order, flush before sample.
        Assert.Equal(new[] { "Water Flush Details", "Sample Details" }, Texts(_Details, "description"));
        JsonElement _Export = _Session.Ask("ReadOffloadExport:[\"CSV\"]", "OffloadExportRead");
        Assert.Equal("CSV", _Export.GetProperty("exportType").GetString());
        Assert.Contains("Acronym, PPS", _Export.GetProperty("footer").GetString());

        Send(_Session, "DeploymentDone");
        // Consumes the status reply to DeploymentDone so that the next Ask sees the datasets
        // reply.
        _Session.Next("DeploymentStatusRead");
        JsonElement _Sets = _Session.Ask("ReadOffloadDatasets", "OffloadDatasetsRead").GetProperty("datasets").GetProperty("entries");
        // The live data set is listed first, then the single archive folder, whose name is read
        // from the card.
        Assert.Equal(new[] { "/deployment_data", "/deployment_data_archive/" + Path.GetFileName(Directory.GetDirectories(Path.Combine(_Session.CardFolder, "deployment_data_archive"))[0]) }, Texts(_Sets, "path"));
        Assert.EndsWith("[1 event]", _Sets[1].GetProperty("description").GetString());
        // Pointing the offload at the archive path reads the archived event in place of the live
        // one.
        JsonElement _Archived = _Session.Ask($"SetOffloadPath:[\"{_Sets[1].GetProperty("path").GetString()}\"]", "OffloadRead", 60000).GetProperty("offload");
        Assert.Equal("event_1_summary.json", Assert.Single(_Archived.GetProperty("files").EnumerateArray()).GetProperty("name").GetString());
        // Details are then served from the archive too.
        Assert.Contains("Sample Details", Texts(_Session.Ask("DownloadEventDetails:[1]", "EventDetailsRead").GetProperty("offload").GetProperty("files")[0].GetProperty("extraData"), "description"));
    }
}

/// <summary>H8 on its own, so that it runs beside the other deployment tests (the Host waits out the release by design).</summary>
public class AdaptiveDeploymentTests
{
    [Fact]
    public async Task Runs_an_adaptive_deployment_with_the_parameters_the_instrument_accepts_and_releases()
    {
        // ROCSI is the instrument used for the adaptive flow.
        await using var _Session = await DeviceTests.Connected("ROCSI");
        JsonElement _Begun = Status(_Session, $"DeploymentAdaptiveBegin:[{Deployment}]");
        Assert.Equal(("Deployed", "Adaptive"), (_Begun.GetProperty("status").GetString(), _Begun.GetProperty("deploymentType").GetString()));

        string _Parameters = "{\"currentEvent\":1,\"flush\":{\"volume\":16.78,\"flow\":25,\"minFlow\":0,\"timeLimit\":10},\"sample\":{\"volume\":%S,\"flow\":28,\"minFlow\":0,\"timeLimit\":10,\"maxDpsi\":30},"
            + "\"fixativeFlush\":{\"volume\":5,\"flow\":25,\"minFlow\":0,\"timeLimit\":10,\"control\":\"fixed_time\"},\"preAntifoul\":{\"volume\":10,\"flow\":20,\"minFlow\":0,\"timeLimit\":10,\"soakTime\":60,\"sacrificial\":true}}";
        // A Sample volume outside 10..2000 is refused with success false, and the error names the
        // section.
        JsonElement _Refused = _Session.Ask($"ROCSIDeploymentAdaptiveSetParameters:[{_Parameters.Replace("%S", "99999")}]", "ROCSIDeploymentAdaptiveSetParameters");
        Assert.False(_Refused.GetProperty("success").GetBoolean());
        Assert.Equal("sample: Sample Volume 99999 is outside 10..2000", _Refused.GetProperty("errorMessage").GetString());
        Send(_Session, $"ROCSIDeploymentAdaptiveSetParameters:[{_Parameters.Replace("%S", "280")}]");
        // The accepted-parameters notice arrives before the success reply, so both are taken with
        // Next in that order.
        JsonNode _Accepted = JsonNode.Parse(_Session.Next("AdaptiveDeploymentEventParametersUpdated").GetProperty("adaptiveEventParameters").GetString()!)!;
        // Volumes are kept to one decimal: a flush volume of 16.78 comes back as 16.8.
        Assert.Equal(16.8, (double)_Accepted["flush"]!["volume"]!);
        Assert.True(_Session.Next("ROCSIDeploymentAdaptiveSetParameters").GetProperty("success").GetBoolean());

        JsonElement _Running = Status(_Session, "DeploymentAdaptiveNext");
        Assert.Equal(("ExecutingEvent", 1), (_Running.GetProperty("status").GetString(), _Running.GetProperty("eventNumber").GetInt32()));
        Assert.Contains("Battery VDC", Texts(_Session.Ask("DeploymentAdaptiveReadSensorData", "AdaptiveDeploymentSensorDataRead").GetProperty("status").GetProperty("entries"), "description"));
        Assert.Equal("Halted", Status(_Session, "DeploymentHalt").GetProperty("status").GetString());
        // Resuming returns the deployment to Deployed, not to the executing state it was in before
        // the halt.
        Assert.Equal("Deployed", Status(_Session, "DeploymentResume:[true]").GetProperty("status").GetString());

        string _Next = "{\"flush\":{\"volume\":20,\"flow\":25,\"minFlow\":0,\"timeLimit\":10},\"sample\":{\"volume\":300,\"flow\":30,\"minFlow\":0,\"timeLimit\":10},"
            + "\"fixativeFlush\":{\"volume\":5,\"flow\":25,\"minFlow\":0,\"timeLimit\":10,\"incubationPeriod\":{\"days\":0,\"hours\":1,\"minutes\":30}},"
            + "\"antifoul\":{\"volume\":10,\"flow\":20,\"minFlow\":0,\"timeLimit\":10,\"preOrPost\":\"pre\",\"soakTime\":60}}";
        // Sets the next event's parameters and starts it in one message, with the echo carrying
        // the 1 h 30 min incubation period.
        JsonNode _Updated = JsonNode.Parse(_Session.Ask($"DeploymentAdaptiveSetParametersExecuteNext:[{_Next}]", "AdaptiveDeploymentEventParametersUpdated").GetProperty("adaptiveEventParameters").GetString()!)!;
        Assert.Equal((1, 30), ((int)_Updated["fixativeFlush"]!["incubationPeriod"]!["hours"]!, (int)_Updated["fixativeFlush"]!["incubationPeriod"]!["minutes"]!));
        Assert.Equal(2, PollUntil(_Session, "ExecutingEvent").GetProperty("eventNumber").GetInt32());
        Assert.Equal("Canceling", Status(_Session, "DeploymentCancel").GetProperty("status").GetString());

        Send(_Session, "DeploymentAdaptiveRelease");
        // Release sends several RecoveryReleaseRead updates. Each is read with up to 30000 to
        // wait, until the first status reads ReleaseCompleted.
        while (_Session.Next("RecoveryReleaseRead", 30000).GetProperty("release").GetProperty("statuses")[0].GetString() != "ReleaseCompleted") { }
        // After release, a schedule with deployment parameters only comes back, followed by a
        // Completed status.
        Assert.True(_Session.Next("ScheduleRead", 60000).GetProperty("deploymentParametersOnly").GetBoolean());
        Assert.Equal("Completed", _Session.Next("DeploymentStatusRead").GetProperty("status").GetProperty("status").GetString());
    }
}
