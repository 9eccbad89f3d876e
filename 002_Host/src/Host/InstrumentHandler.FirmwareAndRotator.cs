/*
 * Runs two long device operations over the serial link: a firmware update from a zip package, and
 * stepwise rotator moves with status polling. UploadFirmware turns polling off, reads the
 * installed versions and checks the package against its file names and checksums. It flashes the
 * core image with an external loader and copies the supervisor image to the device by Xmodem,
 * where the device then installs it. Rotator moves poll ReadRotatorStatus, which fills the shared
 * RotatorStaus that the move loops read. RotatorRequestCancelMove and RotatorRequestHaltMove set
 * interlocked flags that those loops check on each pass.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Text.Json;
using System.IO;
using System.IO.Compression;

using Newtonsoft.Json;

namespace Host
{
    public partial class InstrumentHandler
    {
        public bool UploadFirmware(byte[] Firmware, bool IsNoCheckCore, bool IsNoCheckSupervisor)
        {
            // Polling is switched off for the whole update so other device traffic cannot mix with
            // the update commands. Both exits that this method shows set it back to 1.
            Interlocked.Exchange(ref _AllowPolling, 0);            
            // Forcing either part also turns off the family check further down. The version checks
            // stay separate for each part.
            bool NoChecks = IsNoCheckCore || IsNoCheckSupervisor;
            FirmwareUpdateStatusUpdated?.Invoke(this, new FirmwareUpdateStatusEventArgs() { StatusType = FirmwareUpdateStatusEventArgs.Types.Start });

            Version ExistingSupervisorVersion = null;
            Version ExistingCoreVersion = null;

            // Both existing versions are set only if the reply has both keys. If either is
            // missing, both stay null and each part counts as out of date, so it gets flashed.
            if (TryGetJsonResponseFromDevice("version", out JsonElement versions, false, true) &&
                TryGetJsonElement(versions, "T36 Version", out JsonElement embcoreversion, false) &&
                TryGetJsonElement(versions, "Supervisor Version", out JsonElement embsupversion, false))
            {
                ExistingSupervisorVersion = new Version(embsupversion.ToString());
                ExistingCoreVersion = new Version(embcoreversion.ToString());
            }

            // The package is read from memory. Each image is the first entry whose name starts
            // with its prefix. If either entry is missing, no update runs and Incompatible is
            // raised.
            var archive = new ZipArchive(new MemoryStream(Firmware));
            var SupervisorFile = archive.Entries.FirstOrDefault(_F => _F.Name.StartsWith("A328"));
            var CoreFile = archive.Entries.FirstOrDefault(_F => _F.Name.StartsWith("T36"));

            if (SupervisorFile != null && CoreFile != null)
            {
                Version NewSupervisorVersion = null;
                string NewSupervisorTag = null;
                Version NewCoreVersion = null;
                string NewCoreTag = null;
                string NewCoreType = null;

                try
                {
                    // Supervisor names split on underscores into prefix_version_tag, and core
                    // names into prefix_type_version_tag. For example, "P_1.2.3_AB12.hex" gives
                    // version 1.2.3 and tag AB12. The extension is stripped before the split.
                    var supsplit = Path.GetFileNameWithoutExtension(SupervisorFile.Name).Split("_".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    NewSupervisorVersion = new Version(supsplit[1]);
                    NewSupervisorTag = Helper.NormalizeCrc(supsplit[2]);

                    var coresplit = Path.GetFileNameWithoutExtension(CoreFile.Name).Split("_".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    NewCoreType = coresplit[1];
                    NewCoreVersion = new Version(coresplit[2]);
                    NewCoreTag = Helper.NormalizeCrc(coresplit[3]);

                }
                catch (Exception)
                {
                    // A name too short or a version that won't parse lands here. All five values
                    // are cleared, so the null check below treats the package as one bad unit.
                    NewSupervisorVersion = null;
                    NewSupervisorTag = null;
                    NewCoreVersion = null;
                    NewCoreTag = null;
                    NewCoreType = null;
                }

                if (NewSupervisorVersion != null && NewCoreVersion != null && NewCoreType != null && NewSupervisorTag != null && NewCoreTag != null)
                {
                    // Get device definition and notify user on how firmware upload will proceed or abort if not allowed.
                    ReadDeviceDefinition(false, true, false);
                    // When DeviceDefinition is null, the acronym compares as null, so
                    // DifferentFamily is true. That makes the device definition get read again
                    // after the update.
                    bool DifferentFamily = NewCoreType != DeviceDefinition?.DeviceId.Acronym;

                    // The family mismatch stops the update before anything is extracted or sent to
                    // the device. Polling is turned back on here because this return skips the
                    // normal exit.
                    if (!NoChecks && DeviceDefinition != null && NewCoreType != DeviceDefinition.DeviceId.Acronym)
                    {
                        FirmwareUpdateStatusUpdated?.Invoke(this, new FirmwareUpdateStatusEventArgs() { StatusType = FirmwareUpdateStatusEventArgs.Types.Incompatible, Message = NewCoreType + ":" + DeviceDefinition.DeviceId.Acronym });
                        Interlocked.Exchange(ref _AllowPolling, 1);
                        return true;
                    }

                    FirmwareUpdateStatusUpdated?.Invoke(this, new FirmwareUpdateStatusEventArgs() { StatusType = FirmwareUpdateStatusEventArgs.Types.FirmwareVersion, Message = NewCoreVersion + ":" + NewSupervisorVersion });

                    // A new GUID folder under the user directory holds the extracted images for
                    // this run. It is removed at the end of the update.
                    string ext = Path.Combine(Helper.UserDirectory, "FirmwareUpdate", Guid.NewGuid().ToString("N"));

                    if (Directory.Exists(ext))
                    {
                        Directory.Delete(ext, true);
                    }

                    Directory.CreateDirectory(ext);
                    CoreFile.ExtractToFile(Path.Combine(ext, CoreFile.Name));
                    SupervisorFile.ExtractToFile(Path.Combine(ext, SupervisorFile.Name));

                    // The device is woken before the first command that changes it. The reply is
                    // not needed.
                    TryGetStringResponseFromDevice("wake", out string _, false, false, null, false, true);

                    //Update core if not up-to-date or forced
                    if (IsNoCheckCore || ExistingCoreVersion == null || NewCoreVersion.CompareTo(ExistingCoreVersion) > 0)
                    {
                        string ZipText = null;

                        // The extracted image is read back as text and its CRC string is
                        // normalized the same way as the tag from the file name. The two must
                        // match, ignoring case, before anything is flashed.
                        using (StreamReader ZipReader = new StreamReader(Path.Combine(ext, CoreFile.Name)))
                        {
                            ZipText = ZipReader.ReadToEnd();
                            ZipReader.Close();
                        }

                        string ZipTag = Helper.NormalizeCrc(Helper.Crc16String(ZipText));

                        if (string.Compare(NewCoreTag, ZipTag, true) == 0)
                        {
                            // The serial port is released before the bootloader and the external
                            // loader take over the device. It is reconnected only after the loader
                            // has finished.
                            Serial.Disconnect();

                            var Resources = new Dictionary<Helper.Platforms, string>()
                            {{ Helper.Platforms.Windows,"win" },{ Helper.Platforms.Linux,"lin" },{ Helper.Platforms.Mac,"mac" },{ Helper.Platforms.LinuxArm,"arm" }};

                            // The platform picks the loader's folder. A platform not in this map
                            // throws KeyNotFoundException.
                            string ResourcesPath = Resources[Helper.CurrentPlatform];

                            Thread.Sleep(1000);
                            FirmwareUpdateStatusUpdated?.Invoke(this, new FirmwareUpdateStatusEventArgs() { StatusType = FirmwareUpdateStatusEventArgs.Types.Report, Message = "Resetting instrument processor for programming." });

                            // The one-second pauses around the bootloader switch give the device
                            // time to reset before the loader process starts.
                            Serial.EnterBootloaderMode();

                            Thread.Sleep(1000);
                            FirmwareUpdateStatusUpdated?.Invoke(this, new FirmwareUpdateStatusEventArgs() { StatusType = FirmwareUpdateStatusEventArgs.Types.Report, Message = "Updating instrument firmware." });

                            // The loader runs with the extracted core image's path in quotes, so
                            // paths with spaces still work. The output callback ignores
                            // everything, so the process's messages and result are not checked
                            // here.
                            Helper.RunProcess(Path.Combine(Helper.ApplicationDirectory,"refs", "teensytools", ResourcesPath, "teensy_loader_cli"), "-mmcu=mk66fx1m0 -v -w -s \"" + Path.Combine(ext, CoreFile.Name) + "\"", (s, e) =>
                            {
                                return;
                            });
                            Thread.Sleep(2000);
                            Serial.Reconnect();
                            // The pause after Reconnect lets the restarted firmware come up before
                            // the supervisor step sends commands.
                            Thread.Sleep(3000);
                        }
                        else
                        {
                            FirmwareUpdateStatusUpdated?.Invoke(this, new FirmwareUpdateStatusEventArgs() { StatusType = FirmwareUpdateStatusEventArgs.Types.Report, Message = "Instrument firmware file integrity check failed." });
                        }
                    }
                    else
                    {
                        FirmwareUpdateStatusUpdated?.Invoke(this, new FirmwareUpdateStatusEventArgs() { StatusType = FirmwareUpdateStatusEventArgs.Types.Report, Message = "Instrument firmware version already up-to-date." });
                    }

                    //Update supervisor if not up-to-date or forced
                    if (IsNoCheckSupervisor || ExistingSupervisorVersion == null || NewSupervisorVersion.CompareTo(ExistingSupervisorVersion) > 0)
                    {
                        string ZipText = null;

                        using (StreamReader ZipReader = new StreamReader(Path.Combine(ext, SupervisorFile.Name)))
                        {
                            ZipText = ZipReader.ReadToEnd();
                            ZipReader.Close();
                        }

                        string ZipTag = Helper.NormalizeCrc(Helper.Crc16String(ZipText));

                        if (string.Compare(NewSupervisorTag, ZipTag, true) == 0)
                        {
                            FirmwareUpdateStatusUpdated?.Invoke(this, new FirmwareUpdateStatusEventArgs() { StatusType = FirmwareUpdateStatusEventArgs.Types.Report, Message = "Uploading supervisor firmware file to SD card." });

                            // The device is told to expect an Xmodem file under the same name. The
                            // short pause lets it get ready before the transfer starts.
                            Serial.Write("xmodem_receive " + SupervisorFile.Name);
                            Thread.Sleep(20);
                            using (FileStream xmf = new FileStream(Path.Combine(ext, SupervisorFile.Name), FileMode.Open, FileAccess.Read))
                            {
                                // The transfer is awaited at once with .Result, which blocks this
                                // thread until it finishes. Its return value is not checked; the
                                // read-back below does the check instead.
                                int c = Serial.XmodemTransmit(xmf, SupervisorFile.Name).Result;
                                xmf.Close();
                            }
                            Thread.Sleep(1000);

                            string readitem = null;
                            // The file is read back from the device and its CRC is compared with
                            // the tag again. This confirms the copy on the device before the
                            // supervisor is told to install it.
                            using (StreamReader reader = new StreamReader(ReceiveText(SupervisorFile.Name).Result))
                            {
                                readitem = reader.ReadToEnd();
                                reader.Close();
                            }

                            string BinTag = Helper.NormalizeCrc(Helper.Crc16String(readitem));

                            if (readitem != null && string.Compare(NewSupervisorTag, BinTag, true) == 0)
                            {
                                FirmwareUpdateStatusUpdated?.Invoke(this, new FirmwareUpdateStatusEventArgs() { StatusType = FirmwareUpdateStatusEventArgs.Types.Report, Message = "Starting supervisor firmware update." });
                                bool success = false;
                                int ErrorCount = 0;

                                // The install command gets the file name. After that, the device
                                // is polled every five seconds.
                                if (TryGetStringResponseFromDevice("supervisor_firmware " + SupervisorFile.Name + " p", out string _, false, false, null, false, true))
                                {
                                    while (!success)
                                    {
                                        Thread.Sleep(5000);

                                        if (TryGetJsonResponseFromDevice("supervisor upload ?", out JsonElement status, false, true))
                                        {
                                            // A reply that has the log array means the install has
                                            // finished. Only the last log entry counts. It is a
                                            // success only if its status contains "upload
                                            // complete" and both percentages read exactly "100.0"
                                            // as text.
                                            if (TryGetJsonElement(status, "Supervisor Upload Log", out JsonElement Log, false))
                                            {
                                                JsonElement latestlog = Log.EnumerateArray().Last();

                                                if (TryGetJsonElement(latestlog, "Upload Status", out JsonElement UploadStatus, false) &&
                                                    TryGetJsonElement(latestlog, "Percent Written", out JsonElement PercentWritten, false) &&
                                                    TryGetJsonElement(latestlog, "Percent Verified", out JsonElement PercentVerified, false))
                                                {
                                                    if (UploadStatus.ToString().Contains("upload complete") &&
                                                        string.Compare(PercentWritten.ToString(), "100.0") == 0 &&
                                                        string.Compare(PercentVerified.ToString(), "100.0") == 0)
                                                    {
                                                        FirmwareUpdateStatusUpdated?.Invoke(this, new FirmwareUpdateStatusEventArgs() { StatusType = FirmwareUpdateStatusEventArgs.Types.Report, Message = "Supervisor firmware updated successfully." });
                                                    }
                                                    else
                                                    {
                                                        FirmwareUpdateStatusUpdated?.Invoke(this, new FirmwareUpdateStatusEventArgs() { StatusType = FirmwareUpdateStatusEventArgs.Types.Report, Message = "Error updating supervisor firmware." });
                                                    }
                                                }

                                                // The loop ends here whether the final log entry
                                                // reports success or error.
                                                success = true;
                                                break;
                                            }
                                            else if (TryGetJsonElement(status, "Upload Status", out JsonElement UploadStatus, false) &&
                                                TryGetJsonElement(status, "Percent Written", out JsonElement PercentWritten, false) &&
                                                TryGetJsonElement(status, "Percent Verified", out JsonElement PercentVerified, false))
                                            {
                                                ErrorCount = 0;

                                                if (UploadStatus.ToString().Contains("Uploading firmware"))
                                                {
                                                    FirmwareUpdateStatusUpdated?.Invoke(this, new FirmwareUpdateStatusEventArgs() { StatusType = FirmwareUpdateStatusEventArgs.Types.Report, Message = $"Updating supervisor firmware - {PercentWritten}% complete." });
                                                }
                                                else if (UploadStatus.ToString().Contains("Verifying firmware upload"))
                                                {
                                                    FirmwareUpdateStatusUpdated?.Invoke(this, new FirmwareUpdateStatusEventArgs() { StatusType = FirmwareUpdateStatusEventArgs.Types.Report, Message = $"Verifying supervisor firmware - {PercentVerified}% complete." });
                                                }
                                                else
                                                {
                                                    FirmwareUpdateStatusUpdated?.Invoke(this, new FirmwareUpdateStatusEventArgs() { StatusType = FirmwareUpdateStatusEventArgs.Types.Report, Message = "Supervisor firmware update in progress." });
                                                }
                                            }
                                            else
                                            {
                                                // A reply with neither shape counts as a failed
                                                // poll, the same as no reply.
                                                ErrorCount++;
                                            }
                                        }
                                        else
                                        {
                                            ErrorCount++;
                                        }

                                        // Three failed polls in a row end the wait with an error.
                                        // For example, failures at 5, 10 and 15 seconds end it
                                        // after the third one. Between failures, a good progress
                                        // reply resets the count.
                                        if (ErrorCount > 2)
                                        {
                                            FirmwareUpdateStatusUpdated?.Invoke(this, new FirmwareUpdateStatusEventArgs() { StatusType = FirmwareUpdateStatusEventArgs.Types.Report, Message = "Error updating supervisor firmware." });
                                            success = true;
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    FirmwareUpdateStatusUpdated?.Invoke(this, new FirmwareUpdateStatusEventArgs() { StatusType = FirmwareUpdateStatusEventArgs.Types.Report, Message = "Error updating supervisor firmware." });
                                }
                            }
                            else
                            {
                                FirmwareUpdateStatusUpdated?.Invoke(this, new FirmwareUpdateStatusEventArgs() { StatusType = FirmwareUpdateStatusEventArgs.Types.Report, Message = "Supervisor firmware file integrity check failed." });
                            }
                        }
                        else
                        {
                            FirmwareUpdateStatusUpdated?.Invoke(this, new FirmwareUpdateStatusEventArgs() { StatusType = FirmwareUpdateStatusEventArgs.Types.Report, Message = "Supervisor firmware file integrity check failed." });
                        }

                        // The copied file is deleted from the device after every supervisor
                        // attempt, whether it passed or failed, but only when the supervisor step
                        // ran.
                        if (TryGetStringResponseFromDevice("del " + SupervisorFile.Name, out string _, false, false, null, false, true))
                        {
                            FirmwareUpdateStatusUpdated?.Invoke(this, new FirmwareUpdateStatusEventArgs() { StatusType = FirmwareUpdateStatusEventArgs.Types.Report, Message = "Deleting supervisor firmware file from SD card." });
                        }
                    }
                    else
                    {
                        FirmwareUpdateStatusUpdated?.Invoke(this, new FirmwareUpdateStatusEventArgs() { StatusType = FirmwareUpdateStatusEventArgs.Types.Report, Message = "Supervisor firmware version already up-to-date." });
                    }

                    // Done, clean-up extracted zip folder and reload the current environment.
                    Thread.Sleep(1000);
                    // The extracted folder and its images are deleted recursively. The pause
                    // before it follows the last device command.
                    Directory.Delete(ext, true);

                    FirmwareUpdateStatusUpdated?.Invoke(this, new FirmwareUpdateStatusEventArgs() { StatusType = FirmwareUpdateStatusEventArgs.Types.Report, Message = "Updating configuration." });

                    FirmwareUpdateStatusUpdated?.Invoke(this, new FirmwareUpdateStatusEventArgs() { StatusType = FirmwareUpdateStatusEventArgs.Types.Report, Message = "Update complete." });
                    // The device state is read again after the update. The device definition is
                    // read only when the core type differed from the known family.
                    ReadDeviceTime();
                    if (DifferentFamily) ReadDeviceDefinition(false, false, false);
                    ReadSchedule(false, false);
                    ReadCardItems(false, false);
                    ReadOffloadDatasets(false);
                    ReadOffload(false);
                    ReadSystemInitializationReport();

                    // Report to user then report complete!
                    FirmwareUpdateStatusUpdated?.Invoke(this, new FirmwareUpdateStatusEventArgs() { StatusType = FirmwareUpdateStatusEventArgs.Types.Success });

                }
                else
                {
                    // Here the package names didn't parse, so the package type is reported as
                    // "Unknown" against the device acronym.
                    FirmwareUpdateStatusUpdated?.Invoke(this, new FirmwareUpdateStatusEventArgs() { StatusType = FirmwareUpdateStatusEventArgs.Types.Incompatible, Message = "Unknown:" + DeviceDefinition.DeviceId.Acronym });
                }
            }
            else
            {
                // This branch is for a package without both prefixed entries. It reports
                // Incompatible the same way as a name that won't parse.
                FirmwareUpdateStatusUpdated?.Invoke(this, new FirmwareUpdateStatusEventArgs() { StatusType = FirmwareUpdateStatusEventArgs.Types.Incompatible, Message = "Unknown:" + DeviceDefinition.DeviceId.Acronym });
            }

            // Polling comes back on after a completed update or a rejected package. Core and
            // supervisor results are only reported through the events, not returned.
            Interlocked.Exchange(ref _AllowPolling, 1);
            return true;
        }

        public void RotatorMove(int Ports)
        {
            // Both request flags are cleared at the start, so a cancel or halt sent before this
            // call has no effect on the new move.
            Interlocked.Exchange(ref RotatorMoveCancelRequested, 0);
            Interlocked.Exchange(ref RotatorMoveHaltRequested, 0);

            // The number of steps is stored for ReadRotatorStatus, which uses it with
            // RotatorCurrentMove to work out TotalProgress across all steps.
            RotatorMovesRequested = Math.Abs(Ports);
            RotatorMovementReport?.Invoke(this, new RotatorMovementEventArgs() { RotatorMovement = new RotatorMovementInfo() { MovementStatus = RotatorMovementInfo.Status.Starting } });

            bool PositionReached = false;
            bool CancelRequested = false;
            bool HaltRequested = false;

            // If the wake command gets no reply, no step is sent. PositionReached stays false, so
            // the move ends as CompletedUnsuccessfully.
            if (TryGetStringResponseFromDevice("wake", out string _, false, false, null, false, true))
            {
                Thread.Sleep(1000);

                var MoveTimeout = TimeSpan.FromSeconds(10);
                // The sign of Ports sets the direction. Each step moves one port, so -3 sends
                // "rotator move -1 p" three times. With zero, no step runs and the result is
                // unsuccessful.
                string direction = Ports > 0 ? string.Empty : "-";
                RotatorMovementReport?.Invoke(this, new RotatorMovementEventArgs() { RotatorMovement = new RotatorMovementInfo() { MovementStatus = RotatorMovementInfo.Status.Started } });

                for (int a = 0; a < Math.Abs(Ports); a++)
                {
                    RotatorCurrentMove = a;
                    int oldpos = 0;
                    PositionReached = false;

                    // If a step command fails, the wait is skipped, the status is read, and the
                    // loop goes on to the next step.
                    if (TryGetStringResponseFromDevice("rotator move " + direction + "1 p", out string _, false, false, 1000, false, true))
                    {
                        var sw = Stopwatch.StartNew();

                        // The ten-second limit is a stall limit, not a total limit. The stopwatch
                        // restarts each time the absolute position changes, so a slow but moving
                        // step is never cut off.
                        while (sw.Elapsed < MoveTimeout)
                        {
                            if (Interlocked.Read(in RotatorMoveHaltRequested) == 1)
                            {
                                Interlocked.Exchange(ref RotatorMoveHaltRequested, 0);
                                RotatorMovementReport?.Invoke(this, new RotatorMovementEventArgs() { RotatorMovement = new RotatorMovementInfo() { MovementStatus = RotatorMovementInfo.Status.HaltRequested } });

                                // For a halt, the CtrlC command is sent five times, 100 ms apart,
                                // each with a 25 ms reply limit. The loop then leaves after one
                                // more status read.
                                for (int heartbeat = 0; heartbeat < 5; heartbeat++)
                                {
                                    TryGetStringResponseFromDevice(CtrlC, out string _, false, false, 25, false, true);
                                    Thread.Sleep(100);
                                }

                                HaltRequested = true;
                            }

                            if (Interlocked.Read(in RotatorMoveCancelRequested) == 1)
                            {
                                Interlocked.Exchange(ref RotatorMoveCancelRequested, 0);
                                RotatorMovementReport?.Invoke(this, new RotatorMovementEventArgs() { RotatorMovement = new RotatorMovementInfo() { MovementStatus = RotatorMovementInfo.Status.CancelRequested } });

                                // A cancel only sets a local flag. The current step still runs
                                // until it stops or stalls, and then no further steps start.
                                CancelRequested = true;
                            }

                            Thread.Sleep(1000);
                            // The status is read before the halt break so the final position gets
                            // published. This read also refreshes the RotatorStaus that the checks
                            // below use.
                            ReadRotatorStatus();

                            if (HaltRequested)
                            {
                                break;
                            }

                            // Check for stop conditions:
                            if (RotatorStaus.Status.Split(", ", StringSplitOptions.RemoveEmptyEntries).Contains("Stationary"))
                            {
                                PositionReached = true;
                                break;
                            }

                            // oldpos starts at 0. So on the first poll at any other position, the
                            // stall timer restarts.
                            if (oldpos != RotatorStaus.AbsPosition)
                            {
                                oldpos = RotatorStaus.AbsPosition;
                                sw.Restart();
                            }

                        }

                        if (CancelRequested)
                        {
                            RotatorMovementReport?.Invoke(this, new RotatorMovementEventArgs() { RotatorMovement = new RotatorMovementInfo() { MovementStatus = RotatorMovementInfo.Status.Canceled } });
                            break;
                        }

                        // A stall timeout without a halt ends all steps. PositionReached stays
                        // false, so the move is reported as unsuccessful.
                        if (!PositionReached && !HaltRequested)
                        {
                            break;
                        }

                        if (HaltRequested)
                        {
                            RotatorMovementReport?.Invoke(this, new RotatorMovementEventArgs() { RotatorMovement = new RotatorMovementInfo() { MovementStatus = RotatorMovementInfo.Status.Halted } });
                            break;
                        }
                    }

                    ReadRotatorStatus();
                }
            }

            // The step counters are cleared so later status reads report no TotalProgress and a
            // Stationary direction. The final result reflects only PositionReached from the last
            // step that was tried.
            RotatorMovesRequested = 0;
            RotatorCurrentMove = 0;
            RotatorMovementReport?.Invoke(this, new RotatorMovementEventArgs() { RotatorMovement = new RotatorMovementInfo() { MovementStatus = PositionReached ? RotatorMovementInfo.Status.CompletedSuccessfully : RotatorMovementInfo.Status.CompletedUnsuccessfully } });
        }

        public void RotatorRequestCancelMove()
        {
            // The flag is read by the polling loops in RotatorMove and RotatorAtConnect, and they
            // clear it once they have acted on it.
            Interlocked.Exchange(ref RotatorMoveCancelRequested, 1);
        }

        public void RotatorRequestHaltMove()
        {
            // A halt sends CtrlC right away and ends the polling loop, unlike a cancel, which
            // waits for the current step to finish.
            Interlocked.Exchange(ref RotatorMoveHaltRequested, 1);
        }

        public void RotatorSetPort(int Port)
        {
            // The Start and End events wrap the port command. The command's reply is not checked.
            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Start });

            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Report, Message = "Rotator set port." });
            TryGetStringResponseFromDevice($"rotator port = {Port}", out string _, false, false, null, false, true);

            // The pause gives the rotator time to act on the command before the status read that
            // follows End.
            Thread.Sleep(1000);
            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.End });

            Thread.Sleep(100);
            ReadRotatorStatus();
        }

        public void ReadRotatorStatus(bool connecting = false)
        {
            // embRotatorStatus is non-null only while a reply is being turned into RotatorStaus
            // and published. A call made during that time, such as one from a RotatorStatusRead
            // handler, gets the stored status again instead of a new device query.
            if (embRotatorStatus != null)
            {
                Helper.Log("cache read - [rotator ?]", false);
                RotatorStatusRead?.Invoke(this, new RotatorStatusEventArgs { RotatorStatus = RotatorStaus });
                return;
            }

            // Every field must be present and parse, or the whole reply is dropped. Then
            // RotatorStaus keeps its last value and no event is raised.
            if (TryGetJsonResponseFromDevice("rotator ?", out JsonElement json, false, true) &&
                TryGetJsonElement(json, "Status", out JsonElement stat) &&
                TryGetJsonElement(json, "Progress", out JsonElement prog) && TryParse(prog, out int progress) &&
                TryGetJsonElement(json, "Port", out JsonElement port) && TryParse(port, out double Port) &&
                TryGetJsonElement(json, "Last Known Port", out JsonElement lastport) && TryParse(lastport, out int LastKnownPort) &&
                TryGetJsonElement(json, "Total Steps", out JsonElement steps) && TryParse(steps, out int TotalSteps) &&
                TryGetJsonElement(json, "Direction", out JsonElement dir) && TryParse(dir, out int Direction) &&
                TryGetJsonElement(json, "Window", out JsonElement window) && TryParse(window, out int Window) &&
                TryGetJsonElement(json, "Wall", out JsonElement wall) && TryParse(wall, out int Wall) &&
                TryGetJsonElement(json, "Switch", out JsonElement sw) && TryParse(sw, out float Switch) &&
                TryGetJsonElement(json, "Abs Position", out JsonElement pos) && TryParse(pos, out int Position) &&
                TryGetJsonElement(json, "VDC", out JsonElement vdc) && TryParse(vdc, out double VDC) &&
                TryGetJsonElement(json, "Motor mA", out JsonElement ma) && TryParse(ma, out double MotorMA) &&
                TryGetJsonElement(json, "Time", out JsonElement time) && TryParse(time, out DateTime Time, "MM/dd/yyyy HH:mm:ss")
                )
            {
                embRotatorStatus = json;

                RotatorStaus = new RotatorStatusInfo()
                {
                    Status = string.Join(", ", stat.EnumerateArray().Select(_S => _S.ToString())),
                    Progress = string.Join(", ", stat.EnumerateArray().Select(_S => _S.ToString())).Contains("Moving") ? Math.Max(Math.Min(Math.Abs(progress), 100), 0) : 0,
                    TotalProgress = RotatorMovesRequested != 0 ? Convert.ToInt32(Math.Floor((100.0 * RotatorCurrentMove + Math.Max(Math.Min(Math.Abs(progress), 100), 0)) / RotatorMovesRequested)) : 0,
                    Port = Port,
                    LastKnownPort = LastKnownPort,
                    TotalSteps = TotalSteps,
                    Direction = RotatorMovesRequested == 0 ? RotatorStatusInfo.Directions.Stationary : (RotatorStatusInfo.Directions)Direction, // Set direction to None if there are no steps active.
                    Window = Window,
                    Wall = Wall,
                    Switch = Switch,
                    AbsPosition = Position,
                    VDC = VDC,
                    MotorMA = MotorMA,
                    Time = Time
                };

                // During connect the status is only stored, so no status event is raised.
                if (!connecting)
                {
                    RotatorStatusRead?.Invoke(this, new RotatorStatusEventArgs { RotatorStatus = RotatorStaus });
                }

                // This clears the marker, so the next call queries the device again.
                embRotatorStatus = null;
            }
        }

        // called at successful connect, forget last command, handle updating the UI
        public void RotatorAtConnect()
        {
            // The same polling loop as one RotatorMove step runs here, but no move command is
            // sent. It follows whatever motion the rotator already has when the connection opens.
            Interlocked.Exchange(ref RotatorMoveCancelRequested, 0);
            Interlocked.Exchange(ref RotatorMoveHaltRequested, 0);

            bool PositionReached = false;
            bool CancelRequested = false;
            bool HaltRequested = false;

            Thread.Sleep(1000);

            var MoveTimeout = TimeSpan.FromSeconds(10);

            RotatorMovementReport?.Invoke(this, new RotatorMovementEventArgs() { RotatorMovement = new RotatorMovementInfo() { MovementStatus = RotatorMovementInfo.Status.Started } });

            int oldpos = 0;
            PositionReached = false;

            // As in RotatorMove, the ten-second limit restarts on each position change, so it only
            // ends a stalled rotator.
            var sw = Stopwatch.StartNew();

            while (sw.Elapsed < MoveTimeout)
            {
                if (Interlocked.Read(in RotatorMoveHaltRequested) == 1)
                {
                    Interlocked.Exchange(ref RotatorMoveHaltRequested, 0);
                    RotatorMovementReport?.Invoke(this, new RotatorMovementEventArgs() { RotatorMovement = new RotatorMovementInfo() { MovementStatus = RotatorMovementInfo.Status.HaltRequested } });

                    // For a halt, CtrlC is sent five times, 100 ms apart, to stop any motion
                    // already under way.
                    for (int heartbeat = 0; heartbeat < 5; heartbeat++)
                    {
                        TryGetStringResponseFromDevice(CtrlC, out string _, false, false, 25, false, true);
                        Thread.Sleep(100);
                    }

                    HaltRequested = true;
                }

                if (Interlocked.Read(in RotatorMoveCancelRequested) == 1)
                {
                    Interlocked.Exchange(ref RotatorMoveCancelRequested, 0);
                    RotatorMovementReport?.Invoke(this, new RotatorMovementEventArgs() { RotatorMovement = new RotatorMovementInfo() { MovementStatus = RotatorMovementInfo.Status.CancelRequested } });

                    // A cancel here only changes the event that is raised. The loop keeps polling
                    // until the rotator stops or stalls.
                    CancelRequested = true;
                }

                Thread.Sleep(1000);
                ReadRotatorStatus();

                if (HaltRequested)
                {
                    break;
                }

                // Check for stop conditions:
                if (RotatorStaus.Status.Split(", ", StringSplitOptions.RemoveEmptyEntries).Contains("Stationary"))
                {
                    PositionReached = true;
                    break;
                }

                if (oldpos != RotatorStaus.AbsPosition)
                {
                    oldpos = RotatorStaus.AbsPosition;
                    sw.Restart();
                }
            }

            // Unlike RotatorMove, Canceled and Halted can both be reported here, each followed by
            // the final completion event.
            if (CancelRequested)
            {
                RotatorMovementReport?.Invoke(this, new RotatorMovementEventArgs() { RotatorMovement = new RotatorMovementInfo() { MovementStatus = RotatorMovementInfo.Status.Canceled } });
            }

            if (HaltRequested)
            {
                RotatorMovementReport?.Invoke(this, new RotatorMovementEventArgs() { RotatorMovement = new RotatorMovementInfo() { MovementStatus = RotatorMovementInfo.Status.Halted } });
            }

            // A last status read publishes the end position before the counters are cleared.
            ReadRotatorStatus();

            RotatorMovesRequested = 0;
            RotatorCurrentMove = 0;
            // The result is successful only if a Stationary status was seen. A halt or a stall
            // ends as CompletedUnsuccessfully.
            RotatorMovementReport?.Invoke(this, new RotatorMovementEventArgs() { RotatorMovement = new RotatorMovementInfo() { MovementStatus = PositionReached ? RotatorMovementInfo.Status.CompletedSuccessfully : RotatorMovementInfo.Status.CompletedUnsuccessfully } });

        }
    }
}
