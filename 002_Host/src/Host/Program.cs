/*
 * Runs a console host that connects to the server at the address and port given on the command
 * line, takes text commands from clients and carries them out on one serial instrument. Incoming
 * messages take one of two paths, and both end in HandleMessage. Most go onto a queue that one
 * background thread drains in arrival order. Cancel and halt requests, and writes to settable
 * InstrumentHandler properties, run at once on the thread pool. HandleMessage splits
 * "command:[JSON array]", and RunCommand tries the fixed commands, then a settable property, then
 * a reflected InstrumentHandler method, sending any result or error back to the client. Connect
 * replaces the shared DeviceHandler and wires every InstrumentHandler event to ForwardEvent, which
 * sends the serialized event arguments to the client they name.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Host
{
    public class Program
    {
        /// <summary>
        /// Null until Connect succeeds, and set back to null by a new connect or by disconnect. It
        /// is read by both the queue thread and the thread-pool handlers.
        /// </summary>
        public static InstrumentHandler DeviceHandler { get; private set; }

        private static ConnectionHandler Connection;

        /// <summary>
        /// Each item is { client id, raw message }. Only the one thread started in Main takes items
        /// out, so queued device work never overlaps.
        /// </summary>
        private static readonly BlockingCollection<string[]> _Queue = new BlockingCollection<string[]>();

        /// <summary>
        /// Shared by argument deserialization, result serialization and event forwarding. Names are
        /// camelCase, reads ignore case, null properties are left out, enums are written as
        /// strings, and doubles go through the handler's own converter.
        /// </summary>
        private static readonly JsonSerializerOptions _JsonOptions = new JsonSerializerOptions()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new JsonStringEnumConverter(), new InstrumentHandler.Info.DoubleConverter() }
        };

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: Host <serverAddress> <serverPort>");
                Environment.ExitCode = 1;
                return;
            }

            // Loaded before the connection opens, so commands such as readsettings and a connect
            // without a port already see the stored values.
            Settings.Load();

            // Set by the StatusChanged handler once the server reports ConnectedAsHost; Main waits
            // on it for at most 10000 ms.
            ManualResetEventSlim _Connected = new ManualResetEventSlim();
            Connection = new ConnectionHandler(args[0], args[1]);
            Connection.StatusChanged += (_Sender, _Args) =>
            {
                if (_Args.Message == ConnectionHandler.StatusEventArgs.Messages.ConnectedAsHost)
                    _Connected.Set();
            };
            // Device work runs one message at a time, in order; the cancel and halt requests of a running move, pump,
            // flush or trigger test act at once (the deployment's cancel and halt are device work of their own).
            Connection.MessageReceived += (_Sender, _Args) =>
            {
                string _Command = _Args.Message.Split(':')[0].ToLowerInvariant();
                // && binds tighter than ||, so the deployment exclusion applies only to cancel and
                // halt. A settable property name always runs at once. For example, "moveCancel:[]"
                // gives "movecancel" and runs at once, "deploymentCancel" is queued, and
                // "getPorts" is queued.
                if ((_Command.Contains("cancel") || _Command.Contains("halt")) && !_Command.StartsWith("deployment") || SettableProperty(_Command) != null)
                    Task.Run(() => HandleMessage(_Args.MessageSource, _Args.Message));
                else
                    _Queue.Add(new[] { _Args.MessageSource, _Args.Message });
            };
            // The thread is a background thread, so it does not keep the process alive once Main
            // returns. GetConsumingEnumerable blocks while the queue is empty.
            new Thread(() =>
            {
                foreach (string[] _Item in _Queue.GetConsumingEnumerable())
                    HandleMessage(_Item[0], _Item[1]);
            }) { IsBackground = true }.Start();
            Connection.ConnectAsHost().Wait();

            if (!_Connected.Wait(10000))
            {
                Console.WriteLine("Error connecting to server.");
                Environment.ExitCode = 1;
                return;
            }
            Console.WriteLine($"Connected as host {Connection.UserId}.");
            Console.WriteLine("Host Running.");

            string _Line;
            // At end of input ReadLine returns null. The loop then sleeps forever instead of
            // spinning, so the host keeps serving until the process is ended; only the line "stop"
            // leads to the shutdown below.
            while ((_Line = Console.ReadLine()) != "stop")
            {
                if (_Line == null)
                    Thread.Sleep(Timeout.Infinite);
            }

            DeviceHandler?.Disconnect();
            Connection.Dispose();
        }

        /// <summary>Runs one message of a client: "command" or "command:[JSON arguments]".</summary>
        public static void HandleMessage(string ClientId, string Message)
        {
            // Only the first colon splits the message, so colons inside the JSON stay intact. For
            // example, "connect:[\"COM3\"]" gives command "connect" and one string argument.
            int _Colon = Message.IndexOf(':');
            string _Command = _Colon < 0 ? Message : Message.Substring(0, _Colon);
            try
            {
                JsonElement[] _Args = _Colon < 0 ? new JsonElement[0] : JsonSerializer.Deserialize<JsonElement[]>(Message.Substring(_Colon + 1));
                object _Result = RunCommand(ClientId, _Command.Trim(), _Args, out bool _HasResult);
                if (_HasResult)
                    Send(ClientId, $"{_Command}:{JsonSerializer.Serialize(_Result, _JsonOptions)}");
            }
            catch (Exception _Exception)
            {
                // Reflection's Invoke wraps a method's exception in TargetInvocationException;
                // unwrapping it gives the client the handler's own message as "error:<command>:
                // <message>".
                Exception _Inner = _Exception is TargetInvocationException && _Exception.InnerException != null ? _Exception.InnerException : _Exception;
                Helper.Log($"error - [{Message}] {_Inner}");
                Send(ClientId, $"error:{_Command}: {_Inner.Message}");
            }
        }

        private static object RunCommand(string ClientId, string Command, JsonElement[] Args, out bool HasResult)
        {
            // Stays true for the fixed commands that return a value. Branches with no reply clear
            // it, and the method path overwrites it at the end.
            HasResult = true;
            switch (Command.ToLowerInvariant())
            {
                case "getports":
                    return SerialHelper.GetPorts();
                case "readsettings":
                    return Settings.ReadSettings();
                case "writesetting":
                    Settings.WriteSetting(Args[0].GetString(), Args[1].GetString());
                    HasResult = false;
                    return null;
                case "connect":
                    // The first argument is used when it is a non-empty string, otherwise the last
                    // port that connected successfully. A non-string argument makes GetString
                    // throw, and HandleMessage reports that as an error.
                    return Connect(Args.Length > 0 && !string.IsNullOrEmpty(Args[0].GetString()) ? Args[0].GetString() : Settings.LastUsedCOMport);
                case "disconnect":
                    // With no device connected this does nothing, and no reply is sent either way.
                    DeviceHandler?.Disconnect();
                    DeviceHandler = null;
                    HasResult = false;
                    return null;
                case "firmwareupdatecheck":
                    return AutoFirmwareUpdater.ExecuteAutoFirmwareUpdate(ConnectedHandler().DeviceDefinition.DeviceId);
                case "firmwareupdatedownload":
                    // && short-circuits, so the upload runs only after the download returns true.
                    // The uploaded file is the path stored for the connected device's acronym.
                    return AutoFirmwareUpdater.DownloadFirmwareFile(ConnectedHandler().DeviceDefinition.DeviceId, out string _FileName, Connection)
                        && DeviceHandler.UploadFirmware(File.ReadAllBytes(AutoFirmwareUpdater.FirmwareInfoDictionary[DeviceHandler.DeviceDefinition.DeviceId.Acronym].LatestFirmwareFilePath), false, false);
            }

            PropertyInfo _Property = SettableProperty(Command);
            // A property name with any other argument count falls through to the method lookup
            // below.
            if (_Property != null && Args.Length == 1)
            {
                _Property.SetValue(ConnectedHandler(), Args[0].Deserialize(_Property.PropertyType, _JsonOptions));
                HasResult = false;
                return null;
            }

            // Only methods declared on InstrumentHandler itself qualify, public or internal.
            // Property accessors and event add/remove methods are excluded by IsSpecialName. Names
            // match ignoring case, and all overloads are kept.
            MethodInfo[] _Methods = typeof(InstrumentHandler).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Where(_M => (_M.IsPublic || _M.IsAssembly) && !_M.IsSpecialName && string.Compare(_M.Name, Command, true) == 0).ToArray();
            if (_Methods.Length == 0)
                throw new ArgumentException($"Unknown command '{Command}'.");

            object[] _Parameters = null;
            // The first overload the arguments fit is used. GetMethods returns methods in no
            // guaranteed order, so overloads that both fit the same arguments have no fixed
            // winner.
            MethodInfo _Method = _Methods.FirstOrDefault(_M => TryConvertArguments(_M, ClientId, Args, out _Parameters));
            if (_Method == null)
                throw new ArgumentException($"Wrong arguments for '{Command}'.");

            object _Result = _Method.Invoke(ConnectedHandler(), _Parameters);
            // Async methods are waited for synchronously. A Task<T> yields its Result through
            // reflection, and a plain Task yields null.
            if (_Result is Task _Task)
            {
                _Task.Wait();
                _Result = _Task.GetType().IsGenericType ? _Task.GetType().GetProperty("Result").GetValue(_Task) : null;
            }
            // Any method whose return type is not void or Task gets a reply, even when its value
            // is null.
            HasResult = _Method.ReturnType != typeof(void) && _Method.ReturnType != typeof(Task);
            return _Result;
        }

        /// <summary>A public settable InstrumentHandler property (e.g. ContinuePressureSensorPolling): set at once, as a stop request.</summary>
        private static PropertyInfo SettableProperty(string Command)
        {
            // The name is trimmed and matched ignoring case among public instance properties. A
            // property with no public setter counts as not settable.
            PropertyInfo _Property = typeof(InstrumentHandler).GetProperty(Command.Trim(), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            return _Property?.GetSetMethod() != null ? _Property : null;
        }

        private static bool TryConvertArguments(MethodInfo Method, string ClientId, JsonElement[] Args, out object[] Parameters)
        {
            ParameterInfo[] _Infos = Method.GetParameters();
            Parameters = new object[_Infos.Length];
            // The client id is injected only when fewer arguments than parameters arrive, into a
            // parameter named clientId in any case. For Move(string clientId, double distance)
            // with [5.0], clientId is filled and distance is 5.0. With ["x", 5.0], clientId
            // becomes "x".
            bool _FillClientId = Args.Length < _Infos.Length;
            int _Next = 0;
            try
            {
                foreach (ParameterInfo _Info in _Infos)
                {
                    if (_FillClientId && string.Compare(_Info.Name, "clientId", true) == 0)
                        Parameters[_Info.Position] = ClientId;
                    else if (_Next < Args.Length)
                        Parameters[_Info.Position] = _Info.ParameterType == typeof(string) && Args[_Next].ValueKind != JsonValueKind.String
                            ? Args[_Next++].GetRawText()
                            : Args[_Next++].Deserialize(_Info.ParameterType, _JsonOptions);
                    else if (_Info.HasDefaultValue)
                        Parameters[_Info.Position] = _Info.DefaultValue;
                    else
                        return false;
                }
            }
            catch (Exception _Exception) when (_Exception is JsonException || _Exception is InvalidOperationException || _Exception is NotSupportedException)
            {
                return false;
            }
            // Every argument must be used; extra arguments reject the overload.
            return _Next == Args.Length;
        }

        private static InstrumentHandler ConnectedHandler()
        {
            return DeviceHandler ?? throw new InvalidOperationException("No instrument connected.");
        }

        private static bool Connect(string Port)
        {
            // The old device is dropped before probing, so a failed connect leaves no device
            // connected.
            DeviceHandler?.Disconnect();
            DeviceHandler = null;

            InstrumentHandler _Handler = new InstrumentHandler(Port, 115200);
            // Every public event is forwarded. Binding the (object, object) lambda to each event's
            // delegate type needs a void delegate whose two parameters are reference types, or
            // CreateDelegate throws.
            foreach (EventInfo _Event in typeof(InstrumentHandler).GetEvents())
            {
                // Each handler captures its own event's name.
                string _Name = _Event.Name;
                Action<object, object> _Forward = (_Sender, _Args) => ForwardEvent(_Name, _Args);
                _Event.AddEventHandler(_Handler, Delegate.CreateDelegate(_Event.EventHandlerType, _Forward.Target, _Forward.Method));
            }

            // The handler is adopted, and the port remembered, only when a device answers on the
            // port and its definition reads; otherwise the port is closed again.
            if (_Handler.CheckForDeviceOnPort() && _Handler.ReadDeviceDefinition(false, false, false))
            {
                DeviceHandler = _Handler;
                Settings.LastUsedCOMport = Port;
                return true;
            }
            _Handler.Disconnect();
            return false;
        }

        private static void ForwardEvent(string EventName, object Args)
        {
            try
            {
                // The event goes to the client named by a public ClientId property of the
                // arguments, matched in any case. Without one, null is passed as the client id.
                string _ClientId = Args.GetType().GetProperty("ClientId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)?.GetValue(Args) as string;
                Send(_ClientId, $"{EventName}:{JsonSerializer.Serialize(Args, Args.GetType(), _JsonOptions)}");
            }
            catch (Exception _Exception)
            {
                // Failures are only logged, so they do not propagate into the instrument code that
                // raised the event.
                Helper.Log($"event error - [{EventName}] {_Exception.Message}");
            }
        }

        private static void Send(string ClientId, string Message)
        {
            // Blocks until the send completes, so messages from one thread go out in the order
            // they were sent.
            Connection.SendMessageToClient(ClientId, Message).Wait();
        }
    }
}
