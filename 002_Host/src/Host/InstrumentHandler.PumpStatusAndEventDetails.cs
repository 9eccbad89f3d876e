/*
 * Reads live pump telemetry and offloaded event details from the connected instrument as JSON
 * command responses, and turns them into PumpStatusInfo values and per-event ExtraData rows for
 * event listeners. ReadPumpStatus either resends the cached status while embPumpStatus is set, or
 * sends "pump N ?". It requires a core set of fields, fills optional ones under several accepted
 * key spellings, derives fallbacks, then stores the result in PumpStatus and raises
 * PumpStatusRead. DownloadEventDetails lists the offload directory, fetches the matching
 * event_N.json, and flattens the pump operation arrays of each procedure into name/value rows on
 * that event's file entry. FileHasBeenDownloaded finds those rows by their " Details" description.
 */
using System.Text.Json;

namespace Host
{
    public partial class InstrumentHandler
    {
        /// <summary>
        /// On a cache hit the device is not queried. If any required field is missing or fails to
        /// parse, the method returns without changing PumpStatus or raising an event. Passing
        /// connecting=true stores the new status without raising PumpStatusRead.
        /// </summary>
        public void ReadPumpStatus(int _PumpNumber, bool connecting = false) // gathers Pump Status and fires event self contained for UI to use ---------------------------
        {
            // embPumpStatus works as a one-shot flag. While it is non-null, the current PumpStatus
            // is resent unchanged. A successful device read below sets it back to null.
            if (embPumpStatus != null)
            {
                // The log line shows the command that would have been sent, so cache hits can be
                // told apart from real queries in the log.
                Helper.Log("cache read - [pump " + _PumpNumber + " ?]", false);

                PumpStatusRead?.Invoke(this, new PumpStatusEventArgs { PumpStatus = PumpStatus });
                return;
            }

            // Every field in this chain is required. Because && short-circuits, the first missing
            // key or failed parse drops the whole reading. For example, a Time value that doesn't
            // match MM/dd/yyyy HH:mm:ss ends it. Each string array lists the key spellings
            // accepted for that field, and the fallback helper tries them.
            if (TryGetJsonResponseFromDevice("pump " + _PumpNumber + " ?", out JsonElement _PumpResult, false) && TryGetJsonElement(_PumpResult, "Pump Data", out JsonElement _PumpData, false) && TryGetJsonElementWithFallback(_PumpData, out JsonElement _VDC, false, new string[] { "vdc", "VDC" }) && TryParse<double>(_VDC, out double _VDC_value) && TryGetJsonElementWithFallback(_PumpData, out JsonElement _SystemmA, false, new string[] { "system_mA", "System mA", "System_mA" }) && TryParse<double>(_SystemmA, out double _SystemmA_value) && TryGetJsonElementWithFallback(_PumpData, out JsonElement _AvgMotormA, false, new string[] { "motorAvg_mA", "Avg mA", "Motor_Avg_mA" }) && TryParse<double>(_AvgMotormA, out double _AvgMotormA_value) && TryGetJsonElementWithFallback(_PumpData, out JsonElement _HighestmA, false, new string[] { "highestMotor_mA", "Highest mA", "Highest_mA" }) && TryParse<double>(_HighestmA, out double _HighestmA_value) && TryGetJsonElementWithFallback(_PumpData, out JsonElement _Drive, false, new string[] { "drive", "Drive" }) && TryParse<double>(_Drive, out double _Drive_value) && TryGetJsonElementWithFallback(_PumpData, out JsonElement _RPM, false, new string[] { "rpm", "RPM" }) && TryParse<double>(_RPM, out double _RPM_value) && TryGetJsonElementWithFallback(_PumpData, out JsonElement _Time, false, new string[] { "time", "Time" }) && TryParse<DateTime>(_Time, out DateTime _Time_value, "MM/dd/yyyy HH:mm:ss", false) && TryGetJsonElementWithFallback(_PumpData, out JsonElement _Flow, false, new string[] { "flow", "Flow" }) && TryParse<double>(_Flow, out double _Flow_value) && TryGetJsonElementWithFallback(_PumpData, out JsonElement _Volume, false, new string[] { "volume", "Volume" }) && TryParse<double>(_Volume, out double _Volume_value) && TryGetJsonElement(_PumpData, "Status", out JsonElement _PumpStatus, false))
            {
                // Only the required values are set here. Status is copied as a list of strings,
                // one per entry of the "Status" array.
                PumpStatusInfo _PumpStatusInfo = new()
                {
                    pumpNumber = _PumpNumber,
                    status = _PumpStatus.EnumerateArray().Select(_S => _S.ToString()).ToList(),
                    flow = _Flow_value,
                    volume = _Volume_value,
                    vdc = _VDC_value,
                    system_mA = _SystemmA_value,
                    motorAvg_mA = _AvgMotormA_value,
                    drive = _Drive_value,
                    rpm = _RPM_value,
                    time = _Time_value,
                    highestMotor_mA = _HighestmA_value
                };

                // Reflection sets to null every property whose type is Nullable<T> or string. This
                // starts the optional values unset, so they stay null unless a read below finds
                // them. The status list is neither type, so this loop never touches it.
                foreach (var prop in typeof(PumpStatusInfo).GetProperties())
                {
                    if (Nullable.GetUnderlyingType(prop.PropertyType) != null || prop.PropertyType == typeof(string))
                    {
                        prop.SetValue(_PumpStatusInfo, null);
                    }
                }

                // Each optional block below assigns only when its key exists and parses. Otherwise
                // the property keeps the null set by the loop above, so listeners can tell "not
                // reported" from zero.
                if (TryGetJsonElementWithFallback(_PumpData, out JsonElement _ElapsedTime, true, new string[] { "elapsedTime", "Elapsed Time", "Elapsed_Time", "Elapsed_Seconds", "Elapsed Seconds" }) && TryParse<double>(_ElapsedTime, out double _ElapsedTime_value))
                {
                    _PumpStatusInfo.elapsedTime = _ElapsedTime_value;
                }

                if (TryGetJsonElementWithFallback(_PumpData, out JsonElement _FlowEst, true, new string[] { "flowEst", "Flow Est", "Flow_Est" }) && TryParse<double>(_FlowEst, out double _FlowEst_value))
                {
                    _PumpStatusInfo.flowEst = _FlowEst_value;
                }

                if (TryGetJsonElementWithFallback(_PumpData, out JsonElement _LowestFlow, true, new string[] { "lowestFlow", "Lowest Flow" }) && TryParse<double>(_LowestFlow, out double _LowestFlow_value))
                {
                    _PumpStatusInfo.lowestFlow = _LowestFlow_value;
                }

                // The volume data source falls back to "Estimate" when it is absent or is not a
                // JSON string, so this property never ends up null.
                if (TryGetJsonElementWithFallback(_PumpData, out JsonElement _VolumeDataSource, true, new string[] { "volumeDataSource", "Volume Data Source" }) && _VolumeDataSource.ValueKind == JsonValueKind.String)
                {
                    _PumpStatusInfo.volumeDataSource = _VolumeDataSource.GetString();
                }
                else
                {
                    _PumpStatusInfo.volumeDataSource = "Estimate";
                }

                if (TryGetJsonElementWithFallback(_PumpData, out JsonElement _VolumeEst, true, new string[] { "volumeEst", "Volume_Est", "Volume Est" }) && TryParse<double>(_VolumeEst, out double _VolumeEst_value))
                {
                    _PumpStatusInfo.volumeEst = _VolumeEst_value;
                }

                // The four flow-meter reads pass two extra arguments, null and true, to TryParse,
                // which the other optional reads leave at their defaults.
                if (TryGetJsonElementWithFallback(_PumpData, out JsonElement _FlowMeterFlow, true, new string[] { "fmFlow", "FM Flow", "FM_Flow" }) && TryParse<double>(_FlowMeterFlow, out double _FlowMeterFlow_value, null, true))
                {
                    _PumpStatusInfo.fmFlow = _FlowMeterFlow_value;
                }

                if (TryGetJsonElementWithFallback(_PumpData, out JsonElement _FlowMeterVolume, true, new string[] { "fmVolume", "FM Volume", "FM_Volume" }) && TryParse<double>(_FlowMeterVolume, out double _FlowMeterVolume_value, null, true))
                {
                    _PumpStatusInfo.fmVolume = _FlowMeterVolume_value;
                }

                if (TryGetJsonElementWithFallback(_PumpData, out JsonElement _FlowMeterCount, true, new string[] { "fmCount", "FM Count", "FM_Count" }) && TryParse<double>(_FlowMeterCount, out double _FlowMeterCount_value, null, true))
                {
                    _PumpStatusInfo.fmCount = _FlowMeterCount_value;
                }

                if (TryGetJsonElementWithFallback(_PumpData, out JsonElement _FlowMeterHz, true, new string[] { "fmHz", "FM Hz", "FM_Hz" }) && TryParse<double>(_FlowMeterHz, out double _FlowMeterHz_value, null, true))
                {
                    _PumpStatusInfo.fmHz = _FlowMeterHz_value;
                }

                if (TryGetJsonElementWithFallback(_PumpData, out JsonElement _MultimeterCount, true, new string[] { "mmCount", "MM Count", "MM_Count" }) && TryParse<double>(_MultimeterCount, out double _MultimeterCount_value))
                {
                    _PumpStatusInfo.mmCount = _MultimeterCount_value;
                }

                if (TryGetJsonElementWithFallback(_PumpData, out JsonElement _MultimeterFlow, true, new string[] { "mmFlow", "MM Flow", "MM_Flow" }) && TryParse<double>(_MultimeterFlow, out double _MultimeterFlow_value))
                {
                    _PumpStatusInfo.mmFlow = _MultimeterFlow_value;
                }

                if (TryGetJsonElementWithFallback(_PumpData, out JsonElement _LowestVDC, true, new string[] { "lowestVdc", "Lowest VDC", "Lowest_VDC" }) && TryParse<double>(_LowestVDC, out double _LowestVDC_value))
                {
                    _PumpStatusInfo.lowestVdc = _LowestVDC_value;
                }

                if (TryGetJsonElementWithFallback(_PumpData, out JsonElement _SystemW, true, new string[] { "systemW", "System_W", "System W" }) && TryParse<double>(_SystemW, out double _SystemW_value))
                {
                    _PumpStatusInfo.systemW = _SystemW_value;
                }
                else
                {
                    // When no power value is reported, watts are derived from current and voltage.
                    // For example, system_mA 1500 and vdc 24 give 1500 / 1000 * 24 = 36.
                    _PumpStatusInfo.systemW = _PumpStatusInfo.system_mA / 1000 * _PumpStatusInfo.vdc;
                }

                if (TryGetJsonElementWithFallback(_PumpData, out JsonElement _EsconmA, true, new string[] { "motor_mA", "mA", "escon mA", "escon_mA" }) && TryParse<double>(_EsconmA, out double _EsconmA_value))
                {
                    _PumpStatusInfo.motor_mA = _EsconmA_value;
                }

                if (TryGetJsonElementWithFallback(_PumpData, out JsonElement _HallCount, true, new string[] { "hallCount", "Hall Count", "Hall_Count" }) && TryParse<double>(_HallCount, out double _HallCount_value))
                {
                    _PumpStatusInfo.hallCount = _HallCount_value;
                }

                if (TryGetJsonElementWithFallback(_PumpData, out JsonElement _HallHz, true, new string[] { "hallHz", "Hall Hz", "Hall_Hz" }) && TryParse<double>(_HallHz, out double _HallHz_value))
                {
                    _PumpStatusInfo.hallHz = _HallHz_value;
                }

                if (TryGetJsonElementWithFallback(_PumpData, out JsonElement _DrivePct, true, new string[] { "drivePct", "Drive Pct", "Drive_Pct" }) && TryParse<double>(_DrivePct, out double _DrivePct_value))
                {
                    _PumpStatusInfo.drivePct = _DrivePct_value;
                }

                if (TryGetJsonElementWithFallback(_PumpData, out JsonElement _DPSIEst, true, new string[] { "dpsiEst", "Est Diff Press" }) && TryParse<double>(_DPSIEst, out double _DPSIEst_value))
                {
                    _PumpStatusInfo.dpsiEst = _DPSIEst_value;
                }

                // Differential pressure is chosen in priority order. A reported value wins, and
                // its aliases include "dpsiSensor"; it takes its own data source, or "Estimate" if
                // none is given. Otherwise the estimate read just above is copied, with source
                // "Estimate". Otherwise dpsi is null with source "Unknown". This block must stay
                // after the dpsiEst read, which it depends on.
                if (TryGetJsonElementWithFallback(_PumpData, out JsonElement _DPSI, true, new string[] { "dpsi", "DPSI", "dpsiSensor" }) && TryParse<double>(_DPSI, out double _DPSI_value))
                {
                    _PumpStatusInfo.dpsi = _DPSI_value;
                    if (TryGetJsonElementWithFallback(_PumpData, out JsonElement _DPSIDataSource, true, new string[] { "dpsiDataSource", "DPSI Data Source" }) && _DPSIDataSource.ValueKind == JsonValueKind.String)
                    {
                        _PumpStatusInfo.dpsiDataSource = _DPSIDataSource.GetString();
                    }
                    else
                    {
                        _PumpStatusInfo.dpsiDataSource = "Estimate";
                    }
                }
                else if (_PumpStatusInfo.dpsiEst != null)
                {
                    _PumpStatusInfo.dpsi = (double)_PumpStatusInfo.dpsiEst;
                    _PumpStatusInfo.dpsiDataSource = "Estimate";
                }
                else
                {
                    _PumpStatusInfo.dpsi = null;
                    _PumpStatusInfo.dpsiDataSource = "Unknown";
                }

                // "dpsiSensor" is also one of the dpsi aliases above, so the same reading can fill
                // both dpsi and dpsiSensor.
                if (TryGetJsonElementWithFallback(_PumpData, out JsonElement _DPSISensor, true, new string[] { "dpsiSensor", "Sensor DPSI", "Sensor_DPSI" }) && TryParse<double>(_DPSISensor, out double _DPSISensor_value))
                {
                    _PumpStatusInfo.dpsiSensor = _DPSISensor_value;
                }

                if (TryGetJsonElementWithFallback(_PumpData, out JsonElement _DPSISetra, true, new string[] { "dpsiSetra", "Setra DPSI", "Setra_DPSI" }) && TryParse<double>(_DPSISetra, out double _DPSISetra_value))
                {
                    _PumpStatusInfo.dpsiSetra = _DPSISetra_value;
                }

                // PumpStatus is assigned before the event is raised, so handlers reading the
                // property see the new values.
                PumpStatus = _PumpStatusInfo;

                // In both branches the cache flag is cleared after a successful read. Only the
                // event is skipped while connecting.
                if (connecting)
                {
                    embPumpStatus = null;
                }
                else
                {
                    PumpStatusRead?.Invoke(this, new PumpStatusEventArgs { PumpStatus = PumpStatus });
                    embPumpStatus = null;
                }
            }
        }

        /// <summary>
        /// Matches the descriptions that DownloadEventDetails builds as a procedure name plus "
        /// Details". eventNumber is 1-based, so 1 checks Files[0]. A value of 0 or one past the
        /// file count is out of range for Files.
        /// </summary>
        public bool FileHasBeenDownloaded(int eventNumber) // returns true if details already downloaded -------------------------------------
        {
            // One matching entry is enough to return true. A file with an empty ExtraData list
            // returns false.
            for (int _E = 0; _E < Offload.Files[eventNumber - 1].ExtraData.Count; _E++)
            {
                if (Offload.Files[eventNumber - 1].ExtraData[_E].Description.Contains("Details"))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true and raises EventDetailsRead and the End status whether or not the device
        /// answered, the listing held the file, or any procedures were found.
        /// </summary>
        public bool DownloadEventDetails(int eventNumber, string clientID)
        {
            OffloadInfo _Offload = Offload;

            // The details of every file are cleared first. After the call, only the requested
            // event can hold detail rows, so FileHasBeenDownloaded is true for that event alone.
            for (int _O = 0; _O < _Offload.Files.Count; _O++)
            {
                _Offload.Files[_O].ExtraData.Clear();
            }

            // The raw directory listing is kept in embOffload, and the requested number is
            // recorded in Offload.Info.EventDetails before the contents are scanned.
            if (TryGetJsonResponseFromDevice("dir r j " + OffloadDataPath, out JsonElement _Result))
            {
                embOffload = _Result;
                Offload.Info.EventDetails = eventNumber;
                if (TryGetJsonElement(_Result, "Contents", out JsonElement _Contents))
                {
                    foreach (JsonElement _C in _Contents.EnumerateArray())
                    {
                        if (TryGetJsonElement(_C, "Type", out JsonElement _Type) && TryGetJsonElement(_C, "Name", out JsonElement _Name))
                        {
                            string _Name_value = _Name.ToString();
                            string _Type_value = _Type.ToString();

                            // Type is compared case-insensitively, but the name must match
                            // "event_N.json" exactly, including case. Size and date only need to
                            // parse; neither value is stored.
                            if (string.Compare(_Type_value, "File", true) == 0)
                            {
                                if (string.Compare(_Name_value, "event_" + eventNumber + ".json") == 0 && TryGetJsonElement(_C, "File Size", out JsonElement _Size) && TryParse<long>(_Size, out long _Size_value) && TryGetJsonElement(_C, "Date", out JsonElement _Date) && TryParse<DateTime>(_Date, out DateTime _Date_value, "MM/dd/yyyy HH:mm:ss"))
                                {
                                    // The entry is chosen by position, so eventNumber 3 maps to
                                    // Files[2] whatever the directory order.
                                    OffloadInfo.FileInfo _FileInfo = _Offload.Files[eventNumber - 1];

                                    if (TryGetJsonResponseFromDevice("output_file " + OffloadDataPath + "/event_" + eventNumber + ".json", out JsonElement _EventResult))
                                    {
                                        // The procedures array is looked up under the first
                                        // top-level property of the event file, using a key made
                                        // of that property's name followed by ".Procedures".
                                        if (TryGetJsonElement(_EventResult, _EventResult.EnumerateObject().ElementAt(0).Name + ".Procedures", out JsonElement _Events, true))
                                        {
                                            foreach (JsonElement _Event in _Events.EnumerateArray())
                                            {
                                                // This is built before the name check so data rows
                                                // have a container. It is added to the file only
                                                // when the procedure has a name.
                                                OffloadInfo.FileInfo.ExtraDataInfo _ExtraData = new OffloadInfo.FileInfo.ExtraDataInfo()
                                                {
                                                    Description = "Event Details Data",
                                                    Data = new List<List<OffloadInfo.FileInfo.EventDataInfo>>()
                                                };

                                                string _Procedure = string.Empty;
                                                if (TryGetJsonElement(_Event, "Procedure Name", out JsonElement _ProcedureName, true))
                                                {
                                                    _Procedure = _ProcedureName.ToString();
                                                    // Procedures whose name contains "port" are skipped
                                                    // before anything is added to the file.
                                                    if (_Procedure.Contains("port")) continue; // skip communications events;
                                                    _ExtraData.Description = _Procedure + " Details";
                                                    _FileInfo.ExtraData.Add(_ExtraData);
                                                }

                                                if (TryGetJsonElement(_Event, "Operations", out JsonElement _Operations, true))
                                                {
                                                    foreach (JsonElement _Operation in _Operations.EnumerateArray())
                                                    {
                                                        // Only operations with a "Pump Operation" key are
                                                        // read. Every property of such an operation is then
                                                        // walked, and each property value is enumerated as a
                                                        // JSON object.
                                                        if (TryGetJsonElement(_Operation, "Pump Operation", out JsonElement _PumpOperation, true))
                                                        {
                                                            foreach (var pair in _Operation.EnumerateObject())
                                                            {
                                                                foreach (var prop in pair.Value.EnumerateObject())
                                                                {
                                                                    // Each array found inside becomes rows: one row per
                                                                    // array element, with one name/value pair per
                                                                    // property of that element. For example, an element
                                                                    // {"Flow": 1.2, "RPM": 3000} gives the row Flow=1.2,
                                                                    // RPM=3000. Each value first passes through
                                                                    // Helper.ToCSVsafeString.
                                                                    if (prop.Value.ValueKind == JsonValueKind.Array)
                                                                    {
                                                                        foreach (var element in prop.Value.EnumerateArray())
                                                                        {
                                                                            List<OffloadInfo.FileInfo.EventDataInfo> _EventData = new List<OffloadInfo.FileInfo.EventDataInfo>();
                                                                            foreach (var item in element.EnumerateObject())
                                                                            {
                                                                                _EventData.Add(new OffloadInfo.FileInfo.EventDataInfo() { Description = item.Name, Value = Helper.ToCSVsafeString(item.Value.ToString()) });
                                                                            }
                                                                            _ExtraData.Data.Add(_EventData);
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // _Offload is sent with the client ID so the handler can route the result to whoever
            // asked for it.
            EventDetailsRead?.Invoke(this, new OffloadEventArgs { Offload = _Offload, ClientID = clientID });
            // The calling thread blocks for 100 ms between raising EventDetailsRead and the End
            // status.
            Thread.Sleep(100);
            StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.End });

            return true;
        }
    }
}
