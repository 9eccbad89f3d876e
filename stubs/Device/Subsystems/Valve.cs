// Stand-in for the TalvoLia instrument (firmware), used to run the Host without hardware.
// Valve: the rotary sample valve (valve ?, B; SUPR: the multi-port valve, A) with port 1 as the flush port:
// move by ports, to a port, home, next/previous sample or flush port, steps, set port, encoder; "valve jam" (hidden,
// for tests) makes the next move stall without progress until ^C.
using System.Text.Json.Nodes;

namespace Device;

sealed class Valve(Instrument dev) : Stepper(dev, stepsPerPort: 200, stepsPerSecond: 400)
{
    const int FlushPort = 1;
    protected override int Ports => Dev.Config.ValvePorts > 0 ? Dev.Config.ValvePorts : 25;
    bool encoderEnabled = true;
    bool IsSupr => Dev.Config.Acronym == "SUPR";
    double Encoder => encoderEnabled ? Fmt.R((PortExact - 1) * 360.0 / Ports, 1) : 0.0;

    public override void Register(CommandTable t)
    {
        t.Add("valve ?", _ => { Settle(); return IsSupr ? Reply.A(SuprJson()) : Reply.B(StatusJson()); });
        t.Add("valve", Command);
    }

    Reply Command(string[] a)
    {
        bool p = a.Length > 0 && a[^1] == "p";
        var w = p ? a[..^1] : a;
        switch (w.Length > 0 ? w[0].ToLowerInvariant() : "")
        {
            case "move" when w.Length == 2 && int.TryParse(w[1], out int ports): MoveBy(ports * StepsPerPort); break;
            case "port" when w.Length == 2 && ValidPort(w[1], out int port): MoveToPort(port); break;
            case "port" when w.Length == 3 && w[1] == "=" && ValidPort(w[2], out int port): SetPort(port); break;
            case "set" when w.Length == 3 && w[1] == "port" && ValidPort(w[2], out int port): SetPort(port); break;
            case "goto" when w.Length == 3 && w[1] == "single" && ValidPort(w[2], out int port): MoveToPort(port); break;
            case "home": MoveToPort(FlushPort, "Seeking home port"); break;
            case "home_to_flush": MoveToPort(FlushPort, "Seeking home port"); break;
            case "jam": Jam = true; break;
            case "encoder" when w.Length == 2 && w[1] is "enable" or "disable": encoderEnabled = w[1] == "enable"; break;
            case "next" or "previous" when w.Length == 2 && w[1] is "flush" or "sample": MoveToPort(NextPort(w[0] == "next", w[1] == "flush"), "Moving", w[0] == "next" ? 1 : -1); break;
            default:
                if (w.Length == 2 && TrySteps(w[0], w[1], out int steps)) { MoveBy(steps); break; }
                return Reply.Error($"Unknown command: valve {string.Join(' ', a)}");
        }
        return Reply.B(new JsonObject { ["Valve"] = new JsonObject { ["Command"] = string.Join(' ', a), ["Destination Port"] = DestinationPort, ["Status"] = Fmt.Arr(Status) } });
    }

    int NextPort(bool forward, bool flush)
    {
        for (int i = 1, port = Port; i <= Ports; i++)
        {
            int candidate = ((port - 1 + (forward ? i : -i)) % Ports + Ports) % Ports + 1;
            if ((candidate == FlushPort) == flush) return candidate;
        }
        return Port;
    }

    JsonObject StatusJson() => new()
    {
        ["Valve Data"] = new JsonObject
        {
            ["Status"] = Fmt.Arr(Status), ["Progress"] = Progress, ["Starting Port"] = StartPort, ["Port"] = Fmt.R(PortExact),
            ["Last Known Port"] = Port, ["Destination Port"] = DestinationPort, ["Total Steps"] = TotalSteps, ["Direction"] = Direction,
            ["Window"] = 0, ["Wall"] = 0, ["Abs Position"] = Steps, ["VDC"] = Vdc, ["Motor mA"] = MotorMilliAmps, ["Time"] = Fmt.Date(Now)
        }
    };

    JsonObject SuprJson() => new()
    {
        ["Multi-Port Valve Data"] = new JsonObject
        {
            ["Status"] = Fmt.Arr(Status), ["Progress"] = Progress, ["Port"] = Fmt.R(PortExact), ["Direction"] = Direction,
            ["Abs Position Steps"] = Steps, ["Abs Encoder"] = Encoder, ["Encoder"] = Encoder,
            ["VDC"] = Vdc, ["Motor mA"] = MotorMilliAmps, ["Time"] = Fmt.Date(Now)
        }
    };
}
