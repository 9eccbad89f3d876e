// Stand-in for the TalvoLia instrument (firmware), used to run the Host without hardware.
// SystemFlush: system_flush start p runs the flush through its stages to Complete; ^C cancels it.
// system_flush ? (Format A) reports the stage.
using System.Text.Json.Nodes;

namespace Device;

sealed class SystemFlush(Instrument dev) : Subsystem(dev)
{
    readonly Sequence flush = new("Idle", "Complete", "Canceled", 1.2, "Priming", "Finding port 1", "Flushing port 1", "Flushing fixative plumbing", "Finding home port");
    JsonObject Json => new() { ["System Flush Status"] = flush.Status };

    public override void Register(CommandTable t)
    {
        t.Add("system_flush ?", _ => Reply.A(Json));
        t.Add("system_flush start", _ => { if (flush.Running) return Reply.Error("System flush already running"); flush.Start(); return Reply.B(Json); });
    }

    public override void Abort() => flush.Cancel();
}
