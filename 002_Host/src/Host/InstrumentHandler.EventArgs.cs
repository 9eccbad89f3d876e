/*
 * Defines the payload objects that InstrumentHandler sends with its events, each nested inside the
 * partial class. Every payload is a plain data holder with public get/set auto-properties and no
 * logic, so the code raising an event fills one through an object initializer and subscribers only
 * read it. Many payloads just wrap a single Info object, while the test-data payloads carry
 * identifiers such as ClientId, JobNumber and SerialNumber as strings. Auto-properties store
 * references as given, so a List or Info object set here stays shared with whoever assigned it.
 */
using NPOI.Util;
using SkiaSharp;
using System.IO.Ports;
using System.Linq.Dynamic.Core;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.XPath;

namespace Host
{
    public partial class InstrumentHandler
    {
        public partial class CardItemEventArgs : EventArgs
        {
            /// <summary>
            /// Paths is null until a raiser assigns a list, because no default list is created, so
            /// a subscriber should check for null before iterating.
            /// </summary>
            public List<string> Paths { get; set; }
        }

        /// <summary>
        /// Every string here defaults to null, and nothing in this type requires any of them to be
        /// set.
        /// </summary>
        public class DownloadTestDataEventArgs : EventArgs
        {

            public string ClientId { get; set; }
            public string JobNumber { get; set; }
            public string SerialNumber { get; set; }
            public string TestDescription { get; set; }
            public string TestDevice { get; set; }
            public string Firmware_Test_Data_Source_Path { get; set; }
            /// <summary>
            /// The second source path is an independent string that is not derived from the first,
            /// so it may be null while the first is set.
            /// </summary>
            public string Firmware_Test_Data_Second_Source_Path { get; set; }
            public string Host_Test_Data_SubDir_Name { get; set; }
            public string Peripheral { get; set; }
        }

        /// <summary>
        /// Has the same four properties as RotatorTestDataEventArgs but is a distinct type, so a
        /// handler written for one cannot be attached to an event that uses the other.
        /// </summary>
        public class ValveTestDataEventArgs : EventArgs
        {
            public string ClientId { get; set; }
            public string JobNumber { get; set; }
            public string SerialNumber { get; set; }
            public string TestDescription { get; set; }
        }

        public class RotatorTestDataEventArgs : EventArgs
        {
            public string ClientId { get; set; }
            public string JobNumber { get; set; }
            public string SerialNumber { get; set; }
            public string TestDescription { get; set; }
        }

        /// <summary>
        /// Carries only the three identifiers and has no TestDescription, unlike the valve and
        /// rotator payloads.
        /// </summary>
        public class LoopbackTestDataEventArgs : EventArgs
        {
            public string ClientId { get; set; }
            public string JobNumber { get; set; }
            public string SerialNumber { get; set; }

        }

        public class TestDeploymentDataEventArgs : EventArgs
        {
            public string ClientId { get; set; }
            /// <summary>
            /// DirsOnly is false whenever an initializer leaves it out.
            /// </summary>
            public bool DirsOnly { get; set; }
            public CardItemInfo CardItem { get; set; }
            /// <summary>
            /// UsedSize is a 64-bit long, so sizes above int's limit of 2,147,483,647 fit without
            /// overflow; this type fixes no unit for it.
            /// </summary>
            public long UsedSize { get; set; }
            public List<string> Paths { get; set; }
            public string JsonExport { get; set; }
            public string JobNumber { get; set; }
            public string SerialNumber { get; set; }
        }

        public class CardItemPreviewEventArgs : EventArgs
        {
            public CardItemPreviewInfo Data { get; set; }
        }

        public class CardItemProcessEventArgs : EventArgs
        {
            public CardItemProcessInfo Data { get; set; }
        }

        public class StatusEventArgs : EventArgs
        {
            /// <summary>
            /// Message starts as the empty string rather than null, so a status raised without text
            /// can still be concatenated or have its Length read; assigning null explicitly is
            /// still possible.
            /// </summary>
            public string Message { get; set; } = "";

            /// <summary>
            /// An unset StatusType holds the enum's zero value, which is Start because Start is
            /// listed first.
            /// </summary>
            public Types StatusType { get; set; }

            public enum Types
            {
                Start,
                Report,
                End,
            }
        }

        public class ErrorEventArgs : EventArgs
        {
            public string Message { get; set; }
        }

        public class FirmwareUpdateStatusEventArgs : EventArgs
        {
            /// <summary>
            /// StatusType also defaults to Start when not assigned, because Start is the first
            /// member of this nested Types enum.
            /// </summary>
            public Types StatusType { get; set; }
            public string Message { get; set; }

            public enum Types
            {
                Start,
                Report,
                FirmwareVersion,
                Incompatible,
                Error,
                Success,
                SuccessNewConfig,
                Fail,
            }
        }


        public class OffloadEventArgs : EventArgs
        {
            /// <summary>
            /// This property is spelled ClientID, while the other payloads use ClientId, so a
            /// search or rename for one spelling misses the other.
            /// </summary>
            public string ClientID { get; set; }

            /// <summary>
            /// ExportType defaults to CSV, the first member, if the raiser does not set it.
            /// </summary>
            public OffloadExportType ExportType { get; set; }

            public enum OffloadExportType
            {
                CSV,
                JSON,
                MRLTEST,
            }

            public OffloadInfo Offload { get; set; }
            public string Footer { get; set; }
        }

        public class OffloadDatasetsEventArgs : EventArgs
        {
            public OffloadDatasetsInfo Datasets { get; set; }
        }


        public class RotatorMovementEventArgs : EventArgs
        {
            public RotatorMovementInfo RotatorMovement { get; set; }
        }

        public class RotatorStatusEventArgs : EventArgs
        {
            public RotatorStatusInfo RotatorStatus { get; set; }
        }

        public class SystemFlushEventArgs : EventArgs
        {
            public SystemFlushInfo SystemFlush { get; set; }
        }

        public class ValveMovementEventArgs : EventArgs
        {
            public ValveMovementInfo ValveMovement { get; set; }
        }

        public class CartridgeHandlerMovementEventArgs : EventArgs
        {
            public CartridgeHandlerMovementInfo CartridgeHandlerMovement { get; set; }
        }

        public class SelectorValveMovementEventArgs : EventArgs
        {
            public SelectorValveMovementInfo SelectorValveMovement { get; set; }
        }

        public class FixativeStatusEventArgs : EventArgs
        {
            public FixativeStatusInfo FixativeStatus { get; set; }
        }

        public class AntifoulingStatusEventArgs : EventArgs
        {
            public AntifoulingStatusInfo AntifoulingStatus { get; set; }
        }

        public class SystemFlushStatusEventArgs : EventArgs
        {
            public SystemFlushStatusInfo SystemFlushStatus { get; set; }
        }

        public class ValveStatusEventArgs : EventArgs
        {
            public ValveStatusInfo ValveStatus { get; set; }
        }

        public class CartridgeHandlerStatusEventArgs : EventArgs
        {
            public CartridgeHandlerStatusInfo CartridgeHandlerStatus { get; set; }
        }

        public class CartridgeHandlerParametersEventArgs : EventArgs
        {
            public CartridgeHandlerParametersInfo CartridgeHandlerParameters { get; set; }
        }

        public class SelectorValveStatusEventArgs : EventArgs
        {
            public SelectorValveStatusInfo SelectorValveStatus { get; set; }
        }

        public class PressureStatusEventArgs : EventArgs
        {
            public PressureStatusInfo PressureStatus { get; set; }
        }

        public class PumpStatusEventArgs : EventArgs
        {
            public PumpStatusInfo PumpStatus { get; set; }
        }

        public class PumpParametersEventArgs : EventArgs
        {
            public PumpParamsInfo PumpParams { get; set; }
        }

        public class TerminalEventArgs : EventArgs
        {
            public string Message { get; set; }
        }

        /// <summary>
        /// Unlike the other payloads, this class has no EventArgs base and derives only from
        /// object, so code that takes an EventArgs parameter cannot accept it.
        /// </summary>
        public class SerialNumberEventArgs
        {
            public SerialNumberInfo Values { get; set; }
        }

        public class PrepForShippingEventArgs : EventArgs
        {
            public PrepForShippingInfo Info { get; set; }
        }

        public class ManualPumpOperationLogEventArgs : EventArgs
        {
            public ManualPumpOperationLogInfo ManualPumpingLogData { get; set; }
        }

        public class SerialPortPluggedStateEventArgs : EventArgs
        {
            /// <summary>
            /// State defaults to Plugged because Plugged is the first member, so a raiser reporting
            /// a removal must set Unplugged explicitly.
            /// </summary>
            public States State { get; set; }

            public enum States
            {
                Plugged,
                Unplugged
            }
        }

        public class TriggerStatusEventArgs : EventArgs
        {
            public TriggerStatusInfo Status { get; set; }
        }
        public class SaveFromCardToPathEventArgs : EventArgs
        {
            public string SourcePath { get; set; }
            public string DestinationPath { get; set; }
        }

        public class ReceiveImageAndSaveToPathEventArgs : EventArgs
        {
            public string SavePath { get; set; }
            public string Filename { get; set; }
            public string Base64Content { get; set; }
            /// <summary>
            /// FileType defaults to JPG when left unset, so a PDF payload needs the value assigned.
            /// </summary>
            public FileTypes FileType { get; set; }

            public enum FileTypes
            {
                JPG,
                PDF
            }
        }

        public class ReceiveFileAndSaveToPathEventArgs : EventArgs
        {
            public string SavePath { get; set; }
            public string Filename { get; set; }
            /// <summary>
            /// No format check happens on this string here, so any validation of the content falls
            /// to the code that reads it.
            /// </summary>
            public string Base64Content { get; set; }
        }

        public class SerialDataReceivedEventArgs : EventArgs
        {
            /// <summary>
            /// BytesReceived is a long, so a running count can pass int's range without
            /// overflowing.
            /// </summary>
            public long BytesReceived { get; set; }
        }
    }

}
