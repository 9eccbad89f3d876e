
/*
 * Wraps one serial port for a command/reply exchange, a raw terminal mode and XModem file
 * transfers. The constructor opens the port through Reconnect and starts a background worker that
 * checks every few seconds whether the port is open. When that state changes, the worker reports
 * it to ProgressChanged, which reopens an unplugged port and raises PluggedStateChanged. The Busy
 * flag, kept in __busy through Interlocked, is shared by the watcher, WriteAndRead and the XModem
 * calls: the watcher skips its check while it is set, and writes claim it before touching the
 * port. Ports that failed to reopen are kept in a static list that GetPorts probes again.
 */
using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using XModem;

namespace Host {
	public class SerialHelper : IDisposable {
		/// <summary>
		/// Carries every exception collected during one Reconnect call; an empty list means no
		/// step, including Open, threw.
		/// </summary>
		public class SerialReconnectedEventArgs : EventArgs {
			public List<Exception> ReconnectExceptions { get; set; }

			public SerialReconnectedEventArgs() { }
		}

		public class TerminalEventArgs : EventArgs {
			public string Message { get; set; }

			public TerminalEventArgs() { }
		}

		public class PluggedStateEventArgs : EventArgs {
			public enum States {
				Plugged,
				Unplugged
			}

			public string Port { get; set; }
			public States State { get; set; } = States.Unplugged;

			public PluggedStateEventArgs() { }
		}

		/// <summary>
		/// ByteCount is the count returned by a single Read during a readback, not a running total.
		/// </summary>
		public class DataReceivedEventArgs : EventArgs {
			public Int64 ByteCount { get; set; }

			public DataReceivedEventArgs() { }
		}

		public event EventHandler<SerialReconnectedEventArgs> Reconnected;
		public event EventHandler<TerminalEventArgs> TerminalDataReceived;
		public event EventHandler<PluggedStateEventArgs> PluggedStateChanged;
		public event EventHandler<DataReceivedEventArgs> DataReceived;

		/// <summary>
		/// Shared by all instances; names come from the OS list, and one is removed only when it is
		/// in _PortsNotFound and a probe open fails.
		/// </summary>
		private static List<string> _PortNames = new List<string>();
		/// <summary>
		/// Filled by ProgressChanged when reopening fails. A port is taken out when it reopens, is
		/// seen plugged again, or opens during a GetPorts probe.
		/// </summary>
		private static List<string> _PortsNotFound = new List<string>();
		private SerialPort _Serial;
		private string _PortName;
		private string _LineFeed = "\r\n";
		private byte _StartChar = 0x02;
		/// <summary>
		/// A readback stops at the first received chunk containing this byte, so bytes after it in
		/// that same chunk are still returned.
		/// </summary>
		private byte _EndChar = 0x03;
		private int _BaudRate;
		private int _Timeout;

		/// <summary>
		/// Holds 1 while some call owns the port; Interlocked keeps reads and writes atomic across
		/// the watcher thread, callers and XModem tasks.
		/// </summary>
		private long __busy = 0;
		private bool Busy {
			get { return Interlocked.Read(ref __busy) == 1; }
			set { Interlocked.Exchange(ref __busy, value ? 1 : 0); }
		}

		private BackgroundWorker bgwCheckPlugged;
		private PluggedStateEventArgs.States _LastKnownSerialState = PluggedStateEventArgs.States.Unplugged;
		/// <summary>
		/// Set to 1 by Disconnect so the watcher counts a deliberately closed port as plugged and
		/// does not reopen it; Reconnect clears it.
		/// </summary>
		private long _PurposefullyDisconnected = 0;

		/// <summary>
		/// Merges the OS port names into the static list, then probes each name in _PortsNotFound
		/// by opening it at 115200 baud. A port that opens is closed and dropped from
		/// _PortsNotFound; one that fails is removed from the returned list. The result is sorted
		/// with Helper.NaturalStringComparer.
		/// </summary>
		public static string[] GetPorts() {
			foreach (var item in SerialPort.GetPortNames().Distinct()) {
				if (!_PortNames.Contains(item)) {
					_PortNames.Add(item);
				}
			}

			// Walks backwards because a successful probe removes index i, and going from the end
			// keeps the remaining lower indices valid.
			for (int i = _PortsNotFound.Count - 1; i >= 0; i--) {
				var _PortName = _PortsNotFound[i];
				SerialPort _TempPort = null;

				var _PortOpened = true;

				try {
					_TempPort = new SerialPort(_PortName, 115200);
					_TempPort.Encoding = Encoding.ASCII;
					_TempPort.ReadTimeout = 250;
					_TempPort.WriteTimeout = 250;
					_TempPort.Handshake = Handshake.None;
					_TempPort.DtrEnable = false;
					_TempPort.RtsEnable = false;

					_TempPort.Open();
					Thread.Sleep(20);
				} catch (Exception) {
					_PortOpened = false;
				}

				if (_PortOpened) {
					try {
						_TempPort.Close();
						Thread.Sleep(100);
						_TempPort.Dispose();
						Thread.Sleep(100);
						_TempPort = null;
						_PortsNotFound.RemoveAt(i);
					} catch (Exception) {

					}
				}

				// The OS list re-adds this name on the next call, so it reappears only after a
				// later probe opens it.
				if (_PortNames.Contains(_PortName) && !_PortOpened) {
					_PortNames.Remove(_PortsNotFound[i]);
				}
			}

			return _PortNames.OrderBy(_O => _O, new Helper.NaturalStringComparer()).ToArray();
		}

		/// <summary>
		/// The port is opened before the watcher starts, so the first check sees this result. A
		/// failed open is reported only through Reconnected, and nothing can be subscribed yet
		/// while the constructor runs.
		/// </summary>
		public SerialHelper(string PortName, int BaudRate, int Timeout) {
			bgwCheckPlugged = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };

			bgwCheckPlugged.DoWork += BgwCheckPlugged_DoWork;
			bgwCheckPlugged.ProgressChanged += BgwCheckPlugged_ProgressChanged;

			_PortName = PortName;
			_BaudRate = BaudRate;
			_Timeout = Timeout;
			Reconnect();
			bgwCheckPlugged.RunWorkerAsync();
		}

		/// <summary>
		/// Runs on a worker thread until CancelAsync. On each pass, if not Busy, the port counts as
		/// plugged when Disconnect set the flag or the port is open. The check is tried up to three
		/// times, one second apart. Only a change is reported, so Plugged to Unplugged fires once,
		/// not on every pass.
		/// </summary>
		private void BgwCheckPlugged_DoWork(object sender, DoWorkEventArgs e) {
			do {
				if (!Busy) {
					var _CheckSucceeded = true;
					PluggedStateEventArgs.States _CurrentState;

					for (int i = 0; i < 3; i++)
					{
						_CheckSucceeded = Interlocked.Read(ref _PurposefullyDisconnected) == 1 || (_Serial != null && _Serial.IsOpen == true);
						if (_CheckSucceeded)
						{
							break;
						}
						Thread.Sleep(1000);
					}

					_CurrentState = _CheckSucceeded ? PluggedStateEventArgs.States.Plugged : PluggedStateEventArgs.States.Unplugged;

					if (_LastKnownSerialState != _CurrentState) {
						_LastKnownSerialState = _CurrentState;
						// ReportProgress hands the state to ProgressChanged, which does any
						// reopening; DoWork itself only reads IsOpen.
						bgwCheckPlugged.ReportProgress(1, _CurrentState);
					}
				}

				Thread.Sleep(3000);
			} while (!bgwCheckPlugged.CancellationPending);
		}

		/// <summary>
		/// On Unplugged, holds Busy while it closes, disposes and rebuilds the port with the same
		/// settings Reconnect uses. If _Serial is null or Open fails, the catch records the name in
		/// _PortsNotFound for GetPorts. Both branches then raise PluggedStateChanged with the state
		/// the watcher saw, even when the reopen succeeded.
		/// </summary>
		private void BgwCheckPlugged_ProgressChanged(object sender, ProgressChangedEventArgs e) {
			var _NewState = (PluggedStateEventArgs.States)e.UserState;
			if (_NewState == PluggedStateEventArgs.States.Unplugged) {
				Busy = true;
				try {
					_Serial.Close();
					Thread.Sleep(1000);
					_Serial.Dispose();
					Thread.Sleep(10);
					_Serial = null;
					Thread.Sleep(10);
					_Serial = new SerialPort(_PortName, _BaudRate);
					_Serial.Encoding = Encoding.ASCII;
					_Serial.ReadTimeout = _Timeout;
					_Serial.WriteTimeout = 250;
					_Serial.Handshake = Handshake.None;
					_Serial.DtrEnable = false;
					_Serial.RtsEnable = false;
					_Serial.Open();
					Thread.Sleep(200);
					if (_PortsNotFound.Contains(_PortName))
						_PortsNotFound.Remove(_PortName);
				} catch (Exception) {
					if (!_PortsNotFound.Contains(_PortName))
						_PortsNotFound.Add(_PortName);
				}
				Busy = false;
			} else {
				if (_PortsNotFound.Contains(_PortName))
					_PortsNotFound.Remove(_PortName);
			}

			PluggedStateChanged?.Invoke(this, new PluggedStateEventArgs() { State = _NewState, Port = _PortName });
		}

		/// <summary>
		/// Drops both driver buffers so the next reply cannot include bytes left from an earlier
		/// exchange; does nothing when no port exists.
		/// </summary>
		public void Flush() {
			if (_Serial != null) {
				_Serial.DiscardOutBuffer();
				_Serial.DiscardInBuffer();
			}
		}

		/// <summary>
		/// Tears down the current port step by step, collecting each exception instead of throwing.
		/// It then builds a fresh port with ASCII encoding, the constructor's read timeout, a 250
		/// ms write timeout, and no handshake, DTR or RTS. Callers learn about a failed Open only
		/// from the Reconnected event.
		/// </summary>
		public void Reconnect() {
			var _Exceptions = new List<Exception>();

			try {
				if (_Serial != null) {
					Flush();
				}
			} catch (Exception Exc) {
				_Exceptions.Add(Exc);
			}

			Thread.Sleep(10);
			Thread.Sleep(10);

			try {
				if (_Serial != null) {
					_Serial.Close();
				}
			} catch (Exception Exc) {
				_Exceptions.Add(Exc);
			}

			Thread.Sleep(10);

			try {
				if (_Serial != null) {
					_Serial.Dispose();
				}
			} catch (Exception Exc) {
				_Exceptions.Add(Exc);
			}

			Thread.Sleep(10);

			try {
				_Serial = null;
			} catch (Exception Exc) {
				_Exceptions.Add(Exc);
			}

			Thread.Sleep(50);

			Busy = false;
			try {
				_Serial = new SerialPort(_PortName, _BaudRate);
				_Serial.Encoding = Encoding.ASCII;
				_Serial.ReadTimeout = _Timeout;
				_Serial.WriteTimeout = 250;
				_Serial.Handshake = Handshake.None;
				_Serial.DtrEnable = false;
				_Serial.RtsEnable = false;
				_Serial.Open();
			} catch (Exception Exc) {
				_Exceptions.Add(Exc);
			}

			Reconnected?.Invoke(this, new SerialReconnectedEventArgs() { ReconnectExceptions = _Exceptions });

			// Cleared only after the event, so a deliberately disconnected port still counts as
			// plugged until the new one exists.
			Interlocked.Exchange(ref _PurposefullyDisconnected, 0);
		}

		/// <summary>
		/// The flag is set before Busy is released, so the watcher's next pass reports Plugged
		/// instead of reopening a port closed on purpose. Errors from Dispose and Close are
		/// swallowed, and with no port the flag is left unchanged.
		/// </summary>
		public void Disconnect() {
			Busy = true;
			if (_Serial != null) {
				try {
					_Serial.Dispose();
					Thread.Sleep(10);
				} catch (Exception) {

				}

				try {
					_Serial.Close();
					Thread.Sleep(10);
				} catch (Exception) {

				}

				try {
					_Serial = null;
				} catch (Exception) {

				}

				Interlocked.Exchange(ref _PurposefullyDisconnected, 1);
			}
			Busy = false;
		}

		/// <summary>
		/// Replaces _Serial with a port on default settings, opens it, switches the baud rate to
		/// 134 and closes it; errors are swallowed. The port is left closed, so unless Disconnect
		/// set the flag, the watcher counts it as unplugged and, if that is a change, reopens it.
		/// </summary>
		public void EnterBootloaderMode() {
			Busy = true;
			try {
				_Serial = new SerialPort(_PortName);
				_Serial.Open();
				_Serial.BaudRate = 134;
				_Serial.Close();
			} catch (Exception)
			{ }
			Busy = false;
		}

		public void Write(string Message, bool Terminate = true) {
			WriteAndReadInternal_MultiPass(Message, Terminate, false, null);
		}

		/// <summary>
		/// Returns the raw ASCII reply including any end byte. It returns an empty string on
		/// silence, with no port, or after any error, which also rebuilds the port through
		/// Reconnect.
		/// </summary>
		public string WriteAndRead(string Message, bool Terminate = true, int? CustomTimeout = null) {
			return WriteAndReadInternal_MultiPass(Message, Terminate, true, CustomTimeout);
		}

		private string WriteAndReadInternal_MultiPass_original(string Message, bool Terminate, bool _Readback, int? CustomTimeout) {
			//	Check we're not busy first....
			while (Busy) { //	!Wait a sec...
				Thread.Sleep(1);
			}

			string _ReturnValue = string.Empty;

			//	Grab control of write mode
			while (Interlocked.CompareExchange(ref __busy, 1, 0) == 1) Thread.Sleep(1);

			try {

				if (CustomTimeout != null) {
					_Serial.Close();
					_Serial.ReadTimeout = CustomTimeout.Value;
					_Serial.Open();
				}

				Flush();

				var _Message = Message + (Terminate ? _LineFeed : string.Empty);
				var _Bytes = _Serial.Encoding.GetBytes(_Message);
				_Serial.Write(_Bytes, 0, _Bytes.Length);

				if (_Readback) {

					List<byte> _Stream = new List<byte>();
					int _ByteCount = 0;

					Stopwatch _Timer = Stopwatch.StartNew();
					try {
						var hasPayload = true;
						int _BytesToRead = 0;

						while (_BytesToRead == 0) {
							_BytesToRead = _Serial.BytesToRead;
							if (_Timer.Elapsed > TimeSpan.FromMilliseconds(_Serial.ReadTimeout)) {
								hasPayload = false;
								break;
							}
							Thread.Sleep(1);
						}

						if (hasPayload == true) {
							_Timer.Restart();

							do {
								_BytesToRead = _Serial.BytesToRead;

								if (_BytesToRead > 0) {
									var _Buffer = new byte[_BytesToRead];

									_ByteCount = _Serial.Read(_Buffer, 0, _BytesToRead);
									_Stream.AddRange(_Buffer);

									if (_Buffer.Contains(_EndChar))
										break;

									_Timer.Restart();
								}
							} while (_Timer.Elapsed <= TimeSpan.FromMilliseconds(_Serial.ReadTimeout));
						}
					} catch (TimeoutException ) {
					}

					_ReturnValue = _Serial.Encoding.GetString(_Stream.ToArray());
				}
			} catch (Exception) {
				Reconnect();
				_ReturnValue = string.Empty;
			}

			//	Release control of write mode
			Busy = false;

			if (CustomTimeout != null) {
				_Serial.ReadTimeout = _Timeout;
			}

			return _ReturnValue;
		}

		/// <summary>
		/// Claims Busy, flushes, and writes the message, plus the line feed when Terminate is set.
		/// On readback it waits up to ReadTimeout for a first byte, then restarts the timer after
		/// each chunk. The reply therefore ends at a chunk containing _EndChar or after ReadTimeout
		/// ms of silence. For example, with 500 ms, bursts arriving 300 ms apart are all read.
		/// </summary>
		private string WriteAndReadInternal_MultiPass(string Message, bool Terminate, bool _Readback, int? CustomTimeout) {
			//	Check we're not busy first....
			while (Busy) { //	!Wait a sec...
				Thread.Sleep(1);
			}

			string _ReturnValue = string.Empty;
			// With no port the call returns an empty string without writing or taking Busy.
			if (_Serial is null) return _ReturnValue;

			//	Grab control of write mode
			while (Interlocked.CompareExchange(ref __busy, 1, 0) == 1) Thread.Sleep(1);

			try {

				// The override stays in effect for this call only; the end of the method puts the
				// constructor's timeout back.
				if (CustomTimeout != null) {
					_Serial.Close();
					_Serial.ReadTimeout = CustomTimeout.Value;
					_Serial.Open();
				}

				Flush();

				var _Message = Message + (Terminate ? _LineFeed : string.Empty);
				var _Bytes = _Serial.Encoding.GetBytes(_Message);
				// Chunk(2000) splits, for example, a 4500-byte message into writes of 2000, 2000
				// and 500 bytes.
				var chunkedList = _Bytes.Chunk(2000);
				foreach (var chunk in chunkedList)
				{
					_Serial.Write(chunk, 0, chunk.Length);
				}

				if (_Readback) {

					List<byte> _Stream = new List<byte>();
					int _ByteCount = 0;

					Stopwatch _Timer = Stopwatch.StartNew();
					try {
						var hasPayload = true;
						int _BytesToRead = 0;

						while (_BytesToRead == 0) {
							_BytesToRead = _Serial.BytesToRead;
							// Uses the port's current ReadTimeout, which is CustomTimeout when one
							// was given.
							if (_Timer.Elapsed > TimeSpan.FromMilliseconds(_Serial.ReadTimeout)) {
								hasPayload = false;
								break;
							}
							Thread.Sleep(1);
						}

						if (hasPayload == true) {
							_Timer.Restart();

							var _EndReceived = false;
							do {
								_BytesToRead = _Serial.BytesToRead;

								if (_BytesToRead > 0) {
									var _Buffer = new byte[_BytesToRead];

									_ByteCount = _Serial.Read(_Buffer, 0, _BytesToRead);
									_Stream.AddRange(_Buffer);

									// Fires once per chunk read, so a subscriber can sum ByteCount
									// to follow a long reply.
									DataReceived?.Invoke(this, new DataReceivedEventArgs { ByteCount = _ByteCount });

									if (_Buffer.Contains(_EndChar)) {
										_EndReceived = true;
										break;
									}

									_Timer.Restart();
								}
							} while (_Timer.Elapsed <= TimeSpan.FromMilliseconds(_Serial.ReadTimeout));
							if (!_EndReceived)
								Helper.Log("Exiting Due To Timeout, Not ETX");
						}
					} catch (TimeoutException ) {
					}

					_ReturnValue = _Serial.Encoding.GetString(_Stream.ToArray());
				}
			} catch (Exception) {
				Reconnect();
				_ReturnValue = string.Empty;
			}

			//	Release control of write mode
			Busy = false;

			if (CustomTimeout != null) {
				_Serial.ReadTimeout = _Timeout;
			}

			return _ReturnValue;
		}

		/// <summary>
		/// Reopens the port with both buffer sizes multiplied by eight and a 200 ms read timeout,
		/// then forwards incoming text through TerminalDataReceived. Each call must be paired with
		/// UnlockTerminal, which divides the sizes back, unsubscribes and restores the timeout.
		/// </summary>
		public void LockTerminal() {
			_Serial.Close();
			_Serial.WriteBufferSize *= 8;
			_Serial.ReadBufferSize *= 8;
			_Serial.ReadTimeout = 200;
			_Serial.Open();
			_Serial.DataReceived += _Serial_DataReceived;
		}

		public void UnlockTerminal() {
			_Serial.DataReceived -= _Serial_DataReceived;
			_Serial.Close();
			_Serial.WriteBufferSize /= 8;
			_Serial.ReadBufferSize /= 8;
			_Serial.ReadTimeout = _Timeout;
			_Serial.Open();
		}

		/// <summary>
		/// Writes UTF-8 bytes directly, without Busy and without the port's ASCII encoding used by
		/// WriteAndRead.
		/// </summary>
		public void TerminalSend(string message) {
			byte[] _Bytes = Encoding.UTF8.GetBytes(message);
			_Serial.Write(_Bytes, 0, _Bytes.Length);
		}

		/// <summary>
		/// Runs on the SerialPort's event thread; ReadExisting returns the buffered text decoded
		/// with the port's ASCII encoding.
		/// </summary>
		private void _Serial_DataReceived(object sender, SerialDataReceivedEventArgs e) {
			TerminalDataReceived?.Invoke(this, new TerminalEventArgs { Message = _Serial.ReadExisting() });
		}

		/// <summary>
		/// Closes the helper's port through Disconnect and runs the receive on a separate
		/// SerialPort with the same name and baud rate. The Completed handler replaces the returned
		/// stream with the received data. The finally block closes that port and rebuilds the
		/// normal one through Reconnect. If the transfer never completes, the caller gets the empty
		/// MemoryStream created up front; devicePath only labels log lines.
		/// </summary>
		public async Task<Stream> XmodemReceive(string devicePath = null) {
			if (devicePath == null) { devicePath = "unknown"; }
			MemoryStream _ReturnValue = new MemoryStream();

			await Task.Run(() => {
				Disconnect();
				Busy = true;
				var _Communicator = new XModemCommunicator();
				var _Port = new SerialPort(_PortName, _BaudRate);
				_Communicator.Port = _Port;
				_Communicator.Completed += (object s, CompletedEventArgs e) => {
					string _LogMessage;
					try {
						_ReturnValue = new MemoryStream(e.Data.ToArray());
						_LogMessage = "Xmodem receive complete";
					} catch {
						_LogMessage = "Xmodem receive failed";
					}
					Helper.Log(_LogMessage + " - [" + devicePath + "].");
				};
				_Communicator.Aborted += (object s, AbortedEventArgs e) => {
					Helper.Log("Xmodem receive aborted - [" + devicePath + "].");
				};
				try {
					_Port.Open();
					_Communicator.Receive();
					// A Receive that returns in any state other than DONE is cancelled before the
					// port is closed.
					if (_Communicator.State != States.DONE) _Communicator.CancelOperation();
				} finally {
					_Port.Close();
					Reconnect();
					Busy = false;
				}
			});

			return _ReturnValue;
		}

		/// <summary>
		/// Reads the whole stream from position 0 into memory and sends it over a separate port,
		/// with the same Disconnect and Reconnect sequence as XmodemReceive. The returned int stays
		/// 0, so the outcome shows only in the log.
		/// </summary>
		public async Task<int> XmodemTransmit(Stream stream, string devicePath = null) {
			int _ReturnValue = 0;
			if (devicePath == null) { devicePath = "unknown"; }
			await Task.Run(() => {
				Disconnect();
				Busy = true;
				byte[] _Data = new byte[stream.Length];
				stream.Flush();
				stream.Seek(0, SeekOrigin.Begin);
				stream.ReadExactly(_Data, 0, _Data.Length);
				var _Communicator = new XModemCommunicator();
				var _Port = new SerialPort(_PortName, _BaudRate);
				_Communicator.Port = _Port;
				_Communicator.Data = _Data;
				_Communicator.Completed += (object s, CompletedEventArgs e) => {
					Helper.Log("Xmodem transmit complete - [" + devicePath + "].");
				};
				_Communicator.Aborted += (object s, AbortedEventArgs e) => {
					Helper.Log("Xmodem transmit aborted - [" + devicePath + "].");
				};
				try {
					_Port.Open();
					_Communicator.Send();
					if (_Communicator.State != States.DONE) _Communicator.CancelOperation();
				} finally {
					_Port.Close();
					Reconnect();
					Busy = false;
				}
			});

			return _ReturnValue;
		}

		/// <summary>
		/// The watcher notices the cancel only at the end of its current 3 s sleep; the port is
		/// closed at once through Disconnect.
		/// </summary>
		public void Dispose() {
			bgwCheckPlugged.CancelAsync();
			Disconnect();
		}
	}
}
