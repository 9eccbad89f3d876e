// Stand-in for the TalvoLia instrument (firmware), used to run the Host without hardware.
// Fluids: fixative (ROCSI: stabilizer; SUPR: through the selector valve) and antifouling reservoirs: status, on/off,
// available volume. The volumes are the features' "Available Volume (mL)" and are saved to their parameter files.
using System.Text.Json.Nodes;

namespace Device;

sealed class Fluids(Instrument dev) : Subsystem(dev)
{
    const string Available = "Available Volume (mL)";
    bool fixativeOn;
    string FixativeName => Dev.Config.Acronym == "ROCSI" ? "Stabilizer" : "Fixative";

    public override void Register(CommandTable t)
    {
        t.Add("fixative ?", _ => Reply.A(new JsonObject { [FixativeName + " Status"] = Json(FixativeName, true) }));
        t.Add("svalve fixative ?", _ => Reply.A(new JsonObject { ["Fixative Status"] = Json(FixativeName, true) }));
        t.Add("fixative on", _ => { fixativeOn = true; return Reply.A(new JsonObject { ["Fixative Status"] = Json(FixativeName, true) }); });
        t.Add("fixative off", _ => { fixativeOn = false; return Reply.A(new JsonObject { ["Fixative Status"] = Json(FixativeName, true) }); });
        t.Add("fixative set_available", a => SetAvailable(FixativeName, a));
        t.Add("svalve fixative_available", a => SetAvailable(FixativeName, a));
        t.Add("antifouling ?", _ => Reply.A(new JsonObject { ["Antifouling Status"] = Json("Antifouling", false) }));
        t.Add("antifouling set_available", a => SetAvailable("Antifouling", a));
    }

    JsonObject Json(string feature, bool withStatus)
    {
        var f = Dev.Config.Feature(feature);
        var j = new JsonObject { ["Configuration"] = f?.Summary ?? "Not Installed", ["Available Volume"] = f?.GetExtra(Available) ?? 0.0 };
        if (withStatus) j["Status"] = fixativeOn ? "On" : "Off";
        return j;
    }

    Reply SetAvailable(string feature, string[] a)
    {
        if (Dev.Config.Feature(feature) is not Feature f) return Reply.Error($"{feature} not installed");
        if (a.Length < 1 || !Instrument.TryNumber(a[0], out double v) || v < 0) return Reply.Error("Usage: ... set_available <mL>");
        f.SetExtra(Available, Fmt.R(v, 1));
        Dev.SaveFeature(f);
        return Reply.B(new JsonObject { [feature + " Status"] = Json(feature, false) });
    }
}
