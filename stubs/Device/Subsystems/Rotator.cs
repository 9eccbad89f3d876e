// Stand-in for the TalvoLia instrument (firmware), used to run the Host without hardware.
// Rotator: the bottle carousel (rotator ?, Format A, keys at the root): move by ports, set port.
using System.Text.Json.Nodes;

namespace Device;

sealed class Rotator(Instrument dev) : Stepper(dev, stepsPerPort: 200, stepsPerSecond: 200)
{
    protected override int Ports => Dev.Config.RotatorPorts > 0 ? Dev.Config.RotatorPorts : 21;

    public override void Register(CommandTable t)
    {
        t.Add("rotator ?", _ =>
        {
            Settle();
            return Reply.A(new JsonObject
            {
                ["Status"] = Fmt.Arr(Status), ["Progress"] = Progress, ["Port"] = Fmt.R(PortExact), ["Last Known Port"] = Port,
                ["Total Steps"] = TotalSteps, ["Direction"] = Direction, ["Window"] = 0, ["Wall"] = 0, ["Switch"] = Moving ? 0.0 : 1.0,
                ["Abs Position"] = Steps, ["VDC"] = Vdc, ["Motor mA"] = MotorMilliAmps, ["Time"] = Fmt.Date(Now)
            });
        });
        t.Add("rotator move", a => a.Length >= 1 && int.TryParse(a[0], out int ports) ? Done(() => MoveBy(ports * StepsPerPort), a) : Reply.Error("Usage: rotator move <ports> p"));
        t.Add("rotator port =", a => a.Length >= 1 && ValidPort(a[0], out int port) ? Done(() => SetPort(port), a) : Reply.Error("Usage: rotator port = <port>"));
    }

    Reply Done(Action act, string[] a)
    {
        act();
        return Reply.B(new JsonObject { ["Rotator"] = new JsonObject { ["Command"] = string.Join(' ', a), ["Destination Port"] = DestinationPort, ["Status"] = Fmt.Arr(Status) } });
    }
}
