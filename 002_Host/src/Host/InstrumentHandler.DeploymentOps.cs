/*
 * Drives an instrument's deployment lifecycle by sending text commands such as "deployment prep",
 * "deployment begin" and "deployment end" to the device, waiting a fixed delay, and then reading
 * the status back. ReadDeploymentStatus sends "deployment ?", fills a fresh DeploymentStatusInfo
 * through three parsing passes, keeps the previous status in _LastDeploymentStatus, and raises
 * DeploymentStatusRead with both the old and the new status. Several operations set _AllowPolling
 * to 0 while they run, so that polled reads return early, and set it back to 1 afterwards.
 * Deployment_Status_Polls and SleepLatched count polls made in the Deployed state, and the device
 * is put to sleep on the tenth. The adaptive parameter method sends four parameter commands and
 * copies the values the device reports back into the caller's JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Host;

public partial class InstrumentHandler
{
    /// <summary>
    /// Events are written before the deployment parameters, and then "deployment update" is sent.
    /// Its result is discarded, so the one-second wait and the three reads that refresh schedule,
    /// card and initialization data run even if the update failed.
    /// </summary>
    public void WriteSchedule(string DeploymentJson, string EventsJson)
    {
        WriteDeploymentEvents(EventsJson);
        WriteDeploymentParameters(DeploymentJson);
        _ = TryGetStringResponseFromDevice("deployment update", out _);
        Thread.Sleep(1000);
        ReadSchedule();
        ReadCardItems();
        ReadSystemInitializationReport();
    }
    /// <summary>
    /// Every list starts empty rather than null, so the Process* passes can Add to it without
    /// checks. Null counts and time mean the device did not report them. Unknown status and type
    /// are kept when the response lacks those fields.
    /// </summary>
    private DeploymentStatusInfo CreateEmptyDeploymentStatus()
    {
        return new DeploymentStatusInfo()
        {
            DeploymentStatusMessages = new List<DeploymentStatusInfo.Messages>(),
            Status = DeploymentStatusInfo.DeploymentStatus.Unknown,
            StatusLabel = "Unknown",
            EventProgress = new List<DeploymentStatusInfo.ProcedureInfo>(),
            NumberOfEvents = null,
            EventNumber = null,
            EventTime = null,
            DeploymentType = DeploymentStatusInfo.DeploymentTypes.Unknown
        };
    }
    /// <summary>
    /// The raw label is always stored, but Status changes only when the lowercased label is a key
    /// in DeploymentStatusMapping. For example, "Deployed" is looked up as "deployed", and an
    /// unmapped label leaves Status as Unknown while StatusLabel still shows the device text.
    /// </summary>
    private void ProcessDeploymentStatus(JsonElement response, DeploymentStatusInfo deploymentStatus)
    {
        if (TryGetJsonElement(response, "Deployment.Deployment Status", out JsonElement jsonElement))
        {
            deploymentStatus.StatusLabel = jsonElement.ToString();
            string normalizedStatusLabel = deploymentStatus.StatusLabel.ToLower();
            if (DeploymentStatusMapping.ContainsKey(normalizedStatusLabel))
            {
                deploymentStatus.Status = DeploymentStatusMapping[normalizedStatusLabel];
            }
        }

        // The adaptive flag is read only in these five states. In any other state, or when the
        // value does not parse as a bool, DeploymentType stays Unknown.
        if (deploymentStatus.Status == DeploymentStatusInfo.DeploymentStatus.Deployed ||
            deploymentStatus.Status == DeploymentStatusInfo.DeploymentStatus.Prep ||
            deploymentStatus.Status == DeploymentStatusInfo.DeploymentStatus.DeploymentResumePrep ||
            deploymentStatus.Status == DeploymentStatusInfo.DeploymentStatus.PrepComplete ||
            deploymentStatus.Status == DeploymentStatusInfo.DeploymentStatus.PrepFailed)
        {
            if (TryGetJsonElement(response, "Deployment.Adaptive Deployment", out JsonElement adaptiveResponse))
            {
                if (TryParse<bool>(adaptiveResponse.ToString(), out bool adaptive))
                {
                    deploymentStatus.DeploymentType = adaptive ? DeploymentStatusInfo.DeploymentTypes.Adaptive : DeploymentStatusInfo.DeploymentTypes.Regular;
                }
            }
        }

        if (deploymentStatus.Status == DeploymentStatusInfo.DeploymentStatus.Deployed ||
            deploymentStatus.Status == DeploymentStatusInfo.DeploymentStatus.WaitingForTrigger ||
            deploymentStatus.Status == DeploymentStatusInfo.DeploymentStatus.ExecutingEvent ||
            deploymentStatus.Status == DeploymentStatusInfo.DeploymentStatus.Canceling ||
            deploymentStatus.Status == DeploymentStatusInfo.DeploymentStatus.CancelingEvent)
        {
            // The four conditions short-circuit, and both fields are set together only when the
            // count and the event number both exist and parse as ints. A partial answer leaves
            // both null, so a consumer never sees an event number without a count.
            if (TryGetJsonElement(response, "Deployment.Number of events", out JsonElement eventCountResponse) &&
                TryParse<int>(eventCountResponse, out int eventCount) &&
                TryGetJsonElement(response, "Deployment.Event", out JsonElement eventNumberResponse) &&
                TryParse(eventNumberResponse, out int eventNumber))
            {
                deploymentStatus.NumberOfEvents = eventCount;
                deploymentStatus.EventNumber = eventNumber;
            }

            if (deploymentStatus.Status == DeploymentStatusInfo.DeploymentStatus.Deployed)
            {
                // Start time is parsed only in the Deployed state and only in the fixed
                // month/day/year 24-hour format. Any other text leaves EventTime null instead of
                // throwing.
                if (TryGetJsonElement(response, "Deployment.Start", out JsonElement eventTimeResponse) &&
                    TryParse<DateTime>(eventTimeResponse.ToString(), out DateTime eventTime, "MM/dd/yyyy HH:mm:ss"))
                {
                    deploymentStatus.EventTime = eventTime;
                }
            }
        }
    }
    /// <summary>
    /// Must run after ProcessDeploymentStatus, because it branches on the Status that pass sets.
    /// Progress is collected only while an event is executing, canceling or offloading.
    /// EnumerateArray throws if "Event Progress" is not a JSON array.
    /// </summary>
    private void ProcessActiveEventStatus(JsonElement response, DeploymentStatusInfo deploymentStatus)
    {
        if (deploymentStatus.Status == DeploymentStatusInfo.DeploymentStatus.ExecutingEvent ||
            deploymentStatus.Status == DeploymentStatusInfo.DeploymentStatus.Canceling ||
            deploymentStatus.Status == DeploymentStatusInfo.DeploymentStatus.OffloadingSeabird39PlusData)
        {
            if (TryGetJsonElement(response, "Deployment.Event Progress", out JsonElement eventProgress))
            {
                foreach (var procedure in eventProgress.EnumerateArray())
                {
                    // A procedure that lacks a Label or a Data.Progress value that parses as an
                    // int is skipped entirely, so EventProgress can hold fewer entries than the
                    // device sent.
                    if (TryGetJsonElement(procedure, "Label", out JsonElement procedureLabel) &&
                        TryGetJsonElement(procedure, "Data.Progress", out JsonElement procedureProgress) &&
                        TryParse<int>(procedureProgress.ToString(), out int procedureProgressValue))
                    {
                        DeploymentStatusInfo.ProcedureInfo procedureInfo = new()
                        {
                            Label = procedureLabel.ToString(),
                            Progress = procedureProgressValue,
                            Details = new List<DeploymentStatusInfo.ProcedureInfo.DataDetailInfo>()
                        };
                        if (TryGetJsonElement(procedure, "Data.Details", out JsonElement procedureDetails, true))
                        {
                            foreach (var kvp in procedureDetails.EnumerateObject())
                            {
                                string description = kvp.Name;
                                // Array values are flattened into one string joined by ';'. For
                                // example, ["A","B"] becomes "A;B", and any other kind of value
                                // uses its text form.
                                string value = kvp.Value.ValueKind == JsonValueKind.Array ? 
                                    string.Join(';', kvp.Value.EnumerateArray().Select(s => s.ToString())) :
                                    kvp.Value.ToString();
                                procedureInfo.Details.Add(new DeploymentStatusInfo.ProcedureInfo.DataDetailInfo
                                {
                                    Description = description,
                                    Value = value
                                });
                            }
                        }
                        deploymentStatus.EventProgress.Add(procedureInfo);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Each log entry must be a non-empty JSON object, because its first property is taken as the
    /// message type and First() throws on an empty object. Entries whose type is not in
    /// DeploymentLogMessageTypeMapping, or whose Time is missing or not in the month/day/year
    /// format, are silently dropped.
    /// </summary>
    private void ProcessDeploymentLog(JsonElement response, DeploymentStatusInfo deploymentStatus)
    {
        if (TryGetJsonElement(response, "Deployment.Deployment Log", out JsonElement deploymentMessage, true))
        {
            foreach (var message in deploymentMessage.EnumerateArray())
            {
                var property = message.EnumerateObject().First();
                if (DeploymentLogMessageTypeMapping.ContainsKey(property.Name) &&
                    TryGetJsonElement(message, "Time", out JsonElement deploymentMessageTime) &&
                    TryParse<DateTime>(deploymentMessageTime.ToString(), out DateTime messageTime, "MM/dd/yyyy HH:mm:ss"))
                {
                    deploymentStatus.DeploymentStatusMessages.Add(new DeploymentStatusInfo.Messages
                    {
                        MessageType = DeploymentLogMessageTypeMapping[property.Name],
                        IsPrep = property.Name.Contains("Prep"),
                        Message = property.Value.ToString(),
                        Time = messageTime
                    });

                }
            }
        }
    }
    /// <summary>
    /// Counts consecutive reads made while the previous status was Deployed, and any other status
    /// resets the count to 0. Because the test is == 10, Sleep() runs once, on the tenth call, and
    /// later calls keep counting past 10 without sleeping again. On the tenth call a non-QNX
    /// connection latches SleepLatched and returns false, so that read skips the device query. A
    /// QNX connection still returns true and is queried.
    /// </summary>
    private bool SleepWhileIdleInDeployedState()
    {
        bool statusCheck = true;
        if (_LastDeploymentStatus == DeploymentStatusInfo.DeploymentStatus.Deployed)
        {
            Deployment_Status_Polls++;
            if (Deployment_Status_Polls == 10)
            {
                Sleep();
                if (CurrentConnectionType.ConnectionType != ConnectionTypeInfo.ConnectionTypes.QNX)
                {
                    Interlocked.Exchange(ref SleepLatched, 1);
                    statusCheck = false;
                }
            }
        }
        else
        {
            Deployment_Status_Polls = 0;
        }
        return statusCheck;
    }

    /// <summary>
    /// Returns true only when the device was queried and an event was raised with the parsed
    /// status. The checks run in a fixed order, and statusCheck short-circuits every later step
    /// once it turns false: polling lockout, unknown connection, the sleep countdown, the prompt
    /// check, and finally the query.
    /// </summary>
    public bool ReadDeploymentStatus(bool isPolling = false, bool isRefresh = false, bool include_log = false)
    {
        bool statusCheck = true;
        // A refresh on a non-QNX connection clears the sleep latch and restarts the ten-poll
        // countdown, so a user-requested read is never counted toward the sleep.
        if (isRefresh)
        {
            if ( CurrentConnectionType.ConnectionType != ConnectionTypeInfo.ConnectionTypes.QNX)
            {
                Interlocked.Exchange(ref SleepLatched, 0);
                Deployment_Status_Polls = 0;
            }
        }
        // Only polled reads honour _AllowPolling, so the operations that lock polling out can
        // still query by calling with isPolling false. A rejected poll still raises
        // DeploymentStatusRead, carrying a bare Unknown status with empty lists and null fields.
        if (isPolling && Interlocked.Read(ref _AllowPolling) == 0)
        {
            _LastDeploymentStatus = DeploymentStatusInfo.DeploymentStatus.Unknown; // Allow this to be detected again when we start polling for status
            DeploymentStatusRead?.Invoke(this, new DeploymentStatusEventArgs
            {
                IsPolling = false,
                IsRefresh = false,
                LastStatus = _LastDeploymentStatus,
                Status = new DeploymentStatusInfo { Status = _LastDeploymentStatus },
            });
            return false;
        }
        if (statusCheck && CurrentConnectionType.ConnectionType == ConnectionTypeInfo.ConnectionTypes.Unknown) { statusCheck = false; }
        if (statusCheck && !SleepWhileIdleInDeployedState()) { statusCheck = false; }
        if (statusCheck && !CheckPrompt()) { statusCheck = false; }
        // Default placeholder; it is read only when the query below succeeds.
        JsonElement response = new JsonElement();
        if (statusCheck)
        {
            // The log is requested only when include_log is set. Plain polls send the no_log form,
            // and ProcessDeploymentLog then finds no log to parse.
            var command = include_log ? "deployment ?" : "deployment ? no_log";
            if (!TryGetJsonResponseFromDevice(command, out response)) { statusCheck = false; }
        }
        if (statusCheck)
        {
            DeploymentStatusInfo deploymentStatus = CreateEmptyDeploymentStatus();
            // Order matters: the status and type pass must run first, because the event-progress
            // pass and the later transition checks depend on deploymentStatus.Status.
            ProcessDeploymentStatus(response, deploymentStatus);
            ProcessActiveEventStatus(response, deploymentStatus);
            ProcessDeploymentLog(response, deploymentStatus);

            // At this point _LastDeploymentStatus still holds the previous read's status, so the
            // device clock is re-read exactly when a read sees the transition out of
            // ExecutingEvent.
            if (_LastDeploymentStatus == DeploymentStatusInfo.DeploymentStatus.ExecutingEvent && 
                deploymentStatus.Status != DeploymentStatusInfo.DeploymentStatus.ExecutingEvent)
            {
                ReadDeviceTime();
            }

            // The previous status is captured before being overwritten, so handlers receive the
            // transition (for example ExecutingEvent to WaitingForTrigger), and the next
            // SleepWhileIdleInDeployedState call sees the new status.
            DeploymentStatusInfo.DeploymentStatus lastStatus = _LastDeploymentStatus;
            _LastDeploymentStatus = deploymentStatus.Status;
            DeploymentStatusEventArgs e = new()
            {
                Status = deploymentStatus,
                LastStatus = lastStatus,
                IsPolling = isPolling,
                IsRefresh = isRefresh
            };
            DeploymentStatusRead?.Invoke(this, e);
        }
        return statusCheck;
    }

    /// <summary>
    /// Start, Report and End status events bracket the command, and End is raised even when the
    /// device command fails. The follow-up status read, with the log, runs only after a successful
    /// command and a one-second wait.
    /// </summary>
    public void DeploymentPrep(bool adaptive = false)
    {
        StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.Start });
        StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.Report, Message = "Preparing deployment." });
        if (adaptive)
        {
            if (TryGetStringResponseFromDevice("deployment prep adaptive", out _))
            {
                Thread.Sleep(1000);
                _ = ReadDeploymentStatus(false, false, true);
            }
        }
        else 
        {
            if (TryGetStringResponseFromDevice("deployment prep", out _))
            {
                Thread.Sleep(1000);
                _ = ReadDeploymentStatus(false, false, true);
            }
        }
        StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.End });
    }
    /// <summary>
    /// Only the adaptive path sends a command. With adaptive false, only the Start, Report and End
    /// events are raised. A successful resume is followed by a three-second wait and a status read
    /// that includes the log.
    /// </summary>
    public void DeploymentResume(bool adaptive = false)
    {
        StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.Start });
        StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.Report, Message = "Preparing deployment." });
        if (adaptive)
        {
            if (TryGetStringResponseFromDevice("deployment resume adaptive", out _))
            {
                Thread.Sleep(3000);
                _ = ReadDeploymentStatus(false, false, true);
            }
        }
        StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.End });
    }

    /// <summary>
    /// The status read that includes the log runs only if the cancel_prep command succeeded. End is
    /// raised in either case.
    /// </summary>
    public void DeploymentCancelPrep()
    {
        StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.Start });
        StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.Report, Message = "Canceling deployment." });
        if (TryGetStringResponseFromDevice("deployment cancel_prep", out _))
        {
            Thread.Sleep(1000);
            _ = ReadDeploymentStatus(false, false, true);
        }
        StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.End });
    }

    /// <summary>
    /// Parameters are written before the Start event. "deployment begin" is sent only when
    /// "deployment update" succeeded, so a failed update skips both the begin and the ten-second
    /// wait.
    /// </summary>
    public void DeploymentBegin(string DeploymentJson)
    {
        WriteDeploymentParameters(DeploymentJson);
        StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.Start });
        StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.Report, Message = "Beginning deployment." });
        bool updating = TryGetStringResponseFromDevice("deployment update", out _);
        if (updating && TryGetStringResponseFromDevice("deployment begin", out _))
        {
            Thread.Sleep(10000); // Delay for startup procedure (finishing prep actions)
            _ = ReadDeploymentStatus(false, false, true);
        }
        StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.End });
    }
    /// <summary>
    /// DeploymentEndRead receives the device's raw end response before the status read, and polling
    /// is locked out for that whole span. Polling is re-enabled whether or not the command
    /// succeeded, but not if an exception escapes.
    /// </summary>
    public void DeploymentEnd()
    {
        _ = Interlocked.Exchange(ref _AllowPolling, 0); // Lock out polling so that we can catch the 'end' report
        StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.Start });
        StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.Report, Message = "Ending deployment." });
        if (TryGetStringResponseFromDevice("deployment end", out string response))
        {
            DeploymentEndRead?.Invoke(this, new DeploymentEndEventArgs
            {
                Response = response
            });
            _ = ReadDeploymentStatus(false, false, true);
        }
        _ = Interlocked.Exchange(ref _AllowPolling, 1); // Enable polling 
        StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.End });
    }

    /// <summary>
    /// Sends the same "deployment end" command as DeploymentEnd, but ignores its result and raises
    /// no Start, Report or End events. The status read with log runs after one second even if the
    /// command failed.
    /// </summary>
    public void DeploymentCancel()
    {
        _ = Interlocked.Exchange(ref _AllowPolling, 0); // Lock out polling so that we can force querying instead
        _ = TryGetStringResponseFromDevice("deployment end", out _);
        Thread.Sleep(1000);
        _ = ReadDeploymentStatus(false, false, true);
        _ = Interlocked.Exchange(ref _AllowPolling, 1); // Enable polling 
    }

    /// <summary>
    /// The result of the command is ignored, so the status read still runs after the three-second
    /// wait, and polling is then restored.
    /// </summary>
    public void DeploymentCancelEvent()
    {
        _ = Interlocked.Exchange(ref _AllowPolling, 0); // Lock out polling so that we can force querying instead
        _ = TryGetStringResponseFromDevice("deployment cancel_event", out _);
        Thread.Sleep(3000); // Delay for shutdown, pump flush, etc
        _ = ReadDeploymentStatus(false, false, true);
        _ = Interlocked.Exchange(ref _AllowPolling, 1); // Enable polling 
    }
    /// <summary>
    /// Same lockout, command, one-second wait and forced status read pattern as DeploymentCancel,
    /// using the halt command.
    /// </summary>
    public void DeploymentHalt()
    {
        _ = Interlocked.Exchange(ref _AllowPolling, 0); // Lock out polling so that we can force querying instead
        _ = TryGetStringResponseFromDevice("deployment halt", out _);
        Thread.Sleep(1000);
        _ = ReadDeploymentStatus(false, false, true);
        _ = Interlocked.Exchange(ref _AllowPolling, 1); // Enable polling 
    }

    /// <summary>
    /// Nothing is re-read unless the done command succeeds. A QNX connection also refreshes offload
    /// data and card items, in an order where ReadSchedule must run before ReadOffloadDatasets.
    /// </summary>
    public void DeploymentDone()
    {
        if (TryGetStringResponseFromDevice("deployment done", out _))
        {
            Thread.Sleep(1000); // Delay for shutdown, pump flush, etc
            if (CurrentConnectionType.ConnectionType == ConnectionTypeInfo.ConnectionTypes.QNX)
            {
                ReadSchedule();
                ReadDeploymentStatus(false, false, true);
                ReadOffloadDatasets(); // Needs schedule to read
                ReadOffload();
                ReadCardItems();
            }
            else
            {
                ReadSchedule();
                ReadDeploymentStatus(false, false, true);
            }
        }
        StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.End });
    }
    /// <summary>
    /// Parameters are written before the update, and begin is sent only when the update succeeded.
    /// If the begin reply contains the text "ERROR": the three-second wait is skipped, but the
    /// status read still runs so the error state is reported.
    /// </summary>
    public void DeploymentAdaptiveBegin(string DeploymentJson)
    {
        WriteDeploymentParameters(DeploymentJson);
        StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.Start });
        StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.Report, Message = "Beginning adaptive deployment." });
        bool updating = TryGetStringResponseFromDevice("deployment update", out _);
        if (updating && TryGetStringResponseFromDevice("deployment begin adaptive", out string begin_result))
        {
            if (!begin_result.Contains("\"ERROR\":")) { Thread.Sleep(3000); } // Delay for startup procedure (finishing prep actions)
            _ = ReadDeploymentStatus(false, false, true);
        }
        StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.End });
    }

    /// <summary>
    /// Polling is re-enabled before the read, and the read is made with isPolling true, so it
    /// passes the polling gate. Resetting Deployment_Status_Polls restarts the ten-poll sleep
    /// countdown for the new event. If the command fails, polling is still restored and no read is
    /// made.
    /// </summary>
    public void DeploymentAdaptiveNext()
    {
        StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.Start });
        StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.Report, Message = "Starting next event." });
        _ = Interlocked.Exchange(ref _AllowPolling, 0); // Lock out polling so that we can force the first query
        if (TryGetStringResponseFromDevice("deployment next p", out _))
        {
            Deployment_Status_Polls = 0;
            _ = Interlocked.Exchange(ref _AllowPolling, 1); // Enable polling
            Thread.Sleep(2000); // Delay for shutdown, pump flush, etc
            _ = ReadDeploymentStatus(true);
        }
        else
        {
            _ = Interlocked.Exchange(ref _AllowPolling, 1); // Enable polling
        }
        StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.End });
    }
    /// <summary>
    /// Polling stays locked out from the first line, and the finally block restores it on every
    /// exit, including the early returns for bad input and any exception. One await of 500 ms
    /// follows each of the four parameter commands, so a full run takes at least two seconds.
    /// </summary>
    public async Task<AdaptiveProgramResult> ROCSIDeploymentAdaptiveSetParameters(string eventParamsJson)
    {
        // Lock out polling while the event parameters are being written
        Interlocked.Exchange(ref _AllowPolling, 0);
        try
        {
            // A parse failure returns before any command is sent, and the finally block still
            // re-enables polling.
            if (!TryGetJsonFromString(eventParamsJson, out JsonElement eventParameters))
            {
                return new AdaptiveProgramResult { Success = false, ErrorMessage = "Invalid JSON from UI." };
            }
            // ag is passed by ref to every helper, so the responses, failure flag and reason they
            // record stay visible here between calls.
            AdaptiveParameterState ag;
            // The same UI JSON is parsed a second time into a JObject, because JsonElement is
            // read-only. Device-reported values are written into this copy, and it becomes the
            // returned JSON.
            ag.uiUpdateValuesToThis = JObject.Parse(eventParamsJson); // keep this as our return response and stuff it with responses;
            ag.combinedResponse = new JObject();
            ag.ok = true;
            ag.failWhy = "";

            // Every parameter command includes the event number, so the method stops here, with
            // nothing sent, when it is missing.
            if (!TryGetJsonElement(eventParameters, "currentEvent", out JsonElement eventNumber))
            {
                return new AdaptiveProgramResult { Success = false, ErrorMessage = "Missing currentEvent." };
            }

            // "flush" : {
            //     "volume" : {
            //         "value" : 16.78
            //     },
            //     "flow": {
            //         "value": 25
            //     },
            //     "minFlow": {
            //         "value": 0
            //     },
            //     "timeLimit": {
            //         "value": 10
            //     }
            // },
            _ = TryGetJsonElement(eventParameters, "flush.volume", out JsonElement flush_volume);
            // The found/not-found results are discarded. Each element's text is placed, in this
            // order, into the command line below, so the order of the arguments follows the order
            // of these lookups.
            _ = TryGetJsonElement(eventParameters, "flush.flow", out JsonElement flush_flow);
            _ = TryGetJsonElement(eventParameters, "flush.minFlow", out JsonElement flush_minFlow);
            _ = TryGetJsonElement(eventParameters, "flush.timeLimit", out JsonElement flush_timeLimit);
            HandleRocsiSet($"deployment flush_parameters {eventNumber} {flush_volume} {flush_flow} {flush_minFlow} {flush_timeLimit}", "flush", ref ag);
            await Task.Delay(500);

            // "sample" : {
            //     "volume" : {
            //         "value" : 280
            //     },
            //     "flow": {
            //         "value": 28
            //     },
            //     "minFlow": {
            //         "value" : 0
            //     },
            //     "timeLimit": {
            //         "value": 10
            //     },
            //     "maxDpsi": {
            //         "value": 30
            //     }
            // },
            _ = TryGetJsonElement(eventParameters, "sample.volume", out JsonElement sample_volume);
            // Same pattern as the flush block, with an extra maxDpsi argument at the end of the
            // sample command.
            _ = TryGetJsonElement(eventParameters, "sample.flow", out JsonElement sample_flow);
            _ = TryGetJsonElement(eventParameters, "sample.minFlow", out JsonElement sample_minFlow);
            _ = TryGetJsonElement(eventParameters, "sample.timeLimit", out JsonElement sample_timeLimit);
            _ = TryGetJsonElement(eventParameters, "sample.maxDpsi", out JsonElement sample_maxDpsi);
            HandleRocsiSet($"deployment sample_parameters {eventNumber} {sample_volume} {sample_flow} {sample_minFlow} {sample_timeLimit} {sample_maxDpsi}", "sample", ref ag);
            await Task.Delay(500);

            // "fixativeFlush": {
            //     "volume" : {
            //         "value" : 16.78
            //     },
            //     "flow": {
            //         "value": 25
            //     },
            //     "minFlow": {
            //         "value" : 0
            //     },
            //     "timeLimit": {
            //         "value": 10
            //     },
            //     "control": {
            //         "value": "fixed_time"
            //     }
            // },
            _ = TryGetJsonElement(eventParameters, "fixativeFlush.volume", out JsonElement fixativeFlush_volume);
            // The control value (for example "fixed_time") is sent as the last argument of the
            // fixative command.
            _ = TryGetJsonElement(eventParameters, "fixativeFlush.flow", out JsonElement fixativeFlush_flow);
            _ = TryGetJsonElement(eventParameters, "fixativeFlush.minFlow", out JsonElement fixativeFlush_minFlow);
            _ = TryGetJsonElement(eventParameters, "fixativeFlush.timeLimit", out JsonElement fixativeFlush_timeLimit);
            _ = TryGetJsonElement(eventParameters, "fixativeFlush.control", out JsonElement fixativeFlush_control);
            HandleRocsiSet($"deployment fixative_parameters {eventNumber} {fixativeFlush_volume} {fixativeFlush_flow} {fixativeFlush_minFlow} {fixativeFlush_timeLimit} {fixativeFlush_control}", "fixative", ref ag);
            await Task.Delay(500);

            // "preAntifoul" : {
            //     "volume" : {
            //         "value": 72.08
            //     },
            //     "flow": {
            //         "value": 10
            //     },
            //     "minFlow": {
            //         "value": 0
            //     },
            //     "timeLimit": {
            //         "value": 10
            //     },
            //     "soakTime": {
            //         "value": 10
            //     },
            //     "sacrificial": {
            //         "value": true
            //     }
            // },
            _ = TryGetJsonElement(eventParameters, "preAntifoul.volume", out JsonElement preAntifoul_volume);
            // The sacrificial flag is sent as the seventh and last argument after the event
            // number, following soak time.
            _ = TryGetJsonElement(eventParameters, "preAntifoul.flow", out JsonElement preAntifoul_flow);
            _ = TryGetJsonElement(eventParameters, "preAntifoul.minFlow", out JsonElement preAntifoul_minFlow);
            _ = TryGetJsonElement(eventParameters, "preAntifoul.timeLimit", out JsonElement preAntifoul_timeLimit);
            _ = TryGetJsonElement(eventParameters, "preAntifoul.soakTime", out JsonElement preAntifoul_soakTime);
            _ = TryGetJsonElement(eventParameters, "preAntifoul.sacrificial", out JsonElement preAntifoul_sacrificial);
            HandleRocsiSet($"deployment pre_antifouling_parameters {eventNumber} {preAntifoul_volume} {preAntifoul_flow} {preAntifoul_minFlow} {preAntifoul_timeLimit} {preAntifoul_soakTime} {preAntifoul_sacrificial}", "preAntifoul", ref ag);
            await Task.Delay(500);
            // ag.ok is checked only after all four commands have been sent, so a failure recorded
            // by an earlier command does not stop the later ones. The reason returned is whatever
            // ag.failWhy holds at this point.
            if (!ag.ok)
            {
                return new AdaptiveProgramResult { Success = false, ErrorMessage = ag.failWhy };
            }

            // Device replies are read from combinedResponse under "Event Parameters". The
            // null-conditional chain hands null to HandleRocsiField when a section or value is
            // absent, instead of throwing.
            JToken? _fp = ag.combinedResponse["Event Parameters"]?["Water Flush"];
            HandleRocsiField("flush.volume", _fp?["Volume"]?["Value"], ref ag);
            HandleRocsiField("flush.flow", _fp?["Flow Rate"]?["Value"], ref ag);
            HandleRocsiField("flush.minFlow", _fp?["Minimum Flow Rate"]?["Value"], ref ag);

            JToken? _fs = ag.combinedResponse["Event Parameters"]?["Sample"];
            HandleRocsiField("sample.volume", _fs?["Volume"]?["Value"], ref ag);
            HandleRocsiField("sample.flow", _fs?["Flow Rate"]?["Value"], ref ag);
            HandleRocsiField("sample.minFlow", _fs?["Minimum Flow Rate"]?["Value"], ref ag);
            HandleRocsiField("sample.timeLimit", _fs?["Time Limit"]?["Value"], ref ag);
            HandleRocsiField("sample.maxDpsi", _fs?["Maximum Differential Pressure"]?["Value"], ref ag);

            JToken? _ff = ag.combinedResponse["Event Parameters"]?["Fixative Flush"];
            HandleRocsiField("fixativeFlush.volume", _ff?["Volume"]?["Value"], ref ag);
            HandleRocsiField("fixativeFlush.flow", _ff?["Flow Rate"]?["Value"], ref ag);
            HandleRocsiField("fixativeFlush.minFlow", _ff?["Minimum Flow Rate"]?["Value"], ref ag);
            HandleRocsiField("fixativeFlush.timeLimit", _ff?["Time Limit"]?["Value"], ref ag);
            
            JToken? _pre = ag.combinedResponse["Event Parameters"]?["Pre-Sample Antifouling Flush"];
            // A null or missing volume makes the lifted comparison false. Pre-sample antifouling
            // values are copied back only when the device reports a volume above zero: a volume of
            // 0 is skipped, and 72.08 is copied. Inside the block _pre is therefore non-null.
            if(_pre?["Volume"]?["Value"]?.ToObject<float?>() > 0)
            {
                HandleRocsiField("preAntifoul.volume", _pre["Volume"]?["Value"], ref ag);
                HandleRocsiField("preAntifoul.flow", _pre["Flow Rate"]?["Value"], ref ag);
                HandleRocsiField("preAntifoul.minFlow", _pre["Minimum Flow Rate"]?["Value"], ref ag);
            }

            // The updated UI JSON is serialised once and used both for the event and for the
            // returned result, so listeners and the caller see identical text.
            var s = ag.uiUpdateValuesToThis.ToString();
            AdaptiveDeploymentEventParametersUpdated?.Invoke(this, new AdaptiveDeploymentEventParamsUpdatedEventArgs
            {
                AdaptiveEventParameters = s
            });
            return new AdaptiveProgramResult { Success = true, UpdatedParamsJson = s };
        }
        finally
        {
            // Runs on every path out of the try, including early returns and exceptions.
            Interlocked.Exchange(ref _AllowPolling, 1);
        }
    }
}
