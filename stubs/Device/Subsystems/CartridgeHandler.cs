// Stand-in for the TalvoLia instrument (firmware), used to run the Host without hardware.
// CartridgeHandler: ROCSI's two injectors and Geneva wheel (cart ?, Format A; cart report_parameters, B).
// An injector's position is its hall reading (disengaged = up, engaged = down); the wheel turns 100 steps per
// cartridge and reads its engaged hall value only when a cartridge sits under the injectors. Without "!" an
// injector goes down only while the other is up and the wheel sits on a known cartridge, and the wheel turns only
// with both injectors up; a refused move is reported under Status.Errors. ^C stops every motor where it is.
using System.Text.Json.Nodes;

namespace Device;

sealed class CartridgeHandler(Instrument dev) : Subsystem(dev)
{
    const int StepsPerCartridge = 100;
    sealed class Motor(string name, string word, int rest)
    {
        public readonly string Name = name, Word = word;
        public Motion Move;
        public int Rest = rest;
        public bool Moving => Move is { Done: false };
        public int Position => Move == null ? Rest : Move.Position;
        public void Settle() { if (Move is { Done: true }) { Rest = Move.To; Move = null; } }
        public void Stop() { if (Moving) Move.Stop(); Settle(); }
    }
    readonly Motor sample = new("Sample_Injector", "sample", 257), stabilizer = new("Stabilizer_Injector", "stabilizer", 257), wheel = new("Geneva_Wheel", "wheel", 0);
    Motor[] Motors => new[] { sample, stabilizer, wheel };
    bool positionKnown = true;
    DateTime lastStart = DateTime.UtcNow;
    readonly List<string> errors = new();
    Feature F => Dev.Config.Feature("Cartridge Handler");

    int Hall(string motor, bool engaged) => (int)F.GetExtra($"{motor} {(engaged ? "Engaged" : "Disengaged")} Hall", engaged ? 62 : 257);
    int Cartridges => (int)F.GetExtra("Number Of Cartridges", Dev.Config.Cartridges);
    int HallOf(Motor m) => m != wheel ? m.Position : m.Position % StepsPerCartridge == 0 ? Hall("Wheel", true) : Hall("Wheel", false);
    bool IsUp(Motor m) => Math.Abs(m.Position - Hall(Word(m), false)) < 10;
    static string Word(Motor m) => char.ToUpper(m.Word[0]) + m.Word[1..];
    int Cartridge => ((int)Math.Floor(wheel.Position / (double)StepsPerCartridge) % Cartridges + Cartridges) % Cartridges + 1;

    public override void Register(CommandTable t)
    {
        t.Add("cart ?", _ => F == null ? Reply.Error("Cartridge handler not installed", true) : Reply.A(StatusJson()));
        t.Add("cart report_parameters", _ => F == null ? Reply.Error("Cartridge handler not installed") : Reply.B(ParametersJson()));
        t.Add("cart", Command);
    }

    public override void Tick() { foreach (var m in Motors) m.Settle(); if (wheel.Move == null && wheel.Rest % StepsPerCartridge != 0) positionKnown = false; }

    public override void Abort() { foreach (var m in Motors) m.Stop(); Tick(); }

    Reply Command(string[] a)
    {
        if (F == null) return Reply.Error("Cartridge handler not installed");
        bool force = a.Contains("!");
        var w = a.Where(x => x is not ("!" or "p")).Select(x => x.ToLowerInvariant()).ToArray();
        Motor m = w.Length > 1 ? Motors.FirstOrDefault(x => x.Word == w[1]) : null;
        if (w.Length == 2 && w[0] is "up" or "down" && m != null && m != wheel)
        {
            var other = m == sample ? stabilizer : sample;
            if (w[0] == "down" && !force && (!IsUp(other) || !positionKnown || wheel.Moving)) return Refuse($"{Word(m)} injector may not go down: {(IsUp(other) ? "wheel position unknown" : Word(other) + " injector is down")}");
            Start(m, Hall(Word(m), w[0] == "down"), "Moving");
        }
        else if (w.Length >= 2 && w[0] == "bump" && m != null)
        {
            int ms = w.Length > 2 && int.TryParse(w[^1], out int v) ? v : 250, dir = w.Contains("rev") ? -1 : 1;
            Start(m, m.Position + dir * Math.Max(1, ms / 25), "Bumping");
        }
        else if (w.Length == 2 && w[0] == "load" && int.TryParse(w[1], out int n) && n > 0)
        {
            if (!force && (!positionKnown || !IsUp(sample) || !IsUp(stabilizer))) return Refuse(positionKnown ? "Wheel may not turn: an injector is down" : "Wheel may not turn: position unknown, calibrate first");
            Start(wheel, wheel.Position + n * StepsPerCartridge, "Loading");
        }
        else if (w.Length == 2 && w[0] == "calibrate" && w[1] == "wheel")
        {
            if (!force && (!IsUp(sample) || !IsUp(stabilizer))) return Refuse("Wheel may not turn: an injector is down");
            int span = Cartridges * StepsPerCartridge, pos = wheel.Position;
            Start(wheel, pos + (span - (pos % span + span) % span), "Calibrating");   // forward to the home slot
            positionKnown = true;
        }
        else if (w.Length == 3 && w[0] == "set" && w[1] == "length" && int.TryParse(w[2], out int len) && len > 0) Save("Number Of Cartridges", len);
        else if (w.Length == 2 && w[0] == "set" && int.TryParse(w[1], out int c) && c >= 1 && c <= Cartridges) { wheel.Stop(); wheel.Rest = (c - 1) * StepsPerCartridge; positionKnown = true; }
        else if (w.Length == 3 && w[0] == "set" && m != null && w[2] is "engaged" or "disengaged") Save($"{Word(m)} {(w[2] == "engaged" ? "Engaged" : "Disengaged")} Hall", HallOf(m));
        else return Reply.Error($"Unknown command: cart {string.Join(' ', a)}");
        errors.Clear();
        return Reply.B(StatusJson());
    }

    void Start(Motor m, int to, string label)
    {
        m.Stop();
        m.Move = new Motion(m.Position, to, m == wheel ? 100 : 120, label);
        lastStart = DateTime.UtcNow;
        errors.Clear();
        Dev.Log($"  cart: {m.Name} {label} {m.Rest} -> {to}");
    }

    Reply Refuse(string why) { errors.Clear(); errors.Add(why); Dev.Log("  cart: " + why); return Reply.B(StatusJson()); }

    void Save(string key, double v) { F.SetExtra(key, v); Dev.SaveFeature(F); }

    JsonObject StatusJson()
    {
        bool moving = Motors.Any(x => x.Moving);
        var messages = new List<string> { moving ? Motors.First(x => x.Moving).Move.Label : "Stationary", positionKnown ? "CH Position KNOWN" : "CH Position UNKNOWN" };
        messages.AddRange(new[] { "SI Calibrated", "ST Calibrated", "GW Calibrated" }.Take(positionKnown ? 3 : 2));
        var d = new JsonObject { ["Status"] = new JsonObject { ["Messages"] = Fmt.Arr(messages), ["Warnings"] = new JsonArray(), ["Errors"] = Fmt.Arr(errors) } };
        foreach (var x in Motors)
            d[x.Name] = new JsonObject { ["State"] = x.Moving ? "MOVING" : "STATIONARY", ["Hall"] = HallOf(x), ["Drive"] = x.Moving ? (x.Move.Direction == 1 ? 100 : -100) : 0, ["Fault"] = false, ["Calibrated"] = x != wheel || positionKnown };
        d["Elapsed_Seconds"] = Fmt.R((DateTime.UtcNow - lastStart).TotalSeconds, 1); d["mA"] = moving ? 1200 : 0; d["Cartridge"] = Cartridge; d["Position_Known"] = positionKnown;
        return new JsonObject { ["Cartridge Handler - Data"] = d };
    }

    JsonObject ParametersJson()
    {
        var j = new JsonObject { ["Number_Of_Cartridges"] = Cartridges };
        foreach (var (key, word) in new[] { ("Sample_Injector", "Sample"), ("Stabilizer_Injector", "Stabilizer"), ("Geneva_Wheel", "Wheel") })
            j[key + "_Configuration"] = new JsonObject { ["Engaged_Hall_Value"] = Hall(word, true), ["Disengaged_Hall_Value"] = Hall(word, false) };
        return j;
    }
}
