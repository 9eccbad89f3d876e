// Stand-in for the TalvoLia instrument (firmware), used to run the Host without hardware.
// Service: firmware updates and prep for shipping. Set to 134 baud, the core (a Teensy) reboots into its bootloader and
// shows itself in <data home>/TalvoLia/halfkay, where the loader stand-in (stubs/TeensyLoader) drops the image; the
// supervisor image comes by XMODEM (xmodem_receive <file>) and is flashed by supervisor_firmware <file> p, polled with
// supervisor upload ?. Images are Intel HEX; their data names the version ("... firmware X.Y.Z").
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Device;

sealed class Service(Instrument dev) : Subsystem(dev)
{
    static readonly string HalfKay = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalvoLia", "halfkay");
    const double WriteSeconds = 4, VerifySeconds = 2;
    public bool Booting { get; private set; }
    DateTime bootStart, uploadStart;
    string uploadVersion, uploadResult;

    public override void Register(CommandTable t)
    {
        t.Add("xmodem_receive", a => a.Length < 1 || Dev.Card.Map(a[0]) == null ? Reply.Error("Usage: xmodem_receive <file>")
            : Reply.Capture(new XmodemReceiver(d => { Dev.Card.Write(a[0], d); Dev.Log($"  xmodem: stored {a[0]} ({d.Length} bytes)"); }, Dev.Log).Feed, "(XMODEM receive)"));
        t.Add("supervisor_firmware", a =>
        {
            if (uploadStart != default && uploadResult == null) return Reply.Error("Supervisor upload already running");
            uploadVersion = Version(a.Length > 0 ? Dev.Card.ReadText(a[0]) : null);
            uploadResult = uploadVersion == null ? "Supervisor upload failed: no valid image" : null;
            uploadStart = DateTime.UtcNow;
            return Reply.B(new JsonObject { ["Supervisor Firmware"] = uploadResult ?? $"Uploading {uploadVersion}" });
        });
        t.Add("supervisor upload ?", _ => Reply.A(UploadStatus()));
        t.Add("system prep_for_ship", _ =>
        {
            foreach (var s in Dev.Subsystems) s.Abort();
            return Reply.B(new JsonObject { ["MESSAGE"] = $"{Dev.Config.SerialNumber} prepped for shipping successfully at {Fmt.Date(Now)}" });
        });
    }

    JsonObject UploadStatus()
    {
        if (uploadStart == default) return new JsonObject { ["Upload Status"] = "No supervisor upload", ["Percent Written"] = "0.0", ["Percent Verified"] = "0.0" };
        double s = (DateTime.UtcNow - uploadStart).TotalSeconds;
        if (uploadResult == null && s >= WriteSeconds + VerifySeconds)
        {
            Dev.Config.SupervisorVersion = uploadVersion;
            Dev.WriteConfigFiles(onlyMissing: false);
            uploadResult = "Supervisor upload complete";
        }
        var status = new JsonObject
        {
            ["Upload Status"] = uploadResult ?? (s < WriteSeconds ? "Uploading firmware" : "Verifying firmware upload"),
            ["Percent Written"] = Math.Min(100, s / WriteSeconds * 100).ToString("0.0", Fmt.Inv),
            ["Percent Verified"] = Math.Clamp((s - WriteSeconds) / VerifySeconds * 100, 0, 100).ToString("0.0", Fmt.Inv)
        };
        return uploadResult == null ? status : new JsonObject { ["Supervisor Upload Log"] = new JsonArray(status) };
    }

    /// <summary>Each idle tick: a 134-baud request reboots into the bootloader, which flashes the image the loader drops.</summary>
    public void Idle(bool bootRequest)
    {
        if (bootRequest)
        {
            Booting = true; bootStart = DateTime.UtcNow;
            Directory.CreateDirectory(HalfKay);
            Dev.Log("  134 baud: core rebooted into its bootloader");
        }
        if (!Booting) return;
        string image = Path.Combine(HalfKay, "firmware.hex");
        if (!File.Exists(image) && (DateTime.UtcNow - bootStart).TotalSeconds < 30) return;
        string version = File.Exists(image) ? Version(File.ReadAllText(image)) : null;
        if (version != null) { Dev.Config.CoreVersion = version; Dev.WriteConfigFiles(onlyMissing: false); }
        Directory.Delete(HalfKay, true);
        Booting = false;
        Dev.Log($"  bootloader: {(version != null ? "flashed" : "no valid image, kept")} core {Dev.Config.CoreVersion}, rebooted");
    }

    /// <summary>The version an Intel HEX image names, or null if a record or its checksum is bad.</summary>
    static string Version(string hex)
    {
        var data = new List<byte>();
        try
        {
            foreach (var line in (hex ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                byte[] r = line[0] == ':' ? Convert.FromHexString(line[1..]) : null;
                if (r == null || r.Length != r[0] + 5 || r.Sum(x => x) % 256 != 0) return null;
                if (r[3] == 1) return Regex.Match(Encoding.Latin1.GetString(data.ToArray()), @"firmware (\d+\.\d+\.\d+)") is { Success: true } m ? m.Groups[1].Value : null;
                if (r[3] == 0) data.AddRange(r[4..^1]);
            }
        }
        catch (FormatException) { }
        return null;
    }
}

/// <summary>XMODEM receiver (CRC-16; 128- and 1K-byte blocks): 'C' each second until the sender starts, ACK for each good
/// block, NAK for a bad one; EOT ends it and the data, without its 0x1A padding, is stored.</summary>
sealed class XmodemReceiver(Action<byte[]> store, Action<string> log)
{
    const byte SOH = 1, STX = 2, EOT = 4, ACK = 6, NAK = 0x15, CAN = 0x18;
    readonly List<byte> data = new(), block = new();
    readonly DateTime start = DateTime.UtcNow;
    DateTime last;
    byte expected = 1;

    public bool Feed(int b, Action<byte[]> send)
    {
        if (b < 0)
        {
            if ((DateTime.UtcNow - last).TotalSeconds < 1) return false;
            if (DateTime.UtcNow - start > TimeSpan.FromSeconds(60)) { log("  xmodem: timeout"); return true; }
            if (expected == 1 || block.Count > 0) send(new[] { expected == 1 && block.Count == 0 ? (byte)'C' : NAK });
            block.Clear(); last = DateTime.UtcNow;
            return false;
        }
        last = DateTime.UtcNow;
        if (block.Count == 0 && b == EOT) { send(new[] { ACK }); int n = data.Count; while (n > 0 && data[n - 1] == 0x1A) n--; store(data.GetRange(0, n).ToArray()); return true; }
        if (block.Count == 0 && b == CAN) { log("  xmodem: cancelled by the sender"); return true; }
        if (block.Count == 0 && b != SOH && b != STX) return false;
        block.Add((byte)b);
        int size = block[0] == SOH ? 128 : 1024;
        if (block.Count < size + 5) return false;
        byte[] d = block.GetRange(3, size).ToArray();
        bool ok = block[1] == (byte)~block[2] && SdCard.Crc16(d) == (block[^2] << 8 | block[^1]);
        if (ok && block[1] == expected) { data.AddRange(d); expected++; }
        send(new[] { ok ? ACK : NAK });
        block.Clear();
        return false;
    }
}
