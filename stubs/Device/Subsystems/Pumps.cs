// Stand-in for the TalvoLia instrument (firmware), used to run the Host without hardware.
// Pumps: pump <n> ? and pump <n> values (Format A), flow_meter calibrate. Pump runs (volume growing with time),
// volumetric calibration and the manual pump log grow here (issue 5).
using System.Text.Json.Nodes;

namespace Device;

sealed class Pumps(Instrument dev) : Subsystem(dev)
{
    sealed class Pump { public List<string> Status = new() { "Idle" }; public double Flow, Volume, Drive, Rpm, MotorMa; }
    readonly Dictionary<int, Pump> pumps = new();

    Pump Get(int n) => n >= 1 && n <= Math.Max(Dev.Config.Pumps, 1) ? pumps.TryGetValue(n, out var p) ? p : pumps[n] = new Pump() : null;

    public override void Register(CommandTable t)
    {
        t.Add("pump", Command);
        t.Add("flow_meter calibrate", FlowMeterCalibrate);
    }

    Reply Command(string[] a)
    {
        if (a.Length < 2 || !int.TryParse(a[0], out int n)) return Reply.Error("Usage: pump <n> ?|values|...", true);
        if (Get(n) is not Pump p) return Reply.Error($"No pump {n}", true);
        return a[1] switch
        {
            "?" => Reply.A(StatusJson(p)),
            "values" => Reply.A(ValuesJson()),
            _ => Reply.Error($"Unknown command: pump {string.Join(' ', a)}")
        };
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

    public override void Abort() { foreach (var p in pumps.Values) { p.Status = new() { "Idle" }; p.Flow = p.Drive = p.Rpm = p.MotorMa = 0; } }

    JsonObject StatusJson(Pump p) => new()
    {
        ["Pump Data"] = new JsonObject
        {
            ["Status"] = Fmt.Arr(p.Status), ["VDC"] = Dev.Vdc, ["System mA"] = Dev.SystemMilliAmps, ["Avg mA"] = p.MotorMa,
            ["Highest mA"] = p.MotorMa, ["Drive"] = p.Drive, ["RPM"] = p.Rpm, ["Time"] = Fmt.Date(Now), ["Flow"] = p.Flow,
            ["Volume"] = Fmt.R(p.Volume, 1), ["Elapsed Seconds"] = 0.0, ["DPSI"] = 0.0
        }
    };

    /// <summary>{"Parameters":{"&lt;Name&gt;":{"Value","Default Value","Minimum Value","Maximum Value"}}} from the pump feature.</summary>
    JsonObject ValuesJson()
    {
        var o = new JsonObject();
        var pump = Dev.Config.Feature("Pump");
        foreach (var prop in pump?.Supported[pump.EnabledIndex].Values ?? Array.Empty<Prop>())
            if (prop.DataType != "RO_STRING" && double.TryParse(prop.Values[0].Value, System.Globalization.NumberStyles.Float, Fmt.Inv, out double v))
                o[prop.Text] = new JsonObject { ["Value"] = v, ["Default Value"] = v, ["Minimum Value"] = 0.0, ["Maximum Value"] = v };
        return new JsonObject { ["Parameters"] = o };
    }
}
