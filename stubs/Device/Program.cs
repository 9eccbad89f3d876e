// Stand-in for the TalvoLia instrument (firmware), used to run the Host without hardware.
// Program: command line, the pseudo-terminal loop, and stopping (SIGINT/SIGTERM or "stop" on stdin).
//   Device <link-path> [--type PPS|RAS|SUPR|ROCSI|PST|WTS-LV] [--card <folder>] [--sleep-latch]
using System.Runtime.InteropServices;

namespace Device;

sealed class Options
{
    public string LinkPath, CardFolder, Type = "PPS";
    public bool SleepLatch;
    public const string Usage = "usage: Device <link-path> [--type PPS|RAS|SUPR|ROCSI|PST|WTS-LV] [--card <folder>] [--sleep-latch]";

    public static Options Parse(string[] args, out string error)
    {
        var o = new Options(); error = null;
        for (int i = 0; i < args.Length && error == null; i++)
        {
            string Next() => i + 1 < args.Length ? args[++i] : null;
            switch (args[i])
            {
                case "--type": o.Type = DeviceConfig.Normalize(Next() ?? ""); if (o.Type == null) error = "--type must be one of " + string.Join(", ", DeviceConfig.Types); break;
                case "--card": o.CardFolder = Next(); if (o.CardFolder == null) error = "--card needs a folder"; break;
                case "--sleep-latch": o.SleepLatch = true; break;
                case "-h" or "--help": error = ""; break;
                default:
                    if (args[i].StartsWith('-') || o.LinkPath != null) error = $"unexpected argument {args[i]}";
                    else o.LinkPath = args[i];
                    break;
            }
        }
        if (error == null && o.LinkPath == null) error = "missing <link-path>";
        return error == null ? o : null;
    }
}

static class Program
{
    static int Main(string[] args)
    {
        var o = Options.Parse(args, out string error);
        if (o == null) { if (error != "") Console.Error.WriteLine("Device: " + error); Console.Error.WriteLine(Options.Usage); return error == "" ? 0 : 2; }

        using var stop = new CancellationTokenSource();
        using var sigInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Cancel(); });
        using var sigTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Cancel(); });
        new Thread(() =>
        {
            string l;
            while ((l = Console.ReadLine()) != null) if (l.Trim() == "stop") { stop.Cancel(); return; }
        }) { IsBackground = true }.Start();

        Pty pty;
        Instrument dev;
        try
        {
            pty = new Pty();
            pty.Link(o.LinkPath);
            dev = new Instrument(o);
        }
        catch (Exception ex) { Console.Error.WriteLine("Device: " + ex.Message); return 1; }

        using (pty)
        {
            var session = new Session(dev, pty.Write);
            Console.WriteLine($"Device {dev.Config.Acronym} ready on {pty.LinkPath} -> {pty.SlavePath}");
            Console.WriteLine($"  serial {dev.Config.SerialNumber}, firmware {dev.Config.CoreVersion}, card {dev.Card.Root}");
            var buf = new byte[4096];
            while (!stop.IsCancellationRequested)
            {
                int n = pty.Read(buf, 100);
                if (n > 0) { if (!dev.Service.Booting) session.Feed(buf.AsSpan(0, n)); }
                else { session.Idle(); dev.Service.Idle(pty.TakeBootRequest()); }
            }
        }
        if (o.CardFolder == null) try { Directory.Delete(dev.Card.Root, true); } catch (IOException) { }   // the temp card goes with the run
        Console.WriteLine("Device stopped.");
        return 0;
    }
}
