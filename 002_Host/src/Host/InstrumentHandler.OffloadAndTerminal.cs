/*
 * Reads a device's deployment offload over a JSON command channel and turns it into an
 * OffloadInfo, lists the archived offload datasets, and relays a raw serial terminal. ReadOffload
 * sends "dir r j" for the current OffloadDataPath, then "output_file" for each log, summary and
 * referenced data file, building Offload and keeping the directory JSON in embOffload as a cache.
 * ReadOffloadDatasets does the same for /deployment_data_archive, filling OffloadDatasets and
 * embOffloadDatasets. Results leave only through events: StatusUpdated reports progress and closes
 * every read with End, while OffloadRead, ExportDetailsRead, OffloadDatasetsRead and
 * OffloadExportRead carry the data. SetOffloadPath picks a dataset path and rereads, and the
 * terminal methods clear and restore _AllowPolling around locking and unlocking the serial port.
 */
using System; 
using System.Text;
using System.Collections.Generic;
using System.Text.Json;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Linq;
using System.IO.Ports;

namespace Host 
{
	public partial class InstrumentHandler
	{
        /// <summary>
        /// Returns true only when an offload or event-details read completes; failures from the
        /// device leave it false but End is still raised. With useCache true and a previous
        /// successful read, no device command is sent unless eventDetails asks for one event's
        /// details.
        /// </summary>
        public bool ReadOffload(bool useCache = false, int eventDetails = 0, string exportDetails = null, string clientID = null)
        {
            var result = false;

            // A fresh read clears the cached directory JSON so the branch below goes to the
            // device, and refreshes DeviceDefinition, whose acronym and CSV attributes are used
            // later in this method.
            if (!useCache)
            {
                embOffload = null;

                StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Start });
                StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Report, Message = "Reading offload data." });

                ReadDeviceDefinition(false, forceFullCheck: true);
            }

            var deploymentDataPath = OffloadDataPath;

            // embOffload is non-null here only when useCache is true and an earlier call stored a
            // directory listing.
            if (embOffload is not null)
            {
                // A positive eventDetails asks for one event's details instead of re-raising the
                // cached offload.
                if (eventDetails > 0)
                {
                    // When that event's file is already present, the method returns true at once
                    // with only an End status, without a matching Start on the cache path.
                    if(FileHasBeenDownloaded(eventDetails))
                    {
                        StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.End });
                        return true;
                    }

                    StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Start });
                    StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Report, Message = "Reading event details." });
                    result = DownloadEventDetails(eventDetails, clientID);
                }
                else
                {                    
                    // Logs the command that would have been sent, then re-raises OffloadRead with
                    // the Offload built by the earlier read; no ClientID is attached on this path.
                    Helper.Log($@"cache read - [dir r j {deploymentDataPath}]");
                    OffloadRead?.Invoke(this, new OffloadEventArgs() { Offload = Offload });
                    result = true;
                }
            }
            else
            {
                // The directory listing is cached only when the device call succeeds, so a failed
                // call leaves embOffload null and the next call retries.
                if (TryGetJsonResponseFromDevice($"dir r j {deploymentDataPath}", out JsonElement JsonDir))
                {
                    embOffload = JsonDir;
                    var deploymentDataJson = JsonDir.GetRawText();
                    // The raw listing text is searched for "test_data.json" anywhere, and a match
                    // later forces event details to be read whatever the device type.
                    var isTest = deploymentDataJson.Contains("test_data.json");

                    // Offload is replaced, not merged, so entries from an earlier read are
                    // dropped; Info stays null unless the archived parameters folder is found and
                    // parsed.
                    Offload = new OffloadInfo()
                    {
                        DeviceDefinition = DeviceDefinition,
                        Files = new(),
                        Log = new(),
                        Info = null,
                    };

                    if (TryGetJsonElement(JsonDir, "Contents", out JsonElement JsonContents))
                    {
                        foreach (JsonElement JsonEntry in JsonContents.EnumerateArray())
                        {
                            if (TryGetJsonElement(JsonEntry, "Type", out JsonElement JsonType) && TryGetJsonElement(JsonEntry, "Name", out JsonElement JsonName))
                            {
                                string name = JsonName.ToString();
                                string type = JsonType.ToString();

                                // Type and name comparisons here ignore case, so "sub-directory"
                                // also matches.
                                if (string.Compare(type, "Sub-Directory", true) == 0 && string.Compare(name, "archived_deployment_parameters", true) == 0)
                                {
                                    if (ReadDeploymentParameters(out DeploymentInfo deploymentInfo, $"{deploymentDataPath}/{name}/deployment_parameters.json"))
                                        Offload.Info = deploymentInfo;
                                }

                                // Deployment log files are read only when no single event was
                                // requested; the name suffix check is case-sensitive.
                                if (string.Compare(type, "File", true) == 0 && name.EndsWith("_log.json") && eventDetails == 0)
                                {
                                    if (TryGetJsonResponseFromDevice($"output_file {deploymentDataPath}/{name}", out JsonElement deploymentLogJson))
                                    {
                                        // Maps the first key of each log entry to a message type;
                                        // both plain and "Prep" keys map to the same three levels.
                                        Dictionary<string, DeploymentStatusInfo.Messages.MessageTypes> logTypes = new()
                                        {
                                            { "Deployment Error", DeploymentStatusInfo.Messages.MessageTypes.Error },
                                            { "Deployment Warning", DeploymentStatusInfo.Messages.MessageTypes.Warning },
                                            { "Deployment Message", DeploymentStatusInfo.Messages.MessageTypes.Info },
                                            { "Deployment Prep Error", DeploymentStatusInfo.Messages.MessageTypes.Error },
                                            { "Deployment Prep Warning", DeploymentStatusInfo.Messages.MessageTypes.Warning },
                                            { "Deployment Prep Message", DeploymentStatusInfo.Messages.MessageTypes.Info },
                                        };

                                        if (TryGetJsonElement(deploymentLogJson, "Deployment Log", out JsonElement logElements))
                                        {
                                            foreach (JsonElement logElement in logElements.EnumerateArray())
                                            {
                                                // Only the first property of each log entry decides
                                                // its kind, so an entry such as {"Deployment Prep
                                                // Warning": "...", "Time": "..."} becomes a Warning
                                                // with IsPrep true and that property's value as its
                                                // text.
                                                var property = logElement.EnumerateObject().First();

                                                // Entries with an unknown first key, no Time, or a
                                                // Time not matching MM/dd/yyyy HH:mm:ss are dropped
                                                // without error.
                                                if (logTypes.ContainsKey(property.Name) && TryGetJsonElement(logElement, "Time", out JsonElement time) && TryParse(time.ToString(), out DateTime logElementTime, "MM/dd/yyyy HH:mm:ss"))
                                                {
                                                    Offload.Log.Add(new DeploymentStatusInfo.Messages()
                                                    {
                                                        MessageType = logTypes[property.Name],
                                                        IsPrep = property.Name.Contains("Prep"),
                                                        Message = property.Value.ToString(),
                                                        Time = logElementTime

                                                    });
                                                }
                                            }
                                        }
                                    }
                                }                                

                                // Only files named event_..._summary.json whose File Size parses
                                // as a long and whose Date parses in the given format become
                                // offload files; any other entry is skipped silently.
                                if (string.Compare(type, "File", true) == 0 && name.StartsWith("event_") && name.EndsWith("_summary.json") && TryGetJsonElement(JsonEntry, "File Size", out JsonElement fileSize) && TryParse(fileSize, out long size) && TryGetJsonElement(JsonEntry, "Date", out JsonElement JsonDate) && TryParse(JsonDate, out DateTime date, "MM/dd/yyyy HH:mm:ss"))
                                {
                                    var fileInfo = new OffloadInfo.FileInfo() {
                                        Name = name,
                                        Size = size,
                                        Date = date,
                                        EventData = new(),
                                        ExtraData = new()
                                    };

                                    // The file is added before its contents are fetched, so it
                                    // stays listed with empty EventData and ExtraData if the
                                    // output_file call fails.
                                    Offload.Files.Add(fileInfo);

                                    if (TryGetJsonResponseFromDevice($@"output_file {deploymentDataPath}/{name}", out JsonElement JsonFile) && TryGetJsonElement(JsonFile, "Deployment Event Data", out JsonElement JsonEventData))
                                    {
                                        // The lookup result is ignored; eventNumber is used only
                                        // in the progress messages below.
                                        TryGetJsonElement(JsonEventData, "Event Number", out JsonElement eventNumber);                                      

                                        StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Report, Message = $"Reading offload summary {eventNumber}." });
                                        
                                        // Each summary property takes exactly one of four routes,
                                        // tested in order: plain values, "Event Details Data",
                                        // other names ending in " Data", and "Procedures"; the
                                        // name checks here are case-sensitive.
                                        foreach (JsonProperty property in JsonEventData.EnumerateObject())
                                        {
                                            // Anything that is neither "Procedures" nor ends with
                                            // " Data" is stored as a plain description and value
                                            // pair on the file.
                                            if (string.Compare(property.Name, "Procedures") != 0 && !property.Name.EndsWith(" Data"))
                                            {
                                                fileInfo.EventData.Add(new()
                                                {
                                                    Description = property.Name,
                                                    Value = property.Value.ToString()
                                                });
                                                continue;
                                            }

                                            if (string.Compare(property.Name, "Event Details Data") == 0)
                                            {
                                                // For the four listed acronyms, event details are
                                                // read only when an export was requested or the
                                                // listing held test data; every other device always
                                                // reads them.
                                                if (!(new List<string> { "PPS", "RAS", "SUPR", "ROCSI" }.Contains(DeviceDefinition.DeviceId.Acronym)) || exportDetails is not null || isTest)
                                                {
                                                    StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Report, Message = $"Reading offload details {eventNumber}." });

                                                    // Paths in the summary are written under
                                                    // /deployment_data, so that prefix is swapped for
                                                    // the folder being read, such as an archive folder
                                                    // chosen through SetOffloadPath; the Procedures key
                                                    // is built from the file's first top-level property
                                                    // name plus ".Procedures".
                                                    if (TryGetJsonResponseFromDevice($@"output_file {property.Value.ToString().Replace("/deployment_data", deploymentDataPath)}", out JsonElement JsonDeploymentFile) && TryGetJsonElement(JsonDeploymentFile, $"{JsonDeploymentFile.EnumerateObject().ElementAt(0).Name}.Procedures", out JsonElement JsonProcedures, true))
                                                    {
                                                        // Each procedure becomes its own ExtraData block,
                                                        // named after the procedure with " Details"
                                                        // appended.
                                                        foreach (JsonElement JsonPumping in JsonProcedures.EnumerateArray())
                                                        {
                                                            OffloadInfo.FileInfo.ExtraDataInfo extraData = new()
                                                            {
                                                                Description = property.Name,
                                                                Data = new()
                                                            };

                                                            var procedureName = string.Empty;

                                                            if (TryGetJsonElement(JsonPumping, "Procedure Name", out JsonElement JsonProcedureName, SupressError: true))
                                                            {
                                                                procedureName = JsonProcedureName.ToString();

                                                                // Procedures whose name contains "port" are skipped
                                                                // entirely, so none of their operations are
                                                                // collected.
                                                                if (procedureName.Contains("port"))
                                                                    continue;

                                                                extraData.Description = $"{procedureName} Details";

                                                                // The block is attached to the file only when the
                                                                // procedure has a name.
                                                                fileInfo.ExtraData.Add(extraData);
                                                            }

                                                            if (TryGetJsonElement(JsonPumping, "Operations", out JsonElement JsonPumpOperations, SupressError: true))
                                                            {
                                                                foreach (JsonElement JsonOperation in JsonPumpOperations.EnumerateArray())
                                                                {
                                                                    // Only operations that carry a "Pump Operation" key
                                                                    // are read, but then every property of that
                                                                    // operation is walked, not just that key.
                                                                    if (TryGetJsonElement(JsonOperation, "Pump Operation", out JsonElement JsonPumpOperation, SupressError: true))
                                                                    {
                                                                        foreach (JsonProperty outerProperty in JsonOperation.EnumerateObject())
                                                                        {
                                                                            foreach (JsonProperty innerProperty in outerProperty.Value.EnumerateObject())
                                                                            {
                                                                                // Within each operation object, only array-valued
                                                                                // fields are taken, and each object in such an array
                                                                                // becomes one row of description and value pairs.
                                                                                if (innerProperty.Value.ValueKind == JsonValueKind.Array)
                                                                                {
                                                                                    foreach (JsonElement innerArrayProperty in innerProperty.Value.EnumerateArray())
                                                                                    {
                                                                                        List<OffloadInfo.FileInfo.EventDataInfo> data = new();

                                                                                        foreach (JsonProperty property1 in innerArrayProperty.EnumerateObject())
                                                                                        {
                                                                                            data.Add(new()
                                                                                            {
                                                                                                Description = property1.Name,
                                                                                                Value = Helper.ToCSVsafeString(property1.Value.ToString())
                                                                                            });
                                                                                        }

                                                                                        extraData.Data.Add(data);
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

                                                // Event details are handled fully above, so the
                                                // remaining routes are not tried for this property.
                                                continue;
                                            }

                                            // Other " Data" entries name a separate data file;
                                            // "Details" names are left out because the branch
                                            // above owns them.
                                            if (property.Name.EndsWith(" Data") && !property.Name.Contains("Details"))
                                            {
                                                // The same prefix swap as for event details rebases
                                                // the referenced path onto the folder being read.
                                                var fileData = property.Value.ToString().Replace("/deployment_data", deploymentDataPath);
                                                
                                                if (property.Name.Contains("Pumping"))
                                                {
                                                    StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Report, Message = "Reading pumping data" });
                                                }
                                                else
                                                {
                                                    StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Report, Message = $"Reading extra {property.Name.Replace(" Data", string.Empty)}." });
                                                }


                                                if (TryGetJsonResponseFromDevice($@"output_file {fileData}", out JsonElement JsonExtra))
                                                {
                                                    OffloadInfo.FileInfo.ExtraDataInfo extraData = new()
                                                    {
                                                        Description = property.Name,
                                                        Data = new()
                                                    };

                                                    // The block is attached before parsing, so a file in
                                                    // neither layout below still shows up as an empty
                                                    // block.
                                                    fileInfo.ExtraData.Add(extraData);

                                                    // First layout: the file holds an array under a key
                                                    // equal to the property name, each element an object
                                                    // that becomes one row with its values kept as plain
                                                    // strings.
                                                    if(TryGetJsonElement(JsonExtra, property.Name, out JsonElement JsonExtraData, SupressError: true))
                                                    {
                                                        foreach (JsonElement JsonRow in JsonExtraData.EnumerateArray())
                                                        {
                                                            List<OffloadInfo.FileInfo.EventDataInfo> data = new();

                                                            extraData.Data.Add(data);

                                                            foreach (JsonProperty JsonField in JsonRow.EnumerateObject())
                                                            {
                                                                data.Add(new()
                                                                {
                                                                    Description = JsonField.Name,
                                                                    Value = JsonField.Value.ToString()
                                                                });
                                                            }
                                                        }

                                                        // Skips the Procedures layout once the flat array
                                                        // layout was found.
                                                        continue;
                                                    }

                                                    // Second layout: procedures with operations,
                                                    // flattened like event details but without the
                                                    // "port" filter or the "Pump Operation" check, and
                                                    // all rows go into the one block named after the
                                                    // property.
                                                    if(TryGetJsonElement(JsonExtra, $"{JsonExtra.EnumerateObject().ElementAt(0).Name}.Procedures", out JsonElement JsonProcedures, true))
                                                    {
                                                        foreach(JsonElement JsonPumping in JsonProcedures.EnumerateArray())
                                                        {
                                                            // The procedure name is read here but not used in
                                                            // building the rows.
                                                            var procedureName = string.Empty;

                                                            if (TryGetJsonElement(JsonPumping, "Procedure Name", out JsonElement JsonProcedureName, SupressError: true))
                                                            {
                                                                procedureName = JsonProcedureName.ToString();
                                                            }

                                                            if (TryGetJsonElement(JsonPumping, "Operations", out JsonElement JsonPumpOperations, SupressError: true))
                                                            {
                                                                foreach (JsonElement JsonOperation in JsonPumpOperations.EnumerateArray())
                                                                {
                                                                    foreach (JsonProperty outerProperty in JsonOperation.EnumerateObject())
                                                                    {
                                                                        foreach (JsonProperty innerProperty in outerProperty.Value.EnumerateObject())
                                                                        {
                                                                            if (innerProperty.Value.ValueKind == JsonValueKind.Array)
                                                                            {
                                                                                foreach (JsonElement innerArrayProperty in innerProperty.Value.EnumerateArray())
                                                                                {
                                                                                    List<OffloadInfo.FileInfo.EventDataInfo> data = new();

                                                                                    extraData.Data.Add(data);

                                                                                    foreach (JsonProperty property1 in innerArrayProperty.EnumerateObject())
                                                                                    {
                                                                                        data.Add(new()
                                                                                        {
                                                                                            Description = property1.Name,
                                                                                            Value = Helper.ToCSVsafeString(property1.Value.ToString())
                                                                                        });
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
                                                
                                                continue;
                                            }

                                            // Inline procedures: object-valued fields become
                                            // EventData entries named "outer - inner", while
                                            // array-valued fields become ExtraData blocks.
                                            if (string.Compare(property.Name, "Procedures") == 0)
                                            {
                                                foreach (JsonElement JsonProcedure in property.Value.EnumerateArray())
                                                {
                                                    foreach (JsonProperty outerProperty in JsonProcedure.EnumerateObject())
                                                    {
                                                        if (outerProperty.Value.ValueKind == JsonValueKind.Object)
                                                        {
                                                            foreach (JsonProperty innerProperty in outerProperty.Value.EnumerateObject())
                                                            {
                                                                fileInfo.EventData.Add(new()
                                                                {
                                                                    Description = $"{outerProperty.Name} - {innerProperty.Name}",
                                                                    Value = Helper.ToCSVsafeString(innerProperty.Value.ToString())
                                                                });
                                                            }

                                                            continue;
                                                        }

                                                        if (outerProperty.Value.ValueKind == JsonValueKind.Array)
                                                        {
                                                            foreach (JsonElement innerArrayProperty in outerProperty.Value.EnumerateArray())
                                                            {
                                                                // Each property of each array element becomes its
                                                                // own single-row block named "procedure - property",
                                                                // with nested objects flattened one level into "name
                                                                // - subname" fields.
                                                                foreach (JsonProperty property1 in innerArrayProperty.EnumerateObject())
                                                                {
                                                                    // Takes the value of this procedure's "Procedure
                                                                    // Name" field for the block title.
                                                                    var procedureName = JsonProcedure.EnumerateObject().First(_F => string.Compare(_F.Name, "Procedure Name") == 0).Value.ToString();
                                                                    
                                                                    OffloadInfo.FileInfo.ExtraDataInfo extraData = new()
                                                                    {
                                                                        Description = $"{procedureName} - {property1.Name}",
                                                                        Data = new()
                                                                    };

                                                                    // Inserting at index 0 puts these blocks ahead of
                                                                    // the blocks added by the " Data" routes, and each
                                                                    // later one ahead of those inserted before it.
                                                                    fileInfo.ExtraData.Insert(0, extraData);

                                                                    List<OffloadInfo.FileInfo.EventDataInfo> data = new();

                                                                    extraData.Data.Add(data);

                                                                    foreach (JsonProperty property2 in property1.Value.EnumerateObject())
                                                                    {
                                                                        if (property2.Value.ValueKind == JsonValueKind.Object) {

                                                                            foreach (JsonProperty property3 in property2.Value.EnumerateObject())
                                                                            {
                                                                                data.Add(new()
                                                                                {
                                                                                    Description = $"{property2.Name} - {property3.Name}",
                                                                                    Value = Helper.ToCSVsafeString(property3.Value.ToString())
                                                                                });
                                                                            }

                                                                            continue;
                                                                        }
                                                                       
                                                                        data.Add(new()
                                                                        {
                                                                            Description = property2.Name,
                                                                            Value = Helper.ToCSVsafeString(property2.Value.ToString()),
                                                                        });
                                                                    }
                                                                }
                                                            }

                                                            continue;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Orders summary files by the number after the first underscore, so
                        // event_10_summary.json sorts after event_9_summary.json instead of after
                        // event_1_summary.json as a text sort would.
                        Offload.Files = Offload.Files.OrderBy(_O => Convert.ToInt32(_O.Name.Split('_')[1])).ToList();

                        // These four acronyms can route the result to an export; every other
                        // device and the no-export case set OffloadDirectory and raise OffloadRead
                        // with the ClientID.
                        if (DeviceDefinition.DeviceId.Acronym == "PPS" || DeviceDefinition.DeviceId.Acronym == "RAS" || DeviceDefinition.DeviceId.Acronym == "SUPR" || DeviceDefinition.DeviceId.Acronym == "ROCSI")
                        {
                            if(exportDetails is not null)
                            {
                                eventDetails = 0;

                                // Export type values are compared case-sensitively; "csv" raises
                                // the export with the device's CSV attributes as footer, blocks
                                // this thread for three seconds, then also raises OffloadRead.
                                if (exportDetails.Equals("csv"))
                                {
                                    Offload.OffloadDirectory = deploymentDataPath;

                                    ExportDetailsRead?.Invoke(this, new OffloadEventArgs() { Offload = Offload, ExportType = OffloadEventArgs.OffloadExportType.CSV, Footer = DeviceDefinition.AttributesCSV, ClientID = clientID });
                                    
                                    Thread.Sleep(3000);

                                    OffloadRead?.Invoke(this, new OffloadEventArgs() { Offload = Offload, ClientID = clientID});
                                }
                                else if (exportDetails.Equals("mrltest"))
                                {
                                    Offload.OffloadDirectory = deploymentDataPath;

                                    ExportDetailsRead?.Invoke(this, new OffloadEventArgs() { Offload = Offload, ExportType = OffloadEventArgs.OffloadExportType.MRLTEST});
                                }
                                else
                                {
                                    Offload.OffloadDirectory = deploymentDataPath;

                                    ExportDetailsRead?.Invoke(this, new OffloadEventArgs() { Offload = Offload, ExportType = OffloadEventArgs.OffloadExportType.JSON, ClientID = clientID});
                                }
                                
                                result = true;
                            }
                            else
                            {
                                Offload.OffloadDirectory = deploymentDataPath;
                                OffloadRead?.Invoke(this, new OffloadEventArgs() { Offload = Offload, ClientID = clientID });
                                result = true;
                            }
                        }
                        else
                        {
                            Offload.OffloadDirectory = deploymentDataPath;
                            OffloadRead?.Invoke(this, new OffloadEventArgs() { Offload = Offload, ClientID = clientID });
                            result = true;
                        }
                    }
                }
            }

            // Waits a tenth of a second before the closing status, on every path that reaches this
            // point, whether or not the read succeeded.
            Thread.Sleep(100);

            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.End });

            return result;
        }

        /// <summary>
        /// Builds the dataset picker list: a "Latest" entry for /deployment_data followed by
        /// archived runs, newest first. Returns true once the archive listing is processed or
        /// served from cache.
        /// </summary>
        public bool ReadOffloadDatasets(bool useCache = false)
        {
            var result = false;

            if (!useCache)
            {
                embOffloadDatasets = null;
            }

            // Resets the offload path to the live folder on every call, even a cached one, so a
            // dataset chosen earlier through SetOffloadPath is forgotten.
            OffloadDataPath = @"/deployment_data";

            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Start });
            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Report, Message = "Reading offload datasets." });

            if (embOffloadDatasets is not null)
            {
                // The cached path re-raises the previously built list without contacting the
                // device.
                Helper.Log($@"cache read - [dir r j /deployment_data_archive]");
                OffloadDatasetsRead?.Invoke(this, new OffloadDatasetsEventArgs() { Datasets = OffloadDatasets });
                result = true;
            }
            else
            {
                if (TryGetJsonResponseFromDevice("dir r j /deployment_data_archive", out JsonElement JsonDir))
                {
                    embOffloadDatasets = JsonDir;

                    OffloadDatasets = new OffloadDatasetsInfo()
                    {
                        Entries = new()
                    };

                    if (TryGetJsonElement(JsonDir, "Contents", out JsonElement JsonContents))
                    {
                        foreach (JsonElement JsonEntry in JsonContents.EnumerateArray())
                        {
                            if (TryGetJsonElement(JsonEntry, "Type", out JsonElement JsonType) && TryGetJsonElement(JsonEntry, "Name", out JsonElement JsonName))
                            {
                                string name = JsonName.ToString();
                                string type = JsonType.ToString();

                                if (string.Compare(type, "Sub-Directory", true) == 0)
                                {
                                    // An archive folder counts only when it lists more than two
                                    // entries and its name, after removing "archived_", parses
                                    // with the M-d-yyyy_H-m-s format; other folders are left out.
                                    if (TryGetJsonElement(JsonEntry, "Contents", out JsonElement JsonSubDirectoryContents) && (JsonSubDirectoryContents.EnumerateArray().Count() > 2) && TryParse(name.Replace("archived_", string.Empty), out DateTime date, "M-d-yyyy_H-m-s"))
                                    {
                                        // Counts event summaries inside the folder by the same
                                        // event_..._summary.json name rule that ReadOffload uses.
                                        var summaryCount = JsonSubDirectoryContents.EnumerateArray().Count(_C => (_C.GetProperty("Name").ToString().StartsWith("event_") && _C.GetProperty("Name").ToString().EndsWith("_summary.json")));
                                        // A count of one or zero gives "event", more gives
                                        // "events".
                                        var eventN = summaryCount > 1 ? "events" : "event";

                                        OffloadDatasets.Entries.Add(new OffloadDatasetsInfo.EntriesInfo
                                        {
                                            Description = $" {date.ToString("MMM/dd/yyyy-HH:mm:ss")} [{summaryCount} {eventN}]",
                                            Path = $"/deployment_data_archive/{name}",
                                            Date = date,
                                        });
                                    }
                                }
                            }
                        }

                        // Newest archive first; the sort runs before the live entry is added so
                        // that entry cannot be moved.
                        OffloadDatasets.Entries = OffloadDatasets.Entries.OrderByDescending(_O => _O.Date).ToList();

                        // A second device call counts summaries in the live folder; if it fails,
                        // no "Latest" entry is added but the list is still raised and the result
                        // stays true.
                        if (TryGetJsonResponseFromDevice("dir r j /deployment_data", out JsonElement JsonDeployment) && TryGetJsonElement(JsonDeployment, "Contents", out JsonElement JsonDeploymentContents))
                        {
                            var summaryCount = JsonDeploymentContents.EnumerateArray().Count(_C => (_C.GetProperty("Name").ToString().StartsWith("event_") && _C.GetProperty("Name").ToString().EndsWith("_summary.json")));

                            // Zero gives "no events", one gives "1 event", and 4 gives "4 events".
                            var eventN = summaryCount switch
                            {
                                0 => "no events",
                                1 => "1 event",
                                _ => $"{summaryCount} events"
                            };

                            // Inserted at index 0 with DateTime.MinValue, so the live folder
                            // always heads the list regardless of dates.
                            OffloadDatasets.Entries.Insert(0, new OffloadDatasetsInfo.EntriesInfo()
                            {
                                Description = $"Latest [{eventN}]",
                                Path = "/deployment_data",
                                Date = DateTime.MinValue
                            });
                        }

                        OffloadDatasetsRead?.Invoke(this, new OffloadDatasetsEventArgs() { Datasets = OffloadDatasets });

                        result = true;
                    }
                }
            }
            
            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.End });

            return result;
        }

        /// <summary>
        /// Points later reads at the given folder and starts a full read with the cache disabled,
        /// which raises the usual offload events.
        /// </summary>
        public void SetOffloadPath(string OffloadPath)
        {
            OffloadDataPath = OffloadPath;
            ReadOffload(false);
        }

        /// <summary>
        /// Re-raises the current Offload for an export without reading the device; CSV exports get
        /// the device's CSV attributes as footer and every other type the JSON attributes.
        /// </summary>
        public void ReadOffloadExport(string ClientID, OffloadEventArgs.OffloadExportType ExportType)
        {
            OffloadExportRead?.Invoke(this, new OffloadEventArgs() { Offload = Offload, ClientID = ClientID, ExportType = ExportType, Footer = ( ExportType == OffloadEventArgs.OffloadExportType.CSV ? DeviceDefinition.AttributesCSV : DeviceDefinition.AttributesJSON )});
        }

        #region Terminal

        /// <summary>
        /// Polling is switched off atomically before the port is locked for the terminal;
        /// TerminalStop undoes these in mirrored order, so keep the two sequences matched.
        /// </summary>
        public void TerminalStart()
        {
            Interlocked.Exchange(ref _AllowPolling, 0);

            Serial.LockTerminal();

            // Waits one second after locking before the first send.
            Thread.Sleep(1000);
            
            // Sends a single carriage return to the device once the terminal is open.
            TerminalSend("\x0D");

            Helper.Log("terminal start.");
        }
        /// <summary>
        /// Unlocks the port first and only then re-enables polling, the reverse of TerminalStart.
        /// </summary>
        public void TerminalStop()
        {
            Serial.UnlockTerminal();

            Helper.Log("terminal stop.");
            
            Interlocked.Exchange(ref _AllowPolling, 1);
        }
        /// <summary>
        /// Passes the text to the serial helper unchanged; no line ending is appended.
        /// </summary>
        public void TerminalSend(string Message)
        {
            Serial.TerminalSend(Message);
        }

        void Serial_TerminalDataReceived(object sender, SerialHelper.TerminalEventArgs e)
        {
            // Removes every occurrence of the one-character strings for bytes 0x02 and 0x03
            // anywhere in the message, not just at its ends, before passing the text on.
            var _M = e.Message.Replace(Encoding.UTF8.GetString(new byte[] { 0x02 }), string.Empty).Replace(Encoding.UTF8.GetString(new byte[] { 0x03 }), string.Empty);

            TerminalDataReceived?.Invoke(this, new TerminalEventArgs()
            {
                Message = _M
            });
        }

        /// <summary>
        /// Translates the serial helper's plug state into this class's own event type; any state
        /// other than Plugged or Unplugged is reported as Unplugged.
        /// </summary>
        void Serial_PluggedStateChanged(object sender, SerialHelper.PluggedStateEventArgs e)
        {
            //. plugged/unplugged
            SerialPortPluggedStateEventArgs.States _PluggedState = e.State switch
            {
                SerialHelper.PluggedStateEventArgs.States.Plugged => SerialPortPluggedStateEventArgs.States.Plugged,
                SerialHelper.PluggedStateEventArgs.States.Unplugged => SerialPortPluggedStateEventArgs.States.Unplugged,
                _ => SerialPortPluggedStateEventArgs.States.Unplugged
            };

            // The port name is logged but not included in the raised event.
            Helper.Log($@"serial port state changed - [{ e.Port }] - [{ _PluggedState }].");

            this.SerialPortPluggedStateChanged?.Invoke(this, new SerialPortPluggedStateEventArgs()
            {
                State = _PluggedState
            });
        }

        #endregion
    }    
}
