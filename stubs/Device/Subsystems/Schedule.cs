// Stand-in for the TalvoLia instrument (firmware), used to run the Host without hardware.
// Schedule: the procedures of an event with their limits per instrument type, the default deployment_parameters.json,
// the schedule files under /deployment read back and checked (deployment update, prep, begin), and the per-event
// parameters of an adaptive deployment (deployment *_parameters, incubation_period).
using System.Text.Json.Nodes;

namespace Device;

/// <summary>One event: its number, its start and its "Event Parameters" object.</summary>
sealed record Ev(int Number, DateTime Start, JsonObject P)
{
    public double Value(string section, string item) => Instrument.TryNumber(P[section]?[item]?["Value"]?.ToString(), out double v) ? v : 0;
}

sealed class Schedule(Instrument dev)
{
    public const string Folder = "/deployment", ParametersFile = Folder + "/deployment_parameters.json";
    /// <summary>The procedures of an event, in the order it runs them.</summary>
    public static readonly string[] Sections = { "Pre-Sample Antifouling Flush", "Water Flush", "Sample", "Fixative Flush", "Post-Sample Antifouling Flush" };
    const string Pre = "Pre-Sample Antifouling Flush", Post = "Post-Sample Antifouling Flush";
    // volumes mL, flows mL/min, time limits min, pressure PSI, incubation and soak s
    static readonly (string S, string I, double D, double Min, double Max)[] Limits =
    {
        ("Water Flush", "Volume", 50, 0, 500), ("Water Flush", "Flow Rate", 100, 5, 150), ("Water Flush", "Minimum Flow Rate", 0, 0, 150), ("Water Flush", "Time Limit", 10, 1, 60),
        ("Sample", "Volume", 500, 10, 2000), ("Sample", "Flow Rate", 100, 5, 150), ("Sample", "Minimum Flow Rate", 25, 0, 150), ("Sample", "Time Limit", 60, 1, 600),
        ("Sample", "Maximum Differential Pressure", 30, 1, 50),
        ("Fixative Flush", "Volume", 10, 0, 100), ("Fixative Flush", "Flow Rate", 25, 5, 150), ("Fixative Flush", "Minimum Flow Rate", 0, 0, 150), ("Fixative Flush", "Time Limit", 10, 1, 60),
        ("Fixative Flush", "Incubation Period", 3600, 0, 604800),
        (Pre, "Volume", 20, 0, 200), (Pre, "Flow Rate", 25, 5, 150), (Pre, "Minimum Flow Rate", 0, 0, 150), (Pre, "Time Limit", 10, 1, 60), (Pre, "Soak Time", 600, 0, 3600),
        (Post, "Volume", 0, 0, 200), (Post, "Flow Rate", 25, 5, 150), (Post, "Minimum Flow Rate", 0, 0, 150), (Post, "Time Limit", 10, 1, 60), (Post, "Soak Time", 600, 0, 3600)
    };
    readonly JsonObject all = new();                         // adaptive parameters set for every event
    readonly Dictionary<int, JsonObject> perEvent = new();   // ... and for one event

    /// <summary>The procedures this instrument has: none without a pump (PST), only Sample for WTS-LV.</summary>
    public IEnumerable<string> Available => dev.Config.Pumps == 0 ? Array.Empty<string>() : Sections.Where(s => s switch
    {
        "Sample" => true,
        "Water Flush" => dev.Config.Acronym != "WTS-LV",
        "Fixative Flush" => (dev.Config.Feature("Fixative") ?? dev.Config.Feature("Stabilizer")) != null,
        _ => dev.Config.Feature("Antifouling") != null
    });

    public int MaxEvents => dev.Config.Acronym == "WTS-LV" ? 1 : dev.Config.Cartridges > 0 ? dev.Config.Cartridges : dev.Config.RotatorPorts > 0 ? dev.Config.RotatorPorts : dev.Config.ValvePorts - 1;

    /// <summary>Default, minimum and maximum of a procedure's value; the large-volume sampler pumps a hundred times more.</summary>
    (double D, double Min, double Max)? Limit(string section, string item)
    {
        var l = Limits.FirstOrDefault(x => x.S == section && x.I == item);
        double k = dev.Config.Acronym == "WTS-LV" && (item is "Volume" || item.Contains("Flow")) ? 100 : 1;
        return l.S == null ? null : (l.D * k, l.Min * k, l.Max * k);
    }

    string Check(string section, string item, double v) =>
        Limit(section, item) is var (_, min, max) && (v < min || v > max) ? $"{section} {item} {v.ToString(Fmt.Inv)} is outside {min.ToString(Fmt.Inv)}..{max.ToString(Fmt.Inv)}" : null;

    static JsonObject V(JsonNode v) => new() { ["Value"] = v };
    static JsonObject Interval(long v, long min, long max, long step) => new() { ["value"] = v, ["minimum"] = min, ["maximum"] = max, ["increment"] = step };

    /// <summary>{"Deployment Parameters":{…}} as the Host's DeploymentInfo writes it (camelCase), with this type's procedures.</summary>
    public JsonObject DefaultParameters() => new()
    {
        ["Deployment Parameters"] = new JsonObject
        {
            ["eventDetails"] = 0, ["status"] = "Not_Deployed", ["description"] = $"{dev.Config.Name} deployment",
            ["minEventCount"] = 1, ["maxEventCount"] = MaxEvents, ["numberOfEvents"] = 0, ["currentEvent"] = 0,
            ["procedures"] = new JsonArray(Available.Select(s => (JsonNode)new JsonObject
            {
                ["name"] = s,
                ["items"] = new JsonArray(Limits.Where(l => l.S == s).Select(l => Limit(s, l.I).Value is var v ? (JsonNode)new JsonObject
                {
                    ["text"] = l.I, ["values"] = new JsonObject { ["defaultValue"] = v.D, ["minimumValue"] = v.Min, ["maximumValue"] = v.Max }
                } : null).ToArray())
            }).ToArray()),
            ["startCondition"] = new Feature("Start Condition", new Option("Time"), new Option("Trigger")).ParameterJson(),
            ["eventInterval"] = Interval(3600, 60, 2592000, 60), ["sleepDataInterval"] = Interval(600, 60, 86400, 60),
            ["countdown"] = Interval(0, 0, 86400, 1), ["antifoulingSoakTime"] = Interval(600, 0, 3600, 60)
        }
    };

    public JsonNode Parameters() { try { return JsonNode.Parse(dev.Card.ReadText(ParametersFile) ?? "null")?["Deployment Parameters"]; } catch (Exception) { return null; } }

    /// <summary>Reads the schedule (deployment parameters and event_N.json), fills the report entries and the problems found.
    /// With <paramref name="prune"/> the event files past the deployment's number of events are removed.</summary>
    public List<Ev> Read(JsonArray report, List<string> errors, bool prune = false)
    {
        void Add(string type, string p, string v) => report.Add(new JsonObject { ["Type"] = type, ["Parameter"] = p, ["Value"] = v });
        var d = Parameters();
        int Int(string key, int fallback) { try { return (int?)d?[key] ?? fallback; } catch (Exception) { return fallback; } }
        int count = Int("numberOfEvents", 0), min = Int("minEventCount", 1), max = Int("maxEventCount", MaxEvents);
        if (d == null) errors.Add("Deployment parameters missing or unreadable");
        Add("Deployment", "Deployment Parameters", (string)d?["description"] ?? "Missing");
        var evs = new List<Ev>();
        var dir = dev.Card.Map(Folder);
        var files = (Directory.Exists(dir) ? Directory.EnumerateFiles(dir, "event_*.json") : Array.Empty<string>())
            .Select(f => (File: f, N: int.TryParse(Path.GetFileNameWithoutExtension(f)[6..], out int n) ? n : 0)).Where(x => x.N > 0).OrderBy(x => x.N);
        foreach (var (f, n) in files.ToList())
        {
            if (count > 0 && n > count)
            {
                if (prune) { File.Delete(f); Add("Deployment", $"Event {n}", $"Removed: the deployment has {count} events"); }
                continue;
            }
            string problem;
            try
            {
                var p = JsonNode.Parse(File.ReadAllText(f))["Event Parameters"].AsObject();
                var s = p["Start Time"];
                var e = new Ev(n, new DateTime((int)s["Year"], (int)s["Month"], (int)s["Day"], (int)s["Hour"], (int)s["Minute"], (int)s["Second"]), p);
                problem = p.Where(kv => kv.Key is not ("Event Number" or "Start Time")).Select(kv => !Available.Contains(kv.Key) ? $"{kv.Key} is not available on this instrument"
                    : kv.Value.AsObject().Select(i => Instrument.TryNumber(i.Value?["Value"]?.ToString(), out double v) ? Check(kv.Key, i.Key, v) : null).FirstOrDefault(x => x != null)).FirstOrDefault(x => x != null);
                if (problem == null) evs.Add(e);
                Add("Deployment", $"Event {n}", problem ?? $"Start {Fmt.Date(e.Start)}");
            }
            catch (Exception ex) { problem = "unreadable: " + ex.Message; Add("Deployment", $"Event {n}", problem); }
            if (problem != null) errors.Add($"Event {n}: {problem}");
        }
        Add("Deployment", "Number of Events", evs.Count.ToString());
        if (evs.Count > 0 && (evs.Count < min || evs.Count > max)) errors.Add($"{evs.Count} events; this deployment takes {min}..{max}");
        Add("Configuration", "Instrument", $"{dev.Config.Name} ({dev.Config.Acronym}) {dev.Config.SerialNumber}");
        Add("Configuration", "Firmware", dev.Config.CoreVersion);
        foreach (var f in dev.Config.Features) Add("Configuration", f.Name, f.Summary);
        return evs;
    }

    public void ClearAdaptive() { all.Clear(); perEvent.Clear(); }

    /// <summary>The parameters event <paramref name="n"/> of an adaptive deployment runs with: defaults, then "all", then its own.</summary>
    public JsonObject EventParameters(int n)
    {
        var p = new JsonObject { ["Event Number"] = V(n) };
        foreach (var s in Available)
        {
            var sec = new JsonObject();
            foreach (var l in Limits.Where(l => l.S == s)) sec[l.I] = V(Limit(s, l.I).Value.D);
            foreach (var src in new[] { all, perEvent.GetValueOrDefault(n) })
                if (src?[s] is JsonObject o) foreach (var kv in o) sec[kv.Key] = kv.Value.DeepClone();
            p[s] = sec;
        }
        return p;
    }

    /// <summary>deployment &lt;x&gt;_parameters &lt;event|all&gt; values… / incubation_period &lt;event|all&gt; d h m s: checks each value against
    /// the limits, keeps the accepted ones (volumes to 0.1 mL) and answers the event's parameters, or {"ERROR"} and keeps nothing.</summary>
    public Reply Set(string cmd, string[] a, int nextEvent)
    {
        string[] pump = { "Volume", "Flow Rate", "Minimum Flow Rate", "Time Limit" };
        var (section, items) = cmd switch
        {
            "flush_parameters" => ("Water Flush", pump),
            "sample_parameters" => ("Sample", pump.Append("Maximum Differential Pressure").ToArray()),
            "fixative_parameters" => ("Fixative Flush", pump.Append("Control").ToArray()),
            "incubation_period" => ("Fixative Flush", new[] { "Incubation Period" }),
            "pre_antifouling_parameters" => (Pre, pump.Append("Soak Time").Append("Sacrificial").ToArray()),
            "post_antifouling_parameters" => (Post, pump.Append("Soak Time").ToArray()),
            _ => (null, null)
        };
        if (section == null || a.Length < 2) return Reply.Error($"Usage: deployment {cmd} <event|all> <values>");
        if (!Available.Contains(section)) return Reply.Error($"{section} is not available on this instrument");
        bool every = a[0] == "all";
        int n = every ? nextEvent : int.TryParse(a[0], out int ev) ? ev : 0;
        if (n < 1 || n > MaxEvents) return Reply.Error($"Event must be all or 1..{MaxEvents}");
        var values = a.Skip(1).ToArray();
        if (cmd == "incubation_period")
        {
            var dhms = values.Select(x => Instrument.TryNumber(x, out double v) ? v : double.NaN).Concat(new[] { 0.0, 0, 0 }).Take(4).ToArray();
            values = new[] { (dhms[0] * 86400 + dhms[1] * 3600 + dhms[2] * 60 + dhms[3]).ToString(Fmt.Inv) };
        }
        var set = new JsonObject();
        for (int i = 0; i < Math.Min(items.Length, values.Length); i++)
        {
            string item = items[i], x = values[i];
            if (item == "Control") set[item] = V(x);
            else if (item == "Sacrificial") set[item] = V(string.Equals(x, "true", StringComparison.OrdinalIgnoreCase));
            else if (!Instrument.TryNumber(x, out double v) || double.IsNaN(v)) return Reply.Error($"{section} {item}: '{x}' is not a number");
            else if (Check(section, item, v) is string why) return Reply.Error(why);
            else set[item] = V(item == "Volume" ? Fmt.R(v, 1) : v);
        }
        var target = every ? all : perEvent.TryGetValue(n, out var o) ? o : perEvent[n] = new JsonObject();
        var sec = target[section] as JsonObject ?? (JsonObject)(target[section] = new JsonObject());
        foreach (var kv in set)
        {
            sec[kv.Key] = kv.Value.DeepClone();
            if (every) foreach (var e in perEvent.Values) (e[section] as JsonObject)?.Remove(kv.Key);   // "all" replaces what single events had
        }
        return Reply.B(new JsonObject { ["Event Parameters"] = EventParameters(n) });
    }
}
