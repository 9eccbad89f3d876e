// Stand-in for the TalvoLia instrument (firmware), used to run the Host without hardware.
// Seabird: the SBE 39plus temperature and pressure logger (seabird_39 ?, its JSON without the closing brace, as the
// firmware prints it) and its pressure offset (seabird_39 poffset ? | = <dbar> | zero), added to every pressure.
using System.Text.Json.Nodes;

namespace Device;

sealed class Seabird(Instrument dev) : Subsystem(dev)
{
    double offset;
    double RawPressure => Fmt.R(0.25 + 0.05 * Math.Sin(Dev.UptimeSeconds / 30), 3);
    Reply Offset => Reply.B(new JsonObject { ["Seabird 39 Plus Calibration"] = new JsonObject { ["POFFSET"] = offset } });

    public override void Register(CommandTable t)
    {
        t.Add("seabird_39 ?", _ => Reply.A(new JsonObject
        {
            ["Seabird 39 Plus"] = new JsonObject
            {
                ["Time"] = Fmt.Date(Now), ["Temperature (C)"] = Dev.TemperatureC, ["Pressure (dbar)"] = Fmt.R(RawPressure + offset, 3),
                ["Pressure Offset (dbar)"] = offset, ["Status"] = Fmt.Arr(new[] { "OK" })
            }
        }.ToJsonString()[..^1]));
        t.Add("seabird_39 poffset ?", _ => Reply.A($"{{ \"Seabird 39 Plus Calibration\" {{ \"POFFSET\" = {offset.ToString(Fmt.Inv)} }} }}"));
        t.Add("seabird_39 poffset =", a => a.Length == 1 && Instrument.TryNumber(a[0], out double v) ? Set(v) : Reply.Error("Usage: seabird_39 poffset = <dbar>"));
        t.Add("seabird_39 poffset zero", _ => Set(0));
    }

    Reply Set(double v) { offset = Fmt.R(v, 4); return Offset; }
}
