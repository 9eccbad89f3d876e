/*
 * Handles the instrument's file, serial-number, shipping-prep, pump-log and trigger-test
 * exchanges, turning device JSON replies into host objects and events. Most public operations send
 * StatusUpdated Start, then Report, then End around their device traffic, so listeners can show
 * progress. A JSON directory listing becomes a tree of CardItemInfo nodes, which is then sorted.
 * Text files move over the serial link either by XMODEM or by input_file/output_file commands,
 * with a CRC check on upload. Trigger tests share the TriggerStatus field and the
 * _TriggerTestCounter stopwatch between the polling loop and the status reader, and Info gives
 * derived types JSON round-tripping.
 */
using MimeKit;
using MimeKit.Text;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Reflection;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Globalization;
using NPOI.Util;

namespace Host
{
    public partial class InstrumentHandler
    {
        #region Methods
        /// <summary>
        /// Recursively adds one listing entry under Current: "Sub-Directory" entries become folder
        /// nodes whose Contents are walked, and "File" entries become leaves. Types are matched
        /// case-insensitively, and entries of any other type or with no Type are ignored. Example:
        /// under the root "/", a folder "logs" gets ID "/logs", and a file "a.json" inside it gets
        /// "/logs/a.json". The usedSize and paths accumulators are shared across the whole
        /// recursion.
        /// </summary>
        private void BuildCardItem(CardItemInfo Current, JsonElement Item, bool dirsOnly, ref long usedSize, ref List<string> paths)
        {
            JsonElement JType;
            if (TryGetJsonElement(Item, "Type", out JType, false))
            {
                if (string.Compare(JType.ToString(), "Sub-Directory", true) == 0)
                {
                    JsonElement JName;
                    if (TryGetJsonElement(Item, "Name", out JName, false))
                    {
                        // The root ID "/" is replaced by an empty prefix, so children of the root
                        // get "/name" rather than "//name".
                        CardItemInfo sub = new CardItemInfo()
                        {
                            ID = $"{(string.Compare(Current.ID, "/") != 0 ? Current.ID : string.Empty)}/{JName}",
                            Text = JName.ToString(),
                            Type = CardItemInfo.ItemType.folder,
                            State = new CardItemInfo.States() { opened = false },
                            Children = new List<CardItemInfo>()
                        };
                        // The folder is attached before its contents are read, so a folder with no
                        // Contents element still appears, with an empty Children list.
                        Current.Children.Add(sub);
                        JsonElement JContents;
                        if (TryGetJsonElement(Item, "Contents", out JContents, false))
                            foreach (JsonElement content in JContents.EnumerateArray())
                                BuildCardItem(sub, content, dirsOnly, ref usedSize, ref paths);
                    }
                }
                else
                {
                    // With dirsOnly set, files are skipped entirely, so usedSize and paths receive
                    // nothing and only the folder tree is built.
                    if (!dirsOnly && string.Compare(JType.ToString(), "File", true) == 0)
                    {
                        JsonElement JName;
                        JsonElement JFileSize;
                        long FileSize;
                        JsonElement JDate;
                        DateTime FileDate;
                        // The chain short-circuits, so a file with a missing name, size or date,
                        // or one that fails to parse, is dropped and its size is not counted. The
                        // date is read with the month-first format string passed here.
                        if (TryGetJsonElement(Item, "Name", out JName, false) &&
                            TryGetJsonElement(Item, "File Size", out JFileSize, false) && TryParse(JFileSize, out FileSize) &&
                            TryGetJsonElement(Item, "Date", out JDate, false) && TryParse(JDate, out FileDate, "MM/dd/yyyy HH:mm:ss"))
                        {
                            CardItemInfo sub = new CardItemInfo()
                            {
                                ID = $"{(string.Compare(Current.ID, "/") != 0 ? Current.ID : string.Empty)}/{JName}",
                                Text = JName.ToString(),
                                Type = CardItemInfo.ItemType.file,
                                Size = FileSize,
                                Date = FileDate,
                            };
                            // Only files that passed every check add to the running total and to
                            // the flat path list, so usedSize always matches the leaves in the
                            // tree.
                            usedSize += FileSize;
                            paths.Add(sub.ID);
                            Current.Children.Add(sub);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sorts depth-first: each child's subtree is sorted before the parent's own list is
        /// reordered. Nodes with null or empty Children end the recursion.
        /// </summary>
        private void SortCardItem(CardItemInfo Current)
        {
            if (Current.Children is not null && Current.Children.Count > 0)
            {
                foreach (CardItemInfo sub in Current.Children)
                    SortCardItem(sub);
                // Ordering descends on the enum name and then ascends on the display text. Because
                // "folder" and "file" differ at their second letter, folders come ahead of files
                // under letter-by-letter comparison. A new list replaces Children, so any
                // reference to the old list keeps the old order.
                Current.Children = Current.Children
                    .OrderByDescending(_O => _O.Type.ToString(), new Helper.NaturalStringComparer())
                    .ThenBy(_O => _O.Text, new Helper.NaturalStringComparer())
                    .ToList();
            }
        }

        ///<summary>Save the serial number to the device.</summary>
        ///<remarks>The result will be given to the SerialNumberChanged event.</remarks>
        ///<param name="Password">The device password</param>
        ///<param name="SerialNumber">The serial number to save to the device</param>
        public void SetSerialNumber(string Password, string SerialNumber)
        {
            // Start and Report are sent before the device call, and the matching End comes at the
            // end of the method on both the success and failure branches.
            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Start });
            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Report, Message = $"Updating serial number." });

            JsonElement JDevice;
            // The password and serial number are sent as space-separated arguments of one command
            // line.
            if (TryGetJsonResponseFromDevice($"system serial_number {Password} {SerialNumber}", out JDevice))
            {
                JsonElement JResponse;
                // Success is judged only by whether the reply contains a "Serial Number" element.
                // Its value is not compared with the requested serial number.
                SerialNumberChanged?.Invoke(this, new SerialNumberEventArgs()
                {
                    Values = new SerialNumberInfo()
                    {
                        SerialNumber = SerialNumber,
                        Password = Password,
                        ChangedSuccessfully = TryGetJsonElement(JDevice, "Serial Number", out JResponse, false)
                    }
                });
            }
            else
            {
                // A failed request still raises SerialNumberChanged, with ChangedSuccessfully
                // false, so each normal return gives listeners one result.
                SerialNumberChanged?.Invoke(this, new SerialNumberEventArgs()
                {
                    Values = new SerialNumberInfo()
                    {
                        SerialNumber = SerialNumber,
                        Password = Password,
                        ChangedSuccessfully = false
                    }
                });
            }

            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.End });
        }

        /// <summary>
        /// Runs the shipping-prep sequence: QC path check, fresh Excel DB, device prep command,
        /// data refresh, record creation, Excel save, then QC save. Every exit, including the
        /// exception handler, raises PrepForShippingRead once with a success flag and message, then
        /// sends StatusUpdated End.
        /// </summary>
        internal void PrepForShipping(string Job_Number = "Not_Passed")
        {
            try
            {
                //Set the event to start recording the statuses
                StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Start });
                // Job_Number goes into the created record only. Callers that omit it get the
                // literal "Not_Passed" default.
                StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Report, Message = $"Prepping for shipping" });
                //If you are unable to reach the root path on the device - exit the process immediately
                if (!Helper.IsPathReachable(SystemData.QC_Root_Path))    // Return immediately if failed to reach QC path
                {
                    //Dispatch the error to the UI interface
                    PrepForShippingRead?.Invoke(this, new PrepForShippingEventArgs()
                    {
                        Info = new PrepForShippingInfo()
                        {
                            PreppedSuccessfully = false,
                            PrepMessage = "QC Was Unreachable"
                        }
                    });
                    //Set the event to end recording the statuses
                    StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.End });
                    return;
                }
                //Attempt to download and open a fresh excel DB - if you fail to download a fresh excel DB
                // - exit the process immediately
                if (!SystemData.ExcelDB.Fetch_Data())
                {
                    //Dispatch the error to the UI interface
                    PrepForShippingRead?.Invoke(this, new PrepForShippingEventArgs()
                    {
                        Info = new PrepForShippingInfo()
                        {
                            PreppedSuccessfully = false,
                            PrepMessage = "ExcelDB Was Unreachable"
                        }
                    });
                    //Set the event to end recording the statuses
                    StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.End });
                    return;
                }
                //Attempt to read from the device the data that is needed to prep for shipping
                JsonElement JDevice;
                // Both the reply and its MESSAGE element must be present. A missing MESSAGE is
                // handled by the same hardware-error branch as a failed command.
                if (TryGetJsonResponseFromDevice("system prep_for_ship", out JDevice) && TryGetJsonElement(JDevice, "MESSAGE", out _, false))
                {
                    JsonElement JMessage;
                    if (TryGetJsonElement(JDevice, "MESSAGE", out JMessage, false))
                    {
                        // These reads run whenever MESSAGE is present, before the success text is
                        // checked, so the host's copies of schedule, deployment, offload, card and
                        // definition data are refreshed even when the prep itself failed.
                        ReadSchedule(false, true);
                        ReadDeploymentStatus();
                        ReadOffloadDatasets(false);
                        ReadOffload(false, 0, null, null);
                        ReadCardItems(false, false);
                        ReadDeviceDefinition();

                        //Test the message in the MESSAGE field, see if it contains the word 'successfully'
                        if (!JMessage.ToString().Contains("successfully"))
                        {
                            PrepForShippingRead?.Invoke(this, new PrepForShippingEventArgs()
                            {
                                Info = new PrepForShippingInfo()
                                {
                                    PreppedSuccessfully = false,
                                    PrepMessage = "Error when interacting with hardware"
                                }
                            });
                            //Set the event to end recording the statuses
                            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.End });
                            return;
                        }
                    }
                }
                //If the attempt to read from the device the data that we need to prep failed for any reason
                else
                {
                    PrepForShippingRead?.Invoke(this, new PrepForShippingEventArgs()
                    {
                        Info = new PrepForShippingInfo()
                        {
                            PreppedSuccessfully = false,
                            PrepMessage = "Error when interacting with hardware"
                        }
                    });
                    //Set the event to end recording the statuses
                    StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.End });
                    return;
                }
                //Create the data for the As Shipped Report in this format
                SystemData.As_Shipped_Record Temp_As_Shipped_Record = SystemData.Create_Record_From_Device_Definition(jobNumber: Job_Number);   // Creates an As-Shipped record from the device definition
                //Add the record to the As Shipped Records List
                SystemData.As_Shipped_Record_List.Add(Temp_As_Shipped_Record);
                //Attempt to update and save to the Local ExcelDB
                SystemData.User_View_Record_List = SystemData.Populate_User_View_Record_List(SystemData.As_Shipped_Record_List);     // Populate User View Records from As-Shipped Records
                //If failed to save to the excel DB, exit immediately and report the error
                if (!SystemData.ExcelDB.Save_ExcelDB())
                {
                    // At this point the new record is already in As_Shipped_Record_List and the
                    // user view. A failed Excel save does not remove it from memory.
                    PrepForShippingRead?.Invoke(this, new PrepForShippingEventArgs()
                    {
                        Info = new PrepForShippingInfo()
                        {
                            PreppedSuccessfully = false,
                            PrepMessage = "Error when saving to the ExcelDB"
                        }
                    });
                    //Set the event to end recording the statuses
                    StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.End });
                    return;
                }
                //If failed to save to QC, exit immediately and report the error
                if (!SystemData.Save_As_Shipped_Record_To_QC(Temp_As_Shipped_Record))
                {
                    //Dispatch the error to the UI interface
                    PrepForShippingRead?.Invoke(this, new PrepForShippingEventArgs()
                    {
                        Info = new PrepForShippingInfo()
                        {
                            PreppedSuccessfully = false,
                            PrepMessage = "Error when saving to QC"
                        }
                    });
                    //Set the event to end recording the statuses
                    StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.End });
                    return;
                }
                //Report completion to the UI Interface so they can update their ui to reflect the results
                PrepForShippingRead?.Invoke(this, new PrepForShippingEventArgs()
                {
                    Info = new PrepForShippingInfo()
                    {
                        PreppedSuccessfully = true,
                        PrepMessage = "Successfull!"
                    }
                });

                //Set the event to end recording the statuses
                StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.End });
                return;
            }
            catch(Exception e)
            {
                // The exception text is both written to the console and carried into PrepMessage,
                // so the UI sees the raw message.
                Console.WriteLine($"An error occurred while prepping for shipping: {e.Message}");
                //Dispatch the error to the UI interface
                PrepForShippingRead?.Invoke(this, new PrepForShippingEventArgs()
                {
                    Info = new PrepForShippingInfo()
                    {
                        PreppedSuccessfully = false,
                        PrepMessage = "Unexpected exception:  " + e.Message
                    }
                });

                //Set the event to end recording the statuses
                StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.End });
                return;
            }
            
        }

        ///<summary>Request and parse the current manual pump operation log.</summary>
        ///<remarks>This will result in a manual pump operation log received event.</remarks>
        public bool ReadManualPumpOperationLog()
        {
            // Units default to litres, with device millilitre values divided by 1000. Example: a
            // Volume of 2500 is shown as 2.5 L.
            int ml_divisor = 1000;
            string pump_unit_string = "L / Min";
            string pump_vol_unit_string = "L";
            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Start });
            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Report, Message = $"Reading pump data." });
            // Only the WTS-LV acronym (any letter case) keeps litres. Every other device reports
            // raw millilitres with divisor 1. DeviceDefinition.DeviceId must be populated, or this
            // line throws.
            if (string.Compare(DeviceDefinition.DeviceId.Acronym, "WTS-LV", true) != 0)
            {
                ml_divisor = 1;
                pump_unit_string = "mL / Min";
                pump_vol_unit_string = "mL";
            }
            JsonElement JDevice;
            // The pump log is fetched as a file through output_file. A failed fetch ends the
            // method with false at the else branch below.
            if (TryGetJsonResponseFromDevice("output_file /logs/pump_1_reduced_log.json", out JDevice))
            {
                ManualPumpOperationLogInfo mLogInfo = new ManualPumpOperationLogInfo();
                JsonElement JOp;
                JsonElement JDiag;
                bool first;
                // Output requires a Pump Operation object holding a non-empty Pump Diagnostic Data
                // array. Otherwise no event is raised, yet the method still returns true.
                if (TryGetJsonElement(JDevice, "Pump Operation", out JOp, true) && TryGetJsonElement(JOp, "Pump Diagnostic Data", out JDiag, true) && JDiag.GetArrayLength() > 0)
                {

                    // The CSV header comes from the first record's property names. Later rows are
                    // written in each record's own property order, so columns line up only when
                    // every record has the same properties in the same order.
                    JsonElement JFirst = JDiag[0];
                    first = true;
                    foreach(JsonProperty property in JFirst.EnumerateObject())
                    {
                        mLogInfo.CSV_Output += (first ? "" : ", ") + property.Name; first = false;
                    }

                    JsonElement JParams;
                    if (TryGetJsonElement(JOp, "Pumping Parameters", out JParams, true))
                    {
                        // The requested parameters are appended to the end of the header line
                        // itself, after the column names, as "name (unit): value" fields.
                        mLogInfo.CSV_Output += ", Requested Parameters";
                        foreach (JsonProperty property in JParams.EnumerateObject())
                        {
                            // Procedure is skipped, and any name not matched below is dropped
                            // silently, so only Volume, Flow Rate, Min. Flow Rate and Time Limit
                            // reach the header.
                            if (property.Name.Equals("Procedure"))
                            {
                                continue;
                            }
                            if (property.Name.Equals("Volume"))
                            {
                                mLogInfo.CSV_Output += ", " + property.Name +" (" + pump_vol_unit_string + "): " + ((float.Parse(property.Value.ToString(), CultureInfo.InvariantCulture)/ ml_divisor)).ToString(CultureInfo.InvariantCulture);
                            }
                            if (property.Name.Equals("Flow Rate"))
                            {
                                mLogInfo.CSV_Output += ", " + property.Name + " (" + pump_unit_string + "): " + ((float.Parse(property.Value.ToString(), CultureInfo.InvariantCulture) / ml_divisor)).ToString(CultureInfo.InvariantCulture);
                            }
                            if (property.Name.Equals("Min. Flow Rate"))
                            {
                                mLogInfo.CSV_Output += ", " + property.Name + " (" + pump_unit_string + "): " + ((float.Parse(property.Value.ToString(), CultureInfo.InvariantCulture) / ml_divisor)).ToString(CultureInfo.InvariantCulture);
                            }
                            if (property.Name.Equals("Time Limit"))
                            {
                                // Time Limit is in whole seconds. Example: 5400 gives 1 hour 30
                                // minutes. Leftover seconds are dropped, so 5459 shows the same
                                // result. uint.Parse throws on a negative or non-numeric value.
                                uint time = uint.Parse(property.Value.ToString());
                                uint hours = time / 3600;
                                uint minutes = (time % 3600)/60;
                                mLogInfo.CSV_Output += ", " + property.Name +": "+ hours.ToString() + " hours " + minutes.ToString() +" minutes";
                            }
                        }
                    }
                    foreach (JsonElement msg in JDiag.EnumerateArray())
                    {
                        first = true;
                        // Each row starts with CRLF, which also ends the header line before the
                        // first data row.
                        mLogInfo.CSV_Output += "\r\n";
                        string status_string = "";
                        JsonElement JStatus;
                        // The Status array is flattened into one field joined with "; ". This
                        // keeps the entries from adding commas to the row unless a status text
                        // contains one.
                        if (TryGetJsonElement(msg, "Status", out JStatus, true))
                        {
                            foreach (JsonElement status in JStatus.EnumerateArray())
                            {
                                status_string += (first ? "" : "; ") + status.ToString();
                                first = false;
                            }
                        }
                        // first is reset because the status loop above consumed it. Here it
                        // controls the comma separators within the row.
                        first = true;
                        foreach (JsonProperty property in msg.EnumerateObject())
                        {
                            if (property.Name.Equals("Status"))
                            {
                                mLogInfo.CSV_Output += (first ? "" : ", ") + status_string;
                            }
                            else if (property.Name.Equals("Volume") || property.Name.Contains("Flow"))
                            {
                                float volume = float.Parse(property.Value.ToString(), CultureInfo.InvariantCulture);
                                volume /= ml_divisor;
                                mLogInfo.CSV_Output += (first ? "" : ", ") + volume.ToString("0.0", CultureInfo.InvariantCulture);
                            } else {
                                mLogInfo.CSV_Output += (first ? "" : ", ") + property.Value.ToString(); 
                            }
                            first = false;
                        }
                    }
                    // Three line breaks separate the data table from the device attribute CSV
                    // appended after it.
                    mLogInfo.CSV_Output += "\r\n\r\n\r\n";
                    mLogInfo.CSV_Output += DeviceDefinition.AttributesCSV;

                    //Dispatch the report to the UI interface
                    ManualPumpingOperationLogRead?.Invoke(this, new ManualPumpOperationLogEventArgs()
                    {
                        ManualPumpingLogData = mLogInfo
                    });
                }
            }
            else
            {
                // Returns false only when the log file could not be fetched. End is still sent, so
                // the Start and End pair stays balanced.
                StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.End });
                return false;
            }
            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.End });
            return true;
        }

        ///<summary>Read the current timeout, status, and time left of the trigger.</summary>
        ///<remarks>The current trigger status will be given to the TriggerStatusRead event</remarks>
        private bool ReadTriggerStatus()
        {
            bool _RetValue = false;
            JsonElement JDevice;
            JsonElement JStatus;
            // Returns false, and leaves TriggerStatus unchanged, when the query fails or the reply
            // has no "Trigger Status" element.
            if (TryGetJsonResponseFromDevice("trigger ?", out JDevice) && TryGetJsonElement(JDevice, "Trigger Status", out JStatus, false))
            {
                // Keys are matched exactly and case-sensitively. Any other text maps to Unknown,
                // which also ends TestTrigger's polling loop.
                Dictionary<string, TriggerStatusInfo.States> StatusMapping = new Dictionary<string, TriggerStatusInfo.States>()
                {
                    { "Waiting for trigger", TriggerStatusInfo.States.Testing },
                    { "Trigger test canceled", TriggerStatusInfo.States.Fail },
                    { "Trigger received", TriggerStatusInfo.States.Success }
                };
                // The status array is joined with commas. A reply with more than one entry
                // therefore never matches a single mapping key and becomes Unknown.
                string JStatusString = string.Join(',', (from _S in JStatus.EnumerateArray() select _S.ToString()));
                TriggerStatusInfo.States State = TriggerStatusInfo.States.Unknown;
                if (StatusMapping.ContainsKey(JStatusString))
                    State = StatusMapping[JStatusString];
                int TimeLeft = 0;
                if (_TriggerTestCounter is not null)
                    TimeLeft = Math.Max(0, 120 - Convert.ToInt32(Math.Floor(_TriggerTestCounter.Elapsed.TotalSeconds)));
                // Only a test still waiting for the trigger shows remaining time. Finished,
                // canceled or unknown states report 0.
                if (State != TriggerStatusInfo.States.Testing) TimeLeft = 0;
                TriggerStatus = new TriggerStatusInfo()
                {
                    Message = JStatusString,
                    State = State,
                    TimeLeft = TimeLeft
                };
                //Dispatch the report to the UI Interface
                TriggerStatusRead?.Invoke(this, new TriggerStatusEventArgs()
                {
                    Status = TriggerStatus
                });
                _RetValue = true;
            }
            return _RetValue;
        }

        ///<summary>Start a trigger test and poll the trigger status until the test ends.</summary>
        internal void TestTrigger()
        {
            string response;
            // If the start command fails, no status event is raised and the method only pauses
            // briefly.
            if (TryGetStringResponseFromDevice("trigger test p", out response, false, false, 500, false, true))
            {
                // An initial Testing status with the full 120 s is published before the first
                // poll, so the UI can show the test as started right away.
                TriggerStatus = new TriggerStatusInfo()
                {
                    Message = "Preparing test",
                    State = TriggerStatusInfo.States.Testing,
                    TimeLeft = 120
                };
                //Dispatch the report to the UI Interface
                TriggerStatusRead?.Invoke(this, new TriggerStatusEventArgs()
                {
                    Status = TriggerStatus
                });
                // The stopwatch is created and started before polling so ReadTriggerStatus can
                // compute TimeLeft from it.
                _TriggerTestCounter = new Stopwatch();
                _TriggerTestCounter.Restart();
                bool _StatusRead;
                // Polls every 100 ms until a read fails or the state leaves Testing. The host sets
                // no time limit here, so the loop depends on the device changing state.
                do
                {
                    _StatusRead = ReadTriggerStatus();
                    Thread.Sleep(100);
                } while (_StatusRead && TriggerStatus.State == TriggerStatusInfo.States.Testing);
                Thread.Sleep(100);
            }
            else
            {
                Thread.Sleep(100);
            }
            // Clearing the stopwatch makes any later ReadTriggerStatus call report TimeLeft 0.
            if (_TriggerTestCounter is not null)
            {
                _TriggerTestCounter.Stop();
                _TriggerTestCounter = null;
            }
        }

        ///<summary>Cancel any currently running trigger test.</summary>
        internal void CancelTriggerTest()
        {
            // Sends the CtrlC character straight to the port. If the device then reports "Trigger
            // test canceled", the mapping turns that into Fail, which ends TestTrigger's polling
            // loop.
            Serial.Write($"{CtrlC}");
        }

        /// <summary>
        /// Uploads text to devicePath. The command path verifies the upload by comparing a locally
        /// computed CRC-16 with the CRC in the file header the device reports.
        /// </summary>
        private async Task<bool> TransmitText(string text, string devicePath)
        {
            bool _ReturnValue = false;
            // The CRC is compared as a number parsed from base-16 text rather than as a string, so
            // letter case and leading zeros in the device's CRC do not matter. Values above 7fff
            // parse as negative Int16 on both sides.
            var _LocalCRCString = Helper.Crc16String(text).ToLower();
            var _LocalCRC = Convert.ToInt16(_LocalCRCString, 16);
            // Nothing is sent unless the device prompt is confirmed, and the result stays false.
            if (!CheckPrompt())
                return _ReturnValue;

            if (UseXmodemTransmit)
            {
                // The receive command is sent first, with a short pause, so the device is ready
                // before the XMODEM transfer starts.
                Serial.Write($"xmodem_receive {devicePath}");
                Thread.Sleep(20);
                await Serial.XmodemTransmit(new MemoryStream(Encoding.UTF8.GetBytes(text)), devicePath);
            }
            else
            {
                await Task.Run(() =>
                {
                    // Up to three attempts are made. A CRC mismatch, a missing header and an
                    // exception each use one attempt and are followed by a one-second wait.
                    int _MAX_TRIES = 3;
                    for (int i = 0; i < _MAX_TRIES; i++)
                    {

                        try
                        {
                            // The command carries the path, the text length and 1000, and is
                            // followed by the raw text itself.
                            Serial.Write($"input_file {devicePath} {text.Length} 1000");
                            Thread.Sleep(100);
                            Serial.WriteAndRead(text);
                            Thread.Sleep(40);
                            HeaderInfo file;
                            if (TryGetFileHeaderFromDevice(devicePath, out file))
                            {
                                if (_LocalCRC == Convert.ToInt16(file.CRC, 16))
                                {
                                    Helper.Log($"write success - [{devicePath}].");
                                    _ReturnValue = true;
                                    // The first verified write stops the retries. If all three
                                    // attempts fail, the method returns false after raising an
                                    // Error event for each one.
                                    break;
                                }
                                else
                                {
                                    Helper.Log($"CRC mismatch - expected:[{_LocalCRCString}], received:[{file.CRC}].");
                                    Error?.Invoke(this, new ErrorEventArgs() { Message = $"CRC mismatch - expected:[{_LocalCRCString}], received:[{file.CRC}]." });
                                }
                            }
                            // This is reached both on a CRC mismatch and when no header could be
                            // read, so a mismatch produces two Error events.
                            Helper.Log($"write error - [{devicePath}] - attempt {i+1} of {_MAX_TRIES}.");
                            Error?.Invoke(this, new ErrorEventArgs() { Message = $"write error - [{devicePath}] - attempt {i+1} of {_MAX_TRIES}." });
                            Thread.Sleep(1000);
                        }
                        catch (Exception)
                        {
                            Helper.Log($"write error - [{devicePath}] - attempt {i+1} of {_MAX_TRIES}.");
                            Error?.Invoke(this, new ErrorEventArgs() { Message = $"write error - [{devicePath}] - attempt {i+1} of {_MAX_TRIES}." });
                            Thread.Sleep(1000);
                        }
                    }
                });
            }
            return _ReturnValue;
        }

        /// <summary>
        /// Occurs when serial bytes are received.
        /// </summary>
        /// <remarks>
        /// You should never read from the serial port directly.  Doing so will cause unpredictable results.
        /// You should only write directly to the serial port.
        /// </remarks>
        public event EventHandler<SerialDataReceivedEventArgs> SerialDataReceived;

        ///<summary>Read the specified file from the instrument.</summary>
        ///
        ///<param name="path">The path of the file to be read from the instrument.</param>
        ///<returns>Returns the read file in a stream.</returns>
        ///
        ///<remarks>
        ///If the read fails, a stream holding an error text is returned, or null if an exception occurs.
        ///The data read is not checked for corruption.  It is up to the calling program to check the CRC of the returned stream.
        ///</remarks>
        private async Task<Stream> ReceiveText(string path)
        {
            // Reads a device file into a stream, using XMODEM when UseXmodemReceive is set and
            // output_file otherwise.
            Stream _ReturnValue = null;
            if (UseXmodemReceive)
            {
                // The transmit command is sent, with a 250 ms pause, before the host starts
                // receiving.
                Serial.Write($"xmodem_transmit {path}");
                Thread.Sleep(250);
                _ReturnValue = Serial.XmodemReceive(path).Result;
                Thread.Sleep(20);
            }
            else
            {
                await Task.Run(() =>
                {
                    try
                    {
                        // The error text is the default payload, so a failed output_file read
                        // still returns a stream, holding that text.
                        byte[] _RetBytes = System.Text.Encoding.UTF8.GetBytes($"read error -[{path}]");
                        // Subscribing only for the length of this read means SerialDataReceived
                        // fires only during command-based file reads. The finally block removes
                        // the handler even if the read throws.
                        Serial.DataReceived += Serial_DataReceived;

                        string text;
                        // The file header is kept in the returned text.
                        if (TryGetStringResponseFromDevice($"output_file {path}", out text, removeHeader: false))
                        {
                            _RetBytes = Encoding.UTF8.GetBytes(text);
                        }


                        _ReturnValue = new MemoryStream(_RetBytes);
                    }
                    catch (Exception)
                    {
                        Helper.Log($"read error - [{path}].");
                        Error?.Invoke(this, new ErrorEventArgs() { Message = $"read error - [{path}]." });
                    }
                    finally
                    {
                        Serial.DataReceived -= Serial_DataReceived;
                    }

                });
            }
            
            return _ReturnValue;
        }

        /// <summary>
        /// Forwards only the byte count of each serial chunk to SerialDataReceived, for progress
        /// display.
        /// </summary>
        private void Serial_DataReceived(object sender, SerialHelper.DataReceivedEventArgs e)
        {
            SerialDataReceived?.Invoke(this, new SerialDataReceivedEventArgs() { BytesReceived = e.ByteCount });
        }

        /// <summary>
        /// Synchronous wrapper that blocks the caller until ReceiveText finishes.
        /// </summary>
        internal Stream GetFileStream(string pathToInclude)
        {
            return ReceiveText(pathToInclude).Result;
        }

        /// <summary>
        /// Reads the device definition, copies its DeviceId and Features into a new
        /// DeviceDefinitionInfo by JSON round trip, and reads the definition again. It then
        /// overwrites the acronym on both copies, which also changes the unit choice in
        /// ReadManualPumpOperationLog to millilitres.
        /// </summary>
        public void Test()
        {
            ReadDeviceDefinition(false, true, false);
            DeviceDefinitionInfo dev = new DeviceDefinitionInfo();
            dev.SetDeviceIdFromJson(DeviceDefinition.GetDeviceIdJson());
            dev.SetFeaturesFromJson(DeviceDefinition.GetFeaturesJson());
            ReadDeviceDefinition(false, true, false);
            dev.DeviceId.Acronym = "PST2";
            DeviceDefinition.DeviceId.Acronym = "PST2";
        }
        /// <summary>
        /// Static, so it is shared by all handler instances, and a subscriber stays attached until
        /// it is removed explicitly.
        /// </summary>
        public static event EventHandler<ReceiveFileAndSaveToPathEventArgs> RecieveFileAndSavetoPathRequest = null;
        #endregion // Methods


        #region Enums, Mappings, Classes, Structs
        /// <summary>
        /// Maps deployment status strings to the corresponding DeploymentStatusInfo.DeploymentStatus enum.
        /// </summary>
        private static readonly Dictionary<string, DeploymentStatusInfo.DeploymentStatus> DeploymentStatusMapping = new Dictionary<string, DeploymentStatusInfo.DeploymentStatus>()
        {
            { "not deployed", DeploymentStatusInfo.DeploymentStatus.NotDeployed },
            { "deployment prep", DeploymentStatusInfo.DeploymentStatus.Prep },
            { "deployment prep complete", DeploymentStatusInfo.DeploymentStatus.PrepComplete },
            { "deployment prep failed", DeploymentStatusInfo.DeploymentStatus.PrepFailed },
            { "deployed", DeploymentStatusInfo.DeploymentStatus.Deployed },
            { "waiting for trigger", DeploymentStatusInfo.DeploymentStatus.WaitingForTrigger },
            { "executing event", DeploymentStatusInfo.DeploymentStatus.ExecutingEvent },
            { "canceling deployment after event is completed", DeploymentStatusInfo.DeploymentStatus.Canceling },
            { "deployment completed", DeploymentStatusInfo.DeploymentStatus.Completed },
            { "minimum allowable battery voltage reached", DeploymentStatusInfo.DeploymentStatus.MinBatteryReached },
            { "canceled by user", DeploymentStatusInfo.DeploymentStatus.Canceled },
            { "deployment halted", DeploymentStatusInfo.DeploymentStatus.Halted },
            { "deployment halted with errors", DeploymentStatusInfo.DeploymentStatus.HaltedWithErrors },
            { "offloading seabird 39 plus data", DeploymentStatusInfo.DeploymentStatus.OffloadingSeabird39PlusData },
            { "canceling event", DeploymentStatusInfo.DeploymentStatus.CancelingEvent},
            { "resume deployment prep", DeploymentStatusInfo.DeploymentStatus.DeploymentResumePrep}
        };
        /// <summary>
        /// Maps deployment log headings to severities. Prep and non-prep headings of the same kind
        /// share one message type, and the keys are case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, DeploymentStatusInfo.Messages.MessageTypes> DeploymentLogMessageTypeMapping = new Dictionary<string, DeploymentStatusInfo.Messages.MessageTypes>()
        {
            { "Deployment Error", DeploymentStatusInfo.Messages.MessageTypes.Error },
            { "Deployment Warning", DeploymentStatusInfo.Messages.MessageTypes.Warning },
            { "Deployment Message", DeploymentStatusInfo.Messages.MessageTypes.Info },
            { "Deployment Prep Error", DeploymentStatusInfo.Messages.MessageTypes.Error },
            { "Deployment Prep Warning", DeploymentStatusInfo.Messages.MessageTypes.Warning },
            { "Deployment Prep Message", DeploymentStatusInfo.Messages.MessageTypes.Info }
        };
        public partial class Info
        {
            /// <summary>
            /// Protected, so JSON serialization, which uses public properties, leaves it out, and
            /// SetFromJson does not copy it.
            /// </summary>
            protected JsonSerializerOptions SerializationOptions { get; private set; }
            public Info()
            {
                // Null properties are left out of the output, names are written in camelCase and
                // the text is indented. Reading uses the same options, so camelCase names are
                // expected on input.
                this.SerializationOptions = new JsonSerializerOptions()
                {
                    IgnoreNullValues = true,
                    WriteIndented = true,
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                };
                // Enums are written and read by name rather than number. Doubles go through the
                // DoubleConverter type.
                this.SerializationOptions.Converters.Add(new JsonStringEnumConverter());
                this.SerializationOptions.Converters.Add(new DoubleConverter());
            }
            public string GetJson()
            {
                // Serializing by runtime type includes the properties of derived classes, not just
                // those declared on Info.
                return JsonSerializer.Serialize(this, this.GetType(), SerializationOptions);
            }
            /// <summary>
            /// Deserializes into a fresh instance of the runtime type and copies every public
            /// instance property onto this object. Properties absent from the JSON therefore take
            /// the fresh instance's defaults rather than keeping their current values. Each such
            /// property needs a setter, because SetValue throws on a get-only property.
            /// </summary>
            public void SetFromJson(string InfoJson)
            {
                Type _LocalType = this.GetType();
                var LocalObj = JsonSerializer.Deserialize(InfoJson, _LocalType, SerializationOptions);
                foreach (PropertyInfo prop in _LocalType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    prop.SetValue(this, prop.GetValue(LocalObj));
            }
        }
        #endregion
        
    }
}
