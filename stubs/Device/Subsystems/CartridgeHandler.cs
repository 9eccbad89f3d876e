// Stand-in for the TalvoLia instrument (firmware), used to run the Host without hardware.
// CartridgeHandler: ROCSI's injectors and Geneva wheel (cart ?, Format A). Moves, bump, load, calibration, hall
// values and report_parameters grow here (issue 5).
using System.Text.Json.Nodes;

namespace Device;

sealed class CartridgeHandler(Instrument dev) : Subsystem(dev)
{
    sealed class Motor(string name, int hall) { public string Name = name, State = "STATIONARY"; public int Hall = hall, Drive; public bool Fault, Calibrated = true; }
    readonly Motor[] motors = { new("Sample_Injector", 257), new("Stabilizer_Injector", 257), new("Geneva_Wheel", 257) };
    int cartridge = 1;
    bool positionKnown = true;
    List<string> messages = new() { "Stationary", "CH Position KNOWN" };

    public override void Register(CommandTable t) => t.Add("cart ?", _ => Reply.A(StatusJson()));

    public override void Abort() { foreach (var m in motors) { m.State = "STATIONARY"; m.Drive = 0; } messages[0] = "Stationary"; }

    JsonObject StatusJson()
    {
        var d = new JsonObject
        {
            ["Status"] = new JsonObject { ["Messages"] = Fmt.Arr(messages), ["Warnings"] = new JsonArray(), ["Errors"] = new JsonArray() }
        };
        foreach (var m in motors)
            d[m.Name] = new JsonObject { ["State"] = m.State, ["Hall"] = m.Hall, ["Drive"] = m.Drive, ["Fault"] = m.Fault, ["Calibrated"] = m.Calibrated };
        d["Elapsed_Seconds"] = 0.0; d["mA"] = 0; d["Cartridge"] = cartridge; d["Position_Known"] = positionKnown;
        return new JsonObject { ["Cartridge Handler - Data"] = d };
    }
}
