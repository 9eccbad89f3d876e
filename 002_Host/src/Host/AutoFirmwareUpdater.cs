/*
 * Checks whether an attached device has newer firmware or supervisor versions than a published
 * index lists, and fetches the update file. ExecuteAutoFirmwareUpdate first tries to download the
 * index text file over HTTP. If that fails, it copies the index from a network share, and that
 * success sets UseLocalNetwork. The text is kept in VersionInfoFileContents. IsUpdateAvailable
 * then parses it into FirmwareInfoDictionary and compares versions. DownloadFirmwareFile must run
 * only after that, because it looks up the device's entry in the dictionary and uses
 * UseLocalNetwork to pick between the share and the web server.
 */
using System;
using System.Net;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using System.Threading;

namespace Host
{
    class AutoFirmwareUpdater
    {
        /// <summary>
        /// Name of the index file, used both in the web request URL and as the local download file
        /// name.
        /// </summary>
        private static string FirmwareVersionInfoFileName = "firmwareinfo.txt";
        /// <summary>
        /// Holds the raw index text between a download method and ParseLatestVersionInfo, which
        /// reads this field instead of taking a parameter. It stays empty until a download
        /// succeeds.
        /// </summary>
        private static string VersionInfoFileContents = "";
        /// <summary>
        /// Set only by DownloadVersionInfoFileLocal and reset by ExecuteAutoFirmwareUpdate. It
        /// tells DownloadFirmwareFile to copy from the share rather than the web server.
        /// </summary>
        private static bool UseLocalNetwork = false;


        /// <summary>
        /// A three-part version. Every part starts at zero, so a version that fails to parse reads
        /// as 0.0.0, and any published version above that counts as newer.
        /// </summary>
        public class VersionValues
        {
            public int MajorVersion { get; set; }
            public int MinorVersion { get; set; }
            public int RevisionVersion { get; set; }
            public VersionValues()
            {
                this.MajorVersion = (0);
                this.MinorVersion = (0);
                this.RevisionVersion = (0);
            }
        }

        public class FirmwareVersionInfo
        {
            public string DeviceAcronym { get; set; }
            public string FirmwareVersionStr { get; set; }
            public VersionValues FirmwareVersion { get; set; }
            public string SupervisorVersionStr { get; set; }
            public VersionValues SupervisorVersion { get; set; }
            public string LatestFirmwareFileName { get; set; }
            public string LatestFirmwareFilePath { get; set; }

            /// <summary>
            /// LatestFirmwareFileName and LatestFirmwareFilePath are left null here and are filled
            /// later by ParseLatestVersionInfo and DownloadFirmwareFile.
            /// </summary>
            public FirmwareVersionInfo()
            {
                this.DeviceAcronym = null;
                this.FirmwareVersionStr = null;
                this.SupervisorVersionStr = null;
                this.FirmwareVersion = new VersionValues();
                this.SupervisorVersion = new VersionValues();
            }
        }

        /// <summary>
        /// Keyed by device acronym. ParseLatestVersionInfo only adds or overwrites entries, so
        /// acronyms from an earlier index that are missing from a newer one stay in the dictionary.
        /// </summary>
        public static Dictionary<string, FirmwareVersionInfo> FirmwareInfoDictionary = new Dictionary<string, FirmwareVersionInfo>();

        /// <summary>
        /// The acronym must already be a key in FirmwareInfoDictionary, or every indexer lookup
        /// below throws KeyNotFoundException. The out file name is set whether or not the download
        /// succeeds.
        /// </summary>
        public static bool DownloadFirmwareFile(InstrumentHandler.DeviceDefinitionInfo.DeviceIdInfo deviceId, out string firmwareFileName, ConnectionHandler HostHandler)
        {
            string downloadPath = null;
            string networkPath = @"\\updates.example\external\update\firmware\" + FirmwareInfoDictionary[deviceId.Acronym].LatestFirmwareFileName;
            bool _Success = true;
            string userDirectory = Path.Combine(Helper.UserDirectory, "FirmwareUpdate");

            // Chosen by where the index came from: true only when the web index failed and the
            // share copy worked.
            if (UseLocalNetwork)
            {
                if (File.Exists(networkPath))
                {
                    downloadPath = Path.Combine(userDirectory, FirmwareInfoDictionary[deviceId.Acronym].LatestFirmwareFileName);

                    if (!Directory.Exists(userDirectory))
                    {
                        Directory.CreateDirectory(userDirectory);
                    }

                    File.Copy(networkPath, downloadPath, true);

                    // A file copy gives no partial progress, so a single 100 is broadcast once the
                    // copy finishes.
                    HostHandler.BroadcastMessage("firmwareupdatedownload:progress:" + 100);

                } 
                else
                {
                    // When the share file is missing, downloadPath stays null, and that null is
                    // what gets stored in LatestFirmwareFilePath.
                    _Success = false;
                }
            }
            else
            {
                bool _DownloadDone;
                // The fresh GUID in the query makes every request URL unique, which keeps HTTP
                // caches from returning a stored older file.
                string webServerURL = Settings.FirmwareUpdateURL + $"{FirmwareInfoDictionary[deviceId.Acronym].LatestFirmwareFileName}?NoCache=" + Guid.NewGuid();

                using WebClient webClient = new WebClient();
                _DownloadDone = false;

                int MillisecondsClientTimeout = 10000;
                // The start time is taken before the one-second pause below, so that pause counts
                // against the 10,000 ms budget and leaves about nine seconds for the transfer
                // itself.
                var _LoadStart = DateTime.Now;

                webClient.DownloadProgressChanged += (_s, _e) => {
                    if (!_DownloadDone)
                    {
                        // Percentage of bytes received. For example, 512 of 2048 bytes gives 25,
                        // which is broadcast as "firmwareupdatedownload:progress:25".
                        float progress = ((float)_e.BytesReceived / (float)_e.TotalBytesToReceive) * 100;
                        HostHandler.BroadcastMessage("firmwareupdatedownload:progress:" + progress);
                    }
                }
                ;

                // Runs when the async transfer ends. It sets the done flag that the polling loop
                // below waits on, and any transfer error clears the success flag.
                webClient.DownloadFileCompleted += (_s, _e) =>
                {
                    _DownloadDone = true;

                    if (_e.Error != null)
                    {
                        _Success = false;
                    }

                    if (_Success)
                    {
                        Console.WriteLine(FirmwareInfoDictionary[deviceId.Acronym].LatestFirmwareFileName + " downloaded successfully");
                    }
                    else
                    {
                        Console.WriteLine(FirmwareInfoDictionary[deviceId.Acronym].LatestFirmwareFileName + " download failed.");
                    }
                };
                try
                {
                    userDirectory = Path.Combine(Helper.UserDirectory, "FirmwareUpdate");
                    Thread.Sleep(1000);
                    Directory.CreateDirectory(userDirectory);
                    downloadPath = Path.Combine(userDirectory, FirmwareInfoDictionary[deviceId.Acronym].LatestFirmwareFileName);
                    // DownloadFileAsync returns at once. The result arrives through the two
                    // handlers above while this thread polls.
                    webClient.DownloadFileAsync(new Uri(webServerURL), downloadPath);
                }
                catch (WebException)
                {
                    _DownloadDone = true;
                    _Success = false;
                }
                // Checks the flag every 200 ms until the completion handler fires or the time
                // budget runs out.
                while (!_DownloadDone && (DateTime.Now.Subtract(_LoadStart).TotalMilliseconds < MillisecondsClientTimeout))
                {
                    Thread.Sleep(200);
                }
                // Still not done after the deadline, so the transfer is cancelled and counted as a
                // failure.
                if (!_DownloadDone)
                {
                    webClient.CancelAsync();
                    _Success = false;
                }
            }

            firmwareFileName = FirmwareInfoDictionary[deviceId.Acronym].LatestFirmwareFileName;
            // Records where the file landed so later steps can find it. On the web path it is the
            // target path even when the download failed.
            FirmwareInfoDictionary[deviceId.Acronym].LatestFirmwareFilePath = downloadPath;

            return _Success;
        }

        /// <summary>
        /// Converts read failures into an empty string, so callers can treat empty as failure. Only
        /// FileNotFoundException and other IOExceptions are caught here; other exceptions reach the
        /// caller.
        /// </summary>
        private static string ReadFirmwareInfoFileToString(string filePath)
        {
            try
            {
                return File.ReadAllText(filePath);
            }
            catch (FileNotFoundException)
            {
                Console.WriteLine("File not found.");
            }
            catch (IOException ex)
            {
                Console.WriteLine("An error occurred while reading the file: " + ex.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Accepts only exactly three dot-separated integer parts. For example, "1.2.3" gives 1, 2,
        /// 3. Both "1.2" and "1.x.3" give 0.0.0, because values are assigned only after all three
        /// parse. A null argument throws when Split runs.
        /// </summary>
        public static VersionValues ParseMajorMinorRevisionVersions(string version_str)
        {
            VersionValues parsedValues = new VersionValues();
            string[] versionParts = version_str.Split('.');

            if (versionParts.Length == 3)
            {

                if (int.TryParse(versionParts[0], out int majorVersion) &&
                    int.TryParse(versionParts[1], out int minorVersion) &&
                    int.TryParse(versionParts[2], out int revisionVersion))
                {
                    parsedValues.MajorVersion = majorVersion;
                    parsedValues.MinorVersion = minorVersion;
                    parsedValues.RevisionVersion = revisionVersion;
                }

            }
            return parsedValues;
        }

        /// <summary>
        /// Reads VersionInfoFileContents, so a download method must have filled that field first.
        /// Empty contents leave the dictionary unchanged.
        /// </summary>
        public static bool ParseLatestVersionInfo()
        {
            // Regex to parse the updates file name to get the device name and its firmware version and supervisor version
            string pattern = @"^([\w-]+)_(\d+\.\d+\.\d+)_(\d+\.\d+\.\d+)\.upd";

            // Each line is expected to be a file name like "ABC-1_1.2.3_0.4.5.upd". That example
            // gives acronym "ABC-1", firmware "1.2.3" and supervisor "0.4.5". Because \w also
            // matches '_', an acronym may itself contain underscores.
            using (StringReader reader = new StringReader(VersionInfoFileContents))
            {
                string line = string.Empty;
                int lineCount = 1;

                // Read the updates file line by line
                while ((line = reader.ReadLine()) != null)
                {
                    lineCount++;
                    // Trimming drops surrounding whitespace and the carriage return of CRLF lines,
                    // so the stored file name matches the name on the server.
                    string fileName = line.Trim();
                    // Match the filename to the regex to parse the device name, firmware version and supervisor version
                    Match match = Regex.Match(fileName, pattern);

                    if (match.Success)
                    {
                        // Parse the updates file name
                        string deviceName = match.Groups[1].Value;
                        string firmwareVersionStr = match.Groups[2].Value;
                        string supervisorVersionStr = match.Groups[3].Value;

                        // Create the versionInfo and store its values
                        FirmwareVersionInfo versionInfo = new FirmwareVersionInfo();
                        versionInfo.DeviceAcronym = deviceName;
                        versionInfo.FirmwareVersionStr = firmwareVersionStr;
                        versionInfo.SupervisorVersionStr = supervisorVersionStr;
                        versionInfo.LatestFirmwareFileName = fileName;
                        // Parse the firmware and the supervisor version parts from the versionInfo
                        versionInfo.FirmwareVersion = ParseMajorMinorRevisionVersions(versionInfo.FirmwareVersionStr);
                        versionInfo.SupervisorVersion = ParseMajorMinorRevisionVersions(versionInfo.SupervisorVersionStr);

                        // If the same acronym appears on several lines, the last line wins.
                        FirmwareInfoDictionary[versionInfo.DeviceAcronym] = versionInfo;
                    }
                    else
                    {
                        // Blank lines also reach here, since they cannot match the pattern.
                        Console.WriteLine("Invalid firmware name format: " + line);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Compares the parts in order, like a dictionary sort. For example, current 1.4.9 against
        /// latest 1.5.0: the majors are equal and minor 4 &lt; 5, so the result is true. Equal
        /// versions, or a current version above the latest, give false.
        /// </summary>
        private static bool IsLatestVersionHigher(VersionValues current, VersionValues latest)
        {
            int majorComparison = current.MajorVersion.CompareTo(latest.MajorVersion);
            int minorComparison = current.MinorVersion.CompareTo(latest.MinorVersion);
            int revisionComparison = current.RevisionVersion.CompareTo(latest.RevisionVersion);

            if (majorComparison < 0 || (majorComparison == 0 && minorComparison < 0) || (majorComparison == 0 && minorComparison == 0 && revisionComparison < 0))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Parses the index again on every call, then checks firmware first and supervisor second.
        /// It returns true as soon as either is older than the published version.
        /// </summary>
        public static bool IsUpdateAvailable(InstrumentHandler.DeviceDefinitionInfo.DeviceIdInfo deviceId)
        {
            ParseLatestVersionInfo();

            if (FirmwareInfoDictionary.ContainsKey(deviceId.Acronym))
            {
                // Compose the existing device firmware version string
                string[] firmwareParts = deviceId.Firmware.Split('.');

                if (firmwareParts.Length == 2)
                {
                    if (int.TryParse(firmwareParts[0], out int firmwareMajorVersion) &&
                        int.TryParse(firmwareParts[1], out int firmwareMinorVersion))
                    {
                        // Parse the revision part
                        if (int.TryParse(deviceId.Revision, out int firmwareRevisionVersion))
                        {
                            // Combine major, minor and the revision into a string to parse into integers
                            StringBuilder firmwareVersionStrBuilder = new StringBuilder(string.Empty);
                            firmwareVersionStrBuilder.Append(firmwareMajorVersion);
                            firmwareVersionStrBuilder.Append('.');
                            firmwareVersionStrBuilder.Append(firmwareMinorVersion);
                            firmwareVersionStrBuilder.Append('.');
                            firmwareVersionStrBuilder.Append(firmwareRevisionVersion);
                            // For example, Firmware "2.7" with Revision "3" becomes "2.7.3". That
                            // string goes through the same parser as the index versions, so both
                            // sides are compared the same way.
                            string firmwareVersion = firmwareVersionStrBuilder.ToString();

                            VersionValues deviceVersionInfo = new VersionValues();
                            VersionValues deviceSupervisorInfo = new VersionValues();
                            // Parse the device firmware string to individual integer values
                            deviceVersionInfo = ParseMajorMinorRevisionVersions(firmwareVersion);
                            // Whatever the device reports as its supervisor version goes straight
                            // to the three-part parser. Anything that is not three integer parts
                            // becomes 0.0.0, which makes any published supervisor above 0.0.0
                            // count as newer.
                            deviceSupervisorInfo = ParseMajorMinorRevisionVersions(deviceId.SupervisorFirmware);

                            // Check the device firmware revision with the latest one in firmware info dictionary 
                            if (IsLatestVersionHigher(deviceVersionInfo, FirmwareInfoDictionary[deviceId.Acronym].FirmwareVersion))
                            {
                                Console.WriteLine($"{deviceId.Acronym} Version {deviceId.Acronym} {firmwareVersion} could be updated to " +
                                    $"{FirmwareInfoDictionary[deviceId.Acronym].FirmwareVersionStr}");
                                // Returns before the supervisor check, so a pending firmware
                                // update hides the supervisor comparison.
                                return true;
                            }
                            else
                            {
                                Console.WriteLine($"{deviceId.Acronym} Version {deviceId.Acronym} {firmwareVersion} is up to date");
                            }

                            // Check the device supervisor version with the latest one in the firmware info dictionary
                            if (IsLatestVersionHigher(deviceSupervisorInfo, FirmwareInfoDictionary[deviceId.Acronym].SupervisorVersion))
                            {
                                Console.WriteLine($"Supervisor Version  {deviceId.SupervisorFirmware} could be updated to" +
                                    $" {FirmwareInfoDictionary[deviceId.Acronym].SupervisorVersionStr}");
                                return true;
                            }
                            else
                            {
                                Console.WriteLine($"Supervisor Version {deviceId.SupervisorFirmware} is up to date");
                            }
                        }
                        else
                        {
                            Console.WriteLine("Failed to parse firmware revision.");
                        }
                    }
                    else
                    {
                        Console.WriteLine("Invalid firmware version.");
                    }
                }
                else
                {
                    Console.WriteLine("Failed to parse firmware version.");
                }
            }
            else
            {
                Console.WriteLine("The dictionary does not contain the key: " + deviceId.Acronym);
            }

            // Reached on every failure path and when both versions are current.
            return false;
        }

        /// <summary>
        /// Downloads the index over HTTP to the FirmwareUpdate folder under the user directory and
        /// loads its text into VersionInfoFileContents. It returns true only when the download
        /// finished without error and the file read back non-empty.
        /// </summary>
        public static bool DownloadVersionInfoFile(InstrumentHandler.DeviceDefinitionInfo.DeviceIdInfo deviceId)
        {
            bool _Success = true;

            string webServerURL = Settings.FirmwareUpdateURL + $"{FirmwareVersionInfoFileName}?NoCache=" + Guid.NewGuid();

            bool _DownloadDone = false;
            int MillisecondsClientTimeout = 10000;
            var _LoadStart = DateTime.Now;

            string downloadPath = null;

            using (WebClient webClient = new WebClient())
            using (CancellationTokenSource cts = new CancellationTokenSource())
            {
                // The token is used only as a timer here. It is polled by the wait loop below and
                // is not passed to the web client.
                cts.CancelAfter(MillisecondsClientTimeout);

                webClient.DownloadProgressChanged += (s, _e) =>
                {
                    if (!_DownloadDone)
                    {
                        Console.WriteLine($"Downloading {FirmwareVersionInfoFileName} {_e.BytesReceived} out of {_e.TotalBytesToReceive}");
                        Console.Out.Flush();
                    }
                };

                webClient.DownloadFileCompleted += (s, _e) =>
                {
                    _DownloadDone = true;

                    // Cancelled is checked before Error, so a timed-out transfer is reported as
                    // cancelled.
                    if (_e.Cancelled)
                    {
                        Console.WriteLine("Download was cancelled.");
                        _Success = false;
                    }
                    else if (_e.Error != null)
                    {
                        Console.WriteLine("Download error: " + _e.Error.Message);
                        _Success = false;
                    }
                    else if (_Success)
                    {
                        Console.WriteLine("Firmware version information obtained.");
                    }
                    else
                    {
                        Console.WriteLine("Firmware version information check failed.");
                    }
                };

                try
                {
                    string userDirectory = Path.Combine(Helper.UserDirectory, "FirmwareUpdate");
                    Thread.Sleep(1000);
                    Directory.CreateDirectory(userDirectory);
                    downloadPath = Path.Combine(userDirectory, FirmwareVersionInfoFileName);

                    // Any earlier copy is removed so that a failed download cannot leave stale
                    // index text to be read. If removal fails, the method gives up at once.
                    if (File.Exists(downloadPath))
                    {
                        try
                        {
                            File.Delete(downloadPath);
                        }
                        catch (IOException ex)
                        {
                            Console.WriteLine("Could not delete existing file: " + ex.Message);
                            return false;
                        }
                    }

                    // Start the asynchronous download
                    webClient.DownloadFileAsync(new Uri(webServerURL), downloadPath);

                    // Waits in 200 ms steps until the completion handler runs or the token's
                    // deadline passes. That deadline was set before the one-second pause above, so
                    // the pause counts against it.
                    while (!_DownloadDone && !cts.Token.IsCancellationRequested)
                    {
                        Thread.Sleep(200);
                    }

                    if (!_DownloadDone)
                    {
                        webClient.CancelAsync();
                        _Success = false;
                        Console.WriteLine("Download timed out.");
                    }
                }
                catch (WebException ex)
                {
                    Console.WriteLine("Web exception occurred: " + ex.Message);
                    _DownloadDone = true;
                    _Success = false;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Unexpected error: " + ex.Message);
                    _DownloadDone = true;
                    _Success = false;
                }
            }

            // Both flags must be true. A caught exception sets the done flag but clears success,
            // so that case skips the read.
            if (_Success && _DownloadDone)
            {
                try
                {
                    VersionInfoFileContents = ReadFirmwareInfoFileToString(downloadPath);
                    // An empty result covers both an empty file and a read that failed inside
                    // ReadFirmwareInfoFileToString.
                    if (string.IsNullOrEmpty(VersionInfoFileContents))
                    {
                        Console.WriteLine("Downloaded file was empty.");
                        _Success = false;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error reading downloaded file: " + ex.Message);
                    _Success = false;
                }
            }

            return _Success;
        }

        /// <summary>
        /// The fallback source for the index: it copies the file from a network share instead of
        /// using HTTP. Its result is also stored in UseLocalNetwork, which decides how
        /// DownloadFirmwareFile fetches the firmware.
        /// </summary>
        public static bool DownloadVersionInfoFileLocal(InstrumentHandler.DeviceDefinitionInfo.DeviceIdInfo deviceId)
        {
            bool result = false;
            string networkPath = @"\\updates.example\external\update\firmware\firmwareinfo.txt";
            string userDirectory = Path.Combine(Helper.UserDirectory, "FirmwareUpdate");
            string downloadPath = Path.Combine(userDirectory, "firmwareinfo.txt");

            // The local copy is removed before anything else, so an earlier copy cannot be
            // mistaken for a fresh one. This delete is not inside the try block, so its exceptions
            // reach the caller.
            if (File.Exists(downloadPath))
            {
                File.Delete(downloadPath);
            }

            try
            {
                if (File.Exists(networkPath))
                {
                    if (!Directory.Exists(userDirectory))
                    {
                        Directory.CreateDirectory(userDirectory);
                    }

                    File.Copy(networkPath, downloadPath, true);

                    // Verify the file version info after downloading
                    if (File.Exists(downloadPath))
                    {
                        Console.WriteLine("Firmware version information obtained.");
                        VersionInfoFileContents = ReadFirmwareInfoFileToString(downloadPath);
                        result = true;
                    }
                }
                else
                {
                    Console.WriteLine("Firmware version information check failed.");
                    result = false;
                }
            }
            catch (Exception)
            {
                Console.WriteLine("Firmware version informwation check failed.");
                result = false;
            }

            // A failed local attempt leaves UseLocalNetwork false, so a later firmware download
            // goes to the web server.
            UseLocalNetwork = result;

            return result;
        }

        /// <summary>
        /// Entry point for the update check. It returns true only when an index was obtained and
        /// the device is behind on firmware or supervisor.
        /// </summary>
        public static bool ExecuteAutoFirmwareUpdate(InstrumentHandler.DeviceDefinitionInfo.DeviceIdInfo deviceId)
        {
            bool versionInfoDownloaded = false;
            bool firmwareInfoObained = true;
            // Cleared first so that a share fallback from an earlier run does not steer this run's
            // firmware download.
            UseLocalNetwork = false;

            Console.WriteLine("Checking firmware version server for updates...");

            // Download firmware info file from server or from local directory
            versionInfoDownloaded = DownloadVersionInfoFile(deviceId);

            if (!versionInfoDownloaded)
            {
                // Pauses one second before falling back to the network share.
                Thread.Sleep(1000);
                versionInfoDownloaded = DownloadVersionInfoFileLocal(deviceId);
            }

            // Check for update availability 
            return (versionInfoDownloaded && (IsUpdateAvailable(deviceId)));
        }
    }
}
