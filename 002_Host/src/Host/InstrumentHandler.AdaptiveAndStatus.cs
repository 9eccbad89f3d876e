/*
 * Drives the instrument through text commands and turns its replies into events. Replies are
 * parsed as JSON and reshaped into info objects such as SystemStatusInfo, RecoveryReleaseInfo or
 * VersionInfo, then raised as events. The adaptive-deployment and release methods clear
 * _AllowPolling before their command sequence and set it back to 1 afterwards. Those methods, and
 * the Seabird and system-status reads, also bracket their work with Start and End status events.
 * Several readers flatten one JSON object into description/value entries the same way. The Seabird
 * 39 reads patch the raw reply text before parsing, and the offset writers re-read the sensor and
 * its offset after writing.
 */
using Newtonsoft.Json.Linq;
using System.Text;
using System.Text.Json;
using static Host.InstrumentHandler;

namespace Host;

public partial class InstrumentHandler
{
    #region Methods

    #region New Code 
    /*
     The event parameters are taken from the _eventParams JSON that the user saw when pressing "next" on the handler,
     not from the current instrument settings.
     */
    public void DeploymentAdaptiveSetParametersExecuteNext(string _eventParams)
    {
        // Sets the polling flag to 0 atomically so the change is seen by other threads; it is set
        // back to 1 only at the end of this method.
        Interlocked.Exchange(ref _AllowPolling, 0);

        StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Start });

        StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Report, Message = "Starting next event." });

        // UI updated values as JObject for param assignment to instrument.
        JObject _UIUpdatedValues = JObject.Parse(_eventParams);

        // Starts empty. It is passed by reference to every SendDeploymentCommand call, and the
        // read-back section below only looks under its "Event Parameters" key.
        JObject combinedResponse = new JObject();

        // Parses the same text a second time, into the System.Text.Json form used for reading the
        // values. The JObject above stays the copy whose fields get overwritten with the values
        // the device reports.
        if (false == TryGetJsonFromString(_eventParams, out var _Params))
        {
            return;
        }

        // The dotted paths are resolved by TryGetJsonElement. Its results are not checked here, so
        // the command is built from whatever the four lookups return.
        TryGetJsonElement(_Params, "flush.volume", out var _FlushVolume);
        TryGetJsonElement(_Params, "flush.flow", out var _FlushFlow);
        TryGetJsonElement(_Params, "flush.minFlow", out var _FlushMinFlow);
        TryGetJsonElement(_Params, "flush.timeLimit", out var _FlushTimeLimit);

        // The four values are placed in a fixed order after "all". For example, volume 500, flow
        // 100, minFlow 50 and timeLimit 60 give "deployment flush_parameters all 500 100 50 60".
        var _FlushCommand = $"deployment flush_parameters all {_FlushVolume} {_FlushFlow} {_FlushMinFlow} {_FlushTimeLimit}";

        // The section label "flush" and both JSON objects go in by reference, so the call can
        // change the UI copy and the combined response.
        SendDeploymentCommand(_FlushCommand, "flush", ref _UIUpdatedValues, ref combinedResponse);

        TryGetJsonElement(_Params, "sample.volume", out var _SampleVolume);
        TryGetJsonElement(_Params, "sample.flow", out var _SampleFlow);
        TryGetJsonElement(_Params, "sample.minFlow", out var _SampleMinFlow);
        TryGetJsonElement(_Params, "sample.timeLimit", out var _SampleTimeLimit);

        // Uses the same argument order as the flush command: volume, flow, minFlow, timeLimit.
        var _SampleCommand = $"deployment sample_parameters all {_SampleVolume} {_SampleFlow} {_SampleMinFlow} {_SampleTimeLimit}";

        SendDeploymentCommand(_SampleCommand, "sample", ref _UIUpdatedValues, ref combinedResponse);

        // The incubation command is sent only when all three parts (days, hours and minutes) are
        // present. If any one is missing, no incubation_period command goes out.
        if (TryGetJsonElement(_Params, "fixativeFlush.incubationPeriod.days", out var _InDays)
            && TryGetJsonElement(_Params, "fixativeFlush.incubationPeriod.hours", out var _InHours)
            && TryGetJsonElement(_Params, "fixativeFlush.incubationPeriod.minutes", out var _InMinutes))
        {
            // Days, hours and minutes fill the first three fields, and a fixed 0 fills the fourth.
            var _DeploymentCommand = $"deployment incubation_period all {_InDays} {_InHours} {_InMinutes} 0";

            SendDeploymentCommand(_DeploymentCommand, "incubationPeriod", ref _UIUpdatedValues, ref combinedResponse);
        }

        TryGetJsonElement(_Params, "fixativeFlush.volume", out var _FixativeVolume);
        TryGetJsonElement(_Params, "fixativeFlush.flow", out var _FixativeFlow);
        TryGetJsonElement(_Params, "fixativeFlush.minFlow", out var _FixativeMinFlow);
        TryGetJsonElement(_Params, "fixativeFlush.timeLimit", out var _FixativeTimeLimit);

        var _FixativeCommand = $"deployment fixative_parameters all {_FixativeVolume} {_FixativeFlow} {_FixativeMinFlow} {_FixativeTimeLimit}";

        SendDeploymentCommand(_FixativeCommand, "fixative", ref _UIUpdatedValues, ref combinedResponse);

        // Looks up "antifoul" as a direct property of the root, not through a dotted path. When
        // the property is absent, no antifouling command is sent.
        if (_Params.TryGetProperty("antifoul", out var _AntifoulPrams))
        {
            TryGetJsonElement(_AntifoulPrams, "volume", out var _AntifoulVolume);
            TryGetJsonElement(_AntifoulPrams, "flow", out var _AntifoulFlow);
            TryGetJsonElement(_AntifoulPrams, "minFlow", out var _AntifoulMinFlow);
            TryGetJsonElement(_AntifoulPrams, "timeLimit", out var _AntifoulTimeLimit);
            TryGetJsonElement(_AntifoulPrams, "preOrPost", out var _AntifoulPreOrPost);
            TryGetJsonElement(_AntifoulPrams, "soakTime", out var _AntifoulSoakTime);

            // Only the exact string "pre" selects pre_antifouling; any other value selects
            // post_antifouling.
            var _AntifoulType = _AntifoulPreOrPost.GetString() == "pre" ? "pre_antifouling" : "post_antifouling";

            // The type name is joined with "_parameters". Soak time is a fifth argument that the
            // other parameter commands don't have.
            var _DeploymentCommand = $"deployment {_AntifoulType}_parameters all {_AntifoulVolume} {_AntifoulFlow} {_AntifoulMinFlow} {_AntifoulTimeLimit} {_AntifoulSoakTime}";

            SendDeploymentCommand(_DeploymentCommand, "antifoul", ref _UIUpdatedValues, ref combinedResponse);
        }

        // Flush
        UpdateUIFromCombinedResponse("flush.volume", combinedResponse["Event Parameters"]?["Water Flush"]?["Volume"]?["Value"], ref _UIUpdatedValues);
        // Overwrites the UI copy with the values the device reports back, found under "Event
        // Parameters" → section → field → "Value". When the path is missing, the null-conditional
        // chain passes null.
        UpdateUIFromCombinedResponse("flush.flow", combinedResponse["Event Parameters"]?["Water Flush"]?["Flow Rate"]?["Value"], ref _UIUpdatedValues);
        UpdateUIFromCombinedResponse("flush.minFlow", combinedResponse["Event Parameters"]?["Water Flush"]?["Minimum Flow Rate"]?["Value"], ref _UIUpdatedValues);

        // Sample
        UpdateUIFromCombinedResponse("sample.volume", combinedResponse["Event Parameters"]?["Sample"]?["Volume"]?["Value"], ref _UIUpdatedValues);
        UpdateUIFromCombinedResponse("sample.flow", combinedResponse["Event Parameters"]?["Sample"]?["Flow Rate"]?["Value"], ref _UIUpdatedValues);
        UpdateUIFromCombinedResponse("sample.minFlow", combinedResponse["Event Parameters"]?["Sample"]?["Minimum Flow Rate"]?["Value"], ref _UIUpdatedValues);
        UpdateUIFromCombinedResponse("sample.timeLimit", combinedResponse["Event Parameters"]?["Sample"]?["Time Limit"]?["Value"], ref _UIUpdatedValues);

        // Fixative
        if (combinedResponse["Event Parameters"]?["Fixative Flush"] != null)
        {
            UpdateUIFromCombinedResponse("fixativeFlush.volume", combinedResponse["Event Parameters"]?["Fixative Flush"]?["Volume"]?["Value"], ref _UIUpdatedValues);
            UpdateUIFromCombinedResponse("fixativeFlush.flow", combinedResponse["Event Parameters"]?["Fixative Flush"]?["Flow Rate"]?["Value"], ref _UIUpdatedValues);
            UpdateUIFromCombinedResponse("fixativeFlush.minFlow", combinedResponse["Event Parameters"]?["Fixative Flush"]?["Minimum Flow Rate"]?["Value"], ref _UIUpdatedValues);
            UpdateUIFromCombinedResponse("fixativeFlush.timeLimit", combinedResponse["Event Parameters"]?["Fixative Flush"]?["Time Limit"]?["Value"], ref _UIUpdatedValues);

            var _IncubationPeriodToken = combinedResponse["Event Parameters"]?["Fixative Flush"]?["Incubation Period"]?["Value"];
            if (_IncubationPeriodToken != null)
            {
                // The device reports incubation as whole seconds; TimeSpan splits them into parts.
                // For example, 93784 s gives 1 day, 2 hours and 3 minutes, and the remaining 4
                // seconds are dropped.
                var _IncubationPeriodInSeconds = _IncubationPeriodToken.Value<int>();
                var _TimeSpan = TimeSpan.FromSeconds(_IncubationPeriodInSeconds);
                var _FormattedIncubationPeriod = new
                {
                    Days = _TimeSpan.Days,
                    Hours = _TimeSpan.Hours,
                    Minutes = _TimeSpan.Minutes
                };
                UpdateUIFromCombinedResponse("fixativeFlush.incubationPeriod.days", _FormattedIncubationPeriod.Days, ref _UIUpdatedValues);
                UpdateUIFromCombinedResponse("fixativeFlush.incubationPeriod.hours", _FormattedIncubationPeriod.Hours, ref _UIUpdatedValues);
                UpdateUIFromCombinedResponse("fixativeFlush.incubationPeriod.minutes", _FormattedIncubationPeriod.Minutes, ref _UIUpdatedValues);
            }
        }

        // Antifoul
        var _PreAntifoul = combinedResponse["Event Parameters"]?["Pre-Sample Antifouling Flush"];
        var _PostAntifoul = combinedResponse["Event Parameters"]?["Post-Sample Antifouling Flush"];

        // A section counts only if its reported volume is above 0; a missing volume makes the
        // lifted comparison false. If both sections qualify, the post block runs second and its
        // values win.
        if (_PreAntifoul != null && _PreAntifoul["Volume"]?["Value"]?.ToObject<float>() > 0)
        {
            UpdateUIFromCombinedResponse("antifoul.preOrPost", "pre", ref _UIUpdatedValues);
            UpdateUIFromCombinedResponse("antifoul.volume", _PreAntifoul["Volume"]?["Value"], ref _UIUpdatedValues);
            UpdateUIFromCombinedResponse("antifoul.flow", _PreAntifoul["Flow Rate"]?["Value"], ref _UIUpdatedValues);
        }
        if (_PostAntifoul != null && _PostAntifoul["Volume"]?["Value"]?.ToObject<float>() > 0)
        {
            UpdateUIFromCombinedResponse("antifoul.preOrPost", "post", ref _UIUpdatedValues);
            UpdateUIFromCombinedResponse("antifoul.volume", _PostAntifoul["Volume"]?["Value"], ref _UIUpdatedValues);
            UpdateUIFromCombinedResponse("antifoul.flow", _PostAntifoul["Flow Rate"]?["Value"], ref _UIUpdatedValues);
        }

        // Subscribers receive the final UI JSON as a string, holding the values sent and then
        // overwritten by the device's read-back.
        AdaptiveDeploymentEventParametersUpdated?.Invoke(this, new AdaptiveDeploymentEventParamsUpdatedEventArgs() { AdaptiveEventParameters = _UIUpdatedValues.ToString() });

        // Pauses one second before "deployment next p", the command that advances to the next
        // event. Its reply is not examined.
        Thread.Sleep(1000);
        // Move on to the next event
        TryGetStringResponseFromDevice("deployment next p", out var _DeploymentNextResponse);

        // Polling is turned back on before the End event is raised.
        Interlocked.Exchange(ref _AllowPolling, 1);
        StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.End });
    }

    #endregion

    #region Old Code
    /// <summary>
    /// Sends "recovery_release now" without clearing the polling flag. When the command succeeds,
    /// it waits 15 s and then calls ReadDeploymentStatus once, with no status loop.
    /// </summary>
    public void DeploymentAdaptiveRelease_original()
    {
        StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Start });

        StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Report, Message = "Starting recovery release." });

        StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Report, Message = "Aligning rotator." });

        // command recovery_release, method run release
        if (true == TryGetStringResponseFromDevice("recovery_release now", out var _RecoveryResult))
        {
            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Report, Message = "Ending deployment." });

            // Waits 15 seconds between the release command and the status read.
            Thread.Sleep(15000);

            // updateDeploymentStatus
            ReadDeploymentStatus(false, true, false);
        }

        StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.End });
    }
    #endregion

    /// <summary>
    /// Reads the full "system status" reply, with no prompt check, no extended timeout and no log
    /// command, and raises the same event as the method below.
    /// </summary>
    public bool DeploymentAdaptiveReadSensorData_original()
    {
        Interlocked.Exchange(ref _AllowPolling, 0);

        bool _Ok = false;

        if (TryGetJsonResponseFromDevice("system status", out var _JSON)
            && TryGetJsonElement(_JSON, "System Status", out var _Status))
        {
            SystemStatusInfo _Info = new()
            {
                Entries = new List<SystemStatusInfo.Entry>()
            };

            foreach (var _Item in _Status.EnumerateObject())
            {
                // Array values are joined with ", ", so [1,2,3] becomes "1, 2, 3". Any other
                // value, nested objects included, uses the element's own ToString text.
                string _Value = _Item.Value.ValueKind == JsonValueKind.Array
                    ? string.Join(", ", _Item.Value.EnumerateArray().Select(_S => _S.ToString()))
                    : _Item.Value.ToString();

                _Info.Entries.Add(
                    new()
                    {
                        Description = _Item.Name,
                        Value = _Value
                    });
            }

            // Raised only when both the reply and its "System Status" object were obtained;
            // otherwise false is returned with no event.
            AdaptiveDeploymentSensorDataRead?.Invoke(this, new SystemStatusEventArgs() { Status = _Info });

            _Ok = true;
        }

        Interlocked.Exchange(ref _AllowPolling, 1);

        return _Ok;
    }

    public bool DeploymentAdaptiveReadSensorData()
    {
        Interlocked.Exchange(ref _AllowPolling, 0);

        bool _Ok = false;

        // CheckPrompt is evaluated first, and the && chain stops there when it fails, so no
        // command is sent. The sensors query gets a timeout of 6000 * 2, that is 12000.
        if (CheckPrompt() == true &&  TryGetJsonResponseFromDevice("system status sensors", out var _JSON, timeout: 6000 * 2)
            && TryGetJsonElement(_JSON, "System Status", out var _Status))
        {
            SystemStatusInfo _Info = new()
            {
                Entries = new List<SystemStatusInfo.Entry>()
            };

            foreach (var _Item in _Status.EnumerateObject())
            {
                string _Value = _Item.Value.ValueKind == JsonValueKind.Array
                    ? string.Join(", ", _Item.Value.EnumerateArray().Select(_S => _S.ToString()))
                    : _Item.Value.ToString();

                _Info.Entries.Add(
                    new()
                    {
                        Description = _Item.Name,
                        Value = _Value
                    });
            }

            // Add a result to the log
            TryGetStringResponseFromDevice("deployment log_sensors", out var _Result, false, false, 6000 * 2);

            AdaptiveDeploymentSensorDataRead?.Invoke(this, new SystemStatusEventArgs() { Status = _Info });

            _Ok = true;
        }

        Interlocked.Exchange(ref _AllowPolling, 1);

        return _Ok;
    }

    public void DeploymentAdaptiveRelease()
    {
        // Polling stays off for the whole release, including the status loop and the final
        // 15-second wait.
        Interlocked.Exchange(ref _AllowPolling, 0);

        StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Start });

        StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Report, Message = "Starting recovery release." });

        // Everything else in the method, the loop and the schedule and status reads included, runs
        // only when the release command itself succeeds.
        if (TryGetStringResponseFromDevice("recovery_release now", out var _))
        {
            Thread.Sleep(5000); // need to wait for the release to activate before we know the status

            // Maps each status phrase the device may report to an enum value. The empty string
            // maps to None, which the loop below treats as a stopping state.
            Dictionary<string, RecoveryReleaseInfo.RecoveryStatus> _StatusMapping = new()
            {
                { "", RecoveryReleaseInfo.RecoveryStatus.None },
                { "No release pending", RecoveryReleaseInfo.RecoveryStatus.NoReleasePending },
                { "Release pending", RecoveryReleaseInfo.RecoveryStatus.ReleasePending },
                { "Preparing to release", RecoveryReleaseInfo.RecoveryStatus.PreparingToRelease },
                { "Releasing", RecoveryReleaseInfo.RecoveryStatus.Releasing },
                { "Release completed", RecoveryReleaseInfo.RecoveryStatus.ReleaseCompleted }
            };

            // The loop ends only when a status query fails or a reported status includes
            // ReleaseCompleted or None. Otherwise it re-queries every 2 seconds.
            while (true)
            {
                if (false == TryGetJsonResponseFromDevice("recovery_release ?", out var _RecoveryReleaseJSON))
                {
                    break;
                }

                // All six lookups and both integer parses must succeed. If any fails, this pass
                // raises no event and the loop sleeps and polls again.
                if (TryGetJsonElement(_RecoveryReleaseJSON, "Recovery Release.Status", out var _Statuses)
                    && TryGetJsonElement(_RecoveryReleaseJSON, "Recovery Release.Activation Period (mS)", out var _ActivationPeriod)
                    && TryParse<int>(_ActivationPeriod.ToString(), out var _ActivationPeriodInt)
                    && TryGetJsonElement(_RecoveryReleaseJSON, "Recovery Release.Recovery Release Backup Alarm", out var _BackupAlarm)
                    && TryGetJsonElement(_RecoveryReleaseJSON, "Recovery Release.Rotator Port", out var _Port)
                    && TryParse<int>(_Port.ToString(), out var _PortInt))
                {
                    // The status field can list several phrases separated by ';'. For example,
                    // "Release pending; Releasing" becomes ["Release pending", "Releasing"] after
                    // trimming.
                    var _StatusesArray = _Statuses.ToString().Split(';').Select(_S => _S.Trim()).ToArray();
                    // Equivalent to checking that every part is a known phrase; a single unknown
                    // part skips this pass. An empty status "" splits to [""], which maps to None.
                    if (_StatusesArray.Count(_C => _StatusMapping.ContainsKey(_C)) == _StatusesArray.Length)
                    {
                        RecoveryReleaseInfo _RecoveryReleaseInfo = new RecoveryReleaseInfo()
                        {
                            Statuses = _StatusesArray.Select(_S => _StatusMapping[_S]).ToArray(),
                            ActivationPeriod = _ActivationPeriodInt,
                            BackupAlarm = _BackupAlarm.ToString(),
                            currentPort = _PortInt
                        };

                        RecoveryReleaseRead?.Invoke(this, new RecoveryReleaseEventArgs() { Release = _RecoveryReleaseInfo });
                        // Only the first status phrase goes into the report; the event above
                        // carries all of them.
                        StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Report, Message = $"Status: {_StatusesArray[0]}.\nCurrent port: {_RecoveryReleaseInfo.currentPort}." });

                        // Either terminal value in any position stops polling. With ["Release
                        // pending", "Releasing"], neither is present, so the loop continues.
                        if (_RecoveryReleaseInfo.Statuses.Contains(RecoveryReleaseInfo.RecoveryStatus.ReleaseCompleted)
                            || _RecoveryReleaseInfo.Statuses.Contains(RecoveryReleaseInfo.RecoveryStatus.None))
                        {
                            break;
                        }
                    }
                }
                Thread.Sleep(2000);
            }

            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Report, Message = "Ending deployment." });

            // Waits 15 seconds after the loop, then re-reads the schedule and the deployment
            // status.
            Thread.Sleep(15000);

            ReadSchedule(false, true);

            ReadDeploymentStatus(false, true, false);
        }
        // Outside the success branch, so polling is turned back on and End is raised even when the
        // release command failed.
        Interlocked.Exchange(ref _AllowPolling, 1);
        StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.End });
    }

    /// <summary>
    /// Sends "wake" first and then the sensors status query with the default timeout. It raises no
    /// Start/End events and does not touch the polling flag.
    /// </summary>
    public bool ReadDiagnostic()
    {
        bool _Ok = false;

        if (TryGetStringResponseFromDevice("wake", out var _WakeResult)
            && TryGetJsonResponseFromDevice("system status sensors", out var _JSON)
            && TryGetJsonElement(_JSON, "System Status", out var _Status))
        {
            SystemStatusInfo _Info = new()
            {
                Entries = new List<SystemStatusInfo.Entry>()
            };

            foreach (var _Item in _Status.EnumerateObject())
            {
                string _Value = _Item.Value.ValueKind == JsonValueKind.Array
                    ? string.Join(", ", _Item.Value.EnumerateArray().Select(_S => _S.ToString()))
                    : _Item.Value.ToString();

                _Info.Entries.Add(
                    new()
                    {
                        Description = _Item.Name,
                        Value = _Value
                    });
            }

            // Raises DiagnosticRead rather than the system-status or sensor-data events, with the
            // same flattened entries.
            DiagnosticRead?.Invoke(this, new SystemStatusEventArgs() { Status = _Info });

            _Ok = true;
        }

        return _Ok;
    }

    public bool ReadSeabird39(string _Mode)
    {
        bool _Ok = false;

        // The comparison is case-sensitive, so only "manual" exactly brackets the read with
        // Start/End. Other modes read silently but still pass their mode on in the event.
        if (string.Compare(_Mode, "manual") == 0)
        {
            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Start });

            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Report, Message = "Reading SBE 39plus." });
        }

        if (TryGetStringResponseFromDevice("wake", out var _WakeResult)
            && TryGetStringResponseFromDevice("seabird_39 ?", out var _Result, false, true))
        {
            // Fix JSON
            if (_Result.Contains("Status:\""))
            {
                // Rewrites the text Status:" as Status": before parsing.
                _Result = _Result.Replace("Status:\"", "Status\":");
            }

            // A closing brace is appended on every successful read, whatever the reply ended with.
            _Result += "}";

            // Removes this exact error object from the text, so a reply that contains it can still
            // parse.
            _Result = _Result.Replace("{ \"ERROR\": \"Minimum battery\" }", string.Empty);

            if (TryGetJsonFromString(_Result, out var _JSON)
                && TryGetJsonElement(_JSON, "Seabird 39 Plus", out var _SBEResult))
            {
                SystemStatusInfo _Info = new()
                {
                    Entries = new List<SystemStatusInfo.Entry>()
                };

                foreach (var _Item in _SBEResult.EnumerateObject())
                {
                    string _Value = _Item.Value.ValueKind == JsonValueKind.Array
                        ? string.Join(", ", _Item.Value.EnumerateArray().Select(_S => _S.ToString()))
                        : _Item.Value.ToString();

                    _Info.Entries.Add(
                        new()
                        {
                            Description = _Item.Name,
                            Value = _Value
                        });
                }

                // Raised only when the patched text parses and has a "Seabird 39 Plus" object,
                // whose members are flattened the same way as system status.
                Seabird39Read?.Invoke(this, new Seabird39EventArgs() { Mode = _Mode, Status = _Info });

                _Ok = true;
            }
        }

        if (string.Compare(_Mode, "manual") == 0)
        {
            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.End });
        }

        return _Ok;
    }

    public bool ReadSeabird39Offset()
    {
        bool _Ok = false;

        StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Start });

        StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Report, Message = "Reading SBE 39plus." });

        if (TryGetStringResponseFromDevice("wake", out var _WakeResult)
            && TryGetStringResponseFromDevice("seabird_39 poffset ?", out var _Result, false, true))
        {
            // Three text replacements run in this order. First the calibration wrapper's opening
            // is removed, then "} }" becomes "}", then every "=" becomes ":". The result must
            // parse and contain a POFFSET value that converts to double.
            _Result = _Result.Replace("{ \"Seabird 39 Plus Calibration\"", string.Empty);
            _Result = _Result.Replace("} }", "}");
            _Result = _Result.Replace("=", ":");

            if (TryGetJsonFromString(_Result, out var _JSON)
                && TryGetJsonElement(_JSON, "POFFSET", out var _POffsetValue)
                && TryParse<double>(_POffsetValue, out var _POffset))
            {
                // The parsed offset is published as a double; any failure in the chain leaves
                // false with no event.
                Seabird39PressureOffsetRead?.Invoke(this, new Seabird39PressureOffsetEventArgs() { PressureOffset = _POffset });

                _Ok = true;
            }
        }

        StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.End });

        return _Ok;
    }

    public bool SetSeabird39Offset(double _Value)
    {
        bool _Ok = false;

        StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Start });

        StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Report, Message = "Writing to SBE 39plus." });

        // The invariant culture keeps '.' as the decimal separator, so 0.25 is sent as "seabird_39
        // poffset = 0.25" even where the current culture writes 0,25.
        if (TryGetStringResponseFromDevice($"seabird_39 poffset = {_Value.ToString(System.Globalization.CultureInfo.InvariantCulture)}", out var _, false, true))
        {
            _Ok = true;
        }

        StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.End });

        // Both re-reads run whether or not the write succeeded. Each raises its own Start/End pair
        // after this method's End, and their results do not affect the value returned.
        ReadSeabird39("manual");
        ReadSeabird39Offset();

        return _Ok;
    }

    public bool ZeroSeabird39Offset()
    {
        bool _Ok = false;

        StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Start });

        StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Report, Message = "Writing to SBE 39plus." });

        // Sends the zero command with the same extra arguments as the set command; the return
        // value reflects only this command.
        if (TryGetStringResponseFromDevice("seabird_39 poffset zero", out var _, false, true))
        {
            _Ok = true;
        }

        StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.End });

        ReadSeabird39("manual");
        ReadSeabird39Offset();

        return _Ok;
    }

    public bool ReadSystemStatus()
    {
        bool _Ok = false;

        StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Start });

        StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Report, Message = "Reading system status." });

        // Unlike the adaptive sensor read, this sends plain "system status" with no prompt check,
        // no log command and no change to the polling flag.
        if (TryGetJsonResponseFromDevice("system status", out var _JSON)
            && TryGetJsonElement(_JSON, "System Status", out var _Status))
        {
            SystemStatusInfo _Info = new()
            {
                Entries = new List<SystemStatusInfo.Entry>()
            };

            foreach (var _Item in _Status.EnumerateObject())
            {
                string _Value = _Item.Value.ValueKind == JsonValueKind.Array
                    ? string.Join(", ", _Item.Value.EnumerateArray().Select(_S => _S.ToString()))
                    : _Item.Value.ToString();

                _Info.Entries.Add(
                    new()
                    {
                        Description = _Item.Name,
                        Value = _Value
                    });
            }

            // The flattened entries go to SystemStatusRead, while the other status readers raise
            // their own events.
            SystemStatusRead?.Invoke(this, new SystemStatusEventArgs() { Status = _Info });

            _Ok = true;
        }

        StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.End });

        return _Ok;
    }

    public bool ReadVersion()
    {
        bool _Ok = false;

        StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Start });

        StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Report, Message = "Reading version." });

        // Asks for the reply with its header kept (removeHeader: false). Both version keys must be
        // present, or no event is raised and false is returned.
        if (TryGetJsonResponseFromDevice("version", out var _JSON, removeHeader: false)
            && TryGetJsonElement(_JSON, "T36 Version", out var _T36Version)
            && TryGetJsonElement(_JSON, "Supervisor Version", out var _SupervisorVersion))
        {
            VersionInfo _Info = new()
            {
                T36Version = _T36Version.ToString(),
                SupervisorVersion = _SupervisorVersion.ToString()
            };

            VersionRead?.Invoke(this, new VersionEventArgs() { Version = _Info });

            _Ok = true;
        }

        StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.End });

        return _Ok;
    }
    #endregion
}
