// Stand-in for the TalvoLia instrument (firmware), used to run the Host without hardware.
// Stepper: base of the port mechanisms (valve, selector valve, rotator): a stepper position that moves over time.
// Moves are computed from the real-time clock when asked (no threads, never unsolicited output); ^C stops them.
namespace Device;

/// <summary>A move from one step position to another at a fixed speed.</summary>
sealed class Motion(int from, int to, double stepsPerSecond, string label)
{
    readonly DateTime start = DateTime.UtcNow;
    TimeSpan duration = TimeSpan.FromSeconds(Math.Max(1.5, Math.Abs(to - from) / stepsPerSecond));
    public int From { get; } = from;
    public int To { get; private set; } = to;
    public string Label { get; } = label;
    /// <summary>A jammed motor: draws current but does not turn, until stopped.</summary>
    public bool Stalled { get; init; }
    double Fraction => Stalled && !stopped ? 0 : Math.Clamp((DateTime.UtcNow - start) / duration, 0, 1);
    bool stopped;
    public bool Done => Fraction >= 1;
    public int Position => From + (int)Math.Round((To - From) * Fraction);
    public int Progress => (int)(100 * Fraction);
    public int Direction => To > From ? 1 : To < From ? 0 : 2;
    /// <summary>Stops where it is now.</summary>
    public void Stop() { To = Position; stopped = true; duration = DateTime.UtcNow - start; }
}

abstract class Stepper(Instrument dev, int stepsPerPort, double stepsPerSecond) : Subsystem(dev)
{
    protected readonly int StepsPerPort = stepsPerPort;
    protected abstract int Ports { get; }
    protected Motion Move;                                   // the current or last move
    int steps;                                               // resting position, 0 .. Ports*StepsPerPort-1
    protected int StartPort { get; private set; } = 1;
    protected int DestinationPort { get; private set; } = 1;
    protected bool Jam;                                      // the next move stalls (a hidden test command)

    protected int Steps => Moving ? Wrap(Move.Position) : steps;
    protected bool Moving => Move is { Done: false };
    protected int Direction => Moving ? Move.Direction : 2;
    protected int Progress => Moving ? Move.Progress : 0;
    protected int TotalSteps => Move == null ? 0 : Math.Abs(Move.To - Move.From);
    int Span => Math.Max(Ports, 1) * StepsPerPort;
    int Wrap(int s) => ((s % Span) + Span) % Span;
    /// <summary>Port under the mechanism, fractional between ports (1-based).</summary>
    protected double PortExact => 1 + Wrap(Steps) / (double)StepsPerPort;
    protected int Port => (int)Math.Round(PortExact - 1) % Math.Max(Ports, 1) + 1;
    protected List<string> Status => Moving ? new() { Move.Label } : new() { "Stationary" };
    protected double MotorMilliAmps => Moving ? Fmt.R(320 + 25 * Math.Sin(Dev.UptimeSeconds * 3), 1) : 0.0;
    protected double Vdc => Moving ? Fmt.R(Dev.Vdc - 0.3) : Dev.Vdc;

    /// <summary>Settles a finished move into the resting position.</summary>
    protected void Settle() { if (Move is { Done: true } && steps != Wrap(Move.To)) steps = Wrap(Move.To); }

    protected void MoveBy(int deltaSteps, string label = "Moving")
    {
        Settle();
        if (Moving) { Move.Stop(); steps = Wrap(Move.To); }
        StartPort = Port;
        Move = new Motion(steps, steps + deltaSteps, stepsPerSecond, label) { Stalled = Jam };
        Jam = false;
        DestinationPort = (int)Math.Round(Wrap(steps + deltaSteps) / (double)StepsPerPort) % Math.Max(Ports, 1) + 1;
        Dev.Log($"  {GetType().Name}: port {StartPort} -> {DestinationPort} ({deltaSteps:+0;-0} steps)");
    }

    /// <summary>Moves to a port: forward (+1), reverse (-1) or the short way round (0).</summary>
    protected void MoveToPort(int port, string label = "Moving", int direction = 0)
    {
        Settle();
        int delta = ((port - 1) * StepsPerPort - Steps) % Span;
        if (direction > 0 && delta < 0) delta += Span;
        else if (direction < 0 && delta > 0) delta -= Span;
        else if (direction == 0 && delta > Span / 2) delta -= Span;
        else if (direction == 0 && delta < -Span / 2) delta += Span;
        MoveBy(delta, label);
    }

    /// <summary>Declares the current position to be <paramref name="port"/> (no motion).</summary>
    protected void SetPort(int port) { if (Moving) Move.Stop(); Move = null; steps = (port - 1) * StepsPerPort; StartPort = DestinationPort = port; }

    protected bool ValidPort(string s, out int port) => int.TryParse(s, out port) && port >= 1 && port <= Ports;

    public override void Abort() { if (Moving) { Move.Stop(); Dev.Log($"  {GetType().Name}: halted at {PortExact:0.00}"); } Settle(); }

    /// <summary>Signed step count from a direction word and a number ("forward 50", "reverse 50").</summary>
    protected static bool TrySteps(string direction, string count, out int delta)
    {
        delta = int.TryParse(count, out int n) ? n * (direction == "forward" ? 1 : direction == "reverse" ? -1 : 0) : 0;
        return delta != 0;
    }
}
