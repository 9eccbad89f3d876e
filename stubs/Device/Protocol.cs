// Stand-in for the TalvoLia instrument (firmware), used to run the Host without hardware.
// Protocol: reply framing (formats P/A/B of the protocol notes), the command table, and the byte-level session
// (CR/LF/CRLF lines, out-of-band ^C and ^Z, raw payload for input_file).
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace Device;

/// <summary>One reply to the Host, or a request to read a raw payload first (input_file).</summary>
sealed class Reply
{
    const string STX = "\u0002", ETX = "\u0003", CRLF = "\r\n";
    public string Frame { get; private init; }
    public RawRequest Raw { get; private init; }
    public Func<int, Action<byte[]>, bool> Sink { get; private init; }
    public string Summary { get; private init; }

    /// <summary>P: the prompt alone.</summary>
    public static readonly Reply Prompt = new() { Frame = STX + CRLF + ">" + ETX, Summary = "P" };

    /// <summary>A: one JSON value as the body.</summary>
    public static Reply A(JsonNode j) => A(j.ToJsonString());
    public static Reply A(string json) => new() { Frame = STX + CRLF + CRLF + Clean(json) + CRLF + ">" + ETX, Summary = "A " + Short(json) };

    /// <summary>B: 4 chars + a header object (the result) + CRLF CRLF + J, J starting "{CRLF"; the Host drops the header
    /// and keeps J.</summary>
    public static Reply B(JsonNode j) => B(j.ToJsonString());
    public static Reply B(string json)
    {
        json = Clean(json.Trim());
        string header = "{" + CRLF + $"\"Result\": \"{(json.Contains("\"ERROR\":") ? "ERROR" : "OK")}\"" + CRLF + "}";
        return new() { Frame = STX + CRLF + CRLF + CRLF + CRLF + header + CRLF + CRLF + "{" + CRLF + json[1..] + CRLF + ">" + ETX, Summary = "B " + Short(json) };
    }

    public static Reply Error(string msg, bool a = false) { var j = new JsonObject { ["ERROR"] = msg }; return a ? A(j) : B(j); }

    /// <summary>Read exactly <paramref name="length"/> raw bytes, then answer with <paramref name="done"/>.</summary>
    public static Reply Expect(int length, int idleMs, Func<byte[], Reply> done) => new() { Raw = new RawRequest(length, idleMs, done), Summary = $"(reading {length} raw bytes)" };

    /// <summary>No reply: the following bytes (and -1 on each idle tick) go to <paramref name="sink"/> until it returns true.</summary>
    public static Reply Capture(Func<int, Action<byte[]>, bool> sink, string summary) => new() { Sink = sink, Summary = summary };

    public byte[] Bytes => Encoding.Latin1.GetBytes(Frame);
    static string Clean(string s) => s.Replace('\u0002', '?').Replace('\u0003', '?');
    static string Short(string s) => s.Length <= 160 ? s : s[..157] + "...";
}

sealed record RawRequest(int Length, int IdleMs, Func<byte[], Reply> Done);

static class Fmt
{
    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public static string Date(DateTime t) => t.ToString("MM/dd/yyyy HH:mm:ss", Inv);
    public static double R(double v, int digits = 2) => Math.Round(v, digits);
    public static JsonArray Arr(IEnumerable<string> items) => new(items.Select(s => (JsonNode)s).ToArray());
}

/// <summary>Command words → handler. The longest registered prefix of the (lower-cased) words wins; the handler gets
/// the remaining words with their original case.</summary>
sealed class CommandTable
{
    readonly Dictionary<string, Func<string[], Reply>> map = new();
    public void Add(string prefix, Func<string[], Reply> handler) => map[prefix] = handler;

    public bool TryFind(string[] words, out Func<string[], Reply> handler, out string[] args)
    {
        for (int n = words.Length; n > 0; n--)
            if (map.TryGetValue(string.Join(' ', words[..n]).ToLowerInvariant(), out handler)) { args = words[n..]; return true; }
        handler = null; args = null; return false;
    }
}

/// <summary>Turns the Host's bytes into lines and out-of-band events and sends one reply per line.</summary>
sealed class Session(Instrument dev, Action<byte[]> send)
{
    readonly List<byte> line = new();
    bool skipLf, swallowEol;
    RawRequest raw; List<byte> rawBuf; DateTime rawLast;
    Func<int, Action<byte[]>, bool> sink;

    public void Feed(ReadOnlySpan<byte> bytes) { lock (dev) foreach (var b in bytes) Feed(b); }

    void Feed(byte b)
    {
        if (raw != null)
        {
            if (skipLf) { skipLf = false; if (b == '\n') return; }  // the LF of the input_file line's CRLF
            rawBuf.Add(b); rawLast = DateTime.UtcNow;
            if (rawBuf.Count == raw.Length) { var r = raw.Done(rawBuf.ToArray()); raw = null; swallowEol = true; Send(r); }
            return;
        }
        if (swallowEol) { swallowEol = false; if (b == '\r') { skipLf = true; return; } if (b == '\n') return; } // CRLF after a payload
        if (skipLf) { skipLf = false; if (b == '\n') return; }
        if (sink != null) { if (sink(b, send)) sink = null; return; }
        if (dev.Asleep && b != 0x1A) return;                    // asleep: only ^Z wakes it
        switch (b)
        {
            case 0x03: line.Clear(); dev.Abort(); return;       // ^C: abort what runs; no reply
            case 0x1A: line.Clear(); dev.WakeByCtrlZ(); Send(Reply.Prompt); return;
            case (byte)'\r': skipLf = true; EndLine(); return;
            case (byte)'\n': EndLine(); return;
            default: if (line.Count < 1 << 16) line.Add(b); return;
        }
    }

    void EndLine()
    {
        string text = Encoding.Latin1.GetString(line.ToArray());
        line.Clear();
        var r = dev.Handle(text);
        if (r.Sink != null) { sink = r.Sink; dev.Log("  > " + r.Summary); }
        else if (r.Raw != null) { raw = r.Raw; rawBuf = new(r.Raw.Length); rawLast = DateTime.UtcNow; }
        else Send(r);
    }

    /// <summary>Called when no bytes came for a while: gives up a payload that stopped arriving.</summary>
    public void Idle()
    {
        lock (dev)
            if (sink != null && sink(-1, send)) sink = null;
            else if (raw != null && (DateTime.UtcNow - rawLast).TotalMilliseconds > raw.IdleMs)
            {
                string got = $"{rawBuf.Count} of {raw.Length} bytes";
                dev.Log($"  input_file: payload stopped after {got}");
                raw = null; skipLf = false;
                Send(Reply.Error($"input_file timeout: {got} received"));
            }
    }

    void Send(Reply r) { if (r != Reply.Prompt) dev.Log("  > " + r.Summary); send(r.Bytes); }
}
