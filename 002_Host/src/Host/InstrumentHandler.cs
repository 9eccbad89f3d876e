/*
 * Handles the serial conversation with the instrument. The constructor creates a SerialHelper for
 * the port, and commands normally pass through CheckPrompt, which probes for the prompt and wakes
 * the device with Ctrl-Z bursts when needed. TryGetStringResponseFromDevice sends a command with
 * up to five retries and strips the framing around the reply. TryGetJsonResponseFromDevice parses
 * that text as JSON, and TryGetJsonElement and TryParse pull typed values out of dotted paths.
 * Results are published through events and cached in properties next to their raw JSON, while the
 * long-typed request flags are shared with the movement monitors through Interlocked calls.
 */
using System;
using System.IO;
using System.Data;
using System.Text;
using System.Linq;
using System.Text.Json;
using System.Globalization;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using static Host.Helper;
using System.Text.Json.Nodes;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Host
{
    public partial class InstrumentHandler
    {
        public string SerialPortName { get; set; }
        private SerialHelper Serial { get; set; }

        private long _AllowPolling = 1;

        /// <summary>
        /// Used by TryGetJsonFromString, so replies with a trailing comma before a closing brace or
        /// bracket still parse.
        /// </summary>
        private JsonSerializerOptions _GlobalJsonReadOptions = new JsonSerializerOptions
        {
            AllowTrailingCommas = true,
        };

        /// <summary>
        /// CheckPrompt clears this to 0 once a Ctrl-Z probe reaches the prompt.
        /// </summary>
        public int SleepLatched = 0;
        public InstrumentHandler.ConnectionTypeInfo CurrentConnectionType { get; set; } = new InstrumentHandler.ConnectionTypeInfo() { ConnectionType = ConnectionTypeInfo.ConnectionTypes.Unknown };
        public InstrumentHandler.DeploymentStatusInfo.DeploymentStatus _LastDeploymentStatus = DeploymentStatusInfo.DeploymentStatus.Unknown;
        public UInt64 Deployment_Status_Polls = 0;

        /// <summary>
        /// Request flags are longs so they work with Interlocked. They are set to 1 to ask a
        /// running monitor to stop, and the monitors read them with Interlocked.Read and reset them
        /// with Interlocked.Exchange, so each request is consumed once.
        /// </summary>
        private long RotatorMoveCancelRequested = 0;
        private long RotatorMoveHaltRequested = 0;
        private int RotatorMovesRequested = 0;
        private int RotatorCurrentMove = 0;
        private long ValveMoveCancelRequested = 0;
        private long ValveMoveHaltRequested = 0;
        private long CartridgeHandlerMoveCancelRequested = 0;
        private long CartridgeHandlerMoveHaltRequested = 0;

        private long SelectorValveMoveCancelRequested = 0;
        private long SelectorValveMoveHaltRequested = 0;
        private long SystemFlushCancelRequested = 0;
        private long _ContinuePressureSensorPolling = 0;

        /// <summary>
        /// Builds a fresh one-character Ctrl-C string on each access; the movement monitors send it
        /// to interrupt a move.
        /// </summary>
        public string CtrlC { get { return Encoding.ASCII.GetString(new byte[] { 0x03 }); } }
        /// <summary>
        /// Builds a fresh one-character Ctrl-Z string on each access; CheckPrompt sends it as its
        /// wake sequence.
        /// </summary>
        public string CtrlZ { get { return Encoding.ASCII.GetString(new byte[] { 0x1A }); } }

        public bool UseXmodemTransmit { get; }
        public bool UseXmodemReceive { get; }

        public event EventHandler<DeviceDefinitionEventArgs> DeviceDefinitionRead;
        public event EventHandler<TimeEventArgs> DeviceTimeRead;
        public event EventHandler<ConnectionTypeEventArgs> ConnectionTypeRead;
        public event EventHandler<InitLogEventArgs> SystemInitLogRead;
        public event EventHandler<SystemTestDataEventArgs> SystemTestDataRead;
        public event EventHandler<DeploymentEventArgs> ScheduleRead;
        public event EventHandler<DeploymentStatusEventArgs> DeploymentStatusRead;
        public event EventHandler<AdaptiveDeploymentEventParamsUpdatedEventArgs> AdaptiveDeploymentEventParametersUpdated;
        public event EventHandler<RecoveryReleaseEventArgs> RecoveryReleaseRead;
        public event EventHandler<DeploymentBeginEventArgs> DeploymentBeginRead;
        public event EventHandler<DeploymentEndEventArgs> DeploymentEndRead;
        public event EventHandler<SystemStatusEventArgs> SystemStatusRead;
        public event EventHandler<SystemStatusEventArgs> DiagnosticRead;
        public event EventHandler<SystemStatusEventArgs> AdaptiveDeploymentSensorDataRead;
        public event EventHandler<Seabird39EventArgs> Seabird39Read;
        public event EventHandler<Seabird39PressureOffsetEventArgs> Seabird39PressureOffsetRead;
        public event EventHandler<VersionEventArgs> VersionRead;
        public event EventHandler<CardItemEventArgs> CardItemRead;
        public event EventHandler<CardItemEventArgs> CardItemBackupRead;
        public event EventHandler<TestDeploymentDataEventArgs> DownloadTestDeploymentData;
        public event EventHandler<ValveTestDataEventArgs> DownloadValveTestData;
        public event EventHandler<DownloadTestDataEventArgs> DownloadTestData;
        public event EventHandler<ValveTestDataEventArgs> DownloadValveSealTestData;
        public event EventHandler<LoopbackTestDataEventArgs> DownloadLoopbackTestData;
        public event EventHandler<RotatorTestDataEventArgs> DownloadRotatorTestData;
        public event EventHandler<CardItemPreviewEventArgs> CardItemPreviewRead;
        public event EventHandler<CardItemProcessEventArgs> CardItemProcessRead;
        public event EventHandler<CardItemProcessEventArgs> CardItemSaveToQC;
        public event EventHandler<StatusEventArgs> StatusUpdated;
        public event EventHandler<ErrorEventArgs> Error;
        public event EventHandler<FirmwareUpdateStatusEventArgs> FirmwareUpdateStatusUpdated;
        public event EventHandler<OffloadEventArgs> ExportDetailsRead;
        public event EventHandler<OffloadEventArgs> EventDetailsRead;
        public event EventHandler<OffloadEventArgs> OffloadRead;
        public event EventHandler<OffloadEventArgs> OffloadExportRead;
        public event EventHandler<OffloadDatasetsEventArgs> OffloadDatasetsRead;
        public event EventHandler<RotatorMovementEventArgs> RotatorMovementReport;
        public event EventHandler<RotatorStatusEventArgs> RotatorStatusRead;
        public event EventHandler<SystemFlushEventArgs> SystemFlushReport;
        public event EventHandler<ValveMovementEventArgs> ValveMovementReport;
        public event EventHandler<CartridgeHandlerMovementEventArgs> CartridgeHandlerMovementReport;
        public event EventHandler<SelectorValveMovementEventArgs> SelectorValveMovementReport;
        public event EventHandler<FixativeStatusEventArgs> FixativeStatusRead;
        public event EventHandler<AntifoulingStatusEventArgs> AntifoulingStatusRead;
        public event EventHandler<SystemFlushStatusEventArgs> SystemFlushStatusRead;
        public event EventHandler<ValveStatusEventArgs> ValveStatusRead;
        public event EventHandler<CartridgeHandlerStatusEventArgs> CartridgeHandlerStatusRead;
        public event EventHandler<CartridgeHandlerParametersEventArgs> CartridgeHandlerParametersRead;
        public event EventHandler<SelectorValveStatusEventArgs> SelectorValveStatusRead;
        public event EventHandler<PressureStatusEventArgs> PressureStatusRead;
        public event EventHandler<PumpStatusEventArgs> PumpStatusRead;
        public event EventHandler<PumpParametersEventArgs> PumpParamsRead;
        public event EventHandler<TerminalEventArgs> TerminalDataReceived;
        public event EventHandler<SerialNumberEventArgs> SerialNumberChanged;
        public event EventHandler<PrepForShippingEventArgs> PrepForShippingRead;
        public event EventHandler<ManualPumpOperationLogEventArgs> ManualPumpingOperationLogRead;
        public event EventHandler<SerialPortPluggedStateEventArgs> SerialPortPluggedStateChanged;
        public event EventHandler<TriggerStatusEventArgs> TriggerStatusRead;
        public event EventHandler<SaveFromCardToPathEventArgs> SaveFromCardToLocalPathRequest;
        public event EventHandler<ReceiveImageAndSaveToPathEventArgs> RecieveImageAndSavetoPathRequest;

        /// <summary>
        /// Parsed objects have emb* counterparts that hold raw JSON. For the selector valve, the
        /// raw element is set only while its read event runs.
        /// </summary>
        public InstrumentHandler.DeviceDefinitionInfo DeviceDefinition { get; private set; } = null;
        public JsonElement? embDeviceDefinition { get; private set; } = null;
        public Dictionary<string, JsonElement> embDeviceDefinitionParameterFiles { get; private set; } = null;
        public InstrumentHandler.DeploymentInfo Deployment { get; set; } = null;
        public JsonElement? embDeployment { get; set; } = null;
        public InstrumentHandler.CardItemInfo CardRoot { get; private set; } = null;
        public JsonElement? embCardRoot { get; private set; } = null;
        public InstrumentHandler.DeploymentEventsInfo DeploymentEvents { get; set; } = null;
        public Dictionary<string, JsonElement> embDeploymentEvents { get; set; } = null;
        private string OffloadDataPath { get; set; } = "/deployment_data";
        public InstrumentHandler.OffloadInfo Offload { get; private set; } = null;
        public JsonElement? embOffload { get; private set; } = null;
        public InstrumentHandler.OffloadDatasetsInfo OffloadDatasets { get; private set; } = null;
        public JsonElement? embOffloadDatasets { get; private set; } = null;
        public InstrumentHandler.RotatorStatusInfo RotatorStaus { get; private set; } = null;
        public JsonElement? embRotatorStatus { get; set; } = null;
        public InstrumentHandler.SelectorValveStatusInfo SelectorValveStatus { get; private set; } = null;
        public JsonElement? embSelectorValveStatus { get; set; } = null;
        public InstrumentHandler.ValveStatusInfo ValveStatus { get; private set; } = null;
        public JsonElement? embValveStatus { get; set; } = null;
        public InstrumentHandler.CartridgeHandlerParametersInfo CartridgeHandlerParameters { get; private set; } = null;
        public InstrumentHandler.CartridgeHandlerStatusInfo CartridgeHandlerStatus { get; private set; } = null;
        public JsonElement? embCartridgeHandlerStatus { get; set; } = null;
        public InstrumentHandler.SystemFlushStatusInfo SystemFlushStatus { get; private set; } = null;
        public JsonElement? embSystemFlushStatus { get; set; } = null;
        public InstrumentHandler.FixativeStatusInfo FixativeStatus { get; private set; } = null;
        public InstrumentHandler.AntifoulingStatusInfo AntifoulingStatus { get; private set; } = null;
        public InstrumentHandler.PressureStatusInfo PressureStatus { get; private set; } = null;
        public InstrumentHandler.PumpStatusInfo PumpStatus { get; private set; } = null;
        public JsonElement? embPumpStatus { get; set; } = null;
        public InstrumentHandler.PumpParamsInfo PumpParams { get; set; } = null;
        public JsonElement? embPumpParams { get; set; } = null;
        private InstrumentHandler.TriggerStatusInfo TriggerStatus;
        private Stopwatch _TriggerTestCounter = null;


        /// <summary>
        /// Decides whether the device is at its prompt by sending a bare newline and checking the
        /// last two bytes of the reply. If it is not, one wake sequence runs (five blind Ctrl-Z,
        /// then up to five Ctrl-Z probes one second apart), and the next attempt probes again. A
        /// failed probe after the wake ends the loop. A port exception costs a one-second pause and
        /// uses up an attempt without counting as a wake. The return value is the result of the
        /// last newline probe.
        /// </summary>
        private bool CheckPrompt(int? CustomTimeout = null)
        {
            bool WakeAttempted = false;
            bool readyState = true;
            int TimeBetweenAttempts_mS = 1000;
            int NumberOfAttempts = 5;
            String DeviceReply = "";

            for (var r = 0; r < NumberOfAttempts; r++)
            {
                try
                {
                    // Reset on each attempt so that a failure from an earlier exception does not
                    // carry over.
                    readyState = true;

                    DeviceReply = Serial.WriteAndRead("\r\n", false, CustomTimeout);

                    // The prompt is recognised only by these two bytes at the very end of the
                    // reply; any text after them fails the check.
                    readyState = readyState && DeviceReply.EndsWith(Encoding.UTF8.GetString(new byte[] { 0x3E, 0x03 }));

                    if (readyState == true)
                    {
                        Helper.Log($"success - at prompt.", true);
                        break;
                    }

                    // attempt to wake the device if it is sleeping
                    if (WakeAttempted == true) break;

                    // don't start sending control z's right away
                    Thread.Sleep(200);

                    // Blind phase: five Ctrl-Z, 200 ms apart, with no reply read.
                    for (int a = 0; a < 5; a++)
                    {
                        Serial.Write(CtrlZ, false);
                        Thread.Sleep(200);
                    }

                    // Probe phase: each Ctrl-Z waits up to 200 ms for a reply, and the first reply
                    // ending in the prompt bytes clears SleepLatched. readyState is not updated
                    // here, so the outer loop still probes again with a newline.
                    for (int a = 1; a <= 5; a++)
                    {
                        Thread.Sleep(1000);
                        Log($"Wake system attempt: {a}", false);
                        DeviceReply = Serial.WriteAndRead(CtrlZ, false, 200);
                        if (DeviceReply.EndsWith(Encoding.UTF8.GetString(new byte[] { 0x3E, 0x03 })) == true)
                        {
                            Interlocked.Exchange(ref SleepLatched, 0);
                            DeviceReply = String.Empty;
                            break;
                        }
                    }

                    // Set even if no probe reached the prompt, which allows only one wake sequence
                    // per call.
                    WakeAttempted = true;
                }
                catch (Exception ex)
                {
                    readyState = false;
                    Thread.Sleep(TimeBetweenAttempts_mS);
                }

                // Failure is reported only for attempts after the first.
                if (readyState == false && r > 0)
                {
                    Log($"error - not at prompt [attempt {r + 1} of {NumberOfAttempts}].", false);
                    Error?.Invoke(this, new ErrorEventArgs() { Message = $"error - not at prompt [attempt {r + 1} of {NumberOfAttempts}]." });
                }
            }
            return readyState;
        }

        /// <summary>
        /// Sends one command and returns its reply text. It retries up to five times when the
        /// write, the read or the trimming throws; a reply that arrives without an exception is
        /// accepted at once. The delays between retries grow by 250 ms: 1000, 1250, 1500, 1750 and
        /// 2000 ms for five failures. If the prompt check fails, nothing is sent and the method
        /// returns false with a null response.
        /// </summary>
        private bool TryGetStringResponseFromDevice(string message, out string response, bool removeHeader = true, bool Trim = true, int? timeout = null, bool supressLog = false, bool checkPrompt = true)
        {
            bool success = checkPrompt ? CheckPrompt() : true;

            response = null;

            int retryTimeBase_mS = 1000;
            int iterations = 5;
            string RawResponse = null;

            if (success)
            {
                if (!supressLog) Log($"sending - [" + message + "].", false);

                for (int i = 0; i < iterations; i++)
                {
                    try
                    {
                        success = true;
                        string _response = Serial.WriteAndRead(message, true, timeout);
                        RawResponse = _response;
                        if (Trim)
                        {
                            // Trim step 1: the body starts after the first 0x02 followed by a
                            // blank line, or, failing that, after 0x02 followed by a single line
                            // break.
                            string newline_mark = "\u0002\r\n\r\n";
                            int everything_start_index = _response.IndexOf(newline_mark);
                            if (everything_start_index == -1)
                            {
                                newline_mark = "\u0002\r\n";
                                everything_start_index = _response.IndexOf(newline_mark);
                            }
                            int trim_index = everything_start_index + newline_mark.Length;
                            if (_response[trim_index - 1] != '\n')
                            {
                                trim_index--;
                            }
                            _response = _response.Substring(trim_index);
                            Log($"Trim StartIndex: {trim_index}.", true);

                            // Trim step 2: the first 0x03 marks the end of the reply, and the last
                            // carriage return before it marks the end of the body.
                            int full_remove_start_index = _response.IndexOf((char)0x03);

                            int end_of_json_index = 0;
                            for (int start_index = full_remove_start_index - 1; start_index >= 0; start_index--)
                            {
                                if (_response[start_index] == '\r')
                                {
                                    end_of_json_index = start_index;
                                    break;
                                }
                            }
                            int extra_characters_to_remove = 0;
                            // Trim step 3: walking backwards in steps of three, each run that
                            // reads "\r\n\r" just before that point is also dropped. For example,
                            // a tail "}\r\n\r" before the final carriage return leaves just "}".
                            for (int start_index = end_of_json_index - 1; start_index >= 2; start_index -= 3)
                            {
                                if (_response[start_index] != '\r' || _response[start_index - 1] != '\n' || _response[start_index - 2] != '\r')
                                {
                                    break;
                                }
                                extra_characters_to_remove += 3;
                            }
                            _response = _response.Substring(0, end_of_json_index - extra_characters_to_remove);
                        }
                        // Header removal keeps the text up to the last closing brace, then starts
                        // at the '{' that follows the first "}" and blank line, dropping the
                        // leading JSON object. Adding 5 skips "}\r\n\r\n" to land on that brace.
                        if (removeHeader)
                        {
                            _response = _response.Substring(0, _response.LastIndexOf('}') + 1);
                            _response = _response.Substring(_response.IndexOf("}\r\n\r\n{\r\n") + 5);
                        }
                        response = _response;
                        if (!supressLog) Log($"read success - [" + message + "].", false);
                    }
                    catch (Exception ex)
                    {
                        success = false;
                        response = null;
                        Log($"read error - [{message}] - attempt {i + 1} of {iterations}.", false);
                        Error?.Invoke(this, new ErrorEventArgs() { Message = $"read error - [{message}] - attempt {i + 1} of {iterations}." });

                        System.Threading.Thread.Sleep(retryTimeBase_mS);
                        retryTimeBase_mS = retryTimeBase_mS + 250;
                        Log("Response was: [" + RawResponse + "] \r\nException:", false);
                        Log(ex.ToString(), false);
                        continue;
                    }

                    // Reached only after a successful read, because the catch block continues to
                    // the next attempt.
                    break;
                }
            }

            return success;
        }

        /// <summary>
        /// System.Text.Json deserializes an object or dynamic target as a JsonElement, so the cast
        /// yields the parsed document. Any parse error is swallowed and reported as false with a
        /// default element.
        /// </summary>
        private bool TryGetJsonFromString(string message, out JsonElement response)
        {
            bool success = false;

            response = default(JsonElement);

            try
            {
                response = (JsonElement)JsonSerializer.Deserialize<dynamic>(message, _GlobalJsonReadOptions);

                success = true;
            }
            catch (Exception ex)
            {

            }

            return success;
        }

        /// <summary>
        /// Probes the port for the prompt with a short read timeout (100 ms by default), wrapped in
        /// Start, Report and End status events. The probe can also run the Ctrl-Z wake sequence.
        /// </summary>
        public bool CheckForDeviceOnPort(int timeout = 100)
        {
            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Start });
            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Report, Message = "Connecting to device." });

            var RetVal = CheckPrompt(timeout);

            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.End });

            return RetVal;
        }

        /// <summary>
        /// Adds JSON parsing on top of TryGetStringResponseFromDevice. A prompt check runs here and
        /// again inside each string request, and each of the five outer attempts can retry the send
        /// five times, so one call may send the command up to 25 times. A parse failure waits 1000
        /// ms, growing by 250 ms each time, before retrying; a missing reply retries at once.
        /// </summary>
        private bool TryGetJsonResponseFromDevice(string message, out JsonElement response, bool removeHeader = true, bool Trim = true, int? timeout = null, bool WrapInBrackets = false)
        {
            bool success = CheckPrompt();

            int retryTimeBase_mS = 1000;

            response = default(JsonElement);

            int iterations = 5;
            string response_string = string.Empty;

            if (success)
            {
                for (int i = 0; i < iterations; i++)
                {
                    try
                    {
                        success = true;
                        if (TryGetStringResponseFromDevice(message, out response_string, removeHeader, Trim, timeout, supressLog: false, checkPrompt: true))
                        {

                            // Turns a bare member list into an object; for example, "\"A\": 1"
                            // becomes "{\"A\": 1}".
                            if (WrapInBrackets == true)
                            {
                                response_string = "{" + response_string + "}";
                            }

                            success = TryGetJsonFromString(response_string, out response);

                            // Only a successful parse leaves the loop early. Otherwise all five
                            // attempts run, and the result of the last one is returned.
                            if (success) break;

                            Log($"json parse error (1) - attempt {i} of {iterations}.\r\n\r\n", false);
                            Log(response_string + "\r\n\r\n", false);

                            System.Threading.Thread.Sleep(retryTimeBase_mS);

                            retryTimeBase_mS = retryTimeBase_mS + 250;
                        }
                        else
                        {
                            success = false;
                            Log($"Did Not Get Response", false);
                        }
                    }
                    catch (Exception ex)
                    {
                        success = false;
                        response = default(JsonElement);
                        Log($"json parse error (2) - [{message}] - attempt {i + 1} of {iterations}.", false);
                        Log(ex.ToString(), true);
                        Log("Serial Response: " + response_string, true);
                        Error?.Invoke(this, new ErrorEventArgs() { Message = $"json parse error (3) - [{message}] - attempt {i + 1} of {iterations}." });

                        System.Threading.Thread.Sleep(retryTimeBase_mS);

                        retryTimeBase_mS = retryTimeBase_mS + 250;
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Reads "file_info &lt;path&gt;" and builds a HeaderInfo from File.Name, File.Size (as a
        /// long) and File.CRC, which is lower-cased. It makes up to three attempts one second
        /// apart, and each attempt already includes the JSON layer's own retries. removeHeader is
        /// false, so the whole trimmed reply is parsed.
        /// </summary>
        private bool TryGetFileHeaderFromDevice(string filePath, out HeaderInfo response, int? timeout = null)
        {
            bool success = true;

            response = null;

            int iterations = 3;

            for (int i = 0; i < iterations; i++)
            {
                try
                {
                    success = true;

                    JsonElement _response, jName, jSize, jCRC;
                    long size64;

                    if (TryGetJsonResponseFromDevice("file_info " + filePath, out _response, false, Trim: true, timeout)
                        && TryGetJsonElement(_response, "File.Name", out jName, false)
                        && TryGetJsonElement(_response, "File.Size", out jSize, false)
                        && TryParse(jSize, out size64, null, false)
                        && TryGetJsonElement(_response, "File.CRC", out jCRC, false))
                    {
                        // Fails the attempt unless all three fields are present and the size
                        // parses as a long; the lookups log their own errors because suppression
                        // is off.
                        response = new HeaderInfo() { Name = jName.ToString(), Size = size64, CRC = jCRC.ToString().ToLower() };
                        break;
                    }

                    success = false;
                    response = null;

                    Log($"read file info error - [{filePath}] - attempt {i + 1} of {iterations}.", false);
                    Error?.Invoke(this, new ErrorEventArgs() { Message = $"read header error - [{filePath}] - attempt {i + 1} of {iterations}." });
                    System.Threading.Thread.Sleep(1000);
                }
                catch (Exception ex)
                {
                    success = false;
                    response = null;

                    Log($"read file info error - [{filePath}] - attempt {i + 1} of {iterations}.", false);
                    Error?.Invoke(this, new ErrorEventArgs() { Message = $"read file info error - [{filePath}] - attempt {i + 1} of {iterations}." });
                    System.Threading.Thread.Sleep(1000);
                }
            }

            return success;
        }

        /// <summary>
        /// Walks a dotted path one property at a time: "Time.System" reads property Time, then
        /// System inside it. Empty segments are dropped, so an empty path returns Root itself, and
        /// a property whose name contains a dot cannot be reached. A missing property or a
        /// non-object along the way makes GetProperty throw, which is reported as false.
        /// </summary>
        private bool TryGetJsonElement(JsonElement Root, string ValueTree, out JsonElement response, bool SupressError = false)
        {
            bool success = true;

            response = default(JsonElement);

            try
            {
                response = Root;
                string[] tree = ValueTree.Split(".", StringSplitOptions.RemoveEmptyEntries);
                foreach (string leaf in tree)
                {
                    response = response.GetProperty(leaf);
                }
            }
            catch (Exception ex)
            {
                success = false;
                response = default(JsonElement);
                if (!SupressError)
                {
                    Log("parse error - [" + ValueTree + "].", false);
                    Error?.Invoke(this, new ErrorEventArgs() { Message = "parse error - [" + ValueTree + "]." });
                }
            }

            return success;
        }

        /// <summary>
        /// Tries each key in order with errors suppressed and returns the first element found. If
        /// none resolves, a single error listing every key is logged, unless SupressError is set.
        /// </summary>
        private bool TryGetJsonElementWithFallback(JsonElement json, out JsonElement result, bool SupressError = false, params string[] keys)
        {
            // Try each key in the provided params array
            foreach (var key in keys)
            {
                if (TryGetJsonElement(json, key, out result, true)) // suppress errors during fallback attempts
                {
                    return true; // Return true if any of the keys succeeds
                }
            }

            // If all keys fail, optionally log an error
            if (!SupressError)
            {
                Log($"parse error - [{string.Join(", ", keys)}].", false);
                Error?.Invoke(this, new ErrorEventArgs() { Message = $"parse error - [{string.Join(", ", keys)}]." });
            }

            // Set result to default value if all keys fail
            result = default;
            return false; // Return false if none of the keys succeeds
        }

        /// <summary>
        /// Converts through Value.ToString(), so a JsonElement holding a number gives its raw text
        /// and one holding a string gives the string itself. Supported targets are DateTime (only
        /// with a Format, parsed exactly with the invariant culture), bool, int, long, double,
        /// float and string. Any other type, or DateTime without a Format, returns false and is
        /// logged unless HideError is set.
        /// </summary>
        private bool TryParse<T>(object Value, out T Result, string Format = null, bool HideError = false)
        {
            bool success = false;

            Result = default(T);

            // A null Value fails before any conversion and returns the default of T.
            if (Value == null)
            {
                if (!HideError)
                {
                    Log($"type parse error - [{typeof(T)}] - [null].", false);
                    Error?.Invoke(this, new ErrorEventArgs() { Message = $"type parse error - [{typeof(T)}] - [null]." });
                }

                return false;
            }

            if (typeof(T) == typeof(DateTime) && Format != null)
            {
                DateTime _result;
                if (DateTime.TryParseExact(Value.ToString(),
                                            Format,
                                            CultureInfo.InvariantCulture,
                                            DateTimeStyles.None,
                                            out _result))
                {
                    Result = (T)Convert.ChangeType(_result, typeof(T));
                    success = true;
                }
            }
            else if (typeof(T) == typeof(bool))
            {
                bool _result;
                if (bool.TryParse(Value.ToString().ToLower(), out _result))
                {
                    Result = (T)Convert.ChangeType(_result, typeof(T));
                    success = true;
                }
            }
            else if (typeof(T) == typeof(int))
            {
                int _result;
                if (int.TryParse(Value.ToString().ToLower(), out _result))
                {
                    Result = (T)Convert.ChangeType(_result, typeof(T));
                    success = true;
                }
            }
            else if (typeof(T) == typeof(long))
            {
                long _result;
                if (long.TryParse(Value.ToString().ToLower(), out _result))
                {
                    Result = (T)Convert.ChangeType(_result, typeof(T));
                    success = true;
                }
            }
            else if (typeof(T) == typeof(double))
            {
                double _result;
                // Doubles and floats use the invariant culture with thousands separators allowed,
                // so "1,234.5" parses as 1234.5 whatever the machine's locale. int and long use
                // the default TryParse without a culture argument.
                if (double.TryParse(Value.ToString().ToLower(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _result))
                {
                    Result = (T)Convert.ChangeType(_result, typeof(T));
                    success = true;
                }
            }
            else if (typeof(T) == typeof(float))
            {
                float _result;
                if (float.TryParse(Value.ToString().ToLower(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _result))
                {
                    Result = (T)Convert.ChangeType(_result, typeof(T));
                    success = true;
                }
            }
            else if (typeof(T) == typeof(string))
            {
                // Strings always succeed, even for an empty value.
                Result = (T)Convert.ChangeType(Value.ToString(), typeof(T));
                success = true;
            }

            if (!success && !HideError)
            {
                Log($"type parse error - [{typeof(T)}] - [{Value}].", false);
                Error?.Invoke(this, new ErrorEventArgs() { Message = $"type parse error - [{typeof(T)}] - [{Value}]." });
            }

            return success;
        }

        /// <summary>
        /// Looks up key and parses it. On success the value goes into parsedValue and assignAction
        /// is called; otherwise parsedValue stays defaultValue and assignAction is not called.
        /// annouce_failure only silences the lookup error and the catch log; a parse failure is
        /// still logged by TryParse.
        /// </summary>
        private void TryParseAndAssign<T>(JsonElement _jsonSource, string key, out T parsedValue, Action<T> assignAction, T defaultValue = default(T), bool annouce_failure = true, string default_format = null)
        {

            parsedValue = defaultValue; // Default value assignment
            try
            {
                JsonElement jsonElement;
                T _parsedValue; // Temporary variable to hold the parse result

                if (TryGetJsonElement(_jsonSource, key, out jsonElement, !annouce_failure) &&
                    TryParse(jsonElement, out _parsedValue, default_format))
                {
                    // Assign the parsed value only if both operations succeed
                    parsedValue = _parsedValue;
                    assignAction?.Invoke(_parsedValue);
                }
            }
            catch (Exception ex)
            {
                if (annouce_failure)
                {
                    Log($"Failed to parse {key}: {ex.Message}", false);
                }
            }
        }

        /// <summary>
        /// Calls Disconnect first, which on a new instance only clears DeviceDefinition because
        /// Serial is still null. It then creates the SerialHelper and subscribes to its
        /// terminal-data and plug-state events.
        /// </summary>
        public InstrumentHandler(string SerialPortName, int BaudRate)
        {
            Disconnect();
            this.SerialPortName = SerialPortName;
            Serial = new SerialHelper(this.SerialPortName, BaudRate, 10000);
            Serial.TerminalDataReceived += Serial_TerminalDataReceived;
            Serial.PluggedStateChanged += Serial_PluggedStateChanged;
        }


        /// <summary>
        /// Disconnects the existing SerialHelper without replacing it and drops the cached
        /// DeviceDefinition; the other cached status objects are left as they are.
        /// </summary>
        public void Disconnect()
        {
            if (Serial != null)
            {
                Serial.Disconnect();
            }
            this.DeviceDefinition = null;
        }

        // access methods
        public bool Wake()
        {
            // Success means only that "wake" got a reply; with Trim off, the raw text is not
            // inspected.
            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Start });
            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Report, Message = "Waking-up." });

            bool success = false;

            string _response;
            if (TryGetStringResponseFromDevice("wake", out _response, false, Trim: false, supressLog: false, checkPrompt: true))
            {
                success = true;
            }

            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.End });

            return success;
        }

        /// <summary>
        /// Sends "sleep" after the usual prompt check; success means only that some reply arrived.
        /// </summary>
        public bool Sleep()
        {
            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Start });
            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Report, Message = "Entering Sleep." });

            bool success = false;

            string _response;
            if (TryGetStringResponseFromDevice("sleep", out _response, false, Trim: false, supressLog: false, checkPrompt: true))
            {
                success = true;
            }

            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.End });

            return success;
        }

        /// <summary>
        /// Reads "get_time", takes Time.System and parses it exactly as month/day/year with a
        /// 24-hour clock. DeviceTimeRead fires only if all three steps succeed.
        /// </summary>
        public bool ReadDeviceTime()
        {
            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Start });
            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Report, Message = "Reading device time." });

            bool success = false;

            JsonElement e_response, _response;
            DateTime device_time;

            if (TryGetJsonResponseFromDevice("get_time", out e_response, false, Trim: true))
            {
                if (TryGetJsonElement(e_response, "Time.System", out _response, false))
                {
                    if (TryParse(_response, out device_time, "MM/dd/yyyy HH:mm:ss"))
                    {
                        success = true;

                        DeviceTimeRead?.Invoke(this, new TimeEventArgs() { DeviceTime = device_time });
                    }
                }
            }

            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.End });

            return success;
        }

        /// <summary>
        /// Same lookup as ReadDeviceTime but with no events. On any failure it returns the local
        /// DateTime.Now, so callers cannot tell a device time from the fallback.
        /// </summary>
        public DateTime ReturnDeviceTime()
        {
            JsonElement e_response, _response;
            DateTime device_time;

            if (TryGetJsonResponseFromDevice("get_time", out e_response, false, Trim: true))
            {
                if (TryGetJsonElement(e_response, "Time.System", out _response, false))
                {
                    if (TryParse(_response, out device_time, "MM/dd/yyyy HH:mm:ss"))
                    {
                        return device_time;
                    }
                }
            }

            return DateTime.Now;
        }
        /// <summary>
        /// Converts a dash-separated year-month-day-hour-minute-second string into the
        /// space-separated month, day, year, hour, minute, second order that set_time takes. It
        /// writes the command directly, without a prompt check or reading a reply, then waits 2 s.
        /// ReadDeviceTime runs afterwards in every case, so the device's current time is published
        /// even when the input failed the exact format and nothing was sent.
        /// </summary>
        public void WriteDeviceTime(string newDateTimeString)
        {
            // format is year-month-day-hour-minute-second
            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Start });

            DateTime newTime;

            if (TryParse(newDateTimeString, out newTime, "yyyy-MM-dd-HH-mm-ss"))
            {
                StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Report, Message = "Writing device time." });

                Serial.Write(String.Format("set_time {0}", newTime.ToString("MM dd yyyy HH mm ss")), true);

                Thread.Sleep(2000);
                StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.End });
            }

            ReadDeviceTime();

        }



        /// <summary>
        /// Asks the device to serialize its configuration, with a 5-second read timeout. By default
        /// it reads the device definition back when the command answers; a missing answer is only
        /// logged.
        /// </summary>
        public void ReserializeDeviceDefinition(bool and_read_back = true)
        {
            if (TryGetStringResponseFromDevice("device config serialize", out _, false, false, 5000, checkPrompt: true) == true)
            {
                if (and_read_back == true)
                {
                    ReadDeviceDefinition(false, false, false);
                }
            }
            else
            {
                Log("Device Config Serialize Failed To Respond", false);
            }
        }
    }
}
