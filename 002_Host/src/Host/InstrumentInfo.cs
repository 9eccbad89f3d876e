/*
 * Holds the data records that InstrumentHandler and its callers pass around about an instrument:
 * device identity and features, deployment settings and live status, recovery release, a card file
 * tree, event files, system status and versions. Most types derive from Info and are plain
 * property bags shaped for System.Text.Json. DeviceDefinitionInfo can write its identity and
 * feature lists to JSON and read them back. Its equality test compares identity properties by
 * reflection and compares features in both directions. CardItemInfo resolves slash-separated paths
 * through its child tree, and Info.DoubleConverter carries NaN through JSON as a string.
 */
using Microsoft.Win32;
using MimeKit;
using NPOI.XWPF.UserModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using static Host.InstrumentHandler;
using static Host.InstrumentHandler.Info;
using static Host.InstrumentHandler.SupportedInfo;

namespace Host
{
    public partial class InstrumentHandler
    {
        public partial class Info
        {
            /// <summary>
            /// JSON has no NaN literal, so this converter writes NaN as the string "NaN" and turns
            /// that string back into double.NaN on read, letting NaN values make a round trip.
            /// </summary>
            public class DoubleConverter : System.Text.Json.Serialization.JsonConverter<double>
            {
                public override double Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
                {
                    // Only the exact, case-sensitive string "NaN" is mapped. Any other string
                    // token falls through to GetDouble, which throws because the token is not a
                    // number.
                    if(reader.TokenType == JsonTokenType.String && reader.GetString() == "NaN")
                    {
                        return double.NaN;
                    }
                    return reader.GetDouble();
                }
                public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options)
                {
                    if (double.IsNaN(value))
                    {
                        writer.WriteStringValue("NaN");
                    }
                    else
                    {
                        writer.WriteNumberValue(value);
                    }
                }
            }
        }
        
        /// <summary>
        /// Plain holder for a setting's current value with its default and bounds. Nothing here
        /// checks that CurrentValue lies between MinimumValue and MaximumValue.
        /// </summary>
        public class CurrentDefaultMinMaxValues
        {
            public string DataType { get; set; }
            public float CurrentValue { get; set; }
            public float DefaultValue { get; set; }
            public float MinimumValue { get; set; }
            public float MaximumValue { get; set; }
        }
        /// <summary>
        /// One selectable option, identified by both Text and Index. Each option lists typed
        /// properties, and each property lists text/value pairs. MatchFeatures compares all of
        /// these levels.
        /// </summary>
        public class SupportedInfo
        {
            public string Text {  get; set; }
            public int Index { get; set; }
            public enum DataTypes { RO_STRING, RO_INT_8, RO_FLOAT, RW_INT_8, RW_FLOAT }

            public List<SupportedProperty> Values{ get; set; }
            public class SupportedProperty
            {
                public string Text { get; set; }
                public DataTypes DataType { get; set; }
                public List<SupportedPropertyValue> Values { get; set; }
                public class SupportedPropertyValue
                {                    
                    public string Text { get; set; }
                    public string Value { get; set; }
                }
            }
        }
        /// <summary>
        /// EnabledIndex picks an entry of Supported by its SupportedInfo.Index value, not by its
        /// position in the list.
        /// </summary>
        public class EnabledSupportedInfo
        {
            public int EnabledIndex { get; set; }
            public List<SupportedInfo> Supported { get; set; }
            public List<ExtraDataInfo> ExtraData { get; set; }
            public class ExtraDataInfo
            {
                public string Text { get; set; }
                public object Value { get; set; }
            }

            /// <summary>
            /// Example: Supported holds Index 0 "A" and Index 3 "B". With EnabledIndex 3 this
            /// returns "B", and with EnabledIndex 1 it returns "unknown". Supported must not be
            /// null, because FirstOrDefault throws on a null source.
            /// </summary>
            public override string ToString()
            {
                String Ret = "unknown";

                SupportedInfo Info = Supported.FirstOrDefault(_F => _F.Index == EnabledIndex);
                if (Info != null)
                {
                    Ret = Info.Text;
                }
                return Ret;
            }
        }


        /// <summary>
        /// Equals looks only at DeviceId and Features. The three board revisions and the two
        /// Attributes strings play no part in equality.
        /// </summary>
        public class DeviceDefinitionInfo : IEquatable<DeviceDefinitionInfo>
        {
            public string ConnectorBoardRevision { get; set; }
            public string ProcessorBoardRevision { get; set; }
            public string DriverBoardRevision { get; set; }

            public class DeviceIdInfo
            {

                public string Name { get; set; }
                public string Acronym { get; set; }
                public string SerialNumber { get; set; }
                public string Firmware { get; set; }
                public string SupervisorFirmware { get; set; }
                public string Revision { get; set; }
                public bool Released { get; set; }
            }
            public DeviceIdInfo DeviceId { get; set; }

            public class FeatureInfo
            {
                public string Name { get; set; }
                public string ParameterFile { get; set; }
                public string ParameterSummary { get; set; }
                public EnabledSupportedInfo ParameterData { get; set; }
            }
            public List<FeatureInfo> Features { get; set; }
            /// <summary>
            /// Both attribute strings start as null and are not touched by the JSON helpers or by
            /// Equals.
            /// </summary>
            public string AttributesCSV { get; set; } = null;
            public string AttributesJSON { get; set; } = null;

            /// <summary>
            /// All four JSON helpers build the same options: camelCase names, indented output,
            /// enums as their names, and null properties left out on write. Keep the four in step
            /// so that text written by a Get method reads back through the matching Set method.
            /// </summary>
            public string GetDeviceIdJson()
            {
                JsonSerializerOptions opts = new JsonSerializerOptions();
                opts.IgnoreNullValues = true;
                opts.WriteIndented = true;
                opts.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
                opts.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());

                return JsonSerializer.Serialize(DeviceId, opts);
            }
            public string GetFeaturesJson()
            {
                JsonSerializerOptions opts = new JsonSerializerOptions();
                opts.IgnoreNullValues = true;
                opts.WriteIndented = true;
                opts.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
                opts.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());

                return JsonSerializer.Serialize(Features, opts);
            }

            /// <summary>
            /// Replaces DeviceId as a whole. Because the naming policy is camelCase and
            /// case-insensitive matching is off, input property names must be camelCase or they are
            /// skipped. A JSON literal null gives a null DeviceId, which Equals cannot then read,
            /// and malformed text throws JsonException.
            /// </summary>
            public void SetDeviceIdFromJson(string DeviceIdJson)
            {
                JsonSerializerOptions opts = new JsonSerializerOptions();
                opts.IgnoreNullValues = true;
                opts.WriteIndented = true;
                opts.PropertyNamingPolicy=JsonNamingPolicy.CamelCase;
                opts.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());

                DeviceId = JsonSerializer.Deserialize<DeviceIdInfo>(DeviceIdJson, opts);
            }
            /// <summary>
            /// Replaces the entire Features list, under the same naming rules as
            /// SetDeviceIdFromJson.
            /// </summary>
            public void SetFeaturesFromJson(string FeaturesJson)
            {
                JsonSerializerOptions opts = new JsonSerializerOptions();
                opts.IgnoreNullValues = true;
                opts.WriteIndented = true;
                opts.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
                opts.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());

                Features = JsonSerializer.Deserialize<List<FeatureInfo>>(FeaturesJson, opts);
            }
            /// <summary>
            /// One-way check that every feature in x has a counterpart in y, with list order
            /// ignored at every level. Features match on Name, ParameterFile and ParameterSummary,
            /// using case-sensitive string.Compare where two nulls count as equal. Below that,
            /// options match on Text and Index, properties on Text and DataType, and values on Text
            /// and Value. At each level the counts must agree as well. Equals runs this in both
            /// directions, because one pass cannot find entries that exist only in y.
            /// </summary>
            private bool MatchFeatures(DeviceDefinitionInfo x, DeviceDefinitionInfo y)
            {
                
                Boolean Ret = true;
                foreach (var _feature in x.Features)
                {
                    FeatureInfo F = y.Features.FirstOrDefault(_F => string.Compare(_F.Name, _feature.Name) == 0 && string.Compare(_F.ParameterFile, _feature.ParameterFile) == 0 && string.Compare(_F.ParameterSummary, _feature.ParameterSummary) == 0);
                    // Once Ret is false it stays false, and the break checks after each nested
                    // loop unwind every level at once.
                    Ret = Ret && (F != null);
                    if (!Ret)
                    {
                        break;
                    }

                    //check for different parameter data being one null while other is not
                    Ret = Ret && ((_feature.ParameterData == null && F.ParameterData == null) || (_feature.ParameterData != null && F.ParameterData != null));
                    // The contents are compared only when both sides carry ParameterData. If only
                    // one side is null, Ret is already false and the check at the bottom of the
                    // loop ends the walk.
                    if (_feature.ParameterData != null && F.ParameterData != null)
                    {
                        Ret = Ret && _feature.ParameterData.EnabledIndex == F.ParameterData.EnabledIndex;
                        // A count mismatch here does not exit at once. The next lookup
                        // short-circuits on the false Ret and breaks out.
                        Ret = Ret && _feature.ParameterData.Supported.Count == F.ParameterData.Supported.Count;
                        foreach (var _supported in _feature.ParameterData.Supported)
                        {
                            SupportedInfo S = F.ParameterData.Supported.FirstOrDefault(_F => string.Compare(_F.Text, _supported.Text) == 0 && _F.Index == _supported.Index);
                            Ret = Ret && (S != null);
                            if (!Ret)
                            {
                                break;
                            }
                            Ret = Ret && (_supported.Values.Count == S.Values.Count);
                            if (!Ret)
                            {
                                break;
                            }
                            foreach (var _supportedProperty in _supported.Values)
                            {
                                SupportedInfo.SupportedProperty SP = S.Values.FirstOrDefault(_F => string.Compare(_F.Text, _supportedProperty.Text) == 0 && _F.DataType == _supportedProperty.DataType);
                                Ret = Ret && (SP != null);
                                if (!Ret)
                                {
                                    break;
                                }
                                // The same deferred exit as above: the first pass of the inner
                                // loop sees Ret false and breaks.
                                Ret = Ret && _supportedProperty.Values.Count == SP.Values.Count;
                                foreach (var _supportedPropertyValue in _supportedProperty.Values)
                                {
                                    SupportedInfo.SupportedProperty.SupportedPropertyValue SPV = SP.Values.FirstOrDefault(_F => (string.Compare(_F.Text, _supportedPropertyValue.Text) == 0) && ((string.Compare(_F.Value, _supportedPropertyValue.Value) == 0)));
                                    Ret = Ret && (SPV != null);
                                    if (!Ret)
                                    {
                                        break;
                                    }
                                }
                                if (!Ret)
                                {
                                    break;
                                }
                            }
                            if (!Ret)
                            {
                                break;
                            }
                        }
                        if (!Ret)
                        {
                            break;
                        }
                    }
                    if (!Ret)
                    {
                        break;
                    }
                }
                return Ret;
            }

            /// <summary>
            /// A null other returns false. The &amp;&amp; short-circuits before other.DeviceId is
            /// read, and the loop breaks on its first pass. Both DeviceId values must be non-null,
            /// because PropertyInfo.GetValue on a null target for an instance property throws.
            /// </summary>
            public bool Equals([AllowNull] DeviceDefinitionInfo other)
            {
                Boolean Ret = other != null;

                

                // Every public instance property of DeviceIdInfo is compared with object.Equals:
                // strings by value and case-sensitively, Released as a bool. A property added to
                // DeviceIdInfo joins the comparison with no change here.
                PropertyInfo[] PropList = typeof(DeviceIdInfo).GetProperties(BindingFlags.Public | BindingFlags.Instance);
                foreach (PropertyInfo P in PropList)
                {
                    Ret = Ret && object.Equals(P.GetValue(DeviceId), P.GetValue(other.DeviceId));
                    if (!Ret)
                    {
                        break;
                    }
                }
                if (Ret)
                {
                    // Both Features lists must be non-null and the same length. Two null lists
                    // make the definitions unequal.
                    Ret = Ret && ((Features != null && other.Features != null) && (Features.Count == other.Features.Count));

                }
                if (Ret)
                {
                    Ret = Ret && MatchFeatures(this, other);
                }
                if (Ret)
                {
                    // The reverse pass catches features that exist in other but have no
                    // counterpart in this.
                    Ret = Ret && MatchFeatures(other,this);
                }
                return Ret;
            }
        }

        public class ConnectionTypeInfo : Info
        {
            public enum ConnectionTypes { USB, RS232, RS485, Unknown, QNX };

            public ConnectionTypes ConnectionType { get; set; }
        }

        /// <summary>
        /// Carries a list of parameter/value pairs, each tagged as a deployment entry, a
        /// configuration entry or unknown.
        /// </summary>
        public class SystemInitInfo : Info
        {
            public class System_Init_Entry
            {
                public enum EntryTypes { Deployment, Configuration, Unknown };
                public EntryTypes EntryType { get; set; }
                public string Parameter { get; set; }
                public string Value { get; set; }
            }
            public List<System_Init_Entry> SystemInitMessages { get; set; }
        }
        public class SystemTestDataInfo : Info
        {
            /// <summary>
            /// A public field, not a property. System.Text.Json skips fields unless IncludeFields
            /// is enabled, so this value does not appear in default JSON.
            /// </summary>
            public string TestDataString;
            public bool UpdateScheduleTab;
        }

        /// <summary>
        /// Deployment settings. A new instance starts with Status Not_Deployed and CurrentEvent 0.
        /// The event-count bounds are held here, but nothing in this class enforces them.
        /// </summary>
        public class DeploymentInfo : Info
        {
            public enum DeploymentStatus { Not_Deployed, Deployed };

            public int EventDetails { get; set; }

            public DeploymentStatus Status { get; set; } = DeploymentStatus.Not_Deployed;
            public String Description { get; set; }

            public int MinEventCount { get; set; }
            public int MaxEventCount { get; set; }
            public int NumberOfEvents { get; set; }
            public int CurrentEvent { get; set; } = 0;

            public class ProcedureInfo
            {
                public string Name { get; set; }
                public class ProcedureField
                {
                    public string Text {  get; set; }
                    public class ProcedureFieldValues
                    {
                        public float DefaultValue { get; set; }
                        public float MinimumValue { get; set; }
                        public float MaximumValue { get; set; }
                    }
                    public ProcedureFieldValues Values { get; set; }
                }
                public List<ProcedureField> Items { get; set; }
            }
            public List<ProcedureInfo> Procedures { get; set; }
            public EnabledSupportedInfo StartCondition { get; set; }
            /// <summary>
            /// Value is a count of seconds. Minimum, Maximum and Increment describe the allowed
            /// range, but nothing here applies them.
            /// </summary>
            public class IntervalInfo
            {
                public long Value { get; set; }
                public long Minimum { get; set; }
                public long Maximum { get; set; }
                public long Increment { get; set; }
                /// <summary>
                /// Formats Value with TimeSpan's constant "c" format. For example, 3725 gives
                /// "01:02:05" and 90061 gives "1.01:01:01". A Value beyond TimeSpan's range throws
                /// OverflowException.
                /// </summary>
                public override string ToString()
                {
                    return TimeSpan.FromSeconds(Value).ToString(@"c");
                }
            }
            public IntervalInfo EventInterval { get; set; }
            public IntervalInfo SleepDataInterval { get; set; }

            public class AlarmInfo
            {
                public int Month { get; set; }
                public int Day { get; set; }
                public int Year { get; set; }
                public int Hour { get; set; }
                public int Minute { get; set; }
                public int Second { get; set; }
                /// <summary>
                /// Builds a DateTime from the six fields. Any out-of-range part throws
                /// ArgumentOutOfRangeException, such as the Month and Day of 0 that a new instance
                /// holds. The "/" and ":" in the format are replaced by the current culture's
                /// separators.
                /// </summary>
                public override string ToString()
                {
                    return new System.DateTime(Year, Month, Day, Hour, Minute, Second).ToString(@"MM/dd/yyyy HH:mm:ss");
                }
            }
            public AlarmInfo SleepDataAlarm { get; set; }
            public AlarmInfo RecoveryReleaseAlarm { get; set; }

            public IntervalInfo Countdown { get; set; }
            public IntervalInfo AntifoulingSoakTime { get; set; }
        }

        /// <summary>
        /// Live deployment state. Its DeploymentStatus enum is separate from
        /// DeploymentInfo.DeploymentStatus, so code that uses both has to qualify the name.
        /// EventNumber, NumberOfEvents and EventTime are nullable, so they can be left unset.
        /// </summary>
        public class DeploymentStatusInfo : Info
        {

            public enum DeploymentStatus { Unknown, NotDeployed, Prep, PrepComplete, PrepFailed, Deployed, ExecutingEvent, Canceling, Completed, MinBatteryReached, Canceled, Halted, WaitingForTrigger, HaltedWithErrors, OffloadingSeabird39PlusData, CancelingEvent, DeploymentResumePrep };
            public enum DeploymentTypes { Unknown, Regular, Adaptive };

            public DeploymentStatus Status { get; set; }
            public DeploymentTypes DeploymentType { get; set; } = DeploymentTypes.Unknown;
            public string StatusLabel { get; set; }
            public int? EventNumber { get; set; }
            public int? NumberOfEvents { get; set; }
            public DateTime? EventTime { get; set; }

            public class ProcedureInfo
            {
                public string Label { get; set; }
                public int Progress { get; set; }

                public class DataDetailInfo
                {
                    public string Description { get; set; }
                    public string Value { get; set; }
                }
                public List<DataDetailInfo> Details { get; set; }
            }
            public List<ProcedureInfo> EventProgress {  get; set; }

            /// <summary>
            /// A timestamped deployment log line. A new instance is Info-level and not a prep
            /// message. OffloadInfo reuses this type for its Log.
            /// </summary>
            public class Messages
            {
                public enum MessageTypes { Info, Warning, Error };
                public MessageTypes MessageType { get; set; } = MessageTypes.Info;
                public Boolean IsPrep { get; set; } = false;
                public string Message { get; set; }
                public DateTime Time { get; set; }
            }
            public List<Messages> DeploymentStatusMessages { get; set; }
        }
        /// <summary>
        /// Recovery release settings, with one RecoveryStatus held for each entry of the Statuses
        /// array.
        /// </summary>
        public class RecoveryReleaseInfo : Info
        {
            public enum RecoveryStatus { None, NoReleasePending, ReleasePending, PreparingToRelease, Releasing, ReleaseCompleted };

            public RecoveryStatus[] Statuses { get; set; }

            public int ActivationPeriod { get; set; }

            public string BackupAlarm { get; set; }

            public int currentPort { get; set; }
        }

        /// <summary>
        /// A node in a card file tree. Children starts as an empty list, so walking a freshly built
        /// node needs no null check. JSON that sets children to null would replace that list.
        /// </summary>
        public class CardItemInfo : Info
        {
            public string ID { get; set; }
            public string Text { get; set; }
            public List<CardItemInfo> Children { get; set; } = new List<CardItemInfo>();

            /// <summary>
            /// This attribute on the enum type makes it serialize as "file", "folder" or "none"
            /// whatever serializer options are in use.
            /// </summary>
            [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
            public enum ItemType { file, folder, none };
            
            public ItemType Type { get; set; }
            /// <summary>
            /// Walks the tree from this node one path segment at a time. Text is matched
            /// case-sensitively, and the type of the last segment is returned. Empty segments are
            /// dropped, so "/data//log.txt/" walks "data" and then "log.txt". If that leads to a
            /// folder "data" holding a file "log.txt", the result is file. A missing segment
            /// returns none. An empty path or "/" also returns none rather than this node's own
            /// type.
            /// </summary>
            public ItemType SearchItemType(string ItemPath)
            {
                ItemType Ret = ItemType.none;
                CardItemInfo CurrentPart = this;
                bool Found = false;

                string[] PathParts = ItemPath.Split("/", StringSplitOptions.RemoveEmptyEntries);
                foreach(string _PathPart in PathParts)
                {
                    CurrentPart = CurrentPart.Children.FirstOrDefault(_F => string.Compare(_F.Text, _PathPart) == 0);
                    if (CurrentPart == null)
                    {
                        Ret = ItemType.none;
                        Found = true;
                        break;
                    }
                    Ret = Found == true ? Ret : CurrentPart.Type;
                }

                return Ret;
            }

            /// <summary>
            /// Nullable flags with lower-case names. Under default options they serialize with
            /// those names as written.
            /// </summary>
            public class States
            {
                public bool? opened { get; set; }
                public bool? disabled { get; set; }
                public bool? selected { get; set; }
            }
            public States State { get; set; }
            public long? Size { get; set; }
            public DateTime? Date { get; set; }
        }
        /// <summary>
        /// Carries a card item's path and type with its content as text, using the same three
        /// fields as CardItemProcessInfo without the job number.
        /// </summary>
        public class CardItemPreviewInfo : Info
        {
            public string Type { get; set; }
            public string Path { get; set; }
            public string Content { get; set; }
        }
        public class CardItemProcessInfo : Info
        {
            public string Type { get; set; }
            public string Path { get; set; }
            public string Content { get; set; }
            public string JobNumber { get; set; }
        }

        /// <summary>
        /// Lists deployment events, each with named properties that hold text/value entries.
        /// </summary>
        public class DeploymentEventsInfo : Info
        {
            public class EventInfo
            {
                public int EventNumber { get; set; }
                /// <summary>
                /// Derived from EventNumber; for example, event 12 gives
                /// "/deployment/event_12.json". Because the property is get-only, System.Text.Json
                /// writes it but ignores it when reading.
                /// </summary>
                public string FilePath
                {
                    get
                    {
                        return $"/deployment/event_{EventNumber}.json";
                    }
                }
                public class EventPropertyInfo
                {
                    public string Text { get; set; }
                    public class EventPropertyValueInfo
                    {
                        public string Text { get; set; }
                        /// <summary>
                        /// Typed as object, so System.Text.Json reads any JSON value into a
                        /// JsonElement, not into a number or string.
                        /// </summary>
                        public object Value { get; set; } = null;
                    }
                    public List<EventPropertyValueInfo> Values { get; set; }
                }

                public List<EventPropertyInfo> Properties { get; set; }            
            
            }
            public List<EventInfo> Events { get; set; }
        }

        public class SystemStatusInfo : Info
        {
            public class Entry
            {
                public string Description { get; set; }
                public string Value { get; set; }
            }
            /// <summary>
            /// An ordered list of description/value pairs, each stored as a string.
            /// </summary>
            public List<Entry> Entries { get; set; }
        }

        public class VersionInfo : Info
        {
            public string T36Version { get; set; }
            public string SupervisorVersion { get; set; } 

        }

        public class EventDetailInfo : Info
        {
            /// <summary>
            /// A public field, so default System.Text.Json options leave it out of both serialized
            /// output and deserialized input.
            /// </summary>
            public string JSONString;
        }
        public partial class OffloadInfo : Info
        {
            /// <summary>
            /// A public field, unlike the properties beside it, so default JSON options skip it.
            /// </summary>
            public string OffloadDirectory;
            public List<FileInfo> Files { get; set; }
            /// <summary>
            /// Reuses the deployment status message type, so each log line carries a level, a prep
            /// flag and a time.
            /// </summary>
            public List<DeploymentStatusInfo.Messages> Log { get; set; }
            public DeploymentInfo Info { get; set; }
            /// <summary>
            /// Carries a full device definition, so an offload record can be compared with another
            /// through DeviceDefinitionInfo.Equals.
            /// </summary>
            public DeviceDefinitionInfo DeviceDefinition { get; set; }
        }
    }


}
