/*
 * Drives the valve, selector valve and cartridge handler through serial commands and watches each
 * move until the device reports it has stopped. Most public move methods follow the same path:
 * clear the request flags their monitor checks, raise Starting, send "wake", raise Started, send
 * the move command, hand off to a monitor loop, read status once more and raise a Completed event.
 * The monitors poll status through the Read*Status methods, which refresh shared properties such
 * as ValveStatus and SelectorValveStatus. Each monitor also watches Interlocked request flags and
 * sends CtrlC to stop the device, reporting the request first and the Canceled or Halted outcome
 * afterwards. SystemFlushMonitor and ReadCartridgeHandlerParameters use the same poll-and-parse
 * pattern.
 */
using System.Diagnostics;
using System.IO.Ports;
using System.Text;
using System.Text.Json;

namespace Host
{
    public partial class InstrumentHandler
    {
        /// <summary>
        /// Result of ValveMoveMonitor. Moving is the starting value, and it is also what comes back
        /// when the no-progress window runs out before a Stationary status is seen, so callers
        /// treat it as unsuccessful.
        /// </summary>
        public enum ValveMoveResult { Success, Moving, Canceled, Halted}
        /// <summary>
        /// Blocks the calling thread and polls valve status about once per second after a move
        /// command. It returns when the status text contains "Stationary", right after a halt
        /// request, or once AbsPosition has not changed for 10 seconds. Because each pass sleeps 1
        /// s and the window restarts only on a position change, a valve that reports the same
        /// position for about ten polls in a row ends the loop with Moving.
        /// </summary>
        public ValveMoveResult ValveMoveMonitor()
        {
            //continue to query status command until timeout of no change or Stationary bit set
            int last_abs_position = 0;
            ValveMoveResult valve_move_result = ValveMoveResult.Moving;
            // The window is restarted on every AbsPosition change, so it limits time without
            // progress rather than the total time of the move.
            TimeSpan valveMoveTimeout = TimeSpan.FromSeconds(10);
            Stopwatch timeout_monitoring_stopwatch = Stopwatch.StartNew();


            while (timeout_monitoring_stopwatch.Elapsed < valveMoveTimeout)
            {

                // This loop blocks its own thread, so the flag can only change if another thread
                // sets it; hence the atomic read.
                if (Interlocked.Read(ref ValveMoveHaltRequested) == 1)
                {

                    // Resetting to 0 consumes the request, so one request is acted on once.
                    Interlocked.Exchange(ref ValveMoveHaltRequested, 0);
                    ValveMovementReport?.Invoke(this, new ValveMovementEventArgs
                    {
                        ValveMovement = new ValveMovementInfo
                        {
                            MovementStatus = ValveMovementInfo.Status.HaltRequested
                        }
                    });

                    // Halt sends CtrlC five times, 100 ms apart, with a 25 ms read timeout, and
                    // the replies are ignored. Each send still runs CheckPrompt first, because
                    // checkPrompt defaults to true.
                    for (int i = 0; i < 5; i++)
                    {
                        TryGetStringResponseFromDevice(CtrlC, out string serial_response, false, false, 25);
                        Thread.Sleep(100);
                    }

                    valve_move_result = ValveMoveResult.Halted;
                }


                // Cancel sends only one CtrlC and does not leave the loop. Polling continues until
                // Stationary or the timeout, and the Canceled result is kept even if Stationary is
                // seen afterwards.
                if (Interlocked.Read(ref ValveMoveCancelRequested) == 1)
                {
                    Interlocked.Exchange(ref ValveMoveCancelRequested, 0);
                    ValveMovementReport?.Invoke(this, new ValveMovementEventArgs
                    {
                        ValveMovement = new ValveMovementInfo
                        {
                            MovementStatus = ValveMovementInfo.Status.CancelRequested
                        }
                    });

                    TryGetStringResponseFromDevice(CtrlC, out string serial_response, false, false, 25);

                    Thread.Sleep(100);

                    valve_move_result = ValveMoveResult.Canceled;
                }

                // The status read comes after the halt and cancel handling, so a fresh status is
                // taken even on the pass that then breaks for a halt.
                Thread.Sleep(1000); // 1-seconds between queries to get status
                ReadValveStatus();

                // Halted leaves only after that read, which skips the Stationary and position
                // checks.
                if (valve_move_result == ValveMoveResult.Halted)
                    break;

                // This is a substring match on the status text. Success is set only when no cancel
                // was recorded earlier in this call.
                if (ValveStatus.Status.Contains("Stationary") == true)
                {
                    if (valve_move_result != ValveMoveResult.Canceled) valve_move_result = ValveMoveResult.Success;

                    // One more second and a second read capture the resting status before the loop
                    // exits.
                    Thread.Sleep(1000);
                    ReadValveStatus();

                    break;
                }

                // last_abs_position starts at 0, so the first nonzero reading counts as progress.
                // For example, readings 0, 0, 12 restart the window only on the third poll.
                if (last_abs_position != ValveStatus.AbsPosition)
                {
                    last_abs_position = ValveStatus.AbsPosition;
                    timeout_monitoring_stopwatch.Restart();
                }
            }

            // Events for the interrupted outcomes are raised after the loop, so they follow any
            // status events raised by the polls. Success and timeout raise nothing here; the
            // caller reports them.
            if (valve_move_result == ValveMoveResult.Canceled)
            {
                ValveMovementReport?.Invoke(this, new ValveMovementEventArgs
                {
                    ValveMovement = new ValveMovementInfo
                    {
                        MovementStatus = ValveMovementInfo.Status.Canceled
                    }
                });
            }

            if (valve_move_result == ValveMoveResult.Halted)
            {
                ValveMovementReport?.Invoke(this, new ValveMovementEventArgs
                {
                    ValveMovement = new ValveMovementInfo
                    {
                        MovementStatus = ValveMovementInfo.Status.Halted
                    }
                });
            }
            return valve_move_result;
        }


        /// <summary>
        /// Result of CartridgeHandlerMoveMonitor. Moving comes back when status reads stop
        /// succeeding and the 5-second window expires.
        /// </summary>
        public enum CartridgeHandlerMoveResult { Success, Moving, Canceled, Halted }
        /// <summary>
        /// Polls the cartridge handler without a fixed sleep per pass. Each pass checks the halt
        /// and cancel flags, and once more than a second has passed since the last read it calls
        /// ReadCartridgeHandlerStatus. It returns Success (or Canceled) as soon as at least one
        /// read has been attempted and CartridgeHandlerStatus.Stationary is true, and Halted right
        /// after a halt. It returns Moving when 5 s have passed since the last successful read and
        /// the latest read failed. While reads keep succeeding the timeout cannot fire, so the loop
        /// waits for Stationary.
        /// </summary>
        public CartridgeHandlerMoveResult CartridgeHandlerMoveMonitor()
        {
           // continue to query status command until timeout of no change or Stationary bit set
           //    Serial Interface > cart move up 1 p

           // cart move up 1 p
           //Cart: Last Injector Moved Sample
           //Cart: 0x00 Moving
           //Cart: 0x04 Injector Not Gone
           //Cart: 0x00 Power Off
           //Cart: Number of Injectors 2
           //Cart: 0x02 Fixative Inverted
           //Cart: 0x0a Error Code 0
           //Cart: Hall Sensor Reading 168
           //Cart: 0x0c Injector Position Up 
           //Cart: Absolute Encoder Position 2
           //Cart: Absolute Encoder Disconnected


            int last_abs_position = 0;
            CartridgeHandlerMoveResult cartridge_handler_move_result = CartridgeHandlerMoveResult.Moving;
            // Measured from the last successful status read, not from the start of the move.
            TimeSpan cartridge_handler_move_timeout = TimeSpan.FromSeconds(5);
            TimeSpan cartridge_handler_read_parameters_time_interval = TimeSpan.FromSeconds(1);
            Stopwatch timeout_monitoring_stopwatch = Stopwatch.StartNew();
            // This starts at zero, so the first status read happens only after one second has
            // elapsed.
            Stopwatch cartridge_handler_read_parameters_monitoring_stopwatch = Stopwatch.StartNew();
            // Holds whether the most recent read succeeded; the exit check below needs it to be
            // false.
            bool success_puting_postion_up_observed = false;
            int last_hall_sensor_reading = -1;
            // Becomes true at the first read attempt and is never reset, so Stationary is trusted
            // only after this call has read status at least once.
            bool success_putting_position_up_or_down_observed = false;
            // True means keep looping; it becomes false when the timeout condition below is met.
            bool timeout = true;

            while (timeout)
            {

                if (Interlocked.Read(ref CartridgeHandlerMoveHaltRequested) == 1)
                {

                    Interlocked.Exchange(ref CartridgeHandlerMoveHaltRequested, 0);
                    CartridgeHandlerMovementReport?.Invoke(this, new CartridgeHandlerMovementEventArgs
                    {
                        CartridgeHandlerMovement = new CartridgeHandlerMovementInfo
                        {
                            MovementStatus = CartridgeHandlerMovementInfo.Status.HaltRequested
                        }
                    });

                    // Same halt sequence as the valve monitor: five CtrlC sends 100 ms apart, each
                    // preceded by a prompt check.
                    for (int i = 0; i < 5; i++)
                    {
                        TryGetStringResponseFromDevice(CtrlC, out string serial_response, false, false, 25);
                        Thread.Sleep(100);
                    }

                    cartridge_handler_move_result = CartridgeHandlerMoveResult.Halted;
                }


                // Cancel sends one CtrlC and keeps polling; the Canceled result survives a later
                // Stationary.
                if (Interlocked.Read(ref CartridgeHandlerMoveCancelRequested) == 1)
                {

                    Interlocked.Exchange(ref CartridgeHandlerMoveCancelRequested, 0);
                    CartridgeHandlerMovementReport?.Invoke(this, new CartridgeHandlerMovementEventArgs
                    {
                        CartridgeHandlerMovement = new CartridgeHandlerMovementInfo
                        {
                            MovementStatus = CartridgeHandlerMovementInfo.Status.CancelRequested
                        }
                    });

                    TryGetStringResponseFromDevice(CtrlC, out string serial_response, false, false, 25);

                    Thread.Sleep(100);

                    cartridge_handler_move_result = CartridgeHandlerMoveResult.Canceled;
                }


                if (cartridge_handler_read_parameters_monitoring_stopwatch.Elapsed > cartridge_handler_read_parameters_time_interval)
                { 
                    success_putting_position_up_or_down_observed = true;
                    // A successful read marks the latest attempt as good and restarts the 5-second
                    // window.
                    if (ReadCartridgeHandlerStatus() == true)
                    { 
                        success_puting_postion_up_observed = true;
                        timeout_monitoring_stopwatch.Restart();
                    }
                    else
                    {
                        success_puting_postion_up_observed = false;
                    }
                    cartridge_handler_read_parameters_monitoring_stopwatch.Restart();
                }

                // The halt break comes before the Stationary check, so a halted move is never
                // reported as Success.
                if (cartridge_handler_move_result == CartridgeHandlerMoveResult.Halted)
                    break;

                if (success_putting_position_up_or_down_observed == true && CartridgeHandlerStatus.Stationary== true)
                {
                    if (cartridge_handler_move_result != CartridgeHandlerMoveResult.Canceled) cartridge_handler_move_result = CartridgeHandlerMoveResult.Success;
                    break;
                }

                // Example: reads succeed at 1 s and 2 s, then fail from 3 s on. The window
                // restarted at 2 s runs out just after 7 s, and the method returns Moving.
                if (timeout_monitoring_stopwatch.Elapsed > cartridge_handler_move_timeout && success_puting_postion_up_observed == false)
                { 
                    timeout = false;
                }
            }

            // The outcome events for cancel and halt are raised after the loop; Success and
            // timeout are left to the caller.
            if (cartridge_handler_move_result == CartridgeHandlerMoveResult.Canceled)
            {
                CartridgeHandlerMovementReport?.Invoke(this, new CartridgeHandlerMovementEventArgs
                {
                    CartridgeHandlerMovement = new CartridgeHandlerMovementInfo
                    {
                        MovementStatus = CartridgeHandlerMovementInfo.Status.Canceled
                    }
                });
            }

            if (cartridge_handler_move_result == CartridgeHandlerMoveResult.Halted)
            {
                CartridgeHandlerMovementReport?.Invoke(this, new CartridgeHandlerMovementEventArgs
                {
                    CartridgeHandlerMovement = new CartridgeHandlerMovementInfo
                    {
                        MovementStatus = CartridgeHandlerMovementInfo.Status.Halted
                    }
                });
            }

            return cartridge_handler_move_result;

        }

        /// <summary>
        /// SelectorValveMoveMonitor never produces Canceled, because it watches only the halt flag.
        /// </summary>
        public enum SelectorValveMoveResult { Success, Moving, Canceled, Halted }
        /// <summary>
        /// Same poll loop as ValveMoveMonitor but with a 15-second no-progress window, reading
        /// through ReadSelectorValveStatus. Only a halt request is honoured, and Success is set
        /// directly when Stationary appears.
        /// </summary>
        public SelectorValveMoveResult SelectorValveMoveMonitor()
        {
            //continue to query status command until timeout of no change or Stationary bit set
            int last_abs_position = 0;
            SelectorValveMoveResult selector_valve_move_result = SelectorValveMoveResult.Moving;
            TimeSpan selector_valve_move_timeout = TimeSpan.FromSeconds(15);
            Stopwatch timeout_monitoring_stopwatch = Stopwatch.StartNew();


            while (timeout_monitoring_stopwatch.Elapsed < selector_valve_move_timeout)
            {

                if (Interlocked.Read(ref SelectorValveMoveHaltRequested) == 1)
                {

                    Interlocked.Exchange(ref SelectorValveMoveHaltRequested, 0);
                    SelectorValveMovementReport?.Invoke(this, new SelectorValveMovementEventArgs
                    {
                        SelectorValveMovement = new SelectorValveMovementInfo
                        {
                            MovementStatus = SelectorValveMovementInfo.Status.HaltRequested
                        }
                    });

                    // Halt sends five CtrlC, 100 ms apart, then the result becomes Halted; the
                    // loop leaves after the next status read.
                    for (int i = 0; i < 5; i++)
                    {
                        TryGetStringResponseFromDevice(CtrlC, out string serial_response, false, false, 25);
                        Thread.Sleep(100);
                    }

                    selector_valve_move_result = SelectorValveMoveResult.Halted;
                }

                // One poll per second; each pass also re-checks the halt flag before sleeping.
                Thread.Sleep(1000); // 1-seconds between queries to get status
                ReadSelectorValveStatus();


                if (selector_valve_move_result == SelectorValveMoveResult.Halted)
                    break;

                // ReadSelectorValveStatus builds Status by joining the status array with ", ", so
                // "Stationary" matches anywhere in that list.
                if (SelectorValveStatus.Status.Contains("Stationary") == true)
                {
                    selector_valve_move_result = SelectorValveMoveResult.Success;

                    break;
                }

                // As with the valve, a change in AbsPosition restarts the 15-second window; for
                // example, a position that is still 0 after 15 polls ends the loop with Moving.
                if (last_abs_position != SelectorValveStatus.AbsPosition)
                {
                    last_abs_position = SelectorValveStatus.AbsPosition;
                    timeout_monitoring_stopwatch.Restart();
                }
            }

            // Only the halt outcome gets an event here; Success and timeout are reported by the
            // caller's Completed event.
            if (selector_valve_move_result == SelectorValveMoveResult.Halted)
            {
                SelectorValveMovementReport?.Invoke(this, new SelectorValveMovementEventArgs
                {
                    SelectorValveMovement = new SelectorValveMovementInfo
                    {
                        MovementStatus = SelectorValveMovementInfo.Status.Halted
                    }
                });
            }
            return selector_valve_move_result;
        }


        /// <summary>
        /// Watches a valve that may already be moving when the connection is made. No wake and no
        /// move command are sent; it only clears the flags, runs the monitor and raises a Completed
        /// event. Success requires Stationary within the monitor's window.
        /// </summary>
        public void ValveAtConnect()
        {
            InstrumentHandler.ValveMoveResult ValveMoveResult = InstrumentHandler.ValveMoveResult.Moving;

            // The flags are cleared first, so a request left from an earlier move does not stop
            // this monitor on its first pass.
            Interlocked.Exchange(ref ValveMoveCancelRequested, 0);
            Interlocked.Exchange(ref ValveMoveHaltRequested, 0);

            ValveMoveResult = ValveMoveMonitor();

            ValveMovementReport?.Invoke(this, new ValveMovementEventArgs
            {
                ValveMovement = new ValveMovementInfo
                {
                    MovementStatus = ValveMoveResult == InstrumentHandler.ValveMoveResult.Success ? ValveMovementInfo.Status.CompletedSuccessfully : ValveMovementInfo.Status.CompletedUnsuccessfully
                }
            });
        }

        /// <summary>
        ///  just query the cartridge handler status, don't wake it or do any moves
        /// </summary>
        public void CartridgeHandlerAtConnect()
        {
            InstrumentHandler.CartridgeHandlerMoveResult CartridgeHandlerMoveResult = InstrumentHandler.CartridgeHandlerMoveResult.Moving;

            Interlocked.Exchange(ref CartridgeHandlerMoveCancelRequested, 0);
            Interlocked.Exchange(ref CartridgeHandlerMoveHaltRequested, 0);
            // The result is Success only if a status read succeeds and reports Stationary. If
            // reads keep failing, the monitor gives up about 5 s after it starts.
            CartridgeHandlerMoveResult = CartridgeHandlerMoveMonitor();

            CartridgeHandlerMovementReport?.Invoke(this, new CartridgeHandlerMovementEventArgs
            {
                CartridgeHandlerMovement = new CartridgeHandlerMovementInfo
                {
                    MovementStatus = CartridgeHandlerMoveResult == InstrumentHandler.CartridgeHandlerMoveResult.Success ? CartridgeHandlerMovementInfo.Status.CompletedSuccessfully : CartridgeHandlerMovementInfo.Status.CompletedUnsuccessfully
                }
            });
        }

        /// <summary>
        /// Sends "svalve ?" and changes nothing unless every field under "Selector Valve Data" is
        /// present and numeric. If any lookup or parse fails, SelectorValveStatus keeps its
        /// previous value and no event is raised. Those failures are still logged and raise Error,
        /// because the helpers are called without suppression.
        /// </summary>
        public void ReadSelectorValveStatus(bool connecting_to_device = false)
        {
            if (TryGetJsonResponseFromDevice("svalve ?", out JsonElement root_element) == true)
            {
                if (TryGetJsonElement(root_element, "Selector Valve Data", out JsonElement data_element) == true &&
                TryGetJsonElement(data_element, "Status", out JsonElement status_element) == true &&
                TryGetJsonElement(data_element, "Port", out JsonElement port_element) == true && TryParse<double>(port_element, out double port) == true &&
                TryGetJsonElement(data_element, "Abs Position Steps", out JsonElement abs_position_steps_element) == true && TryParse<int>(abs_position_steps_element, out int abs_position_steps) == true &&
                TryGetJsonElement(data_element, "Encoder", out JsonElement encoder_element) == true && TryParse<double>(encoder_element, out double encoder) == true &&
                TryGetJsonElement(data_element, "VDC", out JsonElement vdc_element) == true && TryParse<double>(vdc_element, out double vdc) == true &&
                TryGetJsonElement(data_element, "Motor mA", out JsonElement motor_mA_element) == true && TryParse<double>(motor_mA_element, out double motor_mA) == true)
                {
                    // The raw JSON is visible only while the SelectorValveStatusRead handlers run;
                    // it is set back to null right after.
                    embSelectorValveStatus = root_element;

                    // Status example: an array ["A","B"] becomes "A, B". Port and the encoder
                    // reading stay doubles, while the step position is an int.
                    SelectorValveStatus = new SelectorValveStatusInfo
                    {
                        Status = string.Join(", ", status_element.EnumerateArray().Select(_S => _S.ToString())),
                        Port = port,
                        AbsPosition = abs_position_steps,
                        EncoderDegrees = encoder,
                        VDC = vdc,
                        MotorMA = motor_mA
                    };

                    SelectorValveStatusRead?.Invoke(this, new SelectorValveStatusEventArgs
                    {
                        SelectorValveStatus = SelectorValveStatus
                    });

                    embSelectorValveStatus = null;
                }
            }
        }
        /// <summary>
        /// Moves the selector valve with "svalve goto" followed by the argument as given; an
        /// argument X sends "svalve goto X". Only the halt flag is cleared, because the selector
        /// monitor does not check cancel.
        /// </summary>
        public void SelectorValveMove(string _FixativeOrWater)
        {
            InstrumentHandler.SelectorValveMoveResult SelectorValveMoveResult = InstrumentHandler.SelectorValveMoveResult.Moving;

            Interlocked.Exchange(ref SelectorValveMoveHaltRequested, 0);

            SelectorValveMovementReport?.Invoke(this, new SelectorValveMovementEventArgs
            {
                SelectorValveMovement = new SelectorValveMovementInfo
                {
                    MovementStatus = SelectorValveMovementInfo.Status.Starting
                }
            });

            // If "wake" gets no reply, the move and the Started event are skipped. The result then
            // stays Moving and is reported as CompletedUnsuccessfully.
            if (TryGetStringResponseFromDevice("wake", out string serial_response) == true)
            {
                Thread.Sleep(1000);
                TimeSpan valve_move_timeout = TimeSpan.FromSeconds(10);

                SelectorValveMovementReport?.Invoke(this, new SelectorValveMovementEventArgs
                {
                    SelectorValveMovement = new SelectorValveMovementInfo
                    {
                        MovementStatus = SelectorValveMovementInfo.Status.Started
                    }
                });

                //do the move then monitor the valve movement status 
                if (TryGetStringResponseFromDevice("svalve goto " + _FixativeOrWater, out serial_response, false, false, 1000) == true)
                { 
                    //continue to query status command until timeout of no change or Stationary bit set
                    SelectorValveMoveResult = SelectorValveMoveMonitor();

                }
                // Status is read again whether or not the goto was answered. If the goto got no
                // reply, the monitor never ran and the result stays Moving.
                ReadSelectorValveStatus();
            }


            SelectorValveMovementReport?.Invoke(this, new SelectorValveMovementEventArgs
            {
                SelectorValveMovement = new SelectorValveMovementInfo
                {
                    MovementStatus = SelectorValveMoveResult == InstrumentHandler.SelectorValveMoveResult.Success ? SelectorValveMovementInfo.Status.CompletedSuccessfully : SelectorValveMovementInfo.Status.CompletedUnsuccessfully
                }
            });
        }

        /// <summary>
        /// Same flow as SelectorValveMove but sends "svalve {direction} {steps} p", with direction
        /// passed through as given. With steps 40, the command ends in "40 p".
        /// </summary>
        public void SelectorValveMoveSteps(string direction, int steps)
        {
            InstrumentHandler.SelectorValveMoveResult SelectorValveMoveResult = InstrumentHandler.SelectorValveMoveResult.Moving;

            Interlocked.Exchange(ref SelectorValveMoveHaltRequested, 0);

            SelectorValveMovementReport?.Invoke(this, new SelectorValveMovementEventArgs
            {
                SelectorValveMovement = new SelectorValveMovementInfo
                {
                    MovementStatus = SelectorValveMovementInfo.Status.Starting
                }
            });

            if (TryGetStringResponseFromDevice("wake", out string serial_response) == true)
            {
                Thread.Sleep(1000);
                TimeSpan valve_move_timeout = TimeSpan.FromSeconds(10);

                SelectorValveMovementReport?.Invoke(this, new SelectorValveMovementEventArgs
                {
                    SelectorValveMovement = new SelectorValveMovementInfo
                    {
                        MovementStatus = SelectorValveMovementInfo.Status.Started
                    }
                });

                //do the move then monitor the valve movement status 
                if (TryGetStringResponseFromDevice($"svalve {direction} {steps} p", out serial_response, false, false, 1000) == true)
                {
                    //continue to query status command until timeout of no change or Stationary bit set
                    SelectorValveMoveResult = SelectorValveMoveMonitor();

                }
                ReadSelectorValveStatus();
            }

            SelectorValveMovementReport?.Invoke(this, new SelectorValveMovementEventArgs
            {
                SelectorValveMovement = new SelectorValveMovementInfo
                {
                    MovementStatus = SelectorValveMoveResult == InstrumentHandler.SelectorValveMoveResult.Success ? SelectorValveMovementInfo.Status.CompletedSuccessfully : SelectorValveMovementInfo.Status.CompletedUnsuccessfully
                }
            });
        }

        /// <summary>
        /// Moves the valve by a signed number of ports, one single-port command per port. For
        /// example, Ports = -3 sends "valve move -1 p" three times, running the monitor and a
        /// status read after each one.
        /// </summary>
        public void ValveMove(int Ports)
        {
            InstrumentHandler.ValveMoveResult ValveMoveResult = InstrumentHandler.ValveMoveResult.Moving;

            Interlocked.Exchange(ref ValveMoveCancelRequested, 0);
            Interlocked.Exchange(ref ValveMoveHaltRequested, 0);

            ValveMovementReport?.Invoke(this, new ValveMovementEventArgs
            {
                ValveMovement = new ValveMovementInfo
                {
                    MovementStatus = ValveMovementInfo.Status.Starting
                }
            });

            if (TryGetStringResponseFromDevice("wake", out string serial_response) == true)
            {
                Thread.Sleep(1000);
                TimeSpan valve_move_timeout = TimeSpan.FromSeconds(10);

                // Zero and negative counts both select "-", but with zero the loop runs no times.
                string valve_direction = Ports > 0 ? string.Empty : "-";

                ValveMovementReport?.Invoke(this, new ValveMovementEventArgs
                {
                    ValveMovement = new ValveMovementInfo
                    {
                        MovementStatus = ValveMovementInfo.Status.Started
                    }
                });

                for (int i = 0; i < Math.Abs(Ports); i++)
                {
                    //need one port move command per port due to the device being inside a read-eval-loop
                    //do the move then monitor the valve movement status 
                    if (TryGetStringResponseFromDevice("valve move " + valve_direction + "1 p", out serial_response, false, false, 1000) == true)
                    {
                        //continue to query status command until timeout of no change or Stationary bit set
                        ValveMoveResult = ValveMoveMonitor();

                        // A cancel or halt skips the remaining ports. A timed-out port (Moving)
                        // does not stop the loop.
                        if (ValveMoveResult == InstrumentHandler.ValveMoveResult.Canceled || ValveMoveResult == InstrumentHandler.ValveMoveResult.Halted)
                            break;
                    }

                    // Status is refreshed after every port, even when the move command got no
                    // reply. In that case ValveMoveResult keeps the previous port's value.
                    ReadValveStatus();
                }
            }

            // The final outcome reflects only the last monitored port. Ports = 0 or a failed wake
            // leaves Moving, which is reported as CompletedUnsuccessfully.
            ValveMovementReport?.Invoke(this, new ValveMovementEventArgs
            {
                ValveMovement = new ValveMovementInfo
                {
                    MovementStatus = ValveMoveResult == InstrumentHandler.ValveMoveResult.Success ? ValveMovementInfo.Status.CompletedSuccessfully : ValveMovementInfo.Status.CompletedUnsuccessfully
                }
            });
        }

        /// <summary>
        /// Sends "valve {next_or_previous} {flush_or_sample} p" as a single command with both
        /// arguments inserted as given, then monitors it like any other valve move.
        /// </summary>
        public void ValveNextPreviousSampleOrFlushPort(string next_or_previous, string flush_or_sample)
        {
            InstrumentHandler.ValveMoveResult ValveMoveResult = InstrumentHandler.ValveMoveResult.Moving;

            Interlocked.Exchange(ref ValveMoveCancelRequested, 0);
            Interlocked.Exchange(ref ValveMoveHaltRequested, 0);

            ValveMovementReport?.Invoke(this, new ValveMovementEventArgs
            {
                ValveMovement = new ValveMovementInfo
                {
                    MovementStatus = ValveMovementInfo.Status.Starting
                }
            });

            if (TryGetStringResponseFromDevice("wake", out string serial_response) == true)
            {
                Thread.Sleep(1000);
                TimeSpan valve_move_timeout = TimeSpan.FromSeconds(10);

                ValveMovementReport?.Invoke(this, new ValveMovementEventArgs
                {
                    ValveMovement = new ValveMovementInfo
                    {
                        MovementStatus = ValveMovementInfo.Status.Started
                    }
                });

                //do the move then monitor the valve movement status 
                if (TryGetStringResponseFromDevice($"valve {next_or_previous} {flush_or_sample} p", out serial_response, false, false, 1000) == true)
                {
                    //continue to query status command until timeout of no change or Stationary bit set
                    ValveMoveResult = ValveMoveMonitor();

                }

                // Refreshes ValveStatus even when the command got no reply, so listeners always
                // see the current state after the attempt.
                ReadValveStatus();
            }
            

            ValveMovementReport?.Invoke(this, new ValveMovementEventArgs
            {
                ValveMovement = new ValveMovementInfo
                {
                    MovementStatus = ValveMoveResult == InstrumentHandler.ValveMoveResult.Success ? ValveMovementInfo.Status.CompletedSuccessfully : ValveMovementInfo.Status.CompletedUnsuccessfully
                }
            });
        }

        /// <summary>
        /// Turns on the valve encoder and refreshes ValveStatus only when the command is answered.
        /// No movement events are raised.
        /// </summary>
        public void ValveEnableEncoder()
        { 
            if (TryGetStringResponseFromDevice("wake", out string serial_response) == true)
            {
                Thread.Sleep(1000);
                TimeSpan valve_move_timeout = TimeSpan.FromSeconds(10);

                if (TryGetStringResponseFromDevice("valve encoder enable", out serial_response, false, false, 1000) == true)
                { 
                    ReadValveStatus();
                }
            }
        }

        /// <summary>
        /// Selector valve counterpart of ValveEnableEncoder: wake, a one-second pause, the enable
        /// command, then a status read only if the command was answered.
        /// </summary>
        public void SelectorValveEnableEncoder()
        {
            if (TryGetStringResponseFromDevice("wake", out string serial_response) == true)
            {
                Thread.Sleep(1000);
                TimeSpan valve_move_timeout = TimeSpan.FromSeconds(10);

                if (TryGetStringResponseFromDevice("svalve encoder enable", out serial_response, false, false, 1000) == true)
                {
                    ReadSelectorValveStatus();
                }
            }
        }

        /// <summary>
        /// Moves the valve by a step count with "valve {direction} {steps} p"; steps 40 gives a
        /// command ending in "40 p". It clears both flags, monitors the move, then reads status
        /// once more.
        /// </summary>
        public void ValveMoveSteps(string direction, int steps)
        {
            InstrumentHandler.ValveMoveResult ValveMoveResult = InstrumentHandler.ValveMoveResult.Moving;

            Interlocked.Exchange(ref ValveMoveCancelRequested, 0);
            Interlocked.Exchange(ref ValveMoveHaltRequested, 0);

            ValveMovementReport?.Invoke(this, new ValveMovementEventArgs
            {
                ValveMovement = new ValveMovementInfo
                {
                    MovementStatus = ValveMovementInfo.Status.Starting
                }
            });

            if (TryGetStringResponseFromDevice("wake", out string serial_response) == true)
            {
                Thread.Sleep(1000);
                TimeSpan valve_move_timeout = TimeSpan.FromSeconds(10);

                ValveMovementReport?.Invoke(this, new ValveMovementEventArgs
                {
                    ValveMovement = new ValveMovementInfo
                    {
                        MovementStatus = ValveMovementInfo.Status.Started
                    }
                });

                //do the move then monitor the valve movement status 
                if (TryGetStringResponseFromDevice($"valve {direction} {steps} p", out serial_response, false, false, 1000) == true)
                {
                    //continue to query status command until timeout of no change or Stationary bit set
                    ValveMoveResult = ValveMoveMonitor();

                }

                ReadValveStatus();
            }



            ValveMovementReport?.Invoke(this, new ValveMovementEventArgs
            {
                ValveMovement = new ValveMovementInfo
                {
                    MovementStatus = ValveMoveResult == InstrumentHandler.ValveMoveResult.Success ? ValveMovementInfo.Status.CompletedSuccessfully : ValveMovementInfo.Status.CompletedUnsuccessfully
                }
            });
        }

        /// <summary>
        /// Flushing is the starting value, and it is what comes back when no active-phase status is
        /// seen for 10 seconds.
        /// </summary>
        public enum SystemFlushResult { Success, Flushing, Canceled, Halted }
        /// <summary>
        /// Polls ReadSystemFlushStatus about once per second and maps the device's status text to a
        /// result. "Halted" or "Minimum battery" give Halted, "Canceled" gives Canceled and
        /// "Complete" gives Success, checked in that order so the first match wins. The 10-second
        /// window restarts whenever the text contains one of the active-phase phrases, so it
        /// expires only after 10 s of statuses outside that list.
        /// </summary>
        public SystemFlushResult SystemFlushMonitor()
        {
            //continue to query status command until timeout of no status change
            int last_status_change = 0;
            SystemFlushResult system_flush_result = SystemFlushResult.Flushing;
            TimeSpan no_systemflush_status_change_timeout = TimeSpan.FromSeconds(10);
            Stopwatch timeout_monitoring_stopwatch = Stopwatch.StartNew();


            while (timeout_monitoring_stopwatch.Elapsed < no_systemflush_status_change_timeout)
            {

                // Cancel sends five CtrlC and records Canceled, but polling continues. A later
                // device status, such as one containing "Complete", replaces that result.
                if (Interlocked.Read(ref SystemFlushCancelRequested) == 1)
                {
                    Interlocked.Exchange(ref SystemFlushCancelRequested, 0);
                    SystemFlushReport?.Invoke(this, new SystemFlushEventArgs
                    {
                        SystemFlush = new SystemFlushInfo
                        {
                            SystemFlushStatus = SystemFlushInfo.Status.CancelRequested
                        }
                    });

                    for (int i = 0; i < 5; i++)
                    {
                        TryGetStringResponseFromDevice(CtrlC, out string serial_response, false, false, 25);
                        Thread.Sleep(100);
                    }

                    Thread.Sleep(100);

                    system_flush_result = SystemFlushResult.Canceled;
                }

                // Each pass sleeps one second before reading, so a cancel request is acted on
                // within about a second plus the time of the status read.
                Thread.Sleep(1000); // 1-seconds between queries to get status
                ReadSystemFlushStatus();

                //Bail only if nothing happens for 10 seconds 

                if (SystemFlushStatus.Status.Contains("Halted") == true)
                {
                    system_flush_result = SystemFlushResult.Halted;
                    break;
                }

                // A low-battery status ends the flush with Halted rather than a separate result.
                if (SystemFlushStatus.Status.Contains("Minimum battery") == true)
                {
                    system_flush_result = SystemFlushResult.Halted;
                    break;
                }

                if (SystemFlushStatus.Status.Contains("Canceled") == true)
                {
                    system_flush_result = SystemFlushResult.Canceled;
                    break;
                }

                // Success is decided only by the device text; a local cancel request does not
                // block it.
                if (SystemFlushStatus.Status.Contains("Complete") == true)
                {
                    system_flush_result = SystemFlushResult.Success;
                    break;
                }

                // Any of these phases counts as progress and restarts the window. For example, a
                // status that stays on "Priming" keeps the loop running with no upper limit.
                if (SystemFlushStatus.Status.Contains("Finding port") == true || 
                    SystemFlushStatus.Status.Contains("Flushing port") == true ||
                    SystemFlushStatus.Status.Contains("Flushing fixative plumbing") == true ||
                    SystemFlushStatus.Status.Contains("Finding home port") == true ||
                    SystemFlushStatus.Status.Contains("Flushing fixative plumbing") == true ||
                    SystemFlushStatus.Status.Contains("Priming") == true)
                { 
                    timeout_monitoring_stopwatch.Restart();
                }
            }


            // The events for cancel and halt are raised after the loop, once the final status has
            // been mapped.
            if (system_flush_result == SystemFlushResult.Canceled)
            {
                SystemFlushReport?.Invoke(this, new SystemFlushEventArgs
                {
                    SystemFlush = new SystemFlushInfo
                    {
                        SystemFlushStatus = SystemFlushInfo.Status.Canceled
                    }
                });
            }

            if (system_flush_result == SystemFlushResult.Halted)
            {
                SystemFlushReport?.Invoke(this, new SystemFlushEventArgs
                {
                    SystemFlush = new SystemFlushInfo
                    {
                        SystemFlushStatus = SystemFlushInfo.Status.Halted
                    }
                });
            }
            return system_flush_result;
        }

        /// <summary>
        /// Sends "cart report_parameters" and fills a fresh CartridgeHandlerParametersInfo one
        /// field at a time. Each value is set only when its key exists and parses as an int, so
        /// missing entries keep the type's defaults rather than values from an earlier read. Keys
        /// are looked up on the parsed root with error logging on. The event is raised whenever
        /// JSON came back, even if no field matched.
        /// </summary>
        public void ReadCartridgeHandlerParameters()
        {

                //cart report_parameters
                //{
                //    "Cartridge Handler Parameters": {
                //        "Number_Of_Cartridges": 2,
                //    "Sample_Injector_Configuration": {
                //            "Engaged_Hall_Value": 62,
                //      "Disengaged_Hall_Value": 257
                //    },
                //    "Stabilizer_Injector_Configuration": {
                //            "Engaged_Hall_Value": 72,
                //      "Disengaged_Hall_Value": 257
                //    },
                //    "Geneva_Wheel_Configuration": {
                //            "Engaged_Hall_Value": 68,
                //      "Disengaged_Hall_Value": 257
                //    }
                //    }
                //}

            if (TryGetJsonResponseFromDevice("cart report_parameters", out JsonElement root_element) == true)
            {
                // The property gets a new object on every JSON reply, so an object a listener kept
                // from an earlier event is not changed by this read.
                CartridgeHandlerParameters = new CartridgeHandlerParametersInfo();

                if (TryGetJsonElement(root_element, "Number_Of_Cartridges", out JsonElement element) == true && TryParse<int>(element, out int intValue) == true)
                {
                    CartridgeHandlerParameters.NumberOfCartridges = intValue;
                }

                // Each nested configuration block is optional, and inside it the engaged and
                // disengaged values are read independently.
                if (TryGetJsonElement(root_element, "Sample_Injector_Configuration", out JsonElement sample_injector_configuration_element) == true)
                {
                    if (TryGetJsonElement(sample_injector_configuration_element, "Engaged_Hall_Value", out JsonElement engaged_hall_element) == true && TryParse<int>(engaged_hall_element, out int engaged_hall_value) == true)
                    {
                        CartridgeHandlerParameters.SampleInjectorEngagedHallValue = engaged_hall_value;
                    }

                    if (TryGetJsonElement(sample_injector_configuration_element, "Disengaged_Hall_Value", out JsonElement disengaged_hall_element) == true && TryParse<int>(disengaged_hall_element, out int disengaged_hall_value) == true)
                    {
                        CartridgeHandlerParameters.SampleInjectorDisengagedHallValue = disengaged_hall_value;
                    }
                }

                if (TryGetJsonElement(root_element, "Stabilizer_Injector_Configuration", out JsonElement stabilizer_injector_configuration_element) == true)
                {
                    if (TryGetJsonElement(stabilizer_injector_configuration_element, "Engaged_Hall_Value", out JsonElement engaged_hall_element) == true && TryParse<int>(engaged_hall_element, out int engaged_hall_value) == true)
                    {
                        CartridgeHandlerParameters.StabilizerInjectorEngagedHallValue = engaged_hall_value;
                    }

                    if (TryGetJsonElement(stabilizer_injector_configuration_element, "Disengaged_Hall_Value", out JsonElement disengaged_hall_element) == true && TryParse<int>(disengaged_hall_element, out int disengaged_hall_value) == true)
                    {
                        CartridgeHandlerParameters.StabilizerInjectorDisengagedHallValue = disengaged_hall_value;
                    }
                }

                if (TryGetJsonElement(root_element, "Geneva_Wheel_Configuration", out JsonElement geneva_wheel_configuration_element) == true)
                {
                    if (TryGetJsonElement(geneva_wheel_configuration_element, "Engaged_Hall_Value", out JsonElement engaged_hall_element) == true && TryParse<int>(engaged_hall_element, out int engaged_hall_value) == true)
                    {
                        CartridgeHandlerParameters.GenevaWheelEngagedHallValue = engaged_hall_value;
                    }

                    if (TryGetJsonElement(geneva_wheel_configuration_element, "Disengaged_Hall_Value", out JsonElement disengaged_hall_element) == true && TryParse<int>(disengaged_hall_element, out int disengaged_hall_value) == true)
                    {
                        CartridgeHandlerParameters.GenevaWheelDisengagedHallValue = disengaged_hall_value;
                    }
                }

                CartridgeHandlerParametersRead?.Invoke(this, new CartridgeHandlerParametersEventArgs
                {
                    CartridgeHandlerParameters = CartridgeHandlerParameters
                });
            }
        }

        /// <summary>
        /// Moves one injector of the cartridge handler. It clears both request flags, wakes the
        /// device, sends the cart command, runs CartridgeHandlerMoveMonitor, then waits 250 ms and
        /// reads status once more. Unlike the valve methods, there is no one-second pause after
        /// wake. Failures to wake or to get a command reply are logged and leave the result at
        /// Moving.
        /// </summary>
        public void CartridgeHandlerInjectorMove(string direction, string injector_to_move, bool force)
        {
            //Mode: Active
            //Standby Count: 0
            //Last Injector: Sample
            //Moving: No = 0x00
            //Injector Not Gone: No = 0x00
            //Power: On
            //Injector Inverted: No = 0x00
            //Number of Injectors: 2
            //Error Code: 000 = 0x00
            //Injector Position: Down = 0x03
            //Absolute Encoder Position: 0
            //Absolute Encoder: Present

            InstrumentHandler.CartridgeHandlerMoveResult CartridgeHandlerMoveResult = InstrumentHandler.CartridgeHandlerMoveResult.Moving;

            Interlocked.Exchange(ref CartridgeHandlerMoveCancelRequested, 0);
            Interlocked.Exchange(ref CartridgeHandlerMoveHaltRequested, 0);

            CartridgeHandlerMovementReport?.Invoke(this, new CartridgeHandlerMovementEventArgs
            {
                CartridgeHandlerMovement = new CartridgeHandlerMovementInfo
                {
                    MovementStatus = CartridgeHandlerMovementInfo.Status.Starting
                }
            });

            if (TryGetStringResponseFromDevice("wake", out string serial_response) == true)
            {
                TimeSpan cartridge_handler_move_timeout = TimeSpan.FromSeconds(30);//should only take 20 seconds to move, just to be safe

                CartridgeHandlerMovementReport?.Invoke(this, new CartridgeHandlerMovementEventArgs
                {
                    CartridgeHandlerMovement = new CartridgeHandlerMovementInfo
                    {
                        MovementStatus = CartridgeHandlerMovementInfo.Status.Started
                    }
                });

                string overload_operator = "";
                // force adds "!" to the command: direction "up", injector "Sample" and force true
                // give "cart up Sample ! p". With force false, the empty operator leaves two
                // spaces before "p".
                if (force == true)
                    overload_operator = "!";
                
                //do the move then monitor the cartridge handler movement status 
                if (TryGetStringResponseFromDevice($"cart {direction} {injector_to_move} {overload_operator} p", out serial_response, false, false, 1000) == true)
                {
                    //Cart Serial Command:
                    //Cart Serial Response: 
                    //Cart: Sample moving down
                    //Cart: Going up 28
                    //Cart: Sample moved down step-count 28 
                    //Cart> 
                    //Cart: Last Injector Moved: Sample
                    //Cart: Moving: No = 0x00
                    //Cart: Injector Not Gone: No = 0x00
                    //Cart: Power: On
                    //Cart: Injector Inverted: No = 0x00
                    //Cart: Number of Injectors: 1
                    //Cart: Error Code: 000 = 0x00
                    //Cart: Hall Sensor Reading: 0x01
                    //Cart: Injector Position: Down = 0x03
                    //Cart: Absolute Encoder Position: 2
                    //Cart: Absolute Encoder: Present


                    CartridgeHandlerMoveResult = CartridgeHandlerMoveMonitor();

                    // A 250 ms pause, then a final read that refreshes CartridgeHandlerStatus
                    // after the monitor has returned.
                    Thread.Sleep(250);

                    ReadCartridgeHandlerStatus();
                }
                else
                {
                    Helper.Log("No Response From Injector Move", false);
                }
            }
            else
            {
                Helper.Log("Cant Wake Before Injector Move", false);
            }

            // CompletedSuccessfully only when the monitor returned Success; wake failure, no
            // reply, cancel, halt and timeout all report CompletedUnsuccessfully.
            CartridgeHandlerMovementReport?.Invoke(this, new CartridgeHandlerMovementEventArgs
            {
                CartridgeHandlerMovement = new CartridgeHandlerMovementInfo
                {
                    MovementStatus = CartridgeHandlerMoveResult == InstrumentHandler.CartridgeHandlerMoveResult.Success ? CartridgeHandlerMovementInfo.Status.CompletedSuccessfully : CartridgeHandlerMovementInfo.Status.CompletedUnsuccessfully
                }
            });
        }
    }
}
