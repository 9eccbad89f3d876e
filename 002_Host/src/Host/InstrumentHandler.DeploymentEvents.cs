/*
 * Turns a JSON list of deployment events into one parameter document per event and writes each to
 * the instrument under that event's file path. The connected device's acronym picks the layout:
 * PST gets only event number and start time, WTS-LV gets start time and sample settings for the
 * first event only, and PPS, RAS, SUPR and ROCSI also get flush sections. Each document is
 * assembled as text, parsed once with System.Text.Json so malformed text fails before anything is
 * sent, then passed to TransmitText. Start and End status events bracket the whole write so
 * listeners can follow progress.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using MailKit;
using MailKit.Net.Smtp;
using MimeKit;
using Newtonsoft.Json.Linq;
using NPOI.HPSF;
using NPOI.SS.Formula.Functions;
using NPOI.SS.Formula.PTG;
using NPOI.XWPF.UserModel;
using SkiaSharp;

namespace Host
{
    public partial class InstrumentHandler
    {
        /// <summary>
        /// Property values are inserted into the JSON unquoted, so each Value must already be valid
        /// JSON literal text (a number, true/false or a quoted string). Otherwise the Deserialize
        /// call throws JsonException. Any property looked up with First that is missing throws
        /// InvalidOperationException, and because there is no try/finally, the End status is then
        /// never raised.
        /// </summary>
        private void WriteDeploymentEvents(string eventsJson)
        {
            // Start is raised even when the acronym matches no branch; in that case only Start and
            // End are reported and nothing is written.
            StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.Start });

            DeploymentEventsInfo dei = new DeploymentEventsInfo();
            dei.SetFromJson(eventsJson);
            // PST, WTS-LV, PPS and RAS are matched ignoring case, while SUPR and ROCSI further
            // down use ==, which is case-sensitive.
            if (String.Compare(DeviceDefinition.DeviceId.Acronym, "PST", true) == 0)
            {
                // The shared field is replaced on each PST or PPS-family call, so it holds only
                // the documents built by the latest of those calls.
                embDeploymentEvents = new Dictionary<string, JsonElement>();

                foreach (var e in dei.Events)
                {
                    // Every event must carry a "Start Time" property whose Values list has Month,
                    // Day, Year, Hour, Minute and Second entries; the text comparisons are
                    // case-sensitive.
                    var sti = e.Properties.First(_F => String.Compare(_F.Text, "Start Time") == 0).Values;

                    // In these $@ strings "{{" and "}}" produce single braces. The closing
                    // "}}}}}}" yields "}}}", which closes Start Time, Event Parameters and the
                    // root object in that order.
                    string set = $@"{{""Event Parameters"":" +
                        $@"{{" +
                        $@"""Event Number"":{{""Data Type"":""RO_SHORT"",""Value"":{e.EventNumber}}}," +
                        $@"""Start Time"":" +
                        $@"{{" +
                        $@"""Month"":{sti.First(_F => String.Compare(_F.Text, "Month") == 0).Value}," +
                        $@"""Day"":{sti.First(_F => String.Compare(_F.Text, "Day") == 0).Value}," +
                        $@"""Year"":{sti.First(_F => String.Compare(_F.Text, "Year") == 0).Value}," +
                        $@"""Hour"":{sti.First(_F => String.Compare(_F.Text, "Hour") == 0).Value}," +
                        $@"""Minute"":{sti.First(_F => String.Compare(_F.Text, "Minute") == 0).Value}," +
                        $@"""Second"":{sti.First(_F => String.Compare(_F.Text, "Second") == 0).Value}" +
                        $@"}}}}}}";
                    // Parsing here validates the hand-built text; the resulting element's ToString
                    // returns the raw JSON that is later transmitted.
                    var je = JsonSerializer.Deserialize<JsonElement>(set);

                    // Dictionary.Add throws ArgumentException if two events share a FilePath, and
                    // none is sent because sending starts only after every event is built.
                    embDeploymentEvents.Add(e.FilePath, je);
                }

                foreach (var kvp in embDeploymentEvents)
                {
                    bool bw = false;

                    // The display name is the path segment after the last "/", cut at its first
                    // "." with underscores as spaces, e.g. "cfg/Event_2.json" becomes "Writing
                    // Event 2.".
                    StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.Report, Message = "Writing " + kvp.Key.Split("/").Last().Split(".").First().Trim('.').Replace("_", " ") + "." });
                    // .Result blocks this thread until the asynchronous transmit finishes, so
                    // files go out one at a time.
                    bw = TransmitText(kvp.Value.ToString(), kvp.Key).Result;
                    // A 25 ms pause follows every write before the next file or the End status.
                    Thread.Sleep(25);
                }
            }
            else if (String.Compare(DeviceDefinition.DeviceId.Acronym, "WTS-LV", true) == 0)
            {
                // Only the first event is used; an empty Events list throws
                // ArgumentOutOfRangeException here.
                DeploymentEventsInfo.EventInfo ei = dei.Events[0];

                var sti = ei.Properties.First(_F => String.Compare(_F.Text, "Start Time") == 0).Values;
                // The "Sample" values must include Volume, Flow Rate, Minimum Flow Rate and Time
                // Limit, each wrapped below as {"Value": x}.
                var fwti = ei.Properties.First(_F => String.Compare(_F.Text, "Sample") == 0).Values;

                // Unlike PST, the event number has no "Data Type" entry, only a Value.
                string set = $@"{{""Event Parameters"":" +
                    $@"{{" +
                    $@"""Event Number"":{{""Value"":{ei.EventNumber}}}," +
                    $@"""Start Time"":" +
                    $@"{{" +
                    $@"""Month"":{sti.First(_F => String.Compare(_F.Text, "Month") == 0).Value}," +
                    $@"""Day"":{sti.First(_F => String.Compare(_F.Text, "Day") == 0).Value}," +
                    $@"""Year"":{sti.First(_F => String.Compare(_F.Text, "Year") == 0).Value}," +
                    $@"""Hour"":{sti.First(_F => String.Compare(_F.Text, "Hour") == 0).Value}," +
                    $@"""Minute"":{sti.First(_F => String.Compare(_F.Text, "Minute") == 0).Value}," +
                    $@"""Second"":{sti.First(_F => String.Compare(_F.Text, "Second") == 0).Value}" +
                    $@"}}," +
                    $@"""Sample"":" +
                    $@"{{" +
                    $@"""Volume"":{{""Value"":{fwti.First(_F => String.Compare(_F.Text, "Volume") == 0).Value}}}," +
                    $@"""Flow Rate"":{{""Value"":{fwti.First(_F => String.Compare(_F.Text, "Flow Rate") == 0).Value}}}," +
                    $@"""Minimum Flow Rate"":{{""Value"":{fwti.First(_F => String.Compare(_F.Text, "Minimum Flow Rate") == 0).Value}}}," +
                    $@"""Time Limit"":{{""Value"":{fwti.First(_F => String.Compare(_F.Text, "Time Limit") == 0).Value}}}" +
                    $@"}}}}}}";
                var je = JsonSerializer.Deserialize<JsonElement>(set);

                bool bw = false;

                StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.Report, Message = "Writing " + ei.FilePath.Split("/").Last().Split(".").First().Trim('.').Replace("_", " ") + "." });
                // This single document is not stored in the shared dictionary.
                bw = TransmitText(je.ToString(), ei.FilePath).Result;
                Thread.Sleep(25);
            }
            else if ((String.Compare(DeviceDefinition.DeviceId.Acronym, "PPS", true) == 0) ||
                (String.Compare(DeviceDefinition.DeviceId.Acronym, "RAS", true) == 0) ||
                DeviceDefinition.DeviceId.Acronym == "SUPR" || DeviceDefinition.DeviceId.Acronym == "ROCSI")
            {
                embDeploymentEvents = new Dictionary<string, JsonElement>();

                foreach (var ei in dei.Events)
                {
                    // Every event in this family needs "Start Time", "Sample" and "Water Flush"
                    // properties.
                    var sti = ei.Properties.First(_F => String.Compare(_F.Text, "Start Time") == 0).Values;
                    var fwti = ei.Properties.First(_F => String.Compare(_F.Text, "Sample") == 0).Values;
                    var wfti = ei.Properties.First(_F => String.Compare(_F.Text, "Water Flush") == 0).Values;

                    // Both flags test the whole input text, not the current event, so once either
                    // word appears anywhere, every event must contain the matching flush sections
                    // or First throws.
                    bool Fixative = eventsJson.Contains("Fixative");
                    bool Antifouling = eventsJson.Contains("Antifouling");


                    // The string is left open after the Minimum Flow Rate entry and its trailing
                    // comma, so the optional pressure entry and Time Limit can be appended.
                    string set = $@"{{""Event Parameters"":" +
                        $@"{{" +
		                $@"""Event Number"":{{""Value"":{ei.EventNumber}}}," +
		                $@"""Start Time"":" +
				        $@"{{" +
					    $@"""Month"":{sti.First(_F => String.Compare(_F.Text, "Month") == 0).Value}," +
					    $@"""Day"":{sti.First(_F => String.Compare(_F.Text, "Day") == 0).Value}," +
					    $@"""Year"":{sti.First(_F => String.Compare(_F.Text, "Year") == 0).Value}," +
					    $@"""Hour"":{sti.First(_F => String.Compare(_F.Text, "Hour") == 0).Value}," +
					    $@"""Minute"":{sti.First(_F => String.Compare(_F.Text, "Minute") == 0).Value}," +
					    $@"""Second"":{sti.First(_F => String.Compare(_F.Text, "Second") == 0).Value}" +
				        $@"}}," +
		                $@"""Sample"":" +
		                $@"{{" +
			            $@"""Volume"":{{""Value"":{fwti.First(_F => String.Compare(_F.Text, "Volume") == 0).Value}}}," +
			            $@"""Flow Rate"":{{""Value"":{fwti.First(_F => String.Compare(_F.Text, "Flow Rate") == 0).Value}}}," +
			            $@"""Minimum Flow Rate"":{{""Value"":{fwti.First(_F => String.Compare(_F.Text, "Minimum Flow Rate") == 0).Value}}}," +
                        $@"";

                    // Maximum Differential Pressure is optional and sits between Minimum Flow Rate
                    // and Time Limit when present.
                    var dp = fwti.FirstOrDefault(_F => String.Compare(_F.Text, "Maximum Differential Pressure") == 0);
                    if (dp != null) set += $@"""Maximum Differential Pressure"":{{""Value"":{dp.Value}}},";
                    // The "}, " after Time Limit closes the Sample object. Water Flush holds only
                    // Volume and Flow Rate and is left closed without a trailing comma, so each
                    // optional section that follows starts with its own leading comma.
                    set += $@"""Time Limit"":{{""Value"":{fwti.First(_F => String.Compare(_F.Text, "Time Limit") == 0).Value}}}" +
                        $@"}}, " +
                        $@"""Water Flush"":" +
                        $@"{{" +
                        $@"""Volume"":{{""Value"":{wfti.First(_F => String.Compare(_F.Text, "Volume") == 0).Value}}}," +
		                $@"""Flow Rate"":{{""Value"":{wfti.First(_F => String.Compare(_F.Text, "Flow Rate") == 0).Value}}}" +
		            $@"}}" ;
                    if (Fixative)
                    {
                        var ffi = ei.Properties.First(_F => String.Compare(_F.Text, "Fixative Flush") == 0).Values;
                        set += $@",""Fixative Flush"":" +
                            $@"{{" +
                            $@"""Volume"":{{""Value"":{ffi.First(_F => String.Compare(_F.Text, "Volume") == 0).Value}}}," +
                            $@"""Flow Rate"":{{""Value"":{ffi.First(_F => String.Compare(_F.Text, "Flow Rate") == 0).Value}}}";
                        // Minimum Flow Rate, Time Limit and Control are each optional and added
                        // with a leading comma only if present.
                        var pp = ffi.FirstOrDefault(_F => String.Compare(_F.Text, "Minimum Flow Rate") == 0);
                        if (pp != null) set += $@",""Minimum Flow Rate"":{{""Value"":{pp.Value}}}";
                        pp = ffi.FirstOrDefault(_F => String.Compare(_F.Text, "Time Limit") == 0);
                        if (pp != null) set += $@",""Time Limit"":{{""Value"":{pp.Value}}}";
                        pp = ffi.FirstOrDefault(_F => String.Compare(_F.Text, "Control") == 0);
                        if (pp != null) set += $@",""Control"":{{""Value"":{pp.Value}}}";
                        // RAS alone requires an Incubation Period in the Fixative Flush section,
                        // and First throws if it is missing.
                        if (String.Compare(DeviceDefinition.DeviceId.Acronym, "RAS", true) == 0)
                        {
                            set += $@",""Incubation Period"":" +
                                $@"{{ ""Value"":{ffi.First(_F => String.Compare(_F.Text, "Incubation Period") == 0).Value}}}";
                        }
                        // This plain (non-interpolated) brace closes the Fixative Flush object.
                        set += @"}";
                    }

                    // Antifouling adds two sections, pre-sample and post-sample, and both are
                    // required once the flag is set.
                    if (Antifouling)
                    {
                        var fwp = ei.Properties.First(_F => String.Compare(_F.Text, "Pre-Sample Antifouling Flush") == 0).Values;
                        set += $@",""Pre-Sample Antifouling Flush"":" +
                            $@"{{" +
                            $@"""Volume"":{{""Value"":{fwp.First(_F => String.Compare(_F.Text, "Volume") == 0).Value}}}," +
                            $@"""Flow Rate"":{{""Value"":{fwp.First(_F => String.Compare(_F.Text, "Flow Rate") == 0).Value}}}";
                        var pp = fwp.FirstOrDefault(_F => String.Compare(_F.Text, "Minimum Flow Rate") == 0);
                        if (pp != null) set += $@",""Minimum Flow Rate"":{{""Value"":{pp.Value}}}";
                        pp = fwp.FirstOrDefault(_F => String.Compare(_F.Text, "Time Limit") == 0);
                        if(pp != null)set += $@",""Time Limit"":{{""Value"":{pp.Value}}}";
                        pp = fwp.FirstOrDefault(_F => String.Compare(_F.Text, "Sacrificial") == 0);
                        if (pp != null) set += $@",""Sacrificial"":{{""Value"":{pp.Value}}}";
                        // Closes the pre-sample section after its optional Minimum Flow Rate, Time
                        // Limit and Sacrificial entries.
                        set += @"}";

                        // The post-sample section supports optional Minimum Flow Rate and Time
                        // Limit but not Sacrificial.
                        var fwa = ei.Properties.First(_F => String.Compare(_F.Text, "Post-Sample Antifouling Flush") == 0).Values;
                        set += $@",""Post-Sample Antifouling Flush"":" +
                            $@"{{" +
                            $@"""Volume"":{{""Value"":{fwa.First(_F => String.Compare(_F.Text, "Volume") == 0).Value}}}," +
                            $@"""Flow Rate"":{{""Value"":{fwa.First(_F => String.Compare(_F.Text, "Flow Rate") == 0).Value}}}";
                        pp = fwa.FirstOrDefault(_F => String.Compare(_F.Text, "Minimum Flow Rate") == 0);
                        if (pp != null) set += $@",""Minimum Flow Rate"":{{""Value"":{pp.Value}}}";
                        pp = fwa.FirstOrDefault(_F => String.Compare(_F.Text, "Time Limit") == 0);
                        if (pp != null) set += $@",""Time Limit"":{{""Value"":{pp.Value}}}";
                        set += @"}";
                    }

                    // The two braces close Event Parameters and then the root object, balancing
                    // the opening of the string.
                    set += @"}}";
                    var je = JsonSerializer.Deserialize<JsonElement>(set);

                    // As in the PST branch, a duplicate FilePath throws before any file of this
                    // call is sent.
                    embDeploymentEvents.Add(ei.FilePath, je);
                }

                // Writing begins only after every event has been built and parsed, so one bad
                // event stops the whole batch.
                foreach (var kvp in embDeploymentEvents)
                {
                    bool bw = false;
                    StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.Report, Message = "Writing " + kvp.Key.Split("/").Last().Split(".").First().Trim('.').Replace("_", " ") + "." });
                    bw = TransmitText(kvp.Value.ToString(), kvp.Key).Result;
                    Thread.Sleep(25);
                }

            }

            // End is reached only if every build and transmit above completed without throwing.
            StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.End });
        }
    }
}
