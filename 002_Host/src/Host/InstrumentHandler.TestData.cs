/*
 * These InstrumentHandler methods turn a client's JSON export into host events, or send commands
 * to the connected device. The two download methods read a job number and a serial number (and,
 * for rotators, an optional test description) from a flat payload and raise the matching event.
 * The SD export reads the same fields from deploymentParameters.test. It then lists the card with
 * the device's "dir r j" command into CardRoot and raises an event with the tree, the used bytes
 * and the paths. Formatting sends the format command between start and end status events, then
 * re-reads the device state.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using static Newtonsoft.Json.JsonConvert;

namespace Host
{
    public partial class InstrumentHandler
    {
        /// <summary>
        /// The payload is parsed twice. The System.Text.Json element checks whether a property
        /// exists, and the Newtonsoft dynamic object reads the values. The method returns true on
        /// every path that completes.
        /// </summary>
        public bool DownloadRotatorTestDataToLocalQC(string jsonExport)
        {
            // default values used when no payload is given
            string jobNumber = "99999";
            string serialNumber = "99999-99";
            string testDescription = "undefined";

            // An empty string keeps the defaults above, and the event is still raised with them.
            if (jsonExport.Length > 0)
            {
                JsonElement payload = System.Text.Json.JsonSerializer.Deserialize<JsonElement>(jsonExport);
                dynamic parsedPayload = DeserializeObject(jsonExport);

                jobNumber = parsedPayload.jobNumber.ToString();
                serialNumber = parsedPayload.serialNumber.ToString();

                JsonElement el;
                // Only testDescription is checked for presence before it is read. When it is
                // absent, the value stays "undefined".
                if (payload.TryGetProperty("testDescription", out el)) testDescription = parsedPayload.testDescription.ToString();
            }

            DownloadRotatorTestData?.Invoke(this, new RotatorTestDataEventArgs() { JobNumber = jobNumber, SerialNumber = serialNumber, TestDescription = testDescription });


            return true;
        }

        /// <summary>
        /// Follows the same parse-and-raise steps as the rotator method, without a test
        /// description.
        /// </summary>
        public bool DownloadLoopbackTestDataToLocalQC(string jsonExport)
        {
            // default values used when no payload is given
            string jobNumber = "99999";
            string serialNumber = "99999-99";

            if (jsonExport.Length > 0)
            {
                JsonElement payload = System.Text.Json.JsonSerializer.Deserialize<JsonElement>(jsonExport);
                dynamic parsedPayload = DeserializeObject(jsonExport);

                jobNumber = parsedPayload.jobNumber.ToString();
                serialNumber = parsedPayload.serialNumber.ToString();
            }

            DownloadLoopbackTestData?.Invoke(this, new LoopbackTestDataEventArgs() { JobNumber = jobNumber, SerialNumber = serialNumber });


            return true;
        }

        /// <summary>
        /// ClientId is passed on in the event so the listing goes back to the requesting client.
        /// The result is false, and no event is raised, when the device gives no JSON response to
        /// the directory command.
        /// </summary>
        public bool ExportTestDataSD(string ClientId, string jsonExport)
        {
            // default values used when no payload is given
            string jobNumber = "99999";
            string serialNumber = "99999-99";

            if (jsonExport.Length > 0)
            {
                JsonElement payload = System.Text.Json.JsonSerializer.Deserialize<JsonElement>(jsonExport);
                dynamic parsedPayload = DeserializeObject(jsonExport);

                // Unlike the download methods, these fields sit under deploymentParameters.test
                // rather than at the top level.
                jobNumber = parsedPayload.deploymentParameters.test.jobNumber.ToString();
                serialNumber = parsedPayload.deploymentParameters.test.serialNumber.ToString();

            }

            // Export test data
            bool success = false;

            // Get SD Card directories
            if (TryGetJsonResponseFromDevice("dir r j", out JsonElement response))
            {
                // CardRoot is replaced on each successful listing, so entries left over from an
                // earlier listing are dropped.
                CardRoot = new CardItemInfo()
                {
                    ID = "/",
                    Text = "/",
                    Type = CardItemInfo.ItemType.folder,
                    State = new CardItemInfo.States() { opened = true },
                    Children = new List<CardItemInfo>()
                };

                // BuildCardItem adds to these by ref across all top-level entries, so they hold
                // totals for the whole card.
                long bytes = 0;
                var paths = new List<string>();

                // If there is no Contents array, the root stays empty and the event still reports
                // zero bytes.
                if (TryGetJsonElement(response, "Contents", out JsonElement el, false))
                    foreach (JsonElement child in el.EnumerateArray())
                    {
                        BuildCardItem(CardRoot, child, false, ref bytes, ref paths);
                    }

                // Sorting runs once, after every child has been attached.
                SortCardItem(CardRoot);

                // Update client
                DownloadTestDeploymentData?.Invoke(this, new TestDeploymentDataEventArgs()
                {
                    ClientId = ClientId,
                    CardItem = CardRoot,
                    DirsOnly = false,
                    UsedSize = bytes,
                    Paths = paths,
                    JsonExport = jsonExport,
                    JobNumber = jobNumber,
                    SerialNumber = serialNumber
                });
                success = true;
            }

            return success;
        }

        public bool FormatCard()
        {
            // Format SD card
            bool success = false;

            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Start });
            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.Report, Message = "Formatting SD card." });
            // Success means only that a string response arrived; its text is not checked.
            if (TryGetStringResponseFromDevice("format iknowwhatiamdoing rebuild", out string response))
            {
                success = true;
            }
            // The End status is sent whether or not formatting succeeded.
            StatusUpdated?.Invoke(this, new StatusEventArgs() { StatusType = StatusEventArgs.Types.End });

            // Issue download commands for information now missing:
            ReadDeviceDefinition(false, false, false);
            // These reloads run even when the format command failed. The offload path is set
            // before the offload datasets and the offload are read.
            ReadSchedule(false, false);
            SetOffloadPath("/deployment_data");
            ReadOffloadDatasets(false);
            ReadOffload(false, 0, null, null);
            ReadCardItems(false, false);
            ReadDeploymentStatus(false, false, false);

            return success;
        }
    }
}
