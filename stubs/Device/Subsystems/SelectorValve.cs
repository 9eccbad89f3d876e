// Stand-in for the TalvoLia instrument (firmware), used to run the Host without hardware.
// SelectorValve: the fixative/water selector valve (svalve ?, B): goto fixative|water, steps, set port, encoder.
using System.Text.Json.Nodes;

namespace Device;

sealed class SelectorValve(Instrument dev) : Stepper(dev, stepsPerPort: 400, stepsPerSecond: 400)
{
    protected override int Ports => 2;                       // 1 = water, 2 = fixative
    bool encoderEnabled = true;

    public override void Register(CommandTable t)
    {
        t.Add("svalve ?", _ =>
        {
            Settle();
            return Reply.B(new JsonObject
            {
                ["Selector Valve Data"] = new JsonObject
                {
                    ["Status"] = Fmt.Arr(Status), ["Port"] = Fmt.R(PortExact), ["Abs Position Steps"] = Steps,
                    ["Encoder"] = encoderEnabled ? Fmt.R((PortExact - 1) * 180.0, 1) : 0.0, ["VDC"] = Vdc, ["Motor mA"] = MotorMilliAmps
                }
            });
        });
        t.Add("svalve", Command);
    }

    Reply Command(string[] a)
    {
        var w = a.Length > 0 && a[^1] == "p" ? a[..^1] : a;
        string target = w.Length == 2 && w[0] == "goto" ? w[1].ToLowerInvariant() : null;
        if (target is "water" or "fixative") MoveToPort(target == "water" ? 1 : 2);
        else if (w.Length == 3 && w[0] == "set" && w[1] == "port" && ValidPort(w[2], out int port)) SetPort(port);
        else if (w.Length == 2 && w[0] == "encoder" && w[1] is "enable" or "disable") encoderEnabled = w[1] == "enable";
        else if (w.Length == 2 && TrySteps(w[0], w[1], out int steps)) MoveBy(steps);
        else return Reply.Error($"Unknown command: svalve {string.Join(' ', a)}");
        return Reply.B(new JsonObject { ["Selector Valve"] = new JsonObject { ["Command"] = string.Join(' ', a), ["Destination Port"] = DestinationPort, ["Status"] = Fmt.Arr(Status) } });
    }
}
