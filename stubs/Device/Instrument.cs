// Stand-in for the TalvoLia instrument (firmware), used to run the Host without hardware.
// Instrument: the device's state (configuration, clock, power, sleep, card, subsystems), the dispatch of a command
// line, and the core commands: wake, sleep, get_time, set_time, version, system ..., device config serialize.
using System.Globalization;
using System.Text.Json.Nodes;

namespace Device;

/// <summary>The device clock: the host clock plus an offset that set_time changes.</summary>
sealed class Clock
{
    TimeSpan offset;
    public DateTime Now => DateTime.Now + offset;
    public void Set(DateTime t) => offset = t - DateTime.Now;
}

sealed class Instrument
{
    public const string SerialPassword = "talvolia";
    public Options Options { get; }
    public DeviceConfig Config { get; }
    public Clock Clock { get; } = new();
    public SdCard Card { get; }
    public Deployment Deployment { get; }
    public Service Service { get; }
    public bool Asleep { get; private set; }
    public List<Subsystem> Subsystems { get; }
    readonly CommandTable commands = new();
    readonly DateTime started = DateTime.UtcNow;

    public Instrument(Options o)
    {
        Options = o;
        Config = DeviceConfig.ForType(o.Type);
        Card = new SdCard(this, o.CardFolder);
        Deployment = new Deployment(this);
        Subsystems = new() { Card, Deployment, new Valve(this), new SelectorValve(this), new Rotator(this), new CartridgeHandler(this), new Pumps(this), new SystemFlush(this), new Fluids(this), new PressureSensor(this), new Trigger(this), new Seabird(this) };
        Subsystems.Add(Service = new Service(this));
        RegisterCore(commands);
        foreach (var s in Subsystems) s.Register(commands);
        if (Card.ReadText(DeviceConfig.DefinitionFile) is string saved) Config.LoadFrom(saved);
        Card.EnsureFolders();
        WriteConfigFiles(onlyMissing: true);
    }

    // ---- computed physical values shared by the subsystems
    public double UptimeSeconds => (DateTime.UtcNow - started).TotalSeconds;
    public double Vdc => Fmt.R(14.8 - UptimeSeconds / 3600 * 0.01 + 0.05 * Math.Sin(UptimeSeconds / 60));
    public double SystemMilliAmps => Fmt.R(42 + 3 * Math.Sin(UptimeSeconds / 17), 1);
    public double TemperatureC => Fmt.R(18 + 1.5 * Math.Sin(UptimeSeconds / 600));

    public void Log(string s) => Console.WriteLine(s);

    /// <summary>One line from the Host → its reply.</summary>
    public Reply Handle(string line)
    {
        var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return Reply.Prompt;
        Log($"[{DateTime.Now:HH:mm:ss.fff}] < {line.Trim()}");
        if (!commands.TryFind(words, out var handler, out var args)) return Reply.Error($"Unknown command: {line.Trim()}");
        try { foreach (var s in Subsystems) s.Tick(); return handler(args); }
        catch (Exception ex) { Log("  ! " + ex); return Reply.Error(ex.Message); }
    }

    public void Abort() { Log($"[{DateTime.Now:HH:mm:ss.fff}] < ^C"); foreach (var s in Subsystems) s.Abort(); }
    public void WakeByCtrlZ() { if (Asleep) Log($"[{DateTime.Now:HH:mm:ss.fff}] < ^Z (waking up)"); Asleep = false; }
    public void CardFormatted() { foreach (var s in Subsystems) s.CardFormatted(); }

    /// <summary>Writes the definition and every feature's parameter file to /config.</summary>
    public List<string> WriteConfigFiles(bool onlyMissing)
    {
        var written = new List<string>();
        void Put(string path, JsonNode j) { if (!onlyMissing || !Card.Exists(path)) { Card.WriteText(path, j.ToJsonString()); written.Add(path); } }
        Put(DeviceConfig.DefinitionFile, Config.DefinitionJson());
        foreach (var f in Config.Features) Put(f.ParameterFile, f.ParameterJson());
        if (!Card.Exists(Schedule.ParametersFile)) Put(Schedule.ParametersFile, Deployment.Schedule.DefaultParameters());   // a schedule to start from
        return written;
    }

    /// <summary>A calibration or setting changed a feature: its parameter file on the card follows at once.</summary>
    public void SaveFeature(Feature f) => Card.WriteText(f.ParameterFile, f.ParameterJson().ToJsonString());

    /// <summary>Parses a number as the firmware reads it (a dot as the decimal point).</summary>
    public static bool TryNumber(string s, out double v) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);

    void RegisterCore(CommandTable t)
    {
        t.Add("wake", _ => Reply.B(new JsonObject { ["Wake"] = new JsonObject { ["Status"] = "Awake", ["Time"] = Fmt.Date(Clock.Now) } }));
        t.Add("sleep", _ =>
        {
            Asleep = Options.SleepLatch;                // stays asleep until ^Z only with --sleep-latch
            return Reply.B(new JsonObject { ["Sleep"] = new JsonObject { ["Status"] = Asleep ? "Sleeping until ^Z" : "Idle (sleep not latched)", ["Time"] = Fmt.Date(Clock.Now) } });
        });
        t.Add("get_time", _ => Reply.A(TimeJson()));
        t.Add("set_time", a =>
        {
            if (a.Length != 6 || !DateTime.TryParseExact(string.Join(' ', a), "MM dd yyyy HH mm ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t2))
                return Reply.Error("Usage: set_time MM dd yyyy HH mm ss");
            Clock.Set(t2);
            return Reply.B(TimeJson());
        });
        t.Add("version", _ => Reply.A(new JsonObject { ["T36 Version"] = Config.CoreVersion, ["Supervisor Version"] = Config.SupervisorVersion }));
        t.Add("system serial_number", a =>
        {
            if (a.Length != 2) return Reply.Error("Usage: system serial_number <password> <serial>");
            if (a[0] != SerialPassword) return Reply.Error("Invalid password");
            Config.SerialNumber = a[1];
            Card.WriteText(DeviceConfig.DefinitionFile, Config.DefinitionJson().ToJsonString());
            return Reply.B(new JsonObject { ["Serial Number"] = Config.SerialNumber });
        });
        t.Add("system status", _ => Reply.B(new JsonObject { ["System Status"] = new JsonObject
        {
            ["Time"] = Fmt.Date(Clock.Now), ["Serial Number"] = Config.SerialNumber, ["Battery VDC"] = Vdc, ["System mA"] = SystemMilliAmps,
            ["Temperature (C)"] = TemperatureC, ["Deployment Status"] = Deployment.StatusText, ["Uptime (s)"] = (long)UptimeSeconds,
            ["SD Card Files"] = Card.AllFiles.Count(), ["SD Card Used (bytes)"] = Card.AllFiles.Sum(f => f.Length), ["Status"] = Fmt.Arr(new[] { "OK" })
        } }));
        t.Add("system status sensors", _ => Reply.B(new JsonObject { ["System Status"] = new JsonObject
        {
            ["Time"] = Fmt.Date(Clock.Now), ["Battery VDC"] = Vdc, ["System mA"] = SystemMilliAmps, ["Temperature (C)"] = TemperatureC,
            ["Pressure (dbar)"] = Fmt.R(0.2 + 0.05 * Math.Sin(UptimeSeconds / 30)), ["Humidity (%)"] = Fmt.R(35 + 2 * Math.Sin(UptimeSeconds / 900), 1),
            ["Leak Detect"] = "Dry", ["Status"] = Fmt.Arr(new[] { "OK" })
        } }));
        t.Add("device config serialize", _ =>
            Reply.B(new JsonObject { ["Device Config"] = new JsonObject { ["Serialized"] = Fmt.Arr(WriteConfigFiles(onlyMissing: false)) } }));
    }

    JsonObject TimeJson() => new() { ["Time"] = new JsonObject { ["System"] = Fmt.Date(Clock.Now) } };
}
