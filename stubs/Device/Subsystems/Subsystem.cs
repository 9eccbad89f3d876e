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
    /// <summary>The SD card was formatted: forget state kept in card files.</summary>
    public virtual void CardFormatted() { }
    protected DateTime Now => Dev.Clock.Now;
}
