/*
 * Holds the data shapes InstrumentHandler passes around for offloads, motion, pumps, status and
 * event notices, and turns offloaded event files into export formats. OffloadInfo keeps a list of
 * files. Each file has a flat list of event description/value pairs plus named extra series made
 * of rows. ConvertUnits rewrites those values in place. GetMergedJson and GetExportCSVs then read
 * the same objects to build either one indented JSON document or a set of CSV texts keyed by file
 * name. The other classes are property bags, most deriving from Info or EventArgs; their status
 * enums number members in declaration order unless values are set explicitly.
 */
using Host;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Host
{
    /// <summary>
    /// Structures
    /// </summary>
    public partial class InstrumentHandler
    {
        #region Offline_Offload
        public partial class OffloadInfo : Info
        {
            /// <summary>
            /// Builds one JSON document from all offloaded files. Each file becomes a
            /// runtime-generated object whose properties are its event descriptions, plus an
            /// "extra" property holding its extra series. With IncludeHeaders false the header
            /// lists are set to null, and because null values are ignored they drop out of the
            /// output entirely. With no files, Events is an empty array and no Header key appears.
            /// </summary>
            public string GetMergedJson(bool IncludeHeaders)
            {
                // Set only from the first file, so the header reflects that file's event
                // descriptions; later files never change it.
                object HeaderObject = null;
                var ListOfEventObjects = new List<object>();

                // Loop for each event file and rebuild it in json format
                for (int i = 0; i < Files.Count; i++)
                {
                    // Each event description becomes a property name and the value's runtime type
                    // becomes its type. Value is a string, so every property is typed string. A
                    // null Value throws here before any object is built.
                    var props = Files[i].EventData.Select(_S => new System.Linq.Dynamic.Core.DynamicProperty(_S.Description, _S.Value.GetType())).ToList();

                    // The "extra" property is declared after the event properties so the extra
                    // series can be attached to the same object once they are built.
                    props.Add(new System.Linq.Dynamic.Core.DynamicProperty("extra", typeof(List<object>)));

                    // A type is requested from DynamicClassFactory for every file and instantiated
                    // through Activator, so values can then be set by property name.
                    var EventObject = (DynamicClass)Activator.CreateInstance(DynamicClassFactory.CreateType(props));

                    // grab the headers
                    if (i == 0)
                    {
                        // Header entries leave out the "extra" property and pad each name to 25
                        // characters. Every space, including any inside the name, then becomes
                        // &nbsp; so the padding survives in HTML. For example, "Flow" becomes
                        // "Flow" followed by 21 &nbsp; entities.
                        HeaderObject = props.Where(_R => String.Compare(_R.Name, "extra") != 0).Select(_S => new
                        {
                            Name = _S.Name,
                            Description = _S.Name.PadRight(25, ' ').Replace(" ", "&nbsp;"),
                            IsEventData = true
                        }).ToList();
                    }

                    // loop over the event data to set property values
                    foreach (var Data in Files[i].EventData)
                    {
                        // Values are the strings held in the file objects, so any rewriting done
                        // earlier by ConvertUnits shows up here.
                        EventObject.SetDynamicPropertyValue(Data.Description, Data.Value);
                    }

                    // Gathers one entry per extra series of this file; the list becomes the value
                    // of the "extra" property.
                    var ListOfExtra = new List<object>();

                    // Extra data series foreach
                    foreach (var Extra in Files[i].ExtraData)
                    {
                        // Header for this series, taken from its first row only; it stays null
                        // when the series has no rows.
                        object ExtraHeaderObject = null;
                        var ListOfExtraObjects = new List<object>();

                        // Each row gets its own generated type built from that row's own
                        // descriptions. Rows within one series can therefore carry different
                        // columns, although only the first row's columns are reported as the
                        // header.
                        for (int e = 0; e < Extra.Data.Count; e++)
                        {
                            // Unlike the event type, a row type gets no "extra" member.
                            var extraProps = Extra.Data[e].Select(_S => new System.Linq.Dynamic.Core.DynamicProperty(_S.Description, _S.Value.GetType())).ToArray();
                            var ExtraObject = (DynamicClass)Activator.CreateInstance(DynamicClassFactory.CreateType(extraProps));

                            // grab the headers
                            if (e == 0)
                            {
                                // Same padding and &nbsp; replacement as the event header, and
                                // IsEventData is set to true here as well.
                                ExtraHeaderObject = extraProps.Select(_S => new
                                {
                                    Name = _S.Name,
                                    Description = _S.Name.PadRight(25, ' ').Replace(" ", "&nbsp;"),
                                    IsEventData = true
                                }).ToList();
                            }

                            // loop over the extra data to set property values
                            foreach (var Data in Extra.Data[e])
                            {
                                ExtraObject.SetDynamicPropertyValue(Data.Description, Data.Value);
                            }

                            ListOfExtraObjects.Add(ExtraObject);
                        }

                        // Each series is wrapped with its description as Title. ExtraHeaderObject
                        // is nulled when headers are not wanted and is then dropped by the
                        // serializer.
                        ListOfExtra.Add(new
                        {
                            Title = Extra.Description,
                            ExtraHeaderObject = (IncludeHeaders ? ExtraHeaderObject : null),
                            Data = ListOfExtraObjects.ToList()
                        });
                    }

                    // Attached only after every series of the file is built; the property was
                    // declared as List<object>, matching ListOfExtra.
                    EventObject.SetDynamicPropertyValue("extra", ListOfExtra);

                    ListOfEventObjects.Add(EventObject);
                }

                // Log is copied with ToList when present and stays null otherwise, in which case
                // the Log key is omitted. Info and OffloadDirectory are passed through unchanged.
                var Obj = new
                {
                    Header = (IncludeHeaders ? HeaderObject : null),
                    Events = ListOfEventObjects.ToList(),
                    Log = Log?.ToList(),
                    Info = Info,
                    FilePath = OffloadDirectory
                };

                // IgnoreNullValues drops null-valued properties, such as both header fields when
                // IncludeHeaders is false; WriteIndented gives multi-line output.
                var ser = new JsonSerializerOptions
                {
                    IgnoreNullValues = true,
                    WriteIndented = true
                };

                // Enum values anywhere in the graph are written by name instead of by number.
                ser.Converters.Add(new JsonStringEnumConverter());

                // Members typed object or List<object> are written using their runtime types,
                // which is how the generated event and row properties reach the JSON.
                return JsonSerializer.Serialize(Obj, ser);
            }

            /// <summary>
            /// Produces CSV texts keyed by file name. There is one summary with a row per file, one
            /// CSV per kept extra series with a row per data row, and one log. Values are joined
            /// with commas as stored, without quoting; only log messages are escaped. Summary and
            /// series headers come from the first file, so later files need the same descriptions
            /// in the same order for their columns to line up.
            /// </summary>
            public Dictionary<string, string> GetExportCSVs()
            {
                string sep = ",";
                var CSVsummary = new StringBuilder();
                // Keyed by series description; a series gets a builder only when it is met in the
                // first file.
                var CSVsDictionary = new Dictionary<string, StringBuilder>();

                // Reconstruct the summary CSV by grouping all individual summaries into one summary
                for (int i = 0; i < Files.Count; i++)
                {
                    if (i == 0)
                    {
                        // The column header is written once, from the first file's event
                        // descriptions.
                        CSVsummary.AppendLine(String.Join(sep, Files[i].EventData.Select(_S => _S.Description)));
                    }

                    // One summary row per file, in Files order, holding the values exactly as
                    // stored.
                    CSVsummary.AppendLine(String.Join(sep, Files[i].EventData.Select(_S => _S.Value)));

                    for (int s = 0; s < Files[i].ExtraData.Count; s++)
                    {
                        // For PPS or RAS, a series is skipped when its description contains Flush,
                        // Port, Valve or Calibrating Pump Details. Both tests are negated and
                        // joined with ||, so a series is kept unless the device and the
                        // description both match. Acronym and description matching are
                        // case-sensitive.
                        if (!(DeviceDefinition.DeviceId.Acronym.Equals("PPS") || DeviceDefinition.DeviceId.Acronym.Equals("RAS")) ||
                            !(Files[i].ExtraData[s].Description.Contains("Flush") || Files[i].ExtraData[s].Description.Contains("Port") || Files[i].ExtraData[s].Description.Contains("Valve") || Files[i].ExtraData[s].Description.Contains("Calibrating Pump Details")))
                        {
                            // For SUPR, series mentioning Flush, Port or Valve are skipped, while
                            // Calibrating Pump Details is kept for this device.
                            if (!(DeviceDefinition.DeviceId.Acronym.Equals("SUPR") && (Files[i].ExtraData[s].Description.Contains("Flush") || Files[i].ExtraData[s].Description.Contains("Port") || Files[i].ExtraData[s].Description.Contains("Valve"))))
                            {
                                // For ROCSI, in either of the two casings checked, series
                                // mentioning Flush or Cartridge are skipped.
                                if (!((DeviceDefinition.DeviceId.Acronym.Equals("ROCSI") || DeviceDefinition.DeviceId.Acronym.Equals("RoCSI")) && (Files[i].ExtraData[s].Description.Contains("Flush") || Files[i].ExtraData[s].Description.Contains("Cartridge"))))
                                {
                                    // Builders are created only while reading the first file. A
                                    // kept series that first appears in a later file has no entry,
                                    // and the indexer below throws KeyNotFoundException. A
                                    // description repeated within the first file makes Add throw.
                                    if (i == 0)
                                    {
                                        CSVsDictionary.Add(Files[i].ExtraData[s].Description, new StringBuilder());
                                        // The header row is "Event" followed by the descriptions
                                        // of the series' first row. The first file must therefore
                                        // have at least one row in every kept series, or Data[0]
                                        // throws.
                                        CSVsDictionary[Files[i].ExtraData[s].Description].AppendLine("Event," + String.Join(sep, Files[i].ExtraData[s].Data[0].Select(_S => _S.Description)));
                                    }

                                    for (int e = 0; e < Files[i].ExtraData[s].Data.Count; e++)
                                    {
                                        // Each row is prefixed with an event label cut from the
                                        // file name by removing "_summary.json", then "event",
                                        // then every underscore. For example,
                                        // "event_12_summary.json" becomes "event_12", then "_12",
                                        // then "12".
                                        CSVsDictionary[Files[i].ExtraData[s].Description].AppendLine(Files[i].Name.Replace("_summary.json", String.Empty).Replace("event", String.Empty).Replace("_", String.Empty) + "," + String.Join(sep, Files[i].ExtraData[s].Data[e].Select(_S => _S.Value)));
                                    }
                                }
                            }
                        }
                    }
                }

                var Ret = new Dictionary<string, string>();
                // Every output name is the CSV's kind, a space, the device serial number and
                // ".csv". A series described as "Summary" or "Log" would produce a key already
                // used and make Add throw.
                Ret.Add("Summary " + DeviceDefinition.DeviceId.SerialNumber + ".csv", CSVsummary.ToString());

                foreach (var Csv in CSVsDictionary)
                {
                    Ret.Add(Csv.Key + " " + DeviceDefinition.DeviceId.SerialNumber + ".csv", Csv.Value.ToString());
                }

                var CSVlog = new StringBuilder();

                // Unlike GetMergedJson, which tolerates a null Log, this loop needs Log to be
                // non-null.
                CSVlog.AppendLine("Source,Type,Message,Time");
                foreach (var L in Log)
                {
                    // Only the message is quoted, with embedded quotes doubled, so commas inside a
                    // message stay in one field. The time uses a 24-hour clock, and "/" in the
                    // format is replaced by the current culture's date separator.
                    CSVlog.AppendLine(String.Join(",", new string[]
                    {
                        (L.IsPrep ? "Prep" : "Deployment"),
                        L.MessageType.ToString(),
                        $"\"{L.Message.Replace("\"", "\"\"")}\"",
                        L.Time.ToString("M/d/yyyy HH:mm:ss")
                    }));
                }

                Ret.Add("Log " + DeviceDefinition.DeviceId.SerialNumber + ".csv", CSVlog.ToString());

                return Ret;
            }

            /// <summary>
            /// Rewrites one value in place when its lower-cased description contains a volume or
            /// time keyword. The volume check runs first, and the time check then sees its result.
            /// A description matching both, such as one holding "flow" and "duration", therefore
            /// gets the time format applied to the already scaled number. Values that do not parse
            /// as invariant-culture numbers are left unchanged, because conversion errors are
            /// caught.
            /// </summary>
            void ConvertDataValueIfNeeded(OffloadInfo.FileInfo.EventDataInfo _EventData, double VolumeFactor, double TimeFactor)
            {
                // Keywords match as substrings, so "Flow Rate" and "Sample Volume" both count.
                string[] volumeCaps = { "volume", "flow" };
                string[] timeCaps = { "duration", "elapsed", "time limit" };

                foreach (var v in volumeCaps)
                {
                    if (_EventData.Description.ToLower().Contains(v))
                    {
                        try
                        {
                            var dbl = Convert.ToDouble(_EventData.Value, System.Globalization.CultureInfo.InvariantCulture);
                            // The number is scaled, rounded to two decimals and written with two
                            // fixed decimals; for example, "10" with factor 0.5 becomes "5.00".
                            // Input is read with the invariant culture, but output uses the
                            // current culture's decimal separator.
                            _EventData.Value = Math.Round(dbl * VolumeFactor, 2).ToString("0.00");
                        }
                        catch
                        {
                            // leave value unchanged
                        }
                        // Stops at the first matching keyword, so a description such as "Volume
                        // Flow" is scaled once, not twice.
                        break;
                    }
                }

                foreach (var t in timeCaps)
                {
                    if (_EventData.Description.ToLower().Contains(t))
                    {
                        try
                        {
                            // The stored value is read as seconds and becomes
                            // hours:minutes:seconds, with hours taken from TotalHours so they do
                            // not wrap at 24. For example, 3725 gives 01:02:05 and 90000 gives
                            // 25:00:00. Fractional seconds are dropped.
                            TimeSpan span = TimeSpan.FromSeconds(Convert.ToDouble(_EventData.Value, System.Globalization.CultureInfo.InvariantCulture));
                            int hrs = Convert.ToInt32(Math.Truncate(span.TotalHours));
                            int mins = span.Minutes;
                            int secs = span.Seconds;
                            _EventData.Value = String.Format("{0:00}:{1:00}:{2:00}", hrs, mins, secs);
                        }
                        catch
                        {
                            // leave value unchanged
                        }
                        break;
                    }
                }
            }

            /// <summary>
            /// Walks every event value and every cell of every extra series in every file,
            /// converting each in place. Calling it twice scales volume values twice, while time
            /// values already in hh:mm:ss form no longer parse and stay as they are. The export
            /// methods read these same objects, so it must run before them for the converted values
            /// to appear.
            /// </summary>
            public void ConvertUnits(double VolumeFactor, double TimeFactor)
            {
                for (int i = 0; i < Files.Count; i++)
                {
                    foreach (var item in Files[i].EventData)
                    {
                        ConvertDataValueIfNeeded(item, VolumeFactor, TimeFactor);

                    }

                    foreach (var item in Files[i].ExtraData)
                    {
                        for (int e = 0; e < item.Data.Count; e++)
                        {
                            foreach (var data in item.Data[e])
                            {
                                ConvertDataValueIfNeeded(data, VolumeFactor, TimeFactor);
                            }
                        }
                    }
                }
            }

            // Nested Sub Classes
            public class FileInfo
            {
                /// <summary>
                /// Also the source of the event label in GetExportCSVs, where "_summary.json",
                /// "event" and underscores are stripped from it.
                /// </summary>
                public string Name { get; set; }
                public long Size { get; set; }
                public DateTime Date { get; set; }
                /// <summary>
                /// Descriptions here become property names in GetMergedJson and column names in the
                /// summary CSV.
                /// </summary>
                public List<EventDataInfo> EventData { get; set; }
                public List<ExtraDataInfo> ExtraData { get; set; }

                public class EventDataInfo
                {
                    public string Description { get; set; }
                    /// <summary>
                    /// Held as text; ConvertUnits replaces it with a formatted string.
                    /// </summary>
                    public string Value { get; set; }
                }

                public class ExtraDataInfo
                {
                    public string Description { get; set; }
                    /// <summary>
                    /// Rows of the series, each a list of description/value cells; the first row's
                    /// descriptions serve as the series header in both export methods.
                    /// </summary>
                    public List<List<EventDataInfo>> Data { get; set; }
                }
            }
        }

        public class OffloadDatasetsInfo : Info
        {
            public List<EntriesInfo> Entries { get; set; }

            public class EntriesInfo
            {
                public string Description { get; set; }
                public string Path { get; set; }
                public DateTime Date { get; set; }
            }
        }
        #endregion

        #region Rotator
        public class RotatorMovementInfo : Info
        {
            /// <summary>
            /// Members are numbered 0 to 7 in declaration order, so inserting one shifts the
            /// numeric value of every later member.
            /// </summary>
            public enum Status
            {
                Starting = 0,
                Started,
                CancelRequested,
                Canceled,
                HaltRequested,
                Halted,
                CompletedSuccessfully,
                CompletedUnsuccessfully
            }

            public Status MovementStatus { get; set; }
        }

        public class RotatorStatusInfo : Info
        {
            /// <summary>
            /// Values are set explicitly, so Reverse is 0 and Forward is 1 whatever the declaration
            /// order; an unset Direction reads as Reverse.
            /// </summary>
            public enum Directions
            {
                Forward = 1,
                Reverse = 0,
                Stationary = 2
            }

            public string Status { get; set; }
            public int Progress { get; set; }
            public int TotalProgress { get; set; }
            public double Port { get; set; }
            public int LastKnownPort { get; set; }
            public int TotalSteps { get; set; }
            public Directions Direction { get; set; }
            public int Window { get; set; }
            public int Wall { get; set; }
            public float Switch { get; set; }
            public int AbsPosition { get; set; }
            public double VDC { get; set; }
            public double MotorMA { get; set; }
            public DateTime Time { get; set; }
        }
        #endregion

        #region System_Flush
        public class SystemFlushInfo : Info
        {
            /// <summary>
            /// Lacks the Starting, Started and HaltRequested states of the movement enums, so
            /// Flushing is 0 and CompletedUnsuccessfully is 5.
            /// </summary>
            public enum Status
            {
                Flushing = 0,
                CancelRequested,
                Canceled,
                Halted,
                CompletedSuccessfully,
                CompletedUnsuccessfully
            }

            public Status SystemFlushStatus { get; set; }
        }
        #endregion

        #region Valve
        public class ValveMovementInfo : Info
        {
            public enum Status
            {
                Starting = 0,
                Started,
                CancelRequested,
                Canceled,
                HaltRequested,
                Halted,
                CompletedSuccessfully,
                CompletedUnsuccessfully
            }

            public Status MovementStatus { get; set; }
        }
        #endregion

        #region Roving_CSI
        public class CartridgeHandlerMovementInfo : Info
        {
            /// <summary>
            /// Same eight states and numbers as RotatorMovementInfo.Status, but a separate type, so
            /// passing a value between them needs a conversion by number or name.
            /// </summary>
            public enum Status
            {
                Starting = 0,
                Started,
                CancelRequested,
                Canceled,
                HaltRequested,
                Halted,
                CompletedSuccessfully,
                CompletedUnsuccessfully
            }

            public Status MovementStatus { get; set; }
        }
        #endregion

        #region Selector_Valve
        public class SelectorValveMovementInfo : Info
        {
            public enum Status
            {
                Starting = 0,
                Started,
                CancelRequested,
                Canceled,
                HaltRequested,
                Halted,
                CompletedSuccessfully,
                CompletedUnsuccessfully
            }

            public Status MovementStatus { get; set; }
        }
        #endregion

        #region Fixative_Reservoir
        public class FixativeStatusInfo : Info
        {
            public string Configuration { get; set; }
            public float FixativeAvailable { get; set; }
            public string Status { get; set; }
        }
        #endregion

        #region Antifouling_Reservoir
        public class AntifoulingStatusInfo : Info
        {
            public string Configuration { get; set; }
            public float AntifoulingAvailable { get; set; }
        }
        #endregion

        #region System_Flush
        public class SystemFlushStatusInfo : Info
        {
            public string Status { get; set; }
            public int Progress { get; set; }
            public double Port { get; set; }
            public DateTime Time { get; set; }
        }
        #endregion

        #region Valve
        public class ValveStatusInfo : Info
        {
            /// <summary>
            /// Same explicit numbering as the rotator directions; an unset Direction reads as
            /// Reverse.
            /// </summary>
            public enum Directions
            {
                Forward = 1,
                Reverse = 0,
                Stationary = 2
            }

            public string Status { get; set; }
            public int Progress { get; set; }
            public int TotalProgress { get; set; }
            public int DestinationPort { get; set; }
            public int StartingPort { get; set; }
            public double Port { get; set; }
            public int LastKnownPort { get; set; }
            public int TotalSteps { get; set; }
            public Directions Direction { get; set; }
            public int Window { get; set; }
            public int Wall { get; set; }
            public float Switch { get; set; }
            public int AbsPosition { get; set; }
            public double VDC { get; set; }
            public double MotorMA { get; set; }
            public DateTime Time { get; set; }
            public double AbsEncoderDegrees { get; set; }
            public double EncoderDegrees { get; set; }
        }
        #endregion

        #region Roving_CSI
        /// <summary>
        /// Nearly every member is nullable, so a missing reading stays null rather than zero;
        /// Stationary is the exception and reads false when not set.
        /// </summary>
        public class CartridgeHandlerStatusInfo : Info
        {
            public double? ElapsedSeconds { get; set; }
            public double? MilliAmps { get; set; }
            public int? Cartridge { get; set; }
            public bool? PositionKnown { get; set; }
            public List<string>? Status_Messages { get; set; }
            public List<string>? Status_Warnings { get; set; }
            public List<string>? Status_Errors { get; set; }
            public bool Stationary { get; set; }
            public string? SampleInjectorState { get; set; }
            public int? SampleInjectorHall { get; set; }
            public int? SampleInjectorDrive { get; set; }
            public bool? SampleInjectorFault { get; set; }
            public bool? SampleInjectorCalibrated { get; set; }
            public string? StabilizerInjectorState { get; set; }
            public int? StabilizerInjectorHall { get; set; }
            public int? StabilizerInjectorDrive { get; set; }
            public bool? StabilizerInjectorFault { get; set; }
            public bool? StabilizerInjectorCalibrated { get; set; }
            public string? GenevaWheelState { get; set; }
            public int? GenevaWheelHall { get; set; }
            public int? GenevaWheelDrive { get; set; }
            public bool? GenevaWheelFault { get; set; }
            public bool? GenevaWheelCalibrated { get; set; }
        }
        public class CartridgeHandlerParametersInfo : Info
        {
            /// <summary>
            /// All nullable, so a parameter that was never supplied is null rather than 0.
            /// </summary>
            public int? NumberOfCartridges { get; set; }
            public int? SampleInjectorEngagedHallValue { get; set; }
            public int? SampleInjectorDisengagedHallValue { get; set; }
            public int? StabilizerInjectorEngagedHallValue { get; set; }
            public int? StabilizerInjectorDisengagedHallValue { get; set; }
            public int? GenevaWheelEngagedHallValue { get; set; }
            public int? GenevaWheelDisengagedHallValue { get; set; }
        }
        #endregion

        #region Selector_Valve
        public class SelectorValveStatusInfo : Info
        {
            public string Status { get; set; }
            public double Port { get; set; }
            public int AbsPosition { get; set; }
            public double VDC { get; set; }
            public double MotorMA { get; set; }
            public DateTime Time { get; set; }
            public double EncoderDegrees { get; set; }
        }
        #endregion

        #region Pump
        public class PressureStatusInfo : Info
        {
            public double dpsi { get; set; }
            public double mv { get; set; }
        }

        /// <summary>
        /// The nullable members can be absent from a reading. pumpNumber, flow, volume, vdc,
        /// system_mA, motorAvg_mA, highestMotor_mA, rpm and drive are plain doubles and read 0 when
        /// not set.
        /// </summary>
        public class PumpStatusInfo : Info
        {
            public double pumpNumber { get; set; }
            public List<string> status { get; set; }
            public DateTime time { get; set; }
            public double? elapsedTime { get; set; }
            public double flow { get; set; }
            public double? flowEst { get; set; }
            public double? lowestFlow { get; set; }
            public double volume { get; set; }
            public string volumeDataSource { get; set; }
            public double? volumeEst { get; set; }
            public double? fmFlow { get; set; }
            public double? fmVolume { get; set; }
            public double? fmCount { get; set; }
            public double? fmHz { get; set; }
            public double? mmCount { get; set; }
            public double? mmFlow { get; set; }
            public double vdc { get; set; }
            public double? lowestVdc { get; set; }
            public double system_mA { get; set; }
            public double? systemW { get; set; }
            public double? motor_mA { get; set; }
            public double motorAvg_mA { get; set; }
            public double highestMotor_mA { get; set; }
            public double? hallCount { get; set; }
            public double? hallHz { get; set; }
            public double rpm { get; set; }
            public double drive { get; set; }
            public double? drivePct { get; set; }
            public double? dpsi { get; set; }
            public string dpsiDataSource { get; set; }
            public double? dpsiEst { get; set; }
            public double? dpsiSensor { get; set; }
            public double? dpsiSetra { get; set; }
        }

        public class PumpParamsInfo : Info
        {
            public int pump { get; set; }
            public List<PumpParameterProperties> Parameters { get; set; }

            public class PumpParameterProperties
            {
                public string Name { get; set; }
                public CurrentDefaultMinMaxValues Properties { get; set; }
            }
        }
        #endregion

        #region Generic
        public class SerialNumberInfo : Info
        {
            public string Password { get; set; }
            public string SerialNumber { get; set; }

            public bool ChangedSuccessfully { get; set; }
        }

        public class PrepForShippingInfo : Info
        {
            public bool PreppedSuccessfully { get; set; }
            public string PrepMessage { get; set; }
        }

        public class ManualPumpOperationLogInfo : Info
        {
            public string CSV_Output { get; set; }
        }
        #endregion

        #region Progress/Status
        /// <summary>
        /// Unlike its neighbours, this does not derive from Info; the CRC is held as a string.
        /// </summary>
        public class HeaderInfo
        {
            public string Name { get; set; }
            public long Size { get; set; }
            public string CRC { get; set; }
        }

        public class TriggerStatusInfo : Info
        {
            /// <summary>
            /// Unknown is 0, so a new TriggerStatusInfo reports Unknown until State is assigned.
            /// </summary>
            public enum States
            {
                Unknown = 0,
                Testing,
                Success,
                Fail
            }

            public string? Message { get; set; }
            public int TimeLeft { get; set; }
            public States State { get; set; }
        }
        #endregion

        #region EventArgs
        public class DeviceDefinitionEventArgs : EventArgs
        {
            public DeviceDefinitionInfo DeviceDefinition { get; set; }
        }

        public class TimeEventArgs : EventArgs
        {
            public DateTime DeviceTime { get; set; }
        }

        public class ConnectionTypeEventArgs : EventArgs
        {
            public ConnectionTypeInfo Connection { get; set; }
        }

        public class InitLogEventArgs : EventArgs
        {
            public SystemInitInfo? SystemInitLog { get; set; }
        }

        public class SystemTestDataEventArgs : EventArgs
        {
            public SystemTestDataInfo? SystemTestData { get; set; }
        }

        public class DeploymentEventArgs : EventArgs
        {
            public bool DeploymentParametersOnly { get; set; }
            public DeploymentInfo? Deployment { get; set; }
            public DeploymentEventsInfo Events { get; set; }
        }

        public class DeploymentStatusEventArgs : EventArgs
        {
            public DeploymentStatusInfo Status { get; set; }
            public DeploymentStatusInfo.DeploymentStatus LastStatus { get; set; }
            /// <summary>
            /// Computed on every read by comparing the current status with LastStatus; Status must
            /// be set first, or reading this throws NullReferenceException.
            /// </summary>
            public bool StatusHasChanged { get { return Status.Status != LastStatus; } }
            public bool IsPolling { get; set; }
            public bool IsRefresh { get; set; }
        }

        /// <summary>
        /// Result from a generic adaptive program.
        /// Contains the (possibly updated) event parameters as a normalised JSON string
        /// and a success flag the program can use to signal that processing was skipped
        /// (for example because the deployment is not actively running).
        /// </summary>
        public class AdaptiveProgramResult
        {
            /// <summary>
            /// A result that is never filled in reads as unsuccessful, with empty JSON and empty
            /// error text.
            /// </summary>
            public bool Success { get; set; } = false;
            public string UpdatedParamsJson { get; set; } = "";
            public string ErrorMessage { get; set; } = "";
        }

        /// <summary>
        /// Fired when a generic adaptive program updates the event parameters.
        /// </summary>
        public class AdaptiveDeploymentEventParamsUpdatedEventArgs : EventArgs
        {
            /// <summary>
            /// Updated normalised JSON of the event parameters dictionary for the current deployment.
            /// Empty string when the program does not apply.
            /// </summary>
            public string AdaptiveEventParameters { get; set; } = "";
        }

        public class RecoveryReleaseEventArgs : EventArgs
        {
            public RecoveryReleaseInfo Release { get; set; }
        }

        public class DeploymentBeginEventArgs : EventArgs
        {
            public string Response { get; set; }
        }

        public class DeploymentEndEventArgs : EventArgs
        {
            public string Response { get; set; }
        }

        public class SystemStatusEventArgs : EventArgs
        {
            public SystemStatusInfo Status { get; set; }
        }

        public class Seabird39EventArgs : EventArgs
        {
            public string Mode { get; set; }
            public SystemStatusInfo Status { get; set; }
        }

        public class Seabird39PressureOffsetEventArgs : EventArgs
        {
            public double PressureOffset { get; set; }
        }

        public class VersionEventArgs : EventArgs
        {
            public VersionInfo Version { get; set; }
        }

        public partial class CardItemEventArgs : EventArgs
        {
            public string ClientId { get; set; }
            public bool DirsOnly { get; set; }
            public CardItemInfo CardItem { get; set; }
            public long UsedSize { get; set; }
        }
        #endregion
    }
}
