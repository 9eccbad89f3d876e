// Stand-in for the TalvoLia instrument (firmware), used to run the Host without hardware.
// Deployment: the deployment state and its status query (deployment ? [no_log]). The state machine (prep, begin,
// events, end, ...) and deployment update with the init report grow here (issue 4).
using System.Text.Json.Nodes;

namespace Device;

sealed class Deployment(Instrument dev) : Subsystem(dev)
{
    public const string Folder = "/deployment", InitReport = "/deployment/system_init_report.json";
    public string StatusText { get; private set; } = "Not Deployed";
    public bool Adaptive { get; private set; }
    public int CurrentEvent { get; private set; }
    readonly List<(string Kind, string Message, DateTime Time)> log = new();

    /// <summary>Events scheduled: the event_N.json files the Host wrote under /deployment.</summary>
    public int NumberOfEvents => Directory.Exists(Dev.Card.Map(Folder))
        ? Directory.EnumerateFiles(Dev.Card.Map(Folder), "event_*.json").Count(f => int.TryParse(Path.GetFileNameWithoutExtension(f)[6..], out _)) : 0;

    public override void Register(CommandTable t) => t.Add("deployment ?", a => Reply.B(StatusJson(includeLog: !a.Contains("no_log"))));

    public override void CardFormatted() { log.Clear(); CurrentEvent = 0; }

    JsonObject StatusJson(bool includeLog)
    {
        var d = new JsonObject
        {
            ["Deployment Status"] = StatusText, ["Adaptive Deployment"] = Adaptive,
            ["Number of events"] = NumberOfEvents, ["Event"] = CurrentEvent
        };
        if (includeLog)
            d["Deployment Log"] = new JsonArray(log.Select(e => (JsonNode)new JsonObject { [e.Kind] = e.Message, ["Time"] = Fmt.Date(e.Time) }).ToArray());
        return new JsonObject { ["Deployment"] = d };
    }
}
