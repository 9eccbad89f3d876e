/*
 * Drives firmware updates, shipping preparation and QC test-data requests through a connected Host
 * session, and checks image-to-PDF slicing directly. UpdateServer serves a temp folder over
 * loopback HTTP and points the Host's FirmwareUpdateURL at it. Publish fills that folder with a
 * zipped package of two Intel HEX images, built by Hex and Record, and with the firmwareinfo.txt
 * list that names it. Each firmware test publishes first, then runs the check and the download and
 * compares the four version fields from Versions. The PDF test needs no session: it builds a PNG
 * in memory and counts the page objects in the bytes that come back.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Ganss.Excel;
using NPOI.XSSF.UserModel;
using SkiaSharp;

namespace TalvoLia.Tests;

/// <summary>Firmware update from an update server on loopback (H20), QC records (H21), image to PDF (H22).</summary>
public class FirmwareQcTests
{
    /// <summary>
    /// Sends the setting as a two-item JSON array after "writesetting:" and blocks only until the
    /// relay call returns; no answer from the Host is awaited.
    /// </summary>
    private static void WriteSetting(HostSession session, string key, string value) =>
        session.Client.Connection.InvokeAsync("relayMessageToHost", session.Number, "writesetting:" + JsonSerializer.Serialize(new[] { key, value })).Wait();

    /// <summary>The update server: a folder served over HTTP on loopback; FirmwareUpdateURL points at it. A slow one stalls half way through a package.</summary>
    private static HttpListener UpdateServer(HostSession session, out string folder, int stallMs = 0)
    {
        // The folder is created under the session's DataHome and handed back through the out
        // parameter, so Publish writes into exactly what this listener serves.
        string _Folder = folder = Directory.CreateDirectory(Path.Combine(session.DataHome, "updates")).FullName;
        // HttpListener prefixes must end in a slash, hence the trailing "/" after firmware.
        string _Url = $"http://127.0.0.1:{RunningProgram.FreePort()}/firmware/";
        var _Listener = new HttpListener { Prefixes = { _Url } };
        _Listener.Start();
        // Background loop: GetContext blocks for the next request; once the listener is stopped or
        // disposed it throws, the empty catch swallows that, and IsListening turning false ends
        // the loop.
        Task.Run(() =>
        {
            while (_Listener.IsListening)
                try
                {
                    var _Context = _Listener.GetContext();
                    // Only the last path segment is kept, so a request for
                    // /firmware/firmwareinfo.txt reads firmwareinfo.txt straight from the folder.
                    string _File = Path.Combine(_Folder, Path.GetFileName(_Context.Request.Url!.AbsolutePath));
                    byte[]? _Bytes = File.Exists(_File) ? File.ReadAllBytes(_File) : null;
                    // A missing file answers 404 with an empty body.
                    _Context.Response.StatusCode = _Bytes == null ? 404 : 200;
                    byte[] _Body = _Bytes ?? new byte[0];
                    // The full length is declared before any bytes are written, so a stalled
                    // response still tells the client how much is to come.
                    _Context.Response.ContentLength64 = _Body.Length;
                    // Only .upd packages stall, and only when stallMs is positive: a 1000-byte
                    // package goes out as 500 bytes, a pause of stallMs, then the other 500; every
                    // other file goes out whole with no pause.
                    int _First = _File.EndsWith(".upd") && stallMs > 0 ? _Body.Length / 2 : _Body.Length;
                    _Context.Response.OutputStream.Write(_Body, 0, _First);
                    Thread.Sleep(_First < _Body.Length ? stallMs : 0);
                    _Context.Response.OutputStream.Write(_Body, _First, _Body.Length - _First);
                    _Context.Response.Close();
                }
                catch (Exception) { }
        });
        // Written only after Start, so the Host is never pointed at a port that is not yet
        // listening.
        WriteSetting(session, "FirmwareUpdateURL", _Url);
        return _Listener;
    }

    /// <summary>Publishes &lt;acronym&gt;_&lt;core&gt;_&lt;supervisor&gt;.upd: a zip of the core and supervisor images (Intel HEX) named with their CRC tags.</summary>
    private static void Publish(string folder, string acronym, string core, string supervisor, bool badCoreTag = false)
    {
        // For example Publish(folder, "PPS", "2.6.0", "1.3.0") writes PPS_2.6.0_1.3.0.upd.
        string _Name = $"{acronym}_{core}_{supervisor}.upd";
        // Two entries: T36_<acronym>_<core>_<tag>.hex holds the core text plus 65536 filler bytes,
        // and A328_<supervisor>_<tag>.hex holds the supervisor text alone. Each tag is the
        // normalized CRC16 of that entry's own hex text, except that badCoreTag puts "0bad" in
        // place of the core tag.
        using (var _Zip = new ZipArchive(File.Create(Path.Combine(folder, _Name)), ZipArchiveMode.Create))
            foreach (var (_Prefix, _Text, _Bad) in new[] { ($"T36_{acronym}_{core}", Hex($"TalvoLia {acronym} core firmware {core}", 1 << 16), badCoreTag), ($"A328_{supervisor}", Hex($"TalvoLia supervisor firmware {supervisor}"), false) })
                using (var _Writer = new StreamWriter(_Zip.CreateEntry($"{_Prefix}_{(_Bad ? "0bad" : Host.Helper.NormalizeCrc(Host.Helper.Crc16String(_Text)))}.hex").Open()))
                    _Writer.Write(_Text);
        // The version list is overwritten with just this package's name, so the last Publish into
        // a folder is the one offered.
        File.WriteAllText(Path.Combine(folder, "firmwareinfo.txt"), _Name + "\n");
    }

    /// <summary>An Intel HEX image of the text and <paramref name="filler"/> random bytes (a core image of real size downloads in steps).</summary>
    private static string Hex(string text, int filler = 0)
    {
        // The fixed seed gives the same filler bytes on every run, so the image text and its CRC
        // tag are reproducible.
        byte[] _Filler = new byte[filler];
        new Random(6).NextBytes(_Filler);
        // Text bytes, then filler, are cut into 16-byte data records at addresses 0, 16, 32 and so
        // on, and a type 1 end-of-file record with no data closes the image.
        return string.Concat(Encoding.ASCII.GetBytes(text).Concat(_Filler).Chunk(16).Select((_D, i) => Record(i * 16, 0, _D)).Append(Record(0, 1, new byte[0])));
    }

    private static string Record(int address, byte type, byte[] data)
    {
        // A record before its checksum: byte count, address high byte, address low byte, record
        // type, then the data.
        byte[] _Record = new byte[] { (byte)data.Length, (byte)(address >> 8), (byte)address, type }.Concat(data).ToArray();
        // The checksum is the low byte of the negated sum of all earlier bytes; for the
        // end-of-file record 00 00 00 01 the sum is 1, giving FF and the line ":00000001FF".
        return ":" + Convert.ToHexString(_Record.Append((byte)-_Record.Sum(_B => _B)).ToArray()) + "\r\n";
    }

    /// <summary>Sends a message and returns every message the clients got up to the one starting with <paramref name="last"/>.</summary>
    private static string Run(HostSession session, string message, string last, int timeoutMs = 120000)
    {
        // Every message taken is kept, including those before the match, so the timeout text shows
        // what did arrive.
        var _Seen = new StringBuilder();
        session.Client.Connection.InvokeAsync("relayMessageToHost", session.Number, message).Wait();
        var _Watch = System.Diagnostics.Stopwatch.StartNew();
        // The wait budget is whatever remains of timeoutMs, floored at zero, so an exhausted
        // budget makes the take return at once instead of being handed a negative wait.
        while (session.Client.Messages.TryTake(out string? _Message, Math.Max(0, timeoutMs - (int)_Watch.ElapsedMilliseconds)))
        {
            _Seen.AppendLine(_Message);
            if (_Message.StartsWith(last)) return _Seen.ToString();
        }
        throw new TimeoutException($"No '{last}' after: {_Seen}");
    }

    private static string Versions(HostSession session)
    {
        // Two separate requests: the versions the instrument reports and the versions in its
        // device definition.
        JsonElement _Version = session.Ask("ReadVersion", "VersionRead").GetProperty("version");
        JsonElement _Id = session.Ask("ReadDeviceDefinition", "DeviceDefinitionRead").GetProperty("deviceDefinition").GetProperty("deviceId");
        // Four fields in order: core version, supervisor version, definition firmware.revision,
        // definition supervisor firmware. The tests compare all four, so both sources must change
        // together after an update.
        return $"{_Version.GetProperty("t36Version")} {_Version.GetProperty("supervisorVersion")} {_Id.GetProperty("firmware")}.{_Id.GetProperty("revision")} {_Id.GetProperty("supervisorFirmware")}";
    }

    [Fact]
    public async Task Updates_core_and_supervisor_firmware_from_the_update_server()
    {
        await using var _Session = await DeviceTests.Connected();
        using var _Server = UpdateServer(_Session, out string _Folder);
        Publish(_Folder, "PPS", "2.6.0", "1.3.0");
        // The versions before the update are older than both images in the published package.
        Assert.Equal("2.5.1 1.2.3 2.5.1 1.2.3", Versions(_Session));

        Assert.True(_Session.Ask("firmwareupdatecheck", "firmwareupdatecheck").GetBoolean());
        // Waits for the final success message; the progress lines, the supervisor message and the
        // status message are all searched for in what came before it.
        string _Run = Run(_Session, "firmwareupdatedownload", "firmwareupdatedownload:true");
        Assert.Matches(@"firmwareupdatedownload:progress:\d", _Run);
        Assert.Contains("Supervisor firmware updated successfully.", _Run);
        Assert.Contains("\"statusType\":\"Success\"", _Run);
        Assert.Equal("2.6.0 1.3.0 2.6.0 1.3.0", Versions(_Session));

        // the instrument is current now: no update is offered
        Assert.False(_Session.Ask("firmwareupdatecheck", "firmwareupdatecheck").GetBoolean());
    }

    [Fact]
    public async Task Refuses_a_firmware_package_whose_crc_does_not_match()
    {
        await using var _Session = await DeviceTests.Connected();
        using var _Server = UpdateServer(_Session, out string _Folder);
        // badCoreTag gives the core entry a CRC tag that cannot match, and the supervisor version
        // equals the one already installed.
        Publish(_Folder, "PPS", "2.6.0", "1.2.3", badCoreTag: true);
        // the version list names the package with spaces around it
        File.WriteAllText(Path.Combine(_Folder, "firmwareinfo.txt"), " PPS_2.6.0_1.2.3.upd \n");

        Assert.True(_Session.Ask("firmwareupdatecheck", "firmwareupdatecheck").GetBoolean());
        string _Run = Run(_Session, "firmwareupdatedownload", "firmwareupdatedownload:true");
        // The core image is refused on its tag while the supervisor is skipped as current, so none
        // of the four versions changes.
        Assert.Contains("Instrument firmware file integrity check failed.", _Run);
        Assert.Contains("Supervisor firmware version already up-to-date.", _Run);
        Assert.Equal("2.5.1 1.2.3 2.5.1 1.2.3", Versions(_Session));
    }

    [Fact]
    public async Task Refuses_a_firmware_package_that_downloads_slower_than_the_timeout()
    {
        await using var _Session = await DeviceTests.Connected();
        // A 15-second pause half way through the package must outlast the Host's download timeout
        // for the download to end with false.
        using var _Server = UpdateServer(_Session, out string _Folder, stallMs: 15000);
        Publish(_Folder, "PPS", "2.6.0", "1.3.0");

        Assert.True(_Session.Ask("firmwareupdatecheck", "firmwareupdatecheck").GetBoolean());
        // Finding no integrity message shows the refusal came from the stalled download and not
        // from the CRC check.
        Assert.DoesNotContain("integrity", Run(_Session, "firmwareupdatedownload", "firmwareupdatedownload:false", 60000));
        Assert.Equal("2.5.1 1.2.3 2.5.1 1.2.3", Versions(_Session));
    }

    [Fact]
    public async Task Prepares_units_for_shipping_into_the_QC_records()
    {
        await using var _Session = await DeviceTests.Connected();
        // The QC folder is only named here; it is not created until the unreachable case has been
        // checked.
        string _QC = Path.Combine(_Session.DataHome, "QC"), _DB = Path.Combine(_QC, "ExcelDB");
        WriteSetting(_Session, "QCRootPath", _QC);

        // an unreachable QC folder is reported and nothing is done
        JsonElement _Refused = _Session.Ask("PrepForShipping:[\"J-1001\"]", "PrepForShippingRead").GetProperty("info");
        Assert.Equal("False QC Was Unreachable", $"{_Refused.GetProperty("preppedSuccessfully")} {_Refused.GetProperty("prepMessage")}");
        // The refused prep must neither create the QC folder nor write a prep_for_ship entry to
        // Device.log.
        Assert.False(Directory.Exists(_QC));
        Assert.DoesNotContain("prep_for_ship", File.ReadAllText(Path.Combine(_Session.DataHome, "Device.log")));

        // Both workbooks get empty As_Shipped_List and NSP_List sheets.
        Directory.CreateDirectory(_DB);
        foreach (string _File in new[] { "Test_DB.xlsx", "User_View.xlsx" })
            using (var _Stream = File.Create(Path.Combine(_DB, _File)))
            {
                var _Book = new XSSFWorkbook();
                _Book.CreateSheet("As_Shipped_List");
                _Book.CreateSheet("NSP_List");
                _Book.Write(_Stream);
            }
        // a database marked read-only is reported and nothing is recorded
        File.SetAttributes(Path.Combine(_DB, "Test_DB.xlsx"), FileAttributes.ReadOnly);
        JsonElement _ReadOnly = _Session.Ask("PrepForShipping:[\"J-1000\"]", "PrepForShippingRead").GetProperty("info");
        Assert.Equal("False Error when saving to the ExcelDB", $"{_ReadOnly.GetProperty("preppedSuccessfully")} {_ReadOnly.GetProperty("prepMessage")}");
        // Restored to Normal so the following preps can save.
        File.SetAttributes(Path.Combine(_DB, "Test_DB.xlsx"), FileAttributes.Normal);
        // This prep records under the unit's first serial, PPS-0001 in the rows below; the serial
        // is then changed so the next prep records under PPS-0002.
        Assert.True(_Session.Ask("PrepForShipping:[\"J-1001\"]", "PrepForShippingRead").GetProperty("info").GetProperty("preppedSuccessfully").GetBoolean());
        _Session.Ask("SetSerialNumber:[\"talvolia\",\"PPS-0002\"]", "SerialNumberChanged");
        Assert.True(_Session.Ask("PrepForShipping:[\"J-1002\"]", "PrepForShippingRead").GetProperty("info").GetProperty("preppedSuccessfully").GetBoolean());

        // ToList enumerates the rows while the file stream is still open.
        IEnumerable<string> Rows<T>(string file, Func<T, string> row)
        {
            using var _Stream = File.OpenRead(Path.Combine(_DB, file));
            return new ExcelMapper(new XSSFWorkbook(_Stream)).Fetch<T>("As_Shipped_List").Select(row).ToList();
        }
        // Test_DB keeps the preps in the order they were made, and the read-only J-1000 attempt
        // left no row.
        Assert.Equal(new[] { "PPS-0001 J-1001 PPS 2.5", "PPS-0002 J-1002 PPS 2.5" }, Rows<Host.SystemData.As_Shipped_Record>("Test_DB.xlsx", _R => $"{_R.Serial_Number} {_R.Job_Number} {_R.Device_Acronym} {_R.Firmware_Version}"));
        // User_View lists the same preps newest first.
        Assert.Equal(new[] { "PPS-0002 J-1002", "PPS-0001 J-1001" }, Rows<Host.SystemData.User_View_As_Shipped_Record>("User_View.xlsx", _R => $"{_R.Serial_Number} {_R.Job_Number}"));
        // Only two JSON records exist anywhere under the QC folder, one per successful prep; names
        // are sorted before comparing.
        Assert.Equal(new[] { "PPS-0001_J-1001_PPS_Repair_as_shipped_record.json", "PPS-0002_J-1002_PPS_Repair_as_shipped_record.json" },
            Directory.GetFiles(_QC, "*.json", SearchOption.AllDirectories).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task Passes_rotator_and_loopback_test_data_requests_to_the_client()
    {
        await using var _Session = await DeviceTests.Connected();
        foreach (string _Kind in new[] { "Rotator", "Loopback" })
        {
            // The doubled braces in the interpolated string become literal JSON braces; the job
            // and serial sent must come straight back in the request passed on to the client.
            JsonElement _Given = _Session.Ask($"Download{_Kind}TestDataToLocalQC:[{{\"jobNumber\":\"J-7\",\"serialNumber\":\"PPS-0009\"}}]", $"Download{_Kind}TestData");
            Assert.Equal("J-7 PPS-0009", $"{_Given.GetProperty("jobNumber")} {_Given.GetProperty("serialNumber")}");
            // An empty-string argument yields the defaults 99999 and 99999-99.
            JsonElement _Default = _Session.Ask($"Download{_Kind}TestDataToLocalQC:[\"\"]", $"Download{_Kind}TestData");
            Assert.Equal("99999 99999-99", $"{_Default.GetProperty("jobNumber")} {_Default.GetProperty("serialNumber")}");
        }
    }

    [Fact]
    public void Slices_an_image_taller_than_a_letter_page_into_pdf_pages()
    {
        // 572 px wide = the page width inside the margins (scale 1, 752 px a page); rows 400-405 are blank, a place to cut
        Assert.Equal(3, PdfPages(1500, 400));   // 0-405, 405-1157, 1157-1500
        // shorter than a page: not cut at its blank rows near the top
        Assert.Equal(1, PdfPages(300, 20));
    }

    private static int PdfPages(int height, int blankRow)
    {
        // The horizontal Navy-to-Gold gradient makes every row vary from left to right, so the
        // only uniform rows are the white band drawn at blankRow.
        using var _Bitmap = new SKBitmap(572, height);
        using (var _Canvas = new SKCanvas(_Bitmap))
        using (var _Paint = new SKPaint { Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(572, 0), new[] { SKColors.Navy, SKColors.Gold }, SKShaderTileMode.Clamp) })
        {
            _Canvas.DrawPaint(_Paint);
            // The arguments are x, y, width and height, so rows blankRow through blankRow+5 turn
            // white.
            _Canvas.DrawRect(0, blankRow, 572, 6, new SKPaint { Color = SKColors.White });
        }
        // The PNG is encoded in memory, and its bytes are the only input to ImageToPDF.
        byte[] _Pdf = Host.Helper.ImageToPDF(SKImage.FromBitmap(_Bitmap).Encode(SKEncodedImageFormat.Png, 100).ToArray());

        // Latin1 maps each byte to one character, so binary PDF streams decode without error and
        // the text can be searched.
        string _Text = Encoding.Latin1.GetString(_Pdf);
        Assert.StartsWith("%PDF-", _Text);
        // The \b fails before "/Type /Pages", so the page-tree node is not counted and only page
        // objects are.
        return Regex.Matches(_Text, @"/Type /Page\b").Count;
    }
}
