// Stand-in for the TalvoLia instrument (firmware), used to run the Host without hardware.
// Trigger: trigger test p waits for the trigger, which arrives 4 s later; ^C cancels the test.
// trigger ? (Format B) reports it.
using System.Text.Json.Nodes;

namespace Device;

sealed class Trigger(Instrument dev) : Subsystem(dev)
{
    readonly Sequence test = new("No trigger test", "Trigger received", "Trigger test canceled", 4, "Waiting for trigger");
    JsonObject Json => new() { ["Trigger Status"] = Fmt.Arr(new[] { test.Status }) };

    public override void Register(CommandTable t)
    {
        t.Add("trigger ?", _ => Reply.B(Json));
        t.Add("trigger test", _ => { test.Start(); return Reply.B(Json); });
    }

    public override void Abort() => test.Cancel();
}
