// Stand-in for the TalvoLia instrument (firmware), used to run the Host without hardware.
// PressureSensor: the differential pressure sensor (dpsi ?, Format A) and its calibration (dpsi default,
// dpsi rentator_pro_calibrate a b p), kept as the feature's "Calibration A/B" and saved to its parameter file.
using System.Text.Json.Nodes;

namespace Device;

sealed class PressureSensor(Instrument dev) : Subsystem(dev)
{
    Feature Sensor => Dev.Config.Feature("Pressure Sensor");
    double MilliVolts => Fmt.R(12 + 0.4 * Math.Sin(Dev.UptimeSeconds / 7), 3);

    public override void Register(CommandTable t)
    {
        t.Add("dpsi ?", _ =>
        {
            if (Sensor is not Feature f) return Reply.Error("Pressure sensor not installed", true);
            double mv = MilliVolts;
            return Reply.A(new JsonObject { ["DPSI"] = Fmt.R(f.GetExtra("Calibration A", 1) * mv * 0.01 + f.GetExtra("Calibration B"), 4), ["mV"] = mv });
        });
        t.Add("dpsi default", _ => Calibrate(1.0, 0.0));
        t.Add("dpsi rentator_pro_calibrate", a => a.Length >= 2 && Instrument.TryNumber(a[0], out double ca) && Instrument.TryNumber(a[1], out double cb)
            ? Calibrate(ca, cb) : Reply.Error("Usage: dpsi rentator_pro_calibrate <a> <b> p"));
    }

    Reply Calibrate(double a, double b)
    {
        if (Sensor is not Feature f) return Reply.Error("Pressure sensor not installed");
        f.SetExtra("Calibration A", a); f.SetExtra("Calibration B", b);
        Dev.SaveFeature(f);
        return Reply.B(new JsonObject { ["Pressure Sensor Calibration"] = new JsonObject { ["A"] = a, ["B"] = b } });
    }
}
