// Stand-in for the TalvoLia instrument (firmware), used to run the Host without hardware.
// SystemFlush: system_flush ? (Format A). The flush run and its progress grow here (issue 5).
using System.Text.Json.Nodes;

namespace Device;

sealed class SystemFlush(Instrument dev) : Subsystem(dev)
{
    string status = "Idle";
    public override void Register(CommandTable t) => t.Add("system_flush ?", _ => Reply.A(new JsonObject { ["System Flush Status"] = status }));
    public override void Abort() { if (status != "Idle") status = "Canceled"; }
}
