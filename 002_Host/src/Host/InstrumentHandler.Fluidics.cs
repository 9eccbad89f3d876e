/*
 * Reads and drives the instrument's fluidics hardware over the device command channel: the
 * cartridge handler, the multi-port valve, system flush, the fixative and antifouling reservoirs,
 * the pumps, the pressure sensor and the flow meter. Each read sends a text query such as "cart ?"
 * through TryGetJsonResponseFromDevice, picks fields out of the JSON reply, stores a new
 * *StatusInfo object in a property and raises the matching *Read event. Three reads first check an
 * emb* field, and when it holds a report they re-raise the event with the stored status instead of
 * querying the device. Pump commands end in "p" and then block the calling thread, re-reading pump
 * status until its first entry no longer contains "Pumping". Pressure polling runs on the calling
 * thread and stops when another thread clears ContinuePressureSensorPolling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text.Json;
using System.Threading;

namespace Host
{
	public partial class InstrumentHandler
	{
		#region validate
		/// <summary>
		/// Returns true only when a device reply contained the "Cartridge Handler - Data" node. The
		/// cached branch raises the event with the existing CartridgeHandlerStatus but still
		/// returns false. Pass connecting_to_device as true to refresh the property without raising
		/// the event.
		/// </summary>
		public bool ReadCartridgeHandlerStatus(bool connecting_to_device = false)
		{
			var rc = false;

			// A stored report skips the device round trip entirely. The status object is not
			// rebuilt, so listeners receive whatever CartridgeHandlerStatus already holds.
			var CHStatus = embCartridgeHandlerStatus; // get the cached report if any
            if (CHStatus.HasValue)
            {
				Helper.Log("cache read - [cart ?]");
                CartridgeHandlerStatusRead?.Invoke(this, new CartridgeHandlerStatusEventArgs() { CartridgeHandlerStatus = CartridgeHandlerStatus });
			}
			else
			{
				// "Cartridge Handler - Data": {
				//     "Status": {
				//         "Messages": ["Stationary", "CH Position KNOWN", "SI Calibrated", "ST Calibrated", "GW Calibrated"],
				//         "Warnings": [],
				//         "Errors": []
				//     },
				//     "Sample_Injector":    { "State": "STATIONARY", "Hall": 16, "Drive": 0, "Fault": false, "Calibrated": true },
				//     "Stabilizer_Injector":{ "State": "STATIONARY", "Hall": 20, "Drive": 0, "Fault": false, "Calibrated": true },
				//     "Geneva_Wheel":       { "State": "STATIONARY", "Hall": 9,  "Drive": 0, "Fault": false, "Calibrated": true },
				//     "Elapsed_Seconds": 9.7,
				//     "mA": 1200,
				//     "Cartridge": 8,
				//     "Position_Known": true
				// }
                if (TryGetJsonResponseFromDevice($"cart ?", out var j, false, true))
                {
					// The raw reply is kept in the cache field only while it is parsed. It is
					// reset to null before the method returns, so the next call queries the device
					// again unless the field has been filled in the meantime.
					embCartridgeHandlerStatus = j;
					// A fresh object is created before parsing, so any field that is missing or
					// fails to parse keeps the default of the new instance rather than the
					// previous reading.
					CartridgeHandlerStatus = new CartridgeHandlerStatusInfo();
                    if (TryGetJsonElement(j, "Cartridge Handler - Data", out var d, false))
					{
						// Success depends only on the top node being present; the individual
						// fields below are optional and are filled one by one.
						rc = true;

                        if (TryGetJsonElement(d, "Elapsed_Seconds", out var v, false))
                        {
                            // For example, "Elapsed_Seconds": 9.7 sets ElapsedSeconds to 9.7. A
                            // non-numeric value leaves it at its default without failing the read.
                            if (TryParse(v, out double elapsedSeconds))
                                CartridgeHandlerStatus.ElapsedSeconds = elapsedSeconds;
                        }
                        if (TryGetJsonElement(d, "mA", out v, false))
                        {
                            if (TryParse(v, out double milliAmps))
                                CartridgeHandlerStatus.MilliAmps = milliAmps;
                        }
                        if (TryGetJsonElement(d, "Cartridge", out v, false))
                        {
                            if (TryParse(v, out int cartridge))
                                CartridgeHandlerStatus.Cartridge = cartridge;
                        }
                        if (TryGetJsonElement(d, "Position_Known", out v, false))
                        {
                            if (TryParse(v, out bool positionKnown))
                                CartridgeHandlerStatus.PositionKnown = positionKnown;
                        }
                        if (TryGetJsonElement(d, "Status", out var statusEl, false))
						{
                            if (TryGetJsonElement(statusEl, "Messages", out var messagesEl, false))
                            {
								// Each array entry is turned into its string value, so
								// ["Stationary", "CH Position KNOWN"] becomes two entries without
								// JSON quotes.
								CartridgeHandlerStatus.Status_Messages = [.. messagesEl.EnumerateArray().Select(_S => { return _S.ToString(); })];
                            }
                            if (TryGetJsonElement(statusEl, "Warnings", out var warningsEl, false))
                            {
                                CartridgeHandlerStatus.Status_Warnings = [.. warningsEl.EnumerateArray().Select(_S => { return _S.ToString(); })];
                            }
                            if (TryGetJsonElement(statusEl, "Errors", out var errorsEl, false))
                            {
                                CartridgeHandlerStatus.Status_Errors = [.. errorsEl.EnumerateArray().Select(_S => { return _S.ToString(); })];
                            }
                            // This is an exact match on a whole message entry, so it is set only
                            // when one entry equals "Stationary". It is evaluated only when a
                            // Status node exists.
                            CartridgeHandlerStatus.Stationary = CartridgeHandlerStatus.Status_Messages.Contains("Stationary");
                        }
                        // The three motor blocks (sample injector, stabilizer injector and Geneva
                        // wheel) are parsed the same way. Each of State, Hall, Drive, Fault and
                        // Calibrated is independent, so one bad value does not stop the others.
                        if (TryGetJsonElement(d, "Sample_Injector", out var sampleInjectorEl, false))
						{ 
							if (TryGetJsonElement(sampleInjectorEl, "State", out var stateEl, false))
                            {
								// GetString expects a JSON string here; State is read without a
								// TryParse guard, unlike the numeric fields.
								CartridgeHandlerStatus.SampleInjectorState = stateEl.GetString();
                            }
							if (TryGetJsonElement(sampleInjectorEl, "Hall", out var hallEl, false))
							{
								if (TryParse(hallEl, out int hall))
									CartridgeHandlerStatus.SampleInjectorHall = hall;
							}
							if (TryGetJsonElement(sampleInjectorEl, "Drive", out var driveEl, false))
							{
								if (TryParse(driveEl, out int drive))
									CartridgeHandlerStatus.SampleInjectorDrive = drive;
							}
							if (TryGetJsonElement(sampleInjectorEl, "Fault", out var faultEl, false))
							{
								if (TryParse(faultEl, out bool fault))
									CartridgeHandlerStatus.SampleInjectorFault = fault ;
							}
							if (TryGetJsonElement(sampleInjectorEl, "Calibrated", out var calibratedEl, false))
							{
								if (TryParse(calibratedEl, out bool calibrated))
									CartridgeHandlerStatus.SampleInjectorCalibrated = calibrated;
							}
						}
						if (TryGetJsonElement(d, "Stabilizer_Injector", out var stabilizerInjectorEl, false))
						{
							if (TryGetJsonElement(stabilizerInjectorEl, "State", out var stateEl, false))
							{
								CartridgeHandlerStatus.StabilizerInjectorState = stateEl.GetString();
							}
							if (TryGetJsonElement(stabilizerInjectorEl, "Hall", out var hallEl, false))
							{
								if (TryParse(hallEl, out int hall))
									CartridgeHandlerStatus.StabilizerInjectorHall = hall;
							}
							if (TryGetJsonElement(stabilizerInjectorEl, "Drive", out var driveEl, false))
							{
								if (TryParse(driveEl, out int drive))
									CartridgeHandlerStatus.StabilizerInjectorDrive = drive;
							}
							if (TryGetJsonElement(stabilizerInjectorEl, "Fault", out var faultEl, false))
							{
								if (TryParse(faultEl, out bool fault))
									CartridgeHandlerStatus.StabilizerInjectorFault = fault;
							}
							if (TryGetJsonElement(stabilizerInjectorEl, "Calibrated", out var calibratedEl, false))
							{
								if (TryParse(calibratedEl, out bool calibrated))
									CartridgeHandlerStatus.StabilizerInjectorCalibrated = calibrated;
							}
						}
						if (TryGetJsonElement(d, "Geneva_Wheel", out var genevaWheelEl, false))
						{
							if (TryGetJsonElement(genevaWheelEl, "State", out var stateEl, false))
							{
								CartridgeHandlerStatus.GenevaWheelState = stateEl.GetString();
							}
							if (TryGetJsonElement(genevaWheelEl, "Hall", out var hallEl, false))
							{
								if (TryParse(hallEl, out int hall))
									CartridgeHandlerStatus.GenevaWheelHall = hall;
							}
							if (TryGetJsonElement(genevaWheelEl, "Drive", out var driveEl, false))
							{
								if (TryParse(driveEl, out int drive))
									CartridgeHandlerStatus.GenevaWheelDrive = drive;
							}
							if (TryGetJsonElement(genevaWheelEl, "Fault", out var faultEl, false))
							{
								if (TryParse(faultEl, out bool fault))
									CartridgeHandlerStatus.GenevaWheelFault = fault;
							}
							if (TryGetJsonElement(genevaWheelEl, "Calibrated", out var calibratedEl, false))
							{
								if (TryParse(calibratedEl, out bool calibrated))
									CartridgeHandlerStatus.GenevaWheelCalibrated = calibrated;
							}
						}
					}
                    // During connect the status is refreshed silently; the caller is expected to
                    // use the property itself.
                    if (!connecting_to_device)
                    {
                        CartridgeHandlerStatusRead?.Invoke(this, new CartridgeHandlerStatusEventArgs() { CartridgeHandlerStatus = CartridgeHandlerStatus });
                    }	
					// The cache is cleared even when the data node was absent, so a failed parse
					// never leaves a stale report behind.
					CHStatus = null; // clear the cached report
					embCartridgeHandlerStatus = CHStatus;
				}
            }
            return rc;
		}

		/// <summary>
		/// SUPR+MPV
		/// </summary>
		/// <param name="connecting_to_device">True if called from the connect method</param>
		public void ReadSUPRMPVStatus(bool connecting_to_device = false)
		{
			// Same cache pattern as the cartridge read: a stored report re-raises ValveStatusRead
			// with the existing ValveStatus and sends nothing to the device.
			var v = embValveStatus; // get the cached report if any
			if (v.HasValue)
			{
				Helper.Log("cache read - [valve ?]");
				ValveStatusRead?.Invoke(this, new ValveStatusEventArgs() { ValveStatus = ValveStatus });
			}
			else
			{
                if (TryGetJsonResponseFromDevice($"valve ?", out var j, false, true))
                {
                    if (TryGetJsonElement(j, "Multi-Port Valve Data", out var d, false))
                    {
                        if(TryGetJsonElement(d, "Status", out var s, false))
                        {
                            // All-or-nothing: every field must be present and parse, including
                            // Time in the exact "MM/dd/yyyy HH:mm:ss" form. If any one fails,
                            // ValveStatus is left as it was and no event is raised.
                            if(TryGetJsonElement(d, "Progress", out var progressEl, false) &&
                                TryGetJsonElement(d, "Port", out var portEl, false) &&
                                TryGetJsonElement(d, "Direction", out var directionEl, false) &&
                                TryGetJsonElement(d, "Abs Position Steps", out var absolutePositionEl, false) &&
                                TryGetJsonElement(d, "Abs Encoder", out var absoluteEncoderEl, false) &&
                                TryGetJsonElement(d, "Encoder", out var encoderEl, false) &&
                                TryGetJsonElement(d, "VDC", out var vdcEl, false) &&
                                TryGetJsonElement(d, "Motor mA", out var motorMaEl, false) && 
                                TryParse(progressEl, out int _progress) &&
                                TryParse(portEl, out double _port) &&
                                TryParse(directionEl, out int _direction) &&
                                TryParse(absolutePositionEl, out int _absolutePosition) &&
                                TryParse(absoluteEncoderEl, out double _absoluteEncoder) &&
                                TryParse(encoderEl, out double _encoder) &&
                                TryParse(vdcEl, out double _vdc) &&
                                TryParse(motorMaEl, out double _motorMa) &&
                                TryGetJsonElement(d, "Time", out var timeEl, false) &&
                                TryParse(timeEl, out DateTime _time, "MM/dd/yyyy HH:mm:ss", false)
                                )
                            {
                                // The reply is stored here and cleared again at the end of this
                                // block once the status object and event are done.
                                embValveStatus = j; // store the valid response so it can be cached if needed
                                // Status joins the message array, so ["Stationary", "Homed"]
                                // becomes "Stationary, Homed". Switch is always 1 here, and both
                                // progress values start at 0 before the branch below sets them.
                                ValveStatus = new ValveStatusInfo()
                                {
                                    Status = string.Join(", ", s.EnumerateArray().Select(_S => { return _S.ToString(); })),
                                    Port = _port,
                                    Direction = s.ToString().Contains("Stationary") ? ValveStatusInfo.Directions.Stationary : (ValveStatusInfo.Directions)_direction,
                                    Switch = 1,
                                    AbsPosition = _absolutePosition,
                                    VDC = _vdc,
                                    MotorMA = _motorMa,
                                    Time = _time,
                                    TotalProgress = 0,
                                    Progress = 0,
                                    EncoderDegrees = _encoder,
                                    AbsEncoderDegrees = _absoluteEncoder,
                                };
                                var wholePort = (int)Math.Floor(ValveStatus.Port);
                                // A substring test on the joined status text. While the valve
                                // reports "Seeking home port", both progress values are pinned at
                                // 100; otherwise the device's Progress value is copied into both.
                                if (ValveStatus.Status.Contains("Seeking home port"))
                                {
                                    ValveStatus.TotalProgress = 100;
                                    ValveStatus.Progress = 100;
                                }
                                else
                                {
                                    ValveStatus.Progress = _progress;
                                    ValveStatus.TotalProgress = ValveStatus.Progress;
                                }
                                // As with the cartridge read, connect-time calls update
                                // ValveStatus without notifying listeners.
                                if (!connecting_to_device)
                                {
									ValveStatusRead?.Invoke(this, new ValveStatusEventArgs() { ValveStatus = ValveStatus });
								}		
								v = null; // clear the cached report
								embValveStatus = v;
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Sample Port and SP valve
		/// </summary>
		/// <param name="connecting">True if called from the connect method</param>
		public void ReadSystemFlushStatus( bool connecting = false)
		{
			// This cache check compares with null rather than using HasValue; a stored report
			// re-raises the event with the current SystemFlushStatus.
			var v = embSystemFlushStatus; // get the cached report if any
			if (v != null)
			{
				Helper.Log("cache read - [system_flush ?]");
				SystemFlushStatusRead?.Invoke(this, new SystemFlushStatusEventArgs() { SystemFlushStatus = SystemFlushStatus });
			}
			else
			{
                if (TryGetJsonResponseFromDevice($"system_flush ?", out var j, false, true))
                {
                    if (TryGetJsonElement(j, "System Flush Status", out var d, false))
                    {
                        // Here the cached value is the inner "System Flush Status" node rather
                        // than the whole reply, and it is cleared again a few lines below.
                        embSystemFlushStatus = d; // store the valid response so it can be cached if needed
                        // Status holds the node's raw JSON text, not a parsed field, and Progress
                        // is always 0 from this read.
                        SystemFlushStatus = new SystemFlushStatusInfo()
                        {
                            Status = d.ToString(),
                            Progress = 0,
                            
                        };
                        if (!connecting)
                        {
                            SystemFlushStatusRead?.Invoke(this, new SystemFlushStatusEventArgs() { SystemFlushStatus = SystemFlushStatus });
                        }
                        v = null; // clear the cached report
                        embSystemFlushStatus = v;
                    }
                }
            }
		}
		/// <summary>
		/// The query and the node name depend on the device acronym: SUPR sends "svalve fixative
		/// ?", and ROCSI reads its reply under "Stabilizer Status". Any other acronym uses
		/// "fixative ?" and "Fixative Status". The update needs Configuration and a float Available
		/// Volume; Status is optional.
		/// </summary>
		public void ReadFixativeStatus()
		{
			string statusNode = "Fixative Status";
			var cmd = "fixative ?";

            bool is_SUPR_Fix_Valve = DeviceDefinition.DeviceId.Acronym == "SUPR";
            if (is_SUPR_Fix_Valve)
            {
                cmd = "svalve fixative ?";
            }
            if (DeviceDefinition.DeviceId.Acronym == "ROCSI")
            {
                statusNode = "Stabilizer Status";
            }
            if (TryGetJsonResponseFromDevice(cmd, out var j, false, true))
			{
				if ( TryGetJsonElement(j, statusNode, out var d, false))
				{
					if(TryGetJsonElement(d, "Configuration", out var configurationEl, false) && TryGetJsonElement(d, "Available Volume", out var availableVolumeEl, false) && TryParse(availableVolumeEl, out float _availableVolume))
					{
                        FixativeStatus = new FixativeStatusInfo()
                        {
                            Configuration = configurationEl.ToString(),
                            FixativeAvailable = _availableVolume
                        };
                        // When no Status element is found, Status is set to null explicitly, so
                        // listeners can tell that it was absent rather than empty.
                        if (TryGetJsonElementWithFallback(d, out var statusEl, true,"Status"))
                        {
                            FixativeStatus.Status = statusEl.ToString();
                        }
                        else
                        { 
                            FixativeStatus.Status = null; 
                        }
                        // There is no connect flag here, so every successful read raises
                        // FixativeStatusRead.
                        FixativeStatusRead?.Invoke(this, new FixativeStatusEventArgs() { FixativeStatus = FixativeStatus });
                    }			
				}
			}
		}
		/// <summary>
		/// Sends "fixative on" or "fixative off" and refreshes FixativeStatus from the reply itself
		/// rather than issuing a separate query. It always reads the "Fixative Status" node,
		/// whatever the device acronym.
		/// </summary>
		public void ActivateFixative(bool on_off)
		{
			if (TryGetJsonResponseFromDevice($"fixative {(on_off ? "on" : "off")}", out var j, false, true))
			{
				if (TryGetJsonElement(j, "Fixative Status", out var d, false))
				{
					if (TryGetJsonElement(d, "Configuration", out var configurationEl, false) && TryGetJsonElement(d, "Available Volume", out var availableVolumeEl, false) && TryParse(availableVolumeEl, out float _availableVolume))
					{
						// Unlike Configuration and Available Volume, the update is not gated on
						// the presence of Status.
						TryGetJsonElement(d, "Status", out var statusEl, false);
						FixativeStatus = new FixativeStatusInfo()
						{
							Configuration = configurationEl.ToString(),
							FixativeAvailable = _availableVolume,
							Status=statusEl.ToString()
						};
						FixativeStatusRead?.Invoke(this, new FixativeStatusEventArgs() { FixativeStatus = FixativeStatus });
					}
				}
			}
		}
		/// <summary>
		/// Sends the new volume and ignores the text reply, then calls ReadFixativeStatus to fetch
		/// the value the device now reports and to raise the event. SUPR uses "svalve
		/// fixative_available"; other devices use "fixative set_available".
		/// </summary>
		public void SetAvailableFixative(float AvailableFixative)
		{
			var _statusKey = "Fixative Status";
            var cmd = "fixative set_available";
			if( DeviceDefinition.DeviceId.Acronym == "ROCSI")
			{
				_statusKey = "Stabilizer Status";
			}
			if (DeviceDefinition.DeviceId.Acronym == "SUPR")
			{
				cmd = "svalve fixative_available";
			}
            // Invariant culture keeps the decimal point, so 12.5 is sent as "12.5" even on a
            // machine whose locale writes "12,5".
            TryGetStringResponseFromDevice($"{cmd} {AvailableFixative.ToString(CultureInfo.InvariantCulture)}", out _);
			ReadFixativeStatus();
			
		}
		/// <summary>
		/// Same pattern as SetAvailableFixative: the reply is discarded and ReadAntifoulingStatus
		/// supplies both the refreshed value and the event.
		/// </summary>
		public void SetAvailableAntifouling(float AvailableAntifouling)
		{
            var cmd = "antifouling set_available";
            TryGetStringResponseFromDevice($"{cmd} {AvailableAntifouling.ToString(CultureInfo.InvariantCulture)}", out _);
			ReadAntifoulingStatus();
		}
		/// <summary>
		/// Needs both Configuration and a float Available Volume; otherwise AntifoulingStatus keeps
		/// its previous value and no event is raised.
		/// </summary>
		public void ReadAntifoulingStatus()
		{
            var cmd = "antifouling ?";
            if (TryGetJsonResponseFromDevice(cmd, out var j, false, true))
			{
				if (TryGetJsonElement(j, "Antifouling Status", out var d, false))
				{
					if (TryGetJsonElement(d, "Configuration", out var configurationEl, false) && TryGetJsonElement(d, "Available Volume", out var availableVolumeEl, false) && TryParse(availableVolumeEl, out float _availableVolume))
					{
						AntifoulingStatus = new AntifoulingStatusInfo()
						{
							Configuration = configurationEl.ToString(),
							AntifoulingAvailable = _availableVolume

						};
						AntifoulingStatusRead?.Invoke(this, new AntifoulingStatusEventArgs() { AntifoulingStatus = AntifoulingStatus });
					}
				}
			}
		}
		/// <summary>
		/// Builds the parameter list from "pump N values". Returns true whenever the Parameters
		/// node exists, even if no parameter qualifies and the list ends up empty.
		/// </summary>
		public bool ReadPumpValidValues(int _PumpNumber)
		{
			bool rc = false;
			var paramsInfo = new PumpParamsInfo();
			paramsInfo.pump = _PumpNumber;
			paramsInfo.Parameters = new List<PumpParamsInfo.PumpParameterProperties>();
			if (TryGetJsonResponseFromDevice($"pump {_PumpNumber} values", out var j, false, true))
			{
				if (TryGetJsonElement(j, "Parameters", out var d, false))
				{
					// Each property name of Parameters becomes one entry. Its four values are
					// looked up with keys built from the name, for example a parameter named
					// "Rate" uses "Rate.Value", "Rate.Default Value", "Rate.Minimum Value" and
					// "Rate.Maximum Value".
					foreach (var parameter in d.EnumerateObject())
					{
						var pmpParam = new PumpParamsInfo.PumpParameterProperties() { Properties = new CurrentDefaultMinMaxValues() };
						pmpParam.Name = parameter.Name;
						// A parameter is added only if all four values exist and parse as numbers;
						// otherwise it is skipped without error.
						if (TryGetJsonElement(d, (pmpParam.Name + ".Value"), out var valueEl, false) && TryParse(valueEl, out double currentValue) &&
							TryGetJsonElement(d, (pmpParam.Name + ".Default Value"), out var defaultValueEl, false) && TryParse(defaultValueEl, out double defaultValue) &&
							TryGetJsonElement(d, (pmpParam.Name + ".Minimum Value"), out var minimumValueEl, false) && TryParse(minimumValueEl, out double minimumValue) &&
							TryGetJsonElement(d, (pmpParam.Name + ".Maximum Value"), out var maximumValueEl, false) && TryParse(maximumValueEl, out double maximumValue))
						{
							// Values are parsed as double and narrowed to float, so digits beyond
							// float precision are lost.
							pmpParam.Properties.CurrentValue = (float)currentValue;
							pmpParam.Properties.DefaultValue = (float)defaultValue;
							pmpParam.Properties.MinimumValue = (float)minimumValue;
							pmpParam.Properties.MaximumValue = (float)maximumValue;
							paramsInfo.Parameters.Add(pmpParam);
						}
					}
					// The property is replaced in one step after the loop, so listeners never see
					// a half-filled list.
					PumpParams = paramsInfo;
					rc = true;
					PumpParamsRead?.Invoke(this, new PumpParametersEventArgs() { PumpParams = PumpParams });
				}
			}
			return rc;
		}
		#endregion validate
		#region pump
		/// <summary>
		/// ROCSI
		/// </summary>
		public void PumpCommand_Polled(int _PumpNumber, 
			string _Type, 
			int _Volume, 
			int _FlowRate, 
			int _MinFlowRate, 
			int _TimeLimt)
		{
			// ROCSI is handed to PumpCommand, which uses a 1000 ms reply timeout and a 500 ms
			// polling interval and logs when no reply arrives. Other devices use a 5000 ms timeout
			// and poll about every 1.1 s.
			if (DeviceDefinition.DeviceId.Acronym == "ROCSI")
			{
				PumpCommand(_PumpNumber, _Type, _Volume, _FlowRate, _MinFlowRate, _TimeLimt);
				return;
			}
			// Arguments are sent in the order pump, type, volume, flow rate, minimum flow rate,
			// time limit, then "p". For example, pump 2 with volume 100, rate 50, minimum 10 and
			// limit 600 gives "pump 2 <type> 100 50 10 600 p".
			if (TryGetStringResponseFromDevice($"pump {_PumpNumber} {_Type} {_Volume} {_FlowRate} {_MinFlowRate} {_TimeLimt} p", out _, false, false, 5000))
			{
				ReadPumpStatus(_PumpNumber);
				// Blocks until the pump's first status entry stops containing "Pumping". An empty
				// status list ends the wait at once.
				while (PumpStatus.status.Count > 0 && PumpStatus.status.ElementAt(0).Contains("Pumping"))
				{
					Thread.Sleep(1000);
					ReadPumpStatus(_PumpNumber);
					Thread.Sleep(100);
				}
			}
			Thread.Sleep(100);
		}
		/// <summary>
		/// SUPR
		/// </summary>
		public void PumpCommand_Polled(int _PumpNumber, 
			string _Type, 
			int _Volume, 
			int _FlowRate, 
			int _MinFlowRate, 
			int _TimeLimt,
			float _PressLimit)
		{
			if (DeviceDefinition.DeviceId.Acronym == "ROCSI")
			{
				PumpCommand(_PumpNumber, _Type, _Volume, _FlowRate, _MinFlowRate, _TimeLimt,_PressLimit);
				return;
			}
			// The pressure limit uses invariant formatting, so 12.5 is sent as "12.5". It comes
			// after the time limit and before the trailing "p".
			if (TryGetStringResponseFromDevice($"pump {_PumpNumber} {_Type} {_Volume} {_FlowRate} {_MinFlowRate} {_TimeLimt} {_PressLimit.ToString(CultureInfo.InvariantCulture)} p", out _, false, false, 5000))
			{
				ReadPumpStatus(_PumpNumber);
				while (PumpStatus.status.Count > 0 && PumpStatus.status.ElementAt(0).Contains("Pumping"))
				{
					Thread.Sleep(1000);
					ReadPumpStatus(_PumpNumber);
					Thread.Sleep(100);
				}
			}
			Thread.Sleep(100);
		}
		#endregion pump
		#region Device
		/// <summary>
		/// ROCSI
		/// </summary>
		public void PumpCommand(int _PumpNumber, 
			string _Type, 
			int _Volume, 
			int _FlowRate, 
			int _MinFlowRate, 
			int _TimeLimt)
		{
			// Unlike the polled variants there is no settling sleep before or after the loop; the
			// calling thread still blocks until pumping ends.
			if (TryGetStringResponseFromDevice($"pump {_PumpNumber} {_Type} {_Volume} {_FlowRate} {_MinFlowRate} {_TimeLimt} p", out _, false, false, 1000))
			{
				ReadPumpStatus(_PumpNumber);
				while (PumpStatus.status.Count > 0 && PumpStatus.status.ElementAt(0).Contains("Pumping"))
				{
					Thread.Sleep(500);
					ReadPumpStatus(_PumpNumber);
				}
			}
			else
			{
				Helper.Log($"Did Not Get A Response From Pump Command");
			}
		}
		public void PumpCommand(int _PumpNumber, 
			string _Type, 
			int _Volume, 
			int _FlowRate, 
			int _MinFlowRate, 
			int _TimeLimt,
			float _PressLimit)
		{
			if (TryGetStringResponseFromDevice($"pump {_PumpNumber} {_Type} {_Volume} {_FlowRate} {_MinFlowRate} {_TimeLimt} {_PressLimit.ToString(CultureInfo.InvariantCulture)} p", out _, false, false, 1000))
			{
				ReadPumpStatus(_PumpNumber);
				while (PumpStatus.status.Count > 0 && PumpStatus.status.ElementAt(0).Contains("Pumping"))
				{
					Thread.Sleep(500);
					ReadPumpStatus(_PumpNumber);
				}
			}
			else
			{
				Helper.Log($"Did Not Get A Response From Pump Command");
			}
		}

		/// <summary>
		/// Sends no command; it only waits out pumping that the device already reports, checking
		/// about every 1.1 s.
		/// </summary>
		public void Pumping_At_Connect(int _PumpNumber)
		{
				ReadPumpStatus(_PumpNumber);
				while (PumpStatus.status.Count > 0 && PumpStatus.status.ElementAt(0).Contains("Pumping"))
				{
					Thread.Sleep(1000);
					ReadPumpStatus(_PumpNumber);
					Thread.Sleep(100);
				}
				Thread.Sleep(100);
		}

        /// <summary>
        /// SUPR
        /// </summary>
        public void SuperPumpCommand_Polled(int _Forward, 
			int _Volume, 
			int _FlowRate, 
			int _MinFlowRate, 
			int _TimeLimt, 
			int _DPSI_Control, 
			int _Control_To_MMFlow, 
			int _Ramp)
		{
			// Always addresses pump 1 with the super_pump subcommand; the eight arguments are sent
			// in declaration order, followed by "p".
			if (TryGetStringResponseFromDevice($"pump 1 super_pump {_Forward} {_Volume} {_FlowRate} {_MinFlowRate} {_TimeLimt} {_DPSI_Control} {_Control_To_MMFlow} {_Ramp} p", out _, false, false, 5000))
			{
				ReadPumpStatus(1);
				while (PumpStatus.status.Count > 0 && PumpStatus.status.ElementAt(0).Contains("Pumping"))
				{
					Thread.Sleep(1000);
					ReadPumpStatus(1);
					Thread.Sleep(100);
				}
			}
			Thread.Sleep(100);
		}
		/// <summary>
		/// MICRO
		/// </summary>
		public void MicroPump_Wear_In(string _filePath, 
			int _FooterLength, 
			int _FlowRate, 
			int _Volume, 
			int _MinFlowRate, 
			int _TimeLimt)
		{
			// Always drives pump 1. The file path is inserted unquoted, so a path containing
			// spaces becomes several command tokens.
			if (TryGetStringResponseFromDevice($"pump 1 wear_in {_filePath} {_FooterLength} {_FlowRate} {_Volume} {_MinFlowRate} {_TimeLimt} p", out _, false, false, 5000))
			{
				int _PumpNumber = 1;
				ReadPumpStatus(_PumpNumber);
				while (PumpStatus.status.Count > 0 && PumpStatus.status.ElementAt(0).Contains("Pumping"))
				{
					Thread.Sleep(1000);
					ReadPumpStatus(_PumpNumber);
					Thread.Sleep(100);
				}
			}
			Thread.Sleep(100);
		}

		/// <summary>
		/// Interlocked reads and writes on the backing field let another thread stop the polling
		/// loop; 1 means keep polling and 0 means stop.
		/// </summary>
		public bool ContinuePressureSensorPolling
		{
			get => Interlocked.Read(ref _ContinuePressureSensorPolling) == 1;
			set => Interlocked.Exchange(ref _ContinuePressureSensorPolling, value ? 1 : 0);
		}
		/// <summary>
		/// Runs on the caller's thread and returns only after another thread sets
		/// ContinuePressureSensorPolling to false. If the first read fails, it returns after the
		/// final 100 ms pause without looping.
		/// </summary>
		public void Pressure_Sensor_Polling_Loop()
		{
			ContinuePressureSensorPolling = true;
			if (ReadPressureStatus())
			{
                // Later read failures do not stop the loop; only the flag does. Each pass waits
                // 1000 ms and then reads again.
                while (ContinuePressureSensorPolling == true)
                {
                    Thread.Sleep(1000);
                    ReadPressureStatus();
                }
            }
            Thread.Sleep(100);
        }
		/// <summary>
		/// Stops any running poll, waits 1000 ms so that loop can see the cleared flag, sends "dpsi
		/// default" and reloads the device definition. If polling was active, it restarts the loop
		/// on this thread, so this call then blocks until polling is stopped again.
		/// </summary>
		public void Pressure_Sensor_Apply_Default_Calibration()
		{
			var was_Polling = ContinuePressureSensorPolling;
			ContinuePressureSensorPolling = false;
			Thread.Sleep(1000);
			if(this.TryGetStringResponseFromDevice($"dpsi default", out _))
			{
				Thread.Sleep(500);
				ReadDeviceDefinition();
			}
			if(was_Polling == true)
			{
				Thread.Sleep(750);
				Pressure_Sensor_Polling_Loop();
			}
		}
		public void Pressure_Sensor_Save_Calibration(double coef_a,double coef_b)
		{
			// Coefficients are sent with eight decimals in invariant culture, so 0.5 becomes
			// "0.50000000". The polling flag is left untouched here.
			if(this.TryGetStringResponseFromDevice($"dpsi rentator_pro_calibrate {coef_a.ToString("F8", CultureInfo.InvariantCulture)} {coef_b.ToString("F8", CultureInfo.InvariantCulture)} p",out _))
			{
				Thread.Sleep(500);
				ReadDeviceDefinition();
			}
		}
		public void Volumetric_Calibration(int _PumpNumber, int _Volume)
		{
			// Runs the pump's volumetric calibration for the given volume and blocks until the
			// pump stops reporting "Pumping".
			if (TryGetStringResponseFromDevice($"pump {_PumpNumber} volumetric_calibration {_Volume} p", out _, false, false, 5000))
			{
				ReadPumpStatus(_PumpNumber);
				while (PumpStatus.status.Count > 0 && PumpStatus.status.ElementAt(0).Contains("Pumping"))
				{
					Thread.Sleep(1000);
					ReadPumpStatus(_PumpNumber);
					Thread.Sleep(100);
				}
			}
			Thread.Sleep(100);
		}
		public void Flow_Meter_Set_Calibration(int _fmCounts, float _Volume)
		{
			// The volume is rounded to two decimals, so 10.456 is sent as "10.46". The device
			// definition is reloaded after 500 ms to pick up the stored calibration.
			if (TryGetStringResponseFromDevice($"flow_meter calibrate {_fmCounts} {_Volume.ToString("F2", CultureInfo.InvariantCulture)}", out _, false, false, 5000))
			{
				Thread.Sleep(500);
				ReadDeviceDefinition();
			}
		}
		public void PumpTest_Polled(int _PumpNumber)
		{
			if (TryGetStringResponseFromDevice($"pump {_PumpNumber} test_drive p", out _, false, false, 5000))
			{
				ReadPumpStatus(_PumpNumber);
				while (PumpStatus.status.Count > 0 && PumpStatus.status.ElementAt(0).Contains("Pumping"))
				{
					Thread.Sleep(1000);
					ReadPumpStatus(_PumpNumber);
					Thread.Sleep(100);
				}
			}
			Thread.Sleep(100);
		}
		public void PumpCommand_Cancel(int _PumpNumber)
		{
			// Writes the interrupt sequence straight to the serial port without reading a reply. A
			// polling loop on another thread ends only when a later status read no longer shows
			// "Pumping".
			Serial.Write(CtrlC, true);
		}
		/// <summary>
		/// Returns true whenever the device sent a JSON reply, even if neither DPSI nor mV could be
		/// parsed; a value that is missing keeps the default of the new PressureStatusInfo.
		/// </summary>
		public bool ReadPressureStatus()
		{
			bool rc = false;
			if (TryGetJsonResponseFromDevice($"dpsi ?", out var j, false, true))
			{
				var pressureInfo = new PressureStatusInfo();
				if (TryGetJsonElementWithFallback(j, out var dpsiEl, true, "DPSI" ) &&
					TryParse(dpsiEl, out double dpsi))
				{
					pressureInfo.dpsi = dpsi;

				}
				if (TryGetJsonElementWithFallback(j, out var mvEl, true, "mV") &&
					TryParse(mvEl, out double mv))
				{
					pressureInfo.mv = mv;

				}
				// The property and the event are updated on every successful reply, which is once
				// per second while the polling loop runs.
				PressureStatus = pressureInfo;
				PressureStatusRead?.Invoke(this, new PressureStatusEventArgs() { PressureStatus = PressureStatus });
				rc = true;
			}
			return rc;
		}
		
		#endregion Device
	}
}
