// Stand-in for the TalvoLia instrument (firmware), used to run the Host without hardware.
// Deployment: deployment ? and the state machine of a deployment (prep, cancel_prep, begin, events that run over time,
// end, cancel_event, halt, resume, begin adaptive / next p, done with its archive), deployment update with the init
// report, the deployment log, the recovery release, and the offload data each event leaves in /deployment_data.
// Time is computed when a command comes (Tick), never on a thread. An event pumps one second per minute of pumping.
using System.Text.Json.Nodes;

namespace Device;

sealed class Deployment : Subsystem
{
    public const string InitReport = Schedule.Folder + "/system_init_report.json";
    const string Data = "/deployment_data", Archive = "/deployment_data_archive";
    const string NotDeployed = "Not Deployed", Prep = "Deployment Prep", PrepComplete = "Deployment Prep Complete", PrepFailed = "Deployment Prep Failed",
        ResumePrep = "Resume Deployment Prep", Deployed = "Deployed", Executing = "Executing Event", CancelingEvent = "Canceling Event",
        Ending = "Canceling Deployment After Event Is Completed", Completed = "Deployment Completed", Canceled = "Canceled By User", Halted = "Deployment Halted";
    static readonly string[] Active = { ResumePrep, Deployed, Executing, CancelingEvent, Ending }, Preparing = { Prep, PrepComplete, PrepFailed };

    record struct Proc(string Name, double Volume, double Flow, double Seconds);

    public Schedule Schedule { get; }
    public string StatusText { get; private set; } = NotDeployed;
    bool adaptive, endAfterEvent;
    List<Ev> events = new();
    int next;                                                // index of the next scheduled event
    Ev run;                                                  // the event running, since runStart
    DateTime runStart, free;                                 // free: when the last event ended
    DateTime? cancelAt, phaseEnd, releaseAt, begun;          // phaseEnd: end of prep, resume prep or canceling an event
    readonly List<(string Kind, string Message, DateTime Time)> log = new();

    public Deployment(Instrument dev) : base(dev) => Schedule = new Schedule(dev);

    public override void Register(CommandTable t)
    {
        t.Add("deployment", Command);
        t.Add("recovery_release", Release);
    }

    public override void CardFormatted() => Clear();

    Reply Status() => Reply.B(StatusJson(false));

    Reply Command(string[] a)
    {
        string cmd = a.Length > 0 ? a[0].ToLowerInvariant() : "";
        var rest = a.Skip(1).ToArray();
        bool active = Active.Contains(StatusText);
        switch (cmd)
        {
            case "?": return Reply.B(StatusJson(!rest.Contains("no_log")));
            case "update":
                if (active) return Reply.Error("Deployment active: the schedule cannot change");
                var report = new JsonArray();
                var errors = new List<string>();
                Schedule.Read(report, errors, prune: true);
                Dev.Card.WriteText(InitReport, new JsonObject { ["System Initialization Report"] = report }.ToJsonString());
                return Reply.B(new JsonObject { ["Deployment Update"] = new JsonObject { ["Errors"] = Fmt.Arr(errors) } });
            case "prep":
                if (active) return Reply.Error("Deployment active");
                adaptive = rest.Contains("adaptive");
                var problems = new List<string>();
                if (!adaptive) Schedule.Read(new JsonArray(), problems);
                Log("Deployment Prep Message", adaptive ? "Adaptive deployment prep started" : "Deployment prep started");
                foreach (var p in problems) Log("Deployment Prep Error", p);
                StatusText = problems.Count > 0 ? PrepFailed : Prep;
                phaseEnd = problems.Count > 0 ? null : Now.AddSeconds(0.5);
                return Status();
            case "cancel_prep":
                if (!Preparing.Contains(StatusText)) return Reply.Error("No deployment prep to cancel");
                Log("Deployment Prep Message", "Deployment prep canceled");
                StatusText = NotDeployed; phaseEnd = null;
                return Status();
            case "begin": return Begin(rest.Contains("adaptive"));
            case "next":
                if (!adaptive || StatusText != Deployed) return Reply.Error("Not waiting for the next event of an adaptive deployment");
                if (events.Count >= Schedule.MaxEvents) return Reply.Error($"All {Schedule.MaxEvents} events have run");
                var ev = new Ev(events.Count + 1, Now, Schedule.EventParameters(events.Count + 1));
                events.Add(ev);
                StartEvent(ev, Now);
                return Status();
            case "end":
                if (run != null)
                {
                    endAfterEvent = true;
                    if (StatusText == Executing) StatusText = Ending;
                    Log("Deployment Message", $"Deployment ends after event {run.Number}");
                }
                else if (active || Preparing.Contains(StatusText)) Finish(Canceled, Now, "Deployment canceled by user");
                else return Reply.Error("No deployment to end");
                return Status();
            case "cancel_event":
                if (run == null || cancelAt != null) return Reply.Error("No event executing");
                cancelAt = Now; phaseEnd = Now.AddSeconds(1);
                StatusText = CancelingEvent;
                Log("Deployment Message", $"Canceling event {run.Number}");
                return Status();
            case "halt":
                if (!active) return Reply.Error("No deployment to halt");
                if (run != null) FinishEvent(Now, "Halted");
                phaseEnd = null;
                StatusText = Halted;
                Log("Deployment Warning", "Deployment halted by user");
                return Status();
            case "resume":
                if (StatusText != Halted || !adaptive) return Reply.Error("No halted adaptive deployment to resume");
                StatusText = ResumePrep; phaseEnd = Now.AddSeconds(1);
                Log("Deployment Prep Message", "Resuming the adaptive deployment");
                return Status();
            case "done":
                if (active) return Reply.Error("Deployment active: end it first");
                ArchiveData();
                Clear();
                return Status();
            case "log_sensors":
                Log("Deployment Message", $"Sensors: {Dev.Vdc.ToString(Fmt.Inv)} V, {Dev.SystemMilliAmps.ToString(Fmt.Inv)} mA, {Dev.TemperatureC.ToString(Fmt.Inv)} C");
                return Status();
            default:
                return cmd.EndsWith("_parameters") || cmd == "incubation_period" ? Schedule.Set(cmd, rest, events.Count + 1)
                    : Reply.Error("Unknown command: deployment " + string.Join(' ', a));
        }
    }

    Reply Begin(bool adaptiveMode)
    {
        if (Active.Contains(StatusText)) return Reply.Error("Deployment already active");
        var errors = new List<string>();
        var evs = adaptiveMode ? new List<Ev>() : Schedule.Read(new JsonArray(), errors);
        if (!adaptiveMode && evs.Count == 0 && errors.Count == 0) errors.Add("No events scheduled");
        foreach (var e in errors) Log("Deployment Error", e);
        if (errors.Count > 0) return Reply.Error("Deployment not started: " + string.Join("; ", errors));
        if (!Preparing.Contains(StatusText) && StatusText != NotDeployed) log.Clear();   // the last deployment was not done
        ArchiveData();
        if (Dev.Card.ReadText(Schedule.ParametersFile) is string p) Dev.Card.WriteText(Data + "/archived_deployment_parameters/deployment_parameters.json", p);
        adaptive = adaptiveMode; events = evs; next = 0; run = null; endAfterEvent = false;
        cancelAt = phaseEnd = releaseAt = null;
        begun = free = Now;
        StatusText = Deployed;
        Log("Deployment Message", adaptive ? "Adaptive deployment started" : $"Deployment started with {events.Count} events");
        return Status();
    }

    void Clear()
    {
        log.Clear(); events = new(); next = 0; run = null; begun = cancelAt = phaseEnd = releaseAt = null;
        adaptive = endAfterEvent = false;
        StatusText = NotDeployed;
        Schedule.ClearAdaptive();
    }

    /// <summary>Brings the state up to the device clock: phases that ended, events that ended or are due, a release that completed.</summary>
    public override void Tick()
    {
        for (var now = Now; ;)
        {
            if (phaseEnd is DateTime t && t <= now)
            {
                phaseEnd = null;
                if (StatusText == CancelingEvent) { FinishEvent(t, "Canceled"); AfterEvent(t); }
                else if (StatusText == Prep) { StatusText = PrepComplete; Log("Deployment Prep Message", "Deployment prep complete", t); }
                else if (StatusText == ResumePrep) { StatusText = Deployed; Log("Deployment Message", "Adaptive deployment resumed", t); }
            }
            else if (run != null && cancelAt == null && runStart.AddSeconds(Steps(run, 0).Sum(s => s.P.Seconds)) is var end && end <= now)
            {
                FinishEvent(end, "Completed");
                AfterEvent(end);
            }
            else if (StatusText == Deployed && !adaptive && next < events.Count && events[next].Start <= now)
            {
                var e = events[next++];
                StartEvent(e, e.Start > free ? e.Start : free);
            }
            else if (releaseAt?.AddSeconds(6) is DateTime r && r <= now && Active.Contains(StatusText))
            {
                if (run != null) FinishEvent(r, "Canceled");
                Finish(Completed, r, "Recovery release completed");
            }
            else return;
        }
    }

    void StartEvent(Ev e, DateTime t)
    {
        run = e; runStart = t; cancelAt = null;
        StatusText = Executing;
        Log("Deployment Message", $"Event {e.Number} started", t);
    }

    void AfterEvent(DateTime t)
    {
        if (endAfterEvent) Finish(Canceled, t, "Deployment canceled by user");
        else if (adaptive || next < events.Count) StatusText = Deployed;
        else Finish(Completed, t, "Deployment completed");
    }

    void Finish(string status, DateTime t, string message)
    {
        StatusText = status; endAfterEvent = false; phaseEnd = null;
        Log("Deployment Message", message, t);
    }

    /// <summary>Each procedure of an event with its start (s into the event) and the share done after <paramref name="elapsed"/> s.</summary>
    static IEnumerable<(Proc P, double Start, double Done)> Steps(Ev e, double elapsed)
    {
        var procs = Schedule.Sections.Select(s => new Proc(s, e.Value(s, "Volume"), e.Value(s, "Flow Rate"), 0)).Where(p => p.Volume > 0 && p.Flow > 0)
            .Select(p => p with { Seconds = Math.Clamp(p.Volume / p.Flow, 0.5, 60) }).ToList();
        if (procs.Count == 0) procs.Add(new Proc("Rotator", 0, 0, 1));   // PST: the carousel turns to the next bottle
        double at = 0;
        foreach (var p in procs) { yield return (p, at, Math.Clamp((elapsed - at) / p.Seconds, 0, 1)); at += p.Seconds; }
    }

    static string StepStatus(double done) => done >= 1 ? "Complete" : done > 0 ? "Pumping" : "Waiting";
    double Elapsed(DateTime t) => ((cancelAt ?? t) - runStart).TotalSeconds;

    JsonObject StatusJson(bool includeLog)
    {
        bool waiting = run == null && !adaptive && next < events.Count;
        var d = new JsonObject
        {
            ["Deployment Status"] = StatusText, ["Adaptive Deployment"] = adaptive, ["Number of events"] = events.Count,
            ["Event"] = run?.Number ?? (waiting ? events[next].Number : adaptive ? events.Count : next > 0 ? events[next - 1].Number : 0),
            ["Start"] = Fmt.Date(waiting ? events[next].Start : begun ?? Now)
        };
        if (run != null)
            d["Event Progress"] = new JsonArray(Steps(run, Elapsed(Now)).Select(s => (JsonNode)new JsonObject
            {
                ["Label"] = s.P.Name,
                ["Data"] = new JsonObject
                {
                    ["Progress"] = (int)(100 * s.Done),
                    ["Details"] = new JsonObject { ["Volume"] = Fmt.R(s.P.Volume * s.Done, 1), ["Target Volume"] = s.P.Volume, ["Status"] = Fmt.Arr(new[] { StepStatus(s.Done) }) }
                }
            }).ToArray());
        if (includeLog) d["Deployment Log"] = LogJson();
        return new JsonObject { ["Deployment"] = d };
    }

    JsonArray LogJson() => new(log.Select(e => (JsonNode)new JsonObject { [e.Kind] = e.Message, ["Time"] = Fmt.Date(e.Time) }).ToArray());

    void Log(string kind, string message, DateTime? t = null)
    {
        log.Add((kind, message, t ?? Now));
        if (begun != null) Dev.Card.WriteText(Data + "/deployment_log.json", new JsonObject { ["Deployment Log"] = LogJson() }.ToJsonString());
    }

    /// <summary>Ends the running event at <paramref name="t"/> and leaves its offload data: the summary, the pumping data and the details.</summary>
    void FinishEvent(DateTime t, string result)
    {
        var e = run;
        var steps = Steps(e, Elapsed(t)).Where(s => s.Done > 0).ToList();
        run = null; cancelAt = null; free = t;
        JsonArray Rows((Proc P, double Start, double Done) s)
        {
            int n = Math.Max(1, (int)Math.Ceiling(s.P.Seconds * s.Done));
            return new(Enumerable.Range(1, n).Select(k => (JsonNode)new JsonObject
            {
                ["Time"] = Fmt.Date(runStart.AddSeconds(s.Start + s.P.Seconds * s.Done * k / n)), ["Procedure"] = s.P.Name,
                ["Volume"] = Fmt.R(s.P.Volume * s.Done * k / n, 1), ["Flow Rate"] = s.P.Flow, ["DPSI"] = Fmt.R(0.4 + s.P.Flow / 200),
                ["Status"] = k == n ? StepStatus(s.Done) : "Pumping"
            }).ToArray());
        }
        string name = $"{Data}/event_{e.Number}";
        Dev.Card.WriteText(name + "_pumping_data.json", new JsonObject { ["Pumping Data"] = new JsonArray(steps.SelectMany(s => Rows(s)).Select(r => r.DeepClone()).ToArray()) }.ToJsonString());
        Dev.Card.WriteText(name + ".json", new JsonObject { ["Event Details"] = new JsonObject { ["Procedures"] = new JsonArray(steps.Select(s => (JsonNode)new JsonObject
        {
            ["Procedure Name"] = s.P.Name,
            ["Operations"] = new JsonArray(new JsonObject { ["Pump Operation"] = new JsonObject { ["Pump Diagnostic Data"] = Rows(s) } })
        }).ToArray()) } }.ToJsonString());
        Dev.Card.WriteText(name + "_summary.json", new JsonObject { ["Deployment Event Data"] = new JsonObject
        {
            ["Event Number"] = e.Number, ["Result"] = result, ["Start Time"] = Fmt.Date(runStart), ["End Time"] = Fmt.Date(t),
            ["Sample Volume"] = Fmt.R(steps.Where(s => s.P.Name == "Sample").Sum(s => s.P.Volume * s.Done), 1), ["Battery VDC"] = Dev.Vdc,
            ["Pumping Data"] = name + "_pumping_data.json", ["Event Details Data"] = name + ".json",
            ["Procedures"] = new JsonArray(steps.Select(s => (JsonNode)new JsonObject
            {
                ["Procedure Name"] = s.P.Name,
                [s.P.Name] = new JsonObject { ["Target Volume"] = s.P.Volume, ["Volume"] = Fmt.R(s.P.Volume * s.Done, 1), ["Flow Rate"] = s.P.Flow, ["Status"] = StepStatus(s.Done) }
            }).ToArray())
        } }.ToJsonString());
        Log(result == "Completed" ? "Deployment Message" : "Deployment Warning", $"Event {e.Number} {result.ToLowerInvariant()}", t);
    }

    /// <summary>Moves what /deployment_data holds into /deployment_data_archive/archived_M-d-yyyy_H-m-s.</summary>
    void ArchiveData()
    {
        var src = new DirectoryInfo(Dev.Card.Map(Data));
        if (!src.Exists || !src.EnumerateFileSystemInfos().Any()) return;
        string dest = Dev.Card.Map($"{Archive}/archived_{Now.ToString("M-d-yyyy_H-m-s", Fmt.Inv)}");
        Directory.CreateDirectory(dest);
        foreach (var d in src.EnumerateDirectories()) d.MoveTo(Path.Combine(dest, d.Name));
        foreach (var f in src.EnumerateFiles()) f.MoveTo(Path.Combine(dest, f.Name));
    }

    /// <summary>recovery_release now | ?: pending, preparing, releasing, completed over six seconds; a completed release ends the deployment.</summary>
    Reply Release(string[] a)
    {
        if (a.Length == 1 && a[0] == "now") { releaseAt = Now; Log("Deployment Message", "Recovery release activated"); }
        else if (a.Length != 1 || a[0] != "?") return Reply.Error("Usage: recovery_release now|?");
        double s = releaseAt is DateTime r ? (Now - r).TotalSeconds : -1;
        string status = s < 0 ? "No release pending" : s < 2 ? "Release pending" : s < 4 ? "Preparing to release" : s < 6 ? "Releasing" : "Release completed";
        var alarm = Schedule.Parameters()?["recoveryReleaseAlarm"];
        return Reply.B(new JsonObject { ["Recovery Release"] = new JsonObject
        {
            ["Status"] = status, ["Activation Period (mS)"] = 2000,
            ["Recovery Release Backup Alarm"] = alarm?.DeepClone() ?? "Not set",
            ["Rotator Port"] = Dev.Config.RotatorPorts > 0 ? 1 : 0
        } });
    }
}
