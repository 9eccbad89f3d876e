// Stand-in for the TalvoLia instrument (firmware), used to run the Host without hardware.
// Subsystem: base of every part of the instrument (card, deployment, valve, rotator, ...): owns its state and commands.
namespace Device;

abstract class Subsystem(Instrument dev)
{
    protected Instrument Dev { get; } = dev;
    /// <summary>Adds this subsystem's commands (prefix words → handler).</summary>
    public abstract void Register(CommandTable t);
    /// <summary>^C from the Host: stop whatever this subsystem is doing.</summary>
    public virtual void Abort() { }
    /// <summary>Before each command: lets what ran in the meantime come to its end (a finished move, a pump run).</summary>
    public virtual void Tick() { }
    /// <summary>The SD card was formatted: forget state kept in card files.</summary>
    public virtual void CardFormatted() { }
    protected DateTime Now => Dev.Clock.Now;
}

/// <summary>A run through timed stages that ends in <paramref name="done"/>, or in <paramref name="canceled"/> on ^C.</summary>
sealed class Sequence(string idle, string done, string canceled, double stageSeconds, params string[] stages)
{
    DateTime start;
    string end = idle;
    int Stage => (int)((DateTime.UtcNow - start).TotalSeconds / stageSeconds);
    public bool Running => end == null && Stage < stages.Length;
    public string Status => Running ? stages[Stage] : end ??= done;
    public void Start() { start = DateTime.UtcNow; end = null; }
    public void Cancel() { if (Running) end = canceled; }
}
