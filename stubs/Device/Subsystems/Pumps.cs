// Stand-in for the TalvoLia instrument (firmware), used to run the Host without hardware.
// Pumps: pump <n> ? and pump <n> values (Format A); pump runs whose volume grows with time at the requested flow
// (forward|reverse, super_pump, wear_in, volumetric_calibration, test_drive) until the volume or the time limit is
// reached or ^C stops them; each run of pump 1 is written to /logs/pump_1_reduced_log.json (wear_in: also to its
// file); the flow meter counts what is pumped and flow_meter calibrate sets its counts per liter.
using System.Text.Json.Nodes;

namespace Device;

sealed class Pumps(Instrument dev) : Subsystem(dev)
{
    public const string LogFile = "/logs/pump_1_reduced_log.json";
    const double CountsPerMl = 1.1;                          // what the flow meter really gives
    sealed record Run(string Procedure, double Volume, double Flow, double MinFlow, int TimeLimit, string LogTo)
    {
        public readonly DateTime Start = DateTime.UtcNow;
        public double? Stopped;                              // seconds at which ^C stopped it
        public string End;                                   // the final status, once settled
        public double Seconds => Math.Min(Stopped ?? (DateTime.UtcNow - Start).TotalSeconds, Math.Min(TimeLimit, Volume / Flow * 60));
        public bool Pumping => End == null && Stopped == null && (DateTime.UtcNow - Start).TotalSeconds < Math.Min(TimeLimit, Volume / Flow * 60);
        public double VolumeAt(double s) => Fmt.R(Flow / 60 * s, 1);
        public double FlowAt(double s) => Fmt.R(Flow * (1 + 0.02 * Math.Sin(s)), 1);
    }
    readonly Dictionary<int, Run> runs = new();
    Feature Pump => Dev.Config.Feature("Pump");
    double MaxFlow => Pump?.Supported[Pump.EnabledIndex].Values.FirstOrDefault(v => v.Text == "Max Flow Rate") is Prop p ? double.Parse(p.Values[0].Value, Fmt.Inv) : 150;
    double MinFlow => Pump?.Supported[Pump.EnabledIndex].Values.FirstOrDefault(v => v.Text == "Min Flow Rate") is Prop p ? double.Parse(p.Values[0].Value, Fmt.Inv) : 5;

    public override void Register(CommandTable t)
    {
        t.Add("pump", Command);
        t.Add("flow_meter calibrate", FlowMeterCalibrate);
    }

    Reply Command(string[] a)
    {
        if (a.Length < 2 || !int.TryParse(a[0], out int n)) return Reply.Error("Usage: pump <n> ?|values|...", true);
        if (n < 1 || n > Dev.Config.Pumps) return Reply.Error($"No pump {n}", true);
        var w = a[^1] == "p" ? a[1..^1] : a[1..];
        var num = w.Skip(1).Select(x => Instrument.TryNumber(x, out double v) ? v : double.NaN).ToArray();
        string type = w[0].ToLowerInvariant();
        if (type == "?") return Reply.A(StatusJson(n));
        if (type == "values") return Reply.A(ValuesJson());
        if (runs.TryGetValue(n, out var busy) && busy.Pumping) return Reply.Error($"Pump {n} is pumping");
        Run r = type switch
        {
            "forward" or "reverse" when num.Length is 4 or 5 => new($"Manual {char.ToUpper(type[0])}{type[1..]}", num[0], num[1], num[2], (int)num[3], null),
            "super_pump" when num.Length == 8 => new($"Super Pump {(num[0] != 0 ? "Forward" : "Reverse")}", num[1], num[2], num[3], (int)num[4], null),
            "wear_in" when num.Length == 6 && Dev.Card.Map(w[1]) != null => new("Wear In", num[3], num[2], num[4], (int)num[5], w[1]),
            "volumetric_calibration" when num.Length == 1 => new("Volumetric Calibration", num[0], MaxFlow, MinFlow, 3600, null),
            "test_drive" when num.Length == 0 => new("Test Drive", double.MaxValue, MaxFlow, MinFlow, 3, null),
            _ => null
        };
        if (r == null) return Reply.Error($"Unknown command: pump {string.Join(' ', a)}");
        if (!(r.Volume >= 1 && r.Flow >= MinFlow && r.Flow <= MaxFlow && r.MinFlow >= 0 && r.MinFlow <= r.Flow && r.TimeLimit >= 1))
            return Reply.Error($"Invalid pump parameters: volume >= 1 mL, flow {MinFlow}..{MaxFlow} mL/min, minimum flow <= flow, time limit >= 1 s");
        runs[n] = r;
        Dev.Log($"  pump {n}: {r.Procedure} {r.Volume} mL at {r.Flow} mL/min, limit {r.TimeLimit} s");
        return Reply.B(StatusJson(n));
    }

    /// <summary>flow_meter calibrate &lt;counts&gt; &lt;mL&gt;: counts per liter = counts / litres, saved to the flow meter's file.</summary>
    Reply FlowMeterCalibrate(string[] a)
    {
        if (Dev.Config.Feature("Flow Meter") is not Feature f) return Reply.Error("Flow meter not installed");
        if (a.Length < 2 || !Instrument.TryNumber(a[0], out double counts) || !Instrument.TryNumber(a[1], out double ml) || ml <= 0 || counts <= 0)
            return Reply.Error("Usage: flow_meter calibrate <counts> <mL>");
        f.SetExtra("Counts Per Liter", Fmt.R(counts * 1000 / ml, 3));
        Dev.SaveFeature(f);
        return Reply.B(new JsonObject { ["Flow Meter Calibration"] = new JsonObject { ["Counts Per Liter"] = f.GetExtra("Counts Per Liter") } });
    }

    public override void Abort() { foreach (var r in runs.Values.Where(r => r.Pumping)) r.Stopped = (DateTime.UtcNow - r.Start).TotalSeconds; Tick(); }

    /// <summary>Settles runs that ended: their final status, and pump 1's log.</summary>
    public override void Tick()
    {
        foreach (var (n, r) in runs.Where(x => x.Value.End == null && !x.Value.Pumping))
        {
            r.End = r.Stopped != null ? "Stopped by user" : r.Procedure == "Test Drive" ? "Test drive passed" : r.Seconds >= r.TimeLimit ? "Time limit reached" : "Volume reached";
            Dev.Log($"  pump {n}: {r.End}, {r.VolumeAt(r.Seconds)} mL in {r.Seconds:0.0} s");
            if (n == 1) foreach (var path in new[] { LogFile, r.LogTo }.Where(x => x != null)) Dev.Card.WriteText(path, LogJson(r).ToJsonString());
        }
    }

    JsonObject Sample(Run r, double s)
    {
        bool on = r?.Pumping == true || (r != null && s < r.Seconds);
        double v = r == null ? 0 : r.VolumeAt(s), flow = on ? r.FlowAt(s) : 0, cpl = Dev.Config.Feature("Flow Meter")?.GetExtra("Counts Per Liter", 1000) ?? 0;
        var j = new JsonObject
        {
            ["Status"] = Fmt.Arr(on ? new[] { "Pumping", r.Procedure } : new[] { r?.End ?? "Idle" }), ["Time"] = Fmt.Date(r == null ? Now : Now - (DateTime.UtcNow - r.Start) + TimeSpan.FromSeconds(s)),
            ["Elapsed Seconds"] = Fmt.R(r == null ? 0 : s, 1), ["Volume"] = v, ["Flow"] = flow, ["VDC"] = Fmt.R(Dev.Vdc - (on ? 0.4 : 0)), ["System mA"] = Dev.SystemMilliAmps + (on ? 350 : 0),
            ["Avg mA"] = on ? Fmt.R(300 + flow, 1) : 0.0, ["Highest mA"] = on ? Fmt.R(320 + r.Flow, 1) : 0.0, ["Drive"] = on ? Fmt.R(flow / MaxFlow * 100, 1) : 0.0,
            ["RPM"] = on ? Fmt.R(flow * 20, 0) : 0.0, ["DPSI"] = on ? Fmt.R(flow * 0.01, 3) : 0.0
        };
        if (cpl > 0) { j["FM Count"] = Math.Round(v * CountsPerMl); j["FM Volume"] = Fmt.R(Math.Round(v * CountsPerMl) * 1000 / cpl, 1); j["FM Flow"] = Fmt.R(flow * CountsPerMl * 1000 / cpl, 1); }
        return j;
    }

    JsonObject StatusJson(int n) { runs.TryGetValue(n, out var r); return new() { ["Pump Data"] = Sample(r, r?.Seconds ?? 0) }; }

    /// <summary>The run as the reduced log keeps it: one sample a second and the final one, and what was asked.</summary>
    JsonObject LogJson(Run r) => new()
    {
        ["Pump Operation"] = new JsonObject
        {
            ["Pump Diagnostic Data"] = new JsonArray(Enumerable.Range(0, (int)r.Seconds + 1).Select(s => (double)s).Append(r.Seconds).Distinct().Select(s => (JsonNode)Sample(r, s)).ToArray()),
            ["Pumping Parameters"] = new JsonObject
            {
                ["Procedure"] = r.Procedure, ["Volume"] = r.Volume == double.MaxValue ? 0 : r.Volume, ["Flow Rate"] = r.Flow, ["Min. Flow Rate"] = r.MinFlow, ["Time Limit"] = r.TimeLimit
            }
        }
    };

    /// <summary>{"Parameters":{"&lt;Name&gt;":{"Value","Default Value","Minimum Value","Maximum Value"}}}: what a pump command accepts.</summary>
    JsonObject ValuesJson()
    {
        static JsonObject V(double v, double d, double min, double max) => new() { ["Value"] = v, ["Default Value"] = d, ["Minimum Value"] = min, ["Maximum Value"] = max };
        var last = runs.Values.Where(r => !r.Procedure.StartsWith("Test")).MaxBy(r => r.Start);
        return new JsonObject
        {
            ["Parameters"] = new JsonObject
            {
                ["Volume"] = V(last?.Volume ?? 100, 100, 1, 100000), ["Flow Rate"] = V(last?.Flow ?? MaxFlow / 2, MaxFlow / 2, MinFlow, MaxFlow),
                ["Minimum Flow Rate"] = V(last?.MinFlow ?? MinFlow, MinFlow, 0, MaxFlow), ["Time Limit"] = V(last?.TimeLimit ?? 3600, 3600, 1, 86400)
            }
        };
    }
}
