/*
 * Drives the instrument's cartridge handler, valve, selector valve and system flush by sending
 * text commands through TryGetStringResponseFromDevice and reporting progress through events. The
 * motion methods share one sequence: clear the matching cancel and halt flags, report Starting,
 * send "wake", report Started, send the motion command, hand off to a monitor method, read status
 * back, then report success only if the monitor returned Success. The Request methods set those
 * shared int flags to 1 with Interlocked, and each motion method sets its own flags back to 0 when
 * it begins. The setter methods wrap one command in Start, Report and End status events, with
 * pauses around a read-back. ReadValveStatus parses the valve's JSON status into ValveStatus.
 */
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.AspNetCore.SignalR.Client;
using MimeKit;
using Newtonsoft.Json;
using NPOI.SS.Formula.Functions;
using NPOI.XSSF.UserModel;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.ComponentModel.Design;
using System.Data;
using System.Diagnostics;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;

namespace Host
{
    public partial class InstrumentHandler
    {

        /// <summary>
        /// Builds the bump command from its arguments, e.g. motor "x", bumpDirection false and
        /// millisDuration 500 give "cart bump x rev 500 p", while bumpDirection true and
        /// millisDuration 0 give "cart bump x   p" with the empty tokens leaving extra spaces.
        /// </summary>
        public void CartridgeHandlerBumpMotor(bool bumpDirection, string motor_to_move, int millisDuration)
        {

            // Starts as Moving, and only Success maps to CompletedSuccessfully, so a failed wake
            // or an unanswered command ends in an unsuccessful report.
            var move_result = CartridgeHandlerMoveResult.Moving;

            // Clears any cancel or halt request left over from before this call, so only a request
            // made during this move is still set.
            Interlocked.Exchange(ref CartridgeHandlerMoveCancelRequested, 0);
            Interlocked.Exchange(ref CartridgeHandlerMoveHaltRequested, 0);

            CartridgeHandlerMovementReport?.Invoke(this, new CartridgeHandlerMovementEventArgs { CartridgeHandlerMovement = new CartridgeHandlerMovementInfo { MovementStatus = CartridgeHandlerMovementInfo.Status.Starting } });

            // The motion command is sent only after the device answers "wake"; otherwise the
            // failure is logged and only the final event is raised.
            if (TryGetStringResponseFromDevice("wake", out _))
            {
                var timeout = TimeSpan.FromSeconds(30d);

                CartridgeHandlerMovementReport?.Invoke(this, new CartridgeHandlerMovementEventArgs { CartridgeHandlerMovement = new CartridgeHandlerMovementInfo { MovementStatus = CartridgeHandlerMovementInfo.Status.Started } });

                var sMillisDuration = "";
                // A zero or negative duration leaves the number out of the command entirely.
                if (millisDuration > 0)
                {
                    sMillisDuration = $"{millisDuration}";
                }

                var sDirection = "";
                // Forward (true) sends no direction token; reverse sends "rev".
                if (bumpDirection == false)
                {
                    sDirection = "rev";
                }

                // Unlike the wake call, this passes false, false and 1000 as extra arguments; only
                // a successful exchange leads on to the monitor.
                if (TryGetStringResponseFromDevice($"cart bump {motor_to_move} {sDirection} {sMillisDuration} p", out _, false, false, 1000))
                {

                    // Blocks here until the monitor returns its result, which decides the final
                    // report.
                    move_result = CartridgeHandlerMoveMonitor();

                    // Waits briefly before reading status so the read follows the end of the move.
                    Thread.Sleep(250);

                    ReadCartridgeHandlerStatus();


                }
                else
                {

                    Helper.Log("No Response From Bump Motor");

                }


            }
            else
            {

                Helper.Log("Cant Wake Before Bump Motor");

            }

            // Raised on every path, so listeners always see a completion after Starting.
            CartridgeHandlerMovementReport?.Invoke(this, new CartridgeHandlerMovementEventArgs { CartridgeHandlerMovement = new CartridgeHandlerMovementInfo { MovementStatus = move_result == CartridgeHandlerMoveResult.Success ? CartridgeHandlerMovementInfo.Status.CompletedSuccessfully : CartridgeHandlerMovementInfo.Status.CompletedUnsuccessfully } });
        }


        /// <summary>
        /// Sends "cart set length N" without checking the reply, so End is raised even if the
        /// device did not answer.
        /// </summary>
        public void CartridgeHandlerSetLength(int length)
        {
            StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.Start });
            StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.Report, Message = $"Cartridge Handler Set Length: {length}" });

            TryGetStringResponseFromDevice($"cart set length {length}", out _);

            // One-second pauses on each side of the parameter read-back; the whole call takes at
            // least two seconds.
            Thread.Sleep(1000);

            ReadCartridgeHandlerParameters();

            Thread.Sleep(1000);

            StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.End });


        }

        /// <summary>
        /// Sends "cart set N" and reads status, not parameters, back, with the same unchecked reply
        /// and two-second pause pattern as CartridgeHandlerSetLength.
        /// </summary>
        public void CartridgeHandlerSetLoadedCartridge(int loadedCartridge)
        {
            StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.Start });
            StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.Report, Message = $"Setting Loaded Cartridge: {loadedCartridge}" });

            TryGetStringResponseFromDevice($"cart set {loadedCartridge}", out _);

            Thread.Sleep(1000);

            ReadCartridgeHandlerStatus();

            Thread.Sleep(1000);

            StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.End });


        }

        /// <summary>
        /// Joins the arguments with single spaces, e.g. "cart set M S" for motor "M" and state "S",
        /// and ignores the reply.
        /// </summary>
        public void CartridgeHandlerSetHallValue(string motor_to_set, string state_to_set)
        {
            StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.Start });
            StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.Report, Message = $"Setting {motor_to_set} {state_to_set} Hall Value." });

            TryGetStringResponseFromDevice("cart set " + motor_to_set + " " + state_to_set, out _);


            Thread.Sleep(50);

            // Reads parameters, then status, then parameters again, with 50 ms pauses only between
            // the first reads.
            ReadCartridgeHandlerParameters();

            Thread.Sleep(50);

            ReadCartridgeHandlerStatus();
            ReadCartridgeHandlerParameters();


            StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.End });
        }
        /// <summary>
        /// Follows the same sequence as CartridgeHandlerBumpMotor; e.g. 3 cartridges with force
        /// true gives "cart load 3 ! p", and with force false gives "cart load 3  p".
        /// </summary>
        public void CartridgeHandlerLoad(int cartridgesToLoad, bool force)
        {

            // Remains Moving unless the monitor runs, which yields an unsuccessful completion
            // report.
            var move_result = CartridgeHandlerMoveResult.Moving;

            Interlocked.Exchange(ref CartridgeHandlerMoveCancelRequested, 0);
            Interlocked.Exchange(ref CartridgeHandlerMoveHaltRequested, 0);

            CartridgeHandlerMovementReport?.Invoke(this, new CartridgeHandlerMovementEventArgs { CartridgeHandlerMovement = new CartridgeHandlerMovementInfo { MovementStatus = CartridgeHandlerMovementInfo.Status.Starting } });

            if (TryGetStringResponseFromDevice("wake", out _))
            {
                var timeout = TimeSpan.FromSeconds(30d);

                CartridgeHandlerMovementReport?.Invoke(this, new CartridgeHandlerMovementEventArgs { CartridgeHandlerMovement = new CartridgeHandlerMovementInfo { MovementStatus = CartridgeHandlerMovementInfo.Status.Started } });

                string sForce = "";
                if (force == true)
                {
                    // The "!" token is the only difference a forced load makes to the command.
                    sForce = "!";
                }

                if (TryGetStringResponseFromDevice($"cart load {cartridgesToLoad} {sForce} p", out _, false, false, 1000))
                {

                    // The result of this monitor call alone sets the final success or failure
                    // report.
                    move_result = CartridgeHandlerMoveMonitor();

                    Thread.Sleep(250);

                    ReadCartridgeHandlerStatus();


                }
                else
                {
                    Helper.Log("No response from Cart Load");

                }


            }
            else
            {

                Helper.Log("Could Not Wake Before CartLoad");


            }

            CartridgeHandlerMovementReport?.Invoke(this, new CartridgeHandlerMovementEventArgs { CartridgeHandlerMovement = new CartridgeHandlerMovementInfo { MovementStatus = move_result == CartridgeHandlerMoveResult.Success ? CartridgeHandlerMovementInfo.Status.CompletedSuccessfully : CartridgeHandlerMovementInfo.Status.CompletedUnsuccessfully } });

        }


        /// <summary>
        /// Unlike bump and load, this waits one second after wake, logs nothing on failure and
        /// reads both status and parameters back.
        /// </summary>
        public void CartridgeHandlerCalibrateWheel(bool force)
        {
            CartridgeHandlerMoveResult move_result = CartridgeHandlerMoveResult.Moving;

            Interlocked.Exchange(ref CartridgeHandlerMoveCancelRequested, 0);
            Interlocked.Exchange(ref CartridgeHandlerMoveHaltRequested, 0);

            CartridgeHandlerMovementReport?.Invoke(this, new CartridgeHandlerMovementEventArgs
            {
                CartridgeHandlerMovement = new CartridgeHandlerMovementInfo
                {
                    MovementStatus = CartridgeHandlerMovementInfo.Status.Starting
                }
            });

            if (TryGetStringResponseFromDevice("wake", out _))
            {
                Thread.Sleep(1000);
                TimeSpan timeout = TimeSpan.FromSeconds(30);

                CartridgeHandlerMovementReport?.Invoke(this, new CartridgeHandlerMovementEventArgs
                {
                    CartridgeHandlerMovement = new CartridgeHandlerMovementInfo
                    {
                        MovementStatus = CartridgeHandlerMovementInfo.Status.Started
                    }
                });

                // Force true gives "cart calibrate wheel ! p"; false gives "cart calibrate wheel
                // p".
                string sForce = force ? "!" : "";

                if (TryGetStringResponseFromDevice($"cart calibrate wheel {sForce} p", out _, false, false, 1000))
                {
                    move_result = CartridgeHandlerMoveMonitor();
                }

                // These reads run whenever wake succeeded, even if the calibrate command got no
                // reply.
                ReadCartridgeHandlerStatus();

                ReadCartridgeHandlerParameters();
            }

            CartridgeHandlerMovementReport?.Invoke(this, new CartridgeHandlerMovementEventArgs
            {
                CartridgeHandlerMovement = new CartridgeHandlerMovementInfo
                {
                    MovementStatus = move_result == CartridgeHandlerMoveResult.Success ? CartridgeHandlerMovementInfo.Status.CompletedSuccessfully : CartridgeHandlerMovementInfo.Status.CompletedUnsuccessfully
                }
            });
        }



        /// <summary>
        /// Sends the caller's command text unchanged, so the caller chooses what flush runs.
        /// </summary>
        public void SystemFlush(string _command)
        {

            var flush_result = SystemFlushResult.Flushing;

            // Only the flush cancel flag exists here; there is no halt flag to reset.
            Interlocked.Exchange(ref SystemFlushCancelRequested, 0);

            // Flushing is reported both before and after wake, as there is no separate Started
            // status in this sequence.
            SystemFlushReport?.Invoke(this, new SystemFlushEventArgs { SystemFlush = new SystemFlushInfo { SystemFlushStatus = SystemFlushInfo.Status.Flushing } });

            if (TryGetStringResponseFromDevice("wake", out _))
            {
                Thread.Sleep(1000);
                var timeout = TimeSpan.FromSeconds(10d);

                SystemFlushReport?.Invoke(this, new SystemFlushEventArgs { SystemFlush = new SystemFlushInfo { SystemFlushStatus = SystemFlushInfo.Status.Flushing } });

                // The flush monitor runs only if the command exchange succeeded.
                if (TryGetStringResponseFromDevice(_command, out _, false, false, 1000))
                {

                    flush_result = SystemFlushMonitor();

                }

                // Status is read back whenever wake succeeded, whether or not the command was
                // answered.
                ReadSystemFlushStatus();


            }

            // Anything but Success from the monitor, including the untouched Flushing value,
            // reports CompletedUnsuccessfully.
            SystemFlushReport?.Invoke(this, new SystemFlushEventArgs { SystemFlush = new SystemFlushInfo { SystemFlushStatus = flush_result == SystemFlushResult.Success ? SystemFlushInfo.Status.CompletedSuccessfully : SystemFlushInfo.Status.CompletedUnsuccessfully } });
        }

        /// <summary>
        /// Moves the valve to a specified port.
        /// </summary>
        /// <param name="Port">The port to move the valve to.</param>
        /// <example>
        /// <code>
        /// ValveMoveToPort(5);
        /// </code>
        /// </example>
        public void ValveMoveToPort(int Port)
        {

            // Clears leftover valve cancel and halt requests; these flags are shared with
            // SUPRMPVMoveToPort and ValveFindHome.
            Interlocked.Exchange(ref ValveMoveCancelRequested, 0);
            Interlocked.Exchange(ref ValveMoveHaltRequested, 0);

            ValveMoveResult move_result = ValveMoveResult.Moving;

            ValveMovementReport?.Invoke(this, new ValveMovementEventArgs { ValveMovement = new ValveMovementInfo { MovementStatus = ValveMovementInfo.Status.Starting } });



            if (TryGetStringResponseFromDevice("wake", out _))
            {
                Thread.Sleep(1000);
                var timeout = TimeSpan.FromSeconds(10d);

                var dir = Port > 0 ? string.Empty : "-";

                ValveMovementReport?.Invoke(this, new ValveMovementEventArgs { ValveMovement = new ValveMovementInfo { MovementStatus = ValveMovementInfo.Status.Started } });



                // Port 5 gives "valve port 5 p"; the port value goes into the command as is, sign
                // included.
                if (TryGetStringResponseFromDevice($"valve port {Port} p", out _, false, false, 1000))
                {

                    move_result = ValveMoveMonitor();

                }

                // Status is read back after any attempt that got past wake, successful or not.
                ReadValveStatus();


            }

            ValveMovementReport?.Invoke(this, new ValveMovementEventArgs { ValveMovement = new ValveMovementInfo { MovementStatus = move_result == ValveMoveResult.Success ? ValveMovementInfo.Status.CompletedSuccessfully : ValveMovementInfo.Status.CompletedUnsuccessfully } });

        }


        /// <summary>
        /// Moves the SUPR MPV valve to a specified port.
        /// </summary>
        /// <param name="port_type">The type of port to move to.</param>
        /// <param name="port_number">The port number to move to.</param>
        /// <example>
        /// <code>
        /// SUPRMPVMoveToPort("single", 1);
        /// </code>
        /// </example>
        public void SUPRMPVMoveToPort(string port_type, int port_number)
        {

            // Uses the same valve flags, events and ValveMoveMonitor as ValveMoveToPort, so only
            // one of the two can be tracked at a time.
            Interlocked.Exchange(ref ValveMoveCancelRequested, 0);
            Interlocked.Exchange(ref ValveMoveHaltRequested, 0);

            ValveMoveResult move_result = ValveMoveResult.Moving;

            ValveMovementReport?.Invoke(this, new ValveMovementEventArgs { ValveMovement = new ValveMovementInfo { MovementStatus = ValveMovementInfo.Status.Starting } });



            if (TryGetStringResponseFromDevice("wake", out _))
            {
                Thread.Sleep(1000);
                var timeout = TimeSpan.FromSeconds(10d);

                ValveMovementReport?.Invoke(this, new ValveMovementEventArgs { ValveMovement = new ValveMovementInfo { MovementStatus = ValveMovementInfo.Status.Started } });



                // For example, "single" and 1 give "valve goto single 1 p".
                if (TryGetStringResponseFromDevice($"valve goto {port_type} {port_number} p", out _, false, false, 1000))
                {

                    move_result = ValveMoveMonitor();

                }

                ReadValveStatus();


            }

            ValveMovementReport?.Invoke(this, new ValveMovementEventArgs { ValveMovement = new ValveMovementInfo { MovementStatus = move_result == ValveMoveResult.Success ? ValveMovementInfo.Status.CompletedSuccessfully : ValveMovementInfo.Status.CompletedUnsuccessfully } });

        }

        /// <summary>
        /// Finds the home position of the valve.
        /// </summary>
        public void ValveFindHome(bool goto_flush)
        {

            Interlocked.Exchange(ref ValveMoveCancelRequested, 0);
            Interlocked.Exchange(ref ValveMoveHaltRequested, 0);

            var move_result = ValveMoveResult.Moving;


            ValveMovementReport?.Invoke(this, new ValveMovementEventArgs { ValveMovement = new ValveMovementInfo { MovementStatus = ValveMovementInfo.Status.Starting } });

            if (TryGetStringResponseFromDevice("wake", out _))
            {
                Thread.Sleep(1000);
                var timeout = TimeSpan.FromSeconds(10d);

                ValveMovementReport?.Invoke(this, new ValveMovementEventArgs { ValveMovement = new ValveMovementInfo { MovementStatus = ValveMovementInfo.Status.Started } });


                // goto_flush picks "valve home_to_flush p"; otherwise "valve home p" is sent; both
                // are followed by the same monitor.
                if (goto_flush)
                {
                    if (TryGetStringResponseFromDevice("valve home_to_flush p", out _, false, false, 1000))
                    {

                        move_result = ValveMoveMonitor();

                    }
                }
                else
                {

                    if (TryGetStringResponseFromDevice("valve home p", out _, false, false, 1000))
                    {

                        move_result = ValveMoveMonitor();

                    }

                }

                ReadValveStatus();


            }

            ValveMovementReport?.Invoke(this, new ValveMovementEventArgs { ValveMovement = new ValveMovementInfo { MovementStatus = move_result == ValveMoveResult.Success ? ValveMovementInfo.Status.CompletedSuccessfully : ValveMovementInfo.Status.CompletedUnsuccessfully } });

        }

        public void SystemFlushRequestCancel()
        {
            // Interlocked.Exchange writes the flag atomically so that a thread other than the one
            // running the flush sees it.
            Interlocked.Exchange(ref SystemFlushCancelRequested, 1);
        }

        public void ValveRequestCancelMove()
        {
            // Sets the valve cancel flag, which the next valve move sets back to 0 when it starts.
            Interlocked.Exchange(ref ValveMoveCancelRequested, 1);
        }

        public void ValveRequestHaltMove()
        {
            // Sets the valve halt flag, kept separate from cancel and likewise cleared when the
            // next valve move starts.
            Interlocked.Exchange(ref ValveMoveHaltRequested, 1);
        }

        public void CartridgeHandlerRequestCancelMove()
        {
            // Sets the cartridge-handler cancel flag, shared by bump, load and calibrate.
            Interlocked.Exchange(ref CartridgeHandlerMoveCancelRequested, 1);
        }

        public void CartridgeHandlerRequestHaltMove()
        {
            // Sets the cartridge-handler halt flag, cleared at the start of each cartridge-handler
            // move.
            Interlocked.Exchange(ref CartridgeHandlerMoveHaltRequested, 1);
        }

        public void SValveRequestHaltMove()
        {
            // Sets the selector-valve halt flag; no method in this class sets it back to 0.
            Interlocked.Exchange(ref SelectorValveMoveHaltRequested, 1);
        }

        /// <summary>
        /// The command depends on the device acronym: for port 4, a "SUPR" device gets "valve set
        /// port 4" and any other gets "valve port = 4".
        /// </summary>
        public void ValveSetPort(int Port)
        {
            string valve_port_command = "valve port =";
            if(DeviceDefinition.DeviceId.Acronym == "SUPR")
            {
                valve_port_command = "valve set port";
            }

            StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.Start });
            StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.Report, Message = $"Valve set port." });

            // The reply is not checked; the read-back after the pause shows whether the port
            // changed.
            TryGetStringResponseFromDevice($"{valve_port_command} {Port}", out _);


            Thread.Sleep(1000);

            ReadValveStatus();

            Thread.Sleep(1000);

            StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.End });
        }

        /// <summary>
        /// Sends "svalve set port N" and reads selector valve status back, following the same
        /// two-second pattern as ValveSetPort.
        /// </summary>
        public void SUPRSVSetPort(int Port)
        {
            StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.Start });
            StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.Report, Message = $"Valve set port." });

            TryGetStringResponseFromDevice($"svalve set port {Port}", out _);


            Thread.Sleep(1000);

            ReadSelectorValveStatus();

            Thread.Sleep(1000);

            StatusUpdated?.Invoke(this, new StatusEventArgs { StatusType = StatusEventArgs.Types.End });
        }

        /// <summary>
        /// With connecting_to_device true the status is still parsed and stored, but no
        /// ValveStatusRead event is raised.
        /// </summary>
        public void ReadValveStatus(bool connecting_to_device = false)
        {
            // SUPR devices use their own status reader, and none of the code below runs for them.
            if (DeviceDefinition.DeviceId.Acronym == "SUPR")
            {
                ReadSUPRMPVStatus(connecting_to_device);
                return;
            }

            // A non-null embValveStatus makes this call raise the event with the existing
            // ValveStatus instead of querying the device.
            if (embValveStatus != null)
            {
                // Logs each time the held status is raised again instead of a fresh device read.
                Helper.Log("cache read - [valve ?]");

                ValveStatusRead?.Invoke(this, new ValveStatusEventArgs { ValveStatus = ValveStatus });
            }
            else
            {


                // Every field must be present and parse, or the && chain stops and ValveStatus
                // keeps its previous value with no event raised; Port is read as a double, the
                // other numbers as ints or doubles, and Time must match "MM/dd/yyyy HH:mm:ss".
                if (TryGetJsonResponseFromDevice("valve ?", out JsonElement result)
                    && TryGetJsonElement(result, "Valve Data", out var valveData)
                    && TryGetJsonElement(valveData, "Status", out var _Status)
                    && TryGetJsonElement(valveData, "Progress", out var _Progress) && TryParse<int>(_Progress, out var Progress)
                    && TryGetJsonElement(valveData, "Starting Port", out var _StartingPort) && TryParse<int>(_StartingPort, out var StartingPort)
                    && TryGetJsonElement(valveData, "Port", out var _Port) && TryParse<double>(_Port, out var Port)
                    && TryGetJsonElement(valveData, "Last Known Port", out var _LastKnownPort) && TryParse<int>(_LastKnownPort, out var LastKnownPort)
                    && TryGetJsonElement(valveData, "Destination Port", out var _DestinationPort) && TryParse<int>(_DestinationPort, out var DestinationPort)
                    && TryGetJsonElement(valveData, "Total Steps", out var _TotalSteps) && TryParse<int>(_TotalSteps, out var TotalSteps)
                    && TryGetJsonElement(valveData, "Direction", out var _Direction) && TryParse<int>(_Direction, out var Direction)
                    && TryGetJsonElement(valveData, "Window", out var _Window) && TryParse<int>(_Window, out var Window)
                    && TryGetJsonElement(valveData, "Wall", out var _Wall) && TryParse<int>(_Wall, out var Wall)
                    && TryGetJsonElement(valveData, "Abs Position", out var _AbsPosition) && TryParse<int>(_AbsPosition, out var AbsPosition)
                    && TryGetJsonElement(valveData, "VDC", out var _VDC) && TryParse<double>(_VDC, out var VDC)
                    && TryGetJsonElement(valveData, "Motor mA", out var _MotorMA) && TryParse<double>(_MotorMA, out var MotorMA)
                    && TryGetJsonElement(valveData, "Time", out var _Time) && TryParse<DateTime>(_Time, out var Time, "MM/dd/yyyy HH:mm:ss")
                    )
                {
                    // Holds the raw reply while ValveStatus is rebuilt; it is set back to null at
                    // the end of this block.
                    embValveStatus = result;

                    // Status must be a JSON array, e.g. ["Stationary","Homed"] becomes
                    // "Stationary, Homed"; any status text containing "Stationary" forces
                    // Direction to Stationary whatever the numeric field says, and both progress
                    // values start at 0 and are set just below.
                    ValveStatus = new ValveStatusInfo
                    {

                        Status = string.Join(", ", _Status.EnumerateArray().Select(_S => _S.ToString())),

                        Port = Port,
                        DestinationPort = DestinationPort,
                        StartingPort = StartingPort,
                        LastKnownPort = LastKnownPort,

                        TotalSteps = TotalSteps,
                        Direction = _Status.ToString().Contains("Stationary") ? ValveStatusInfo.Directions.Stationary : (ValveStatusInfo.Directions)Direction,

                        Window = Window,
                        Wall = Wall,
                        Switch = 1.0f,

                        AbsPosition = AbsPosition,

                        VDC = VDC,
                        MotorMA = MotorMA,

                        Time = Time,

                        TotalProgress = 0,
                        Progress = 0

                    };

                    int DestinationPortInt = (int)Math.Floor(ValveStatus.Port);

                    //  Set the loading bar to 100% while homing.
                    if (ValveStatus.Status.Contains("Seeking home port"))
                    {
                        ValveStatus.TotalProgress = 100;
                        ValveStatus.Progress = 100;
                    }
                    else
                    {
                        // Outside homing, both progress values take the device's Progress, e.g. 40
                        // sets Progress and TotalProgress to 40.
                        ValveStatus.Progress = Progress;
                        ValveStatus.TotalProgress = ValveStatus.Progress;
                    }       

                    if (connecting_to_device == false)
                    {
                        // The event carries the newly built ValveStatus object.
                        ValveStatusRead?.Invoke(this, new ValveStatusEventArgs { ValveStatus = ValveStatus });
                    }

                    // Clearing this means the next call queries the device again instead of
                    // raising the stored status.
                    embValveStatus = null;
                }

            }

        }

    }
}
