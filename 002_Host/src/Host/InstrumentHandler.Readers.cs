using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Newtonsoft.Json.Linq;

namespace Host
{
    public partial class InstrumentHandler
    {
        /// <summary>
        /// These paths go to the device's output_file command. DeploymentParametersPath is also the
        /// write target and the only path whose read is cached.
        /// </summary>
        private const string DeviceDefinitionPath = "/config/device_definition.json";
        private const string DeploymentParametersPath = "/deployment/deployment_parameters.json";
        private const string SystemInitReportPath = "/deployment/system_init_report.json";

        /// <summary>
        /// Carries results across a series of adaptive parameter commands. It is a struct, so
        /// helpers take it by ref; a copy would lose their updates.
        /// </summary>
        private struct AdaptiveParameterState
        {
            public JObject uiUpdateValuesToThis;
            public JObject combinedResponse;
            /// <summary>
            /// Once any command is rejected, ok stays false and failWhy keeps the first reason (see
            /// HandleRocsiSet).
            /// </summary>
            public bool ok;
            public string failWhy;
        }

        ///<summary>Read the device definition and the parameter file of each feature.</summary>
        ///<remarks>The result will be given to the DeviceDefinitionRead and ConnectionTypeRead events.</remarks>
        public bool ReadDeviceDefinition(bool useCache = false, bool forceFullCheck = false, bool connecting = false)
        {
            // The cached path raises DeviceDefinitionRead even when connecting. It raises neither
            // the Status events nor ConnectionTypeRead.
            if (useCache && embDeviceDefinition != null)
            {
                Helper.Log($"cache read - [output_file {DeviceDefinitionPath}]");
                DeviceDefinitionRead?.Invoke(this, new DeviceDefinitionEventArgs() { DeviceDefinition = DeviceDefinition });
                return true;
            }

            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Start });
            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Report, Message = "Reading device definition." });

            bool success = false;
            // Camel-case naming means the file's keys must be camelCase, since matching is
            // case-sensitive by default. Enums may be given by name.
            JsonSerializerOptions opts = new JsonSerializerOptions() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
            opts.Converters.Add(new JsonStringEnumConverter());

            // A response without "deviceId" counts as a failed read: nothing is replaced and false
            // is returned.
            if (TryGetJsonResponseFromDevice($"output_file {DeviceDefinitionPath}", out JsonElement JDefinition) && TryGetJsonElement(JDefinition, "deviceId", out _, false))
            {
                DeviceDefinitionInfo definition = JsonSerializer.Deserialize<DeviceDefinitionInfo>(JDefinition.GetRawText(), opts);
                Dictionary<string, JsonElement> parameterFiles = new Dictionary<string, JsonElement>();
                // A parameter file that cannot be read, or is not a JSON object, leaves
                // ParameterData null. The CSV below then falls back to ParameterSummary.
                foreach (var feature in definition.Features.Where(_F => !string.IsNullOrEmpty(_F.ParameterFile)))
                {
                    if (TryGetJsonResponseFromDevice($"output_file {feature.ParameterFile}", out JsonElement JParameters) && JParameters.ValueKind == JsonValueKind.Object)
                    {
                        parameterFiles[feature.ParameterFile] = JParameters;
                        feature.ParameterData = JsonSerializer.Deserialize<EnabledSupportedInfo>(JParameters.GetRawText(), opts);
                    }
                }
                // One "name, value" line per DeviceIdInfo property, then one per feature, joined
                // with CRLF.
                definition.AttributesCSV = string.Join("\r\n", typeof(DeviceDefinitionInfo.DeviceIdInfo).GetProperties().Select(_P => $"{_P.Name}, {_P.GetValue(definition.DeviceId)}")
                    .Concat(definition.Features.Select(_F => $"{_F.Name}, {_F.ParameterData?.ToString() ?? _F.ParameterSummary}")));
                definition.AttributesJSON = JDefinition.GetRawText();

                // The model and both caches are replaced together, and only after a complete read.
                DeviceDefinition = definition;
                embDeviceDefinition = JDefinition;
                embDeviceDefinitionParameterFiles = parameterFiles;
                success = true;

                // The connection type is matched ignoring case. An unknown value leaves
                // CurrentConnectionType as it was and raises nothing.
                if (TryGetJsonElement(JDefinition, "connectionType", out JsonElement JConnectionType, false) && Enum.TryParse(JConnectionType.ToString(), true, out ConnectionTypeInfo.ConnectionTypes connectionType))
                {
                    CurrentConnectionType = new ConnectionTypeInfo() { ConnectionType = connectionType };
                    ConnectionTypeRead?.Invoke(this, new ConnectionTypeEventArgs() { Connection = CurrentConnectionType });
                }
                // While connecting, the definition is stored but not announced.
                if (!connecting)
                    DeviceDefinitionRead?.Invoke(this, new DeviceDefinitionEventArgs() { DeviceDefinition = DeviceDefinition });
            }

            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.End });

            return success;
        }

        ///<summary>Read the deployment parameters and, unless only those are asked for, the event files of the schedule.</summary>
        ///<remarks>The result will be given to the ScheduleRead event.</remarks>
        public bool ReadSchedule(bool useCache = false, bool deploymentParametersOnly = false)
        {
            // embDeployment is also set by a parameters-only read, so the events replayed here are
            // whatever the last full read left.
            if (useCache && embDeployment != null)
            {
                Helper.Log($"cache read - [output_file {DeploymentParametersPath}]");
                ScheduleRead?.Invoke(this, new DeploymentEventArgs() { DeploymentParametersOnly = deploymentParametersOnly, Deployment = Deployment, Events = DeploymentEvents });
                return true;
            }

            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Start });
            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Report, Message = "Reading schedule." });

            // On failure, Deployment and DeploymentEvents are left untouched and ScheduleRead is
            // not raised.
            bool success = ReadDeploymentParameters(out DeploymentInfo deployment);
            if (success)
            {
                Deployment = deployment;
                if (!deploymentParametersOnly)
                {
                    // Rebuilt before the listing is requested, so a failed listing yields an empty
                    // event list rather than the old one.
                    DeploymentEvents = new DeploymentEventsInfo() { Events = new List<DeploymentEventsInfo.EventInfo>() };
                    embDeploymentEvents = new Dictionary<string, JsonElement>();
                    if (TryGetJsonResponseFromDevice("dir r j /deployment", out JsonElement JDir) && TryGetJsonElement(JDir, "Contents", out JsonElement JContents, false))
                    {
                        // Natural ordering puts event_2.json before event_10.json. Every listing
                        // entry must have a "Name" property or GetProperty throws.
                        foreach (string name in JContents.EnumerateArray().Select(_C => _C.GetProperty("Name").ToString()).Where(_N => _N.StartsWith("event_") && _N.EndsWith(".json")).OrderBy(_N => _N, new Helper.NaturalStringComparer()))
                        {
                            string path = $"/deployment/{name}";
                            // The event number comes from the file's content, not its name; a file
                            // without a parseable number is left out.
                            if (TryGetJsonResponseFromDevice($"output_file {path}", out JsonElement JEvent) && TryGetJsonElement(JEvent, "Event Parameters.Event Number.Value", out JsonElement JNumber, false) && TryParse(JNumber, out int eventNumber))
                            {
                                embDeploymentEvents[path] = JEvent;
                                // Only object-valued members other than "Event Number" become
                                // properties. A value written as {"Value": 5} is unwrapped to 5;
                                // anything else is kept as is.
                                DeploymentEvents.Events.Add(new DeploymentEventsInfo.EventInfo()
                                {
                                    EventNumber = eventNumber,
                                    Properties = JEvent.GetProperty("Event Parameters").EnumerateObject().Where(_P => _P.Name != "Event Number" && _P.Value.ValueKind == JsonValueKind.Object).Select(_P => new DeploymentEventsInfo.EventInfo.EventPropertyInfo()
                                    {
                                        Text = _P.Name,
                                        Values = _P.Value.EnumerateObject().Select(_V => new DeploymentEventsInfo.EventInfo.EventPropertyInfo.EventPropertyValueInfo()
                                        {
                                            Text = _V.Name,
                                            Value = _V.Value.ValueKind == JsonValueKind.Object && _V.Value.TryGetProperty("Value", out JsonElement JValue) ? JValue : _V.Value
                                        }).ToList()
                                    }).ToList()
                                });
                            }
                        }
                    }
                }
                ScheduleRead?.Invoke(this, new DeploymentEventArgs() { DeploymentParametersOnly = deploymentParametersOnly, Deployment = Deployment, Events = DeploymentEvents });
            }

            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.End });

            return success;
        }

        private bool ReadDeploymentParameters(out DeploymentInfo deployment, string path = DeploymentParametersPath)
        {
            // deployment stays null, and false is returned, when the file or its "Deployment
            // Parameters" member is missing.
            deployment = null;
            if (TryGetJsonResponseFromDevice($"output_file {path}", out JsonElement JDeployment) && TryGetJsonElement(JDeployment, "Deployment Parameters", out JsonElement JParameters, false))
            {
                deployment = new DeploymentInfo();
                deployment.SetFromJson(JParameters.GetRawText());
                // Only the default path updates embDeployment, so reading another parameter file
                // leaves the cache alone.
                if (path == DeploymentParametersPath)
                    embDeployment = JDeployment;
            }
            return deployment != null;
        }

        private void WriteDeploymentParameters(string DeploymentJson)
        {
            StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.Start });
            StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.Report, Message = "Writing deployment parameters." });

            // Round-tripping through DeploymentInfo means only what GetJson emits is written.
            DeploymentInfo d = new DeploymentInfo();
            d.SetFromJson(DeploymentJson);
            // Wrapped under the key ReadDeploymentParameters looks for, e.g. {"Deployment
            // Parameters":{...}}, so the cached copy matches what a read returns.
            string set = $@"{{""Deployment Parameters"":{d.GetJson()}}}";
            // Blocks until the transmit task completes.
            _ = TransmitText(set, DeploymentParametersPath).Result;
            Deployment = d;
            // The cache is rebuilt from the sent text, so the next cached read does not query the
            // device.
            embDeployment = JsonSerializer.Deserialize<JsonElement>(set);

            StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.End });
        }

        ///<summary>Read the report the instrument wrote when it validated the schedule.</summary>
        ///<remarks>The result will be given to the SystemInitLogRead event.</remarks>
        public bool ReadSystemInitializationReport()
        {
            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Start });
            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Report, Message = "Reading system initialization report." });

            bool success = false;
            // Never cached. Every entry must carry Type, Parameter and Value, or GetProperty
            // throws before SystemInitLogRead or the End status is raised. A Type not recognised
            // (ignoring case) becomes Unknown.
            if (TryGetJsonResponseFromDevice($"output_file {SystemInitReportPath}", out JsonElement JReport) && TryGetJsonElement(JReport, "System Initialization Report", out JsonElement JEntries, false))
            {
                success = true;
                SystemInitLogRead?.Invoke(this, new InitLogEventArgs()
                {
                    SystemInitLog = new SystemInitInfo()
                    {
                        SystemInitMessages = JEntries.EnumerateArray().Select(_E => new SystemInitInfo.System_Init_Entry()
                        {
                            EntryType = Enum.TryParse(_E.GetProperty("Type").ToString(), true, out SystemInitInfo.System_Init_Entry.EntryTypes entryType) ? entryType : SystemInitInfo.System_Init_Entry.EntryTypes.Unknown,
                            Parameter = _E.GetProperty("Parameter").ToString(),
                            Value = _E.GetProperty("Value").ToString()
                        }).ToList()
                    }
                });
            }

            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.End });

            return success;
        }

        ///<summary>Read the tree of folders and files on the SD card.</summary>
        ///<remarks>The result will be given to the CardItemRead event.</remarks>
        public bool ReadCardItems(bool useCache = false, bool dirsOnly = false, string clientId = null)
        {
            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Start });
            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Report, Message = "Reading SD card." });

            bool success = false;
            // Even a cache hit rebuilds the tree, since dirsOnly may differ between calls. A
            // failed read clears the cache so the next call asks the device again.
            if (useCache && embCardRoot != null)
                Helper.Log("cache read - [dir r j]");
            else
                embCardRoot = TryGetJsonResponseFromDevice("dir r j", out JsonElement JDir) ? JDir : null;

            if (embCardRoot != null)
            {
                // The tree is rebuilt from scratch on every call; BuildCardItem fills bytes and
                // paths as it walks.
                CardRoot = new CardItemInfo() { ID = "/", Text = "/", Type = CardItemInfo.ItemType.folder, State = new CardItemInfo.States() { opened = true }, Children = new List<CardItemInfo>() };
                long bytes = 0;
                var paths = new List<string>();
                // A listing without "Contents" still succeeds with an empty root.
                if (TryGetJsonElement(embCardRoot.Value, "Contents", out JsonElement JContents, false))
                    foreach (JsonElement child in JContents.EnumerateArray())
                        BuildCardItem(CardRoot, child, dirsOnly, ref bytes, ref paths);
                // Sorted once, after every child is attached.
                SortCardItem(CardRoot);

                success = true;
                CardItemRead?.Invoke(this, new CardItemEventArgs() { ClientId = clientId, DirsOnly = dirsOnly, CardItem = CardRoot, UsedSize = bytes, Paths = paths });
            }

            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.End });

            return success;
        }

        ///<summary>Send one adaptive parameter command and merge the values the instrument accepted into combinedResponse.</summary>
        ///<returns>null when accepted, else the reason it was not.</returns>
        private string SendDeploymentCommand(string command, string section, ref JObject uiUpdatedValues, ref JObject combinedResponse)
        {
            // Fails when there is no reply, the reply is not a JSON object, or it has an "ERROR"
            // member (case-sensitive key). A rejected reply is never merged.
            if (!TryGetJsonResponseFromDevice(command, out JsonElement JResponse) || JResponse.ValueKind != JsonValueKind.Object)
                return $"{section}: no response from the instrument";
            JObject response = JObject.Parse(JResponse.GetRawText());
            if (response["ERROR"] != null)
                return $"{section}: {response["ERROR"]}";
            // Default merge settings: later scalar values overwrite earlier ones and arrays are
            // concatenated.
            combinedResponse.Merge(response);
            return null;
        }

        private void HandleRocsiSet(string command, string section, ref AdaptiveParameterState ag)
        {
            // The command is sent even after an earlier failure; only the first failure reason is
            // kept.
            string failWhy = SendDeploymentCommand(command, section, ref ag.uiUpdateValuesToThis, ref ag.combinedResponse);
            if (failWhy != null && ag.ok)
            {
                ag.ok = false;
                ag.failWhy = failWhy;
            }
        }

        ///<summary>Write the value the instrument accepted into the UI's JSON at the dotted path.</summary>
        private void UpdateUIFromCombinedResponse(string uiPath, JToken value, ref JObject uiUpdatedValues)
        {
            // A C# null means nothing to write; a JSON null token is still written.
            if (value == null)
                return;
            string[] keys = uiPath.Split('.');
            JObject parent = uiUpdatedValues;
            foreach (string key in keys.Take(keys.Length - 1))
                parent = (JObject)(parent[key] as JObject ?? (parent[key] = new JObject()));
            // An existing leaf object with a "value" member keeps its other members and only
            // "value" changes: {"value": 1, "unit": "s"} with 2 becomes {"value": 2, "unit": "s"}.
            if (parent[keys.Last()] is JObject leaf && leaf["value"] != null)
                leaf["value"] = value;
            else
                parent[keys.Last()] = value;
        }

        private void HandleRocsiField(string uiPath, JToken value, ref AdaptiveParameterState ag)
        {
            UpdateUIFromCombinedResponse(uiPath, value, ref ag.uiUpdateValuesToThis);
        }
    }
}
