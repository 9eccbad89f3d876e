/*
 * Drives the instrument's moving parts, fluidics and sensors from a client through the Host and
 * checks the messages sent back. Post sends a command, and Until drains the client's message
 * queue, removing each message it takes, so every later read sees only what came after. Last and
 * Statuses parse one or two object levels below a message name. Move combines a Post, an optional
 * stop request sent once a chosen message arrives, and a wait for the final Completed report. Each
 * test opens its own connected session for one device type and runs its commands one after
 * another.
 */
using System.Diagnostics;
using System.Text.Json;
using static TalvoLia.Tests.Mechanisms;

namespace TalvoLia.Tests;

/// <summary>Client-side helpers: send a message, collect what the Host sends back, read movement reports.</summary>
static class Mechanisms
{
    /// <summary>
    /// Blocks only until the relay call returns; replies are read separately from the message
    /// queue.
    /// </summary>
    public static void Post(HostSession session, string message) => session.Client.Connection.InvokeAsync("relayMessageToHost", session.Number, message).Wait();

    /// <summary>Every message from the Host up to and with the first that starts with <paramref name="prefix"/>.</summary>
    public static List<string> Until(HostSession session, string prefix) => Until(session, _M => _M.StartsWith(prefix));

    /// <summary>
    /// The matching message is kept as the final item, and the wait budget shrinks with elapsed
    /// time, floored at zero.
    /// </summary>
    public static List<string> Until(HostSession session, Func<string, bool> last, int timeoutMs = 60000)
    {
        var _All = new List<string>();
        var _Watch = Stopwatch.StartNew();
        while (session.Client.Messages.TryTake(out string? _Message, Math.Max(0, timeoutMs - (int)_Watch.ElapsedMilliseconds)))
        {
            _All.Add(_Message);
            if (last(_Message)) return _All;
        }
        throw new TimeoutException("Not the message waited for.");
    }

    /// <summary>The JSON of the last message named <paramref name="name"/>, taken one level down (its Info).</summary>
    public static JsonElement Last(List<string> messages, string name)
    {
        // Takes the last match, so among several status messages in a run the newest is read.
        // Because the name must be followed by a colon, a longer name that starts the same way
        // does not match. Enumerable.Last throws if nothing matches.
        string _Message = messages.Last(_M => _M.StartsWith(name + ":"));
        // Drops the single wrapper property: for ValveStatusRead:{"valveStatus":{...}} it returns
        // the inner object.
        return JsonDocument.Parse(_Message.Substring(name.Length + 1)).RootElement.EnumerateObject().First().Value;
    }

    /// <summary>
    /// Waits for the next message of that name, then parses that message.
    /// </summary>
    public static JsonElement Read(HostSession session, string name) => Last(Until(session, name + ":"), name);

    public static JsonElement Ask(HostSession session, string message, string name) { Post(session, message); return Read(session, name); }

    public static IEnumerable<string?> Entries(JsonElement status) => status.GetProperty("entries").EnumerateArray().Select(_E => _E.GetProperty("description").GetString());

    /// <summary>Runs a move and returns its messages up to its final movement report.</summary>
    public static List<string> Move(HostSession session, string message, string report, string? stopWhen = null, string? stop = null)
    {
        Post(session, message);
        var _Messages = new List<string>();
        // Messages up to stopWhen are kept, and then the stop request is posted, so a cancel or
        // halt arrives while the move is still running.
        if (stopWhen != null)
        {
            _Messages.AddRange(Until(session, stopWhen));
            Post(session, stop!);
        }
        // Matches both CompletedSuccessfully and CompletedUnsuccessfully, because the status value
        // must begin with Completed right after a colon and quote.
        _Messages.AddRange(Until(session, _M => _M.StartsWith(report + ":") && _M.Contains(":\"Completed")));
        return _Messages;
    }

    /// <summary>
    /// Two levels down, the first property of the first property, read as a string: one entry for
    /// each report message, in order of arrival.
    /// </summary>
    public static List<string> Statuses(List<string> messages, string report) =>
        messages.Where(_M => _M.StartsWith(report + ":")).Select(_M => JsonDocument.Parse(_M.Substring(report.Length + 1)).RootElement.EnumerateObject().First().Value.EnumerateObject().First().Value.GetString()!).ToList();
}

/// <summary>The valves moved by a client through the Host, against the Device stand-in.</summary>
public class MechanismTests
{
    [Fact]
    public async Task Valve_moves_to_a_port_home_next_sample_port_by_steps_and_sets_its_port()
    {
        await using var _Session = await DeviceTests.Connected("PPS");
        // The port is read from the last valve status the move produced.
        Assert.Equal(6, Last(Move(_Session, "ValveMoveToPort:[6]", "ValveMovementReport"), "ValveStatusRead").GetProperty("port").GetDouble());
        var _Home = Move(_Session, "ValveFindHome:[true]", "ValveMovementReport");
        // Homing must report full progress on its seek before it ends at port 1.
        Assert.Contains(_Home, _M => _M.Contains("\"status\":\"Seeking home port\",\"progress\":100"));
        Assert.Equal(1, Last(_Home, "ValveStatusRead").GetProperty("port").GetDouble());
        // From home port 1, the next sample port is 2.
        Assert.Equal(2, Last(Move(_Session, "ValveNextPreviousSampleOrFlushPort:[\"next\",\"sample\"]", "ValveMovementReport"), "ValveStatusRead").GetProperty("port").GetDouble());
        var _Steps = Move(_Session, "ValveMoveSteps:[\"forward\",100]", "ValveMovementReport");
        Assert.Equal("CompletedSuccessfully", Statuses(_Steps, "ValveMovementReport").Last());
        Assert.Equal(300, Last(_Steps, "ValveStatusRead").GetProperty("absPosition").GetInt32());

        // Answered by a single status message, so Ask is used rather than Move.
        Assert.Equal(5, Ask(_Session, "ValveSetPort:[5]", "ValveStatusRead").GetProperty("port").GetDouble());
        Assert.Equal("Stationary", Ask(_Session, "ValveEnableEncoder", "ValveStatusRead").GetProperty("status").GetString());
    }

    [Fact]
    public async Task Valve_monitor_ends_a_move_that_finishes_is_cancelled_or_is_halted()
    {
        await using var _Session = await DeviceTests.Connected("PPS");
        var _Done = Move(_Session, "ValveMove:[1]", "ValveMovementReport");
        // A one-port move opens with Starting and Started and ends CompletedSuccessfully, with
        // nothing in between.
        Assert.Equal(new[] { "Starting", "Started", "CompletedSuccessfully" }, Statuses(_Done, "ValveMovementReport"));
        Assert.Equal(2, Last(_Done, "ValveStatusRead").GetProperty("port").GetDouble());

        // The prefix of a status whose state is Moving; the stop request is posted on the first
        // one.
        const string _Moving = "ValveStatusRead:{\"valveStatus\":{\"status\":\"Moving\"";
        var _Canceled = Move(_Session, "ValveMove:[4]", "ValveMovementReport", _Moving, "ValveRequestCancelMove");
        Assert.Equal(new[] { "Starting", "Started", "CancelRequested", "Canceled", "CompletedUnsuccessfully" }, Statuses(_Canceled, "ValveMovementReport"));
        double _Stopped = Last(_Canceled, "ValveStatusRead").GetProperty("port").GetDouble();
        // The valve must have left port 2 and stopped short of port 6, the end of the four-port
        // move.
        Assert.InRange(_Stopped, 2.01, 5.5);

        var _Halted = Move(_Session, "ValveMoveToPort:[12]", "ValveMovementReport", _Moving, "ValveRequestHaltMove");
        // Skip(2) drops Starting and Started, which open every move.
        Assert.Equal(new[] { "HaltRequested", "Halted", "CompletedUnsuccessfully" }, Statuses(_Halted, "ValveMovementReport").Skip(2));
        // The halt must stop the move to port 12 beyond where the cancel left the valve and before
        // port 12.
        Assert.InRange(Last(_Halted, "ValveStatusRead").GetProperty("port").GetDouble(), _Stopped + 0.01, 11.99);
    }

    [Fact]
    public async Task Multi_port_valve_and_selector_valve_of_a_SUPR_move_set_their_ports_and_halt()
    {
        await using var _Session = await DeviceTests.Connected("SUPR");
        var _Goto = Move(_Session, "SUPRMPVMoveToPort:[\"single\",5]", "ValveMovementReport");
        Assert.Equal(5, Last(_Goto, "ValveStatusRead").GetProperty("port").GetDouble());
        // The SUPR multi-port valve reports both its port and its encoder angle after the move.
        Assert.Equal(57.6, Last(_Goto, "ValveStatusRead").GetProperty("encoderDegrees").GetDouble());
        // Setting port 3 redefines the absolute position as 400.
        Assert.Equal(400, Ask(_Session, "ValveSetPort:[3]", "ValveStatusRead").GetProperty("absPosition").GetInt32());

        // Selector valve messages use their own report and status names.
        Assert.Equal(2, Last(Move(_Session, "SelectorValveMove:[\"fixative\"]", "SelectorValveMovementReport"), "SelectorValveStatusRead").GetProperty("port").GetDouble());
        // A 100-step reverse from port 2 leaves the selector between ports, at 1.75.
        Assert.Equal(1.75, Last(Move(_Session, "SelectorValveMoveSteps:[\"reverse\",100]", "SelectorValveMovementReport"), "SelectorValveStatusRead").GetProperty("port").GetDouble());
        Assert.Equal(135, Ask(_Session, "SelectorValveEnableEncoder", "SelectorValveStatusRead").GetProperty("encoderDegrees").GetDouble());
        Assert.Equal(1, Ask(_Session, "SUPRSVSetPort:[1]", "SelectorValveStatusRead").GetProperty("port").GetDouble());

        // The Moving prefix differs from the multi-port valve's, and the halt request here is
        // SValveRequestHaltMove.
        var _Halted = Move(_Session, "SelectorValveMoveSteps:[\"forward\",2000]", "SelectorValveMovementReport", "SelectorValveStatusRead:{\"selectorValveStatus\":{\"status\":\"Moving\"", "SValveRequestHaltMove");
        Assert.Equal(new[] { "HaltRequested", "Halted", "CompletedUnsuccessfully" }, Statuses(_Halted, "SelectorValveMovementReport").Skip(2));
        Assert.NotEqual(400, Last(_Halted, "SelectorValveStatusRead").GetProperty("absPosition").GetInt32());   // 2000 steps on would be 400 (of 800)
    }
}

/// <summary>The rotator and ROCSI's cartridge handler moved by a client through the Host.</summary>
public class CarouselTests
{

    [Fact]
    public async Task Rotator_moves_sets_its_port_and_stops_short_on_cancel_and_halt()
    {
        await using var _Session = await DeviceTests.Connected("PST");
        // From the start, a two-port move ends at port 3.
        Assert.Equal(3, Last(Move(_Session, "RotatorMove:[2]", "RotatorMovementReport"), "RotatorStatusRead").GetProperty("port").GetDouble());
        // Setting port 7 puts the absolute position at 1200.
        Assert.Equal(1200, Ask(_Session, "RotatorSetPort:[7]", "RotatorStatusRead").GetProperty("absPosition").GetInt32());

        const string _Moving = "RotatorStatusRead:{\"rotatorStatus\":{\"status\":\"Moving\"";
        // From port 7, a move of -4 ports heads for port 3; the cancel must leave the rotator
        // between ports 4 and 6.
        var _Canceled = Move(_Session, "RotatorMove:[-4]", "RotatorMovementReport", _Moving, "RotatorRequestCancelMove");
        Assert.Contains("Canceled", Statuses(_Canceled, "RotatorMovementReport"));
        Assert.InRange(Last(_Canceled, "RotatorStatusRead").GetProperty("port").GetDouble(), 4, 6);

        var _Halted = Move(_Session, "RotatorMove:[3]", "RotatorMovementReport", _Moving, "RotatorRequestHaltMove");
        Assert.Equal(new[] { "HaltRequested", "Halted", "CompletedUnsuccessfully" }, Statuses(_Halted, "RotatorMovementReport").Skip(2));
        // After a halt the rotator reports Stationary.
        Assert.Equal("Stationary", Last(_Halted, "RotatorStatusRead").GetProperty("status").GetString());
    }

    [Fact]
    public async Task Cartridge_handler_moves_injectors_and_wheel_only_when_safe_or_forced_and_keeps_its_settings()
    {
        await using var _Session = await DeviceTests.Connected("ROCSI");
        const string _Report = "CartridgeHandlerMovementReport";
        // Shortcut for the handler's latest status among a move's messages.
        JsonElement Status(List<string> _Messages) => Last(_Messages, "CartridgeHandlerStatusRead");
        // The last argument forces the move; unforced moves are checked against the other injector
        // and the wheel.
        Assert.Equal(72, Status(Move(_Session, "CartridgeHandlerInjectorMove:[\"down\",\"stabilizer\",false]", _Report)).GetProperty("stabilizerInjectorHall").GetInt32());
        // With the stabilizer injector down, an unforced sample-injector move is refused: its hall
        // reading stays at 257 and the error names the stabilizer.
        var _Refused = Status(Move(_Session, "CartridgeHandlerInjectorMove:[\"down\",\"sample\",false]", _Report));
        Assert.Equal(257, _Refused.GetProperty("sampleInjectorHall").GetInt32());
        Assert.Contains("Stabilizer injector is down", _Refused.GetProperty("status_Errors")[0].GetString());
        // Forced, the same move goes through and the hall reading changes.
        Assert.Equal(62, Status(Move(_Session, "CartridgeHandlerInjectorMove:[\"down\",\"sample\",true]", _Report)).GetProperty("sampleInjectorHall").GetInt32());
        // The wheel also refuses an unforced load while an injector is down, and loads once
        // forced.
        Assert.Contains("an injector is down", Status(Move(_Session, "CartridgeHandlerLoad:[2,false]", _Report)).GetProperty("status_Errors")[0].GetString());
        Assert.Equal(3, Status(Move(_Session, "CartridgeHandlerLoad:[2,true]", _Report)).GetProperty("cartridge").GetInt32());

        // Bumping the wheel by 500 steps leaves its position unknown until it is calibrated.
        Assert.False(Status(Move(_Session, "CartridgeHandlerBumpMotor:[false,\"wheel\",500]", _Report)).GetProperty("positionKnown").GetBoolean());
        // Calibration returns to cartridge 1, adds the GW Calibrated message and also sends the
        // parameters, which are read from the same messages.
        var _Calibrated = Move(_Session, "CartridgeHandlerCalibrateWheel:[true]", _Report);
        Assert.Equal(1, Status(_Calibrated).GetProperty("cartridge").GetInt32());
        Assert.Contains("GW Calibrated", Status(_Calibrated).GetProperty("status_Messages").EnumerateArray().Select(_S => _S.GetString()));
        Assert.Equal(8, Last(_Calibrated, "CartridgeHandlerParametersRead").GetProperty("numberOfCartridges").GetInt32());

        Assert.Equal(10, Ask(_Session, "CartridgeHandlerSetLength:[10]", "CartridgeHandlerParametersRead").GetProperty("numberOfCartridges").GetInt32());
        Post(_Session, "CartridgeHandlerSetLoadedCartridge:[4]");
        // SetLoadedCartridge answers with a status rather than with parameters.
        Assert.Equal(4, Status(Until(_Session, "CartridgeHandlerStatusRead")).GetProperty("cartridge").GetInt32());
        Post(_Session, "CartridgeHandlerSetHallValue:[\"wheel\",\"disengaged\"]");
        // The first ParametersRead after the command is discarded, and the hall value is checked
        // on the next one.
        Until(_Session, "CartridgeHandlerParametersRead");
        Assert.Equal(68, Read(_Session, "CartridgeHandlerParametersRead").GetProperty("genevaWheelDisengagedHallValue").GetInt32());

        // Statuses sent during a move begin with elapsedSeconds, so that prefix triggers the stop
        // request.
        const string _Moving = "CartridgeHandlerStatusRead:{\"cartridgeHandlerStatus\":{\"elapsedSeconds\":";
        var _Canceled = Move(_Session, "CartridgeHandlerLoad:[4,true]", _Report, _Moving, "CartridgeHandlerRequestCancelMove");
        Assert.Equal(new[] { "CancelRequested", "Canceled", "CompletedUnsuccessfully" }, Statuses(_Canceled, _Report).Skip(2));
        // The cancel leaves the wheel somewhere from cartridge 4 to 7, with its position marked
        // unknown.
        Assert.InRange(Status(_Canceled).GetProperty("cartridge").GetInt32(), 4, 7);
        Assert.False(Status(_Canceled).GetProperty("positionKnown").GetBoolean());
        // While the position is unknown, an unforced load is refused.
        Assert.Contains("position unknown", Status(Move(_Session, "CartridgeHandlerLoad:[1,false]", _Report)).GetProperty("status_Errors")[0].GetString());
        var _Halted = Move(_Session, "CartridgeHandlerLoad:[4,true]", _Report, _Moving, "CartridgeHandlerRequestHaltMove");
        Assert.Equal(new[] { "HaltRequested", "Halted", "CompletedUnsuccessfully" }, Statuses(_Halted, _Report).Skip(2));
        // After a halt the Geneva wheel state reads STATIONARY.
        Assert.Equal("STATIONARY", Status(_Halted).GetProperty("genevaWheelState").GetString());
    }
}

/// <summary>Pumps, pressure sensor, fixative and antifouling, and the system flush, run by a client through the Host.</summary>
public class FluidicsTests
{
    /// <summary>
    /// Prefix of a pump 1 status whose status array begins with the text a caller appends, such as
    /// "Volume reached".
    /// </summary>
    static readonly string Done = "PumpStatusRead:{\"pumpStatus\":{\"pumpNumber\":1,\"status\":[\"";

    /// <summary>
    /// Posts a command and returns the inner object of the first pump 1 status that starts with
    /// end; earlier statuses are discarded.
    /// </summary>
    static JsonElement Pump(HostSession session, string message, string end)
    {
        Post(session, message);
        return Last(Until(session, Done + end), "PumpStatusRead");
    }

    [Fact]
    public async Task Pumps_pump_the_requested_volume_log_it_calibrate_and_stop_on_cancel()
    {
        await using var _Session = await DeviceTests.Connected("PPS");
        var _Flow = Ask(_Session, "ReadPumpValidValues:[1]", "PumpParamsRead").GetProperty("parameters").EnumerateArray().First(_P => _P.GetProperty("name").GetString() == "Flow Rate");
        Assert.Equal(150, _Flow.GetProperty("properties").GetProperty("maximumValue").GetDouble());

        Post(_Session, "PumpCommand_Polled:[1,\"forward\",10,150,5,60]");
        // Runs until pump 1 reports Volume reached; the statuses on the way must include Pumping
        // with Manual Forward.
        var _Run = Until(_Session, Done + "Volume reached");
        Assert.Contains(_Run, _M => _M.StartsWith(Done + "Pumping\",\"Manual Forward\"]"));
        Assert.Equal(10, Last(_Run, "PumpStatusRead").GetProperty("volume").GetDouble());
        // The flow meter count after the 10 mL run.
        Assert.Equal(11, Last(_Run, "PumpStatusRead").GetProperty("fmCount").GetDouble());
        // The manual pumping log comes back as CSV text in csV_Output.
        string _Log = Ask(_Session, "ReadManualPumpOperationLog", "ManualPumpingOperationLogRead").GetProperty("csV_Output").GetString()!;
        Assert.Contains("Volume (mL): 10, Flow Rate (mL / Min): 150", _Log);
        Assert.Contains("Volume reached, ", _Log);

        Assert.Equal(5, Pump(_Session, "PumpCommand:[1,\"reverse\",5,150,5,60]", "Volume reached").GetProperty("volume").GetDouble());
        Assert.Equal(5, Pump(_Session, "SuperPumpCommand_Polled:[1,5,150,5,60,0,0,0]", "Volume reached").GetProperty("volume").GetDouble());
        // The wear-in command names a log path on the card, and the file must then exist under the
        // card folder.
        Assert.Equal(5, Pump(_Session, "MicroPump_Wear_In:[\"/logs/wear_in.json\",0,150,5,5,60]", "Volume reached").GetProperty("volume").GetDouble());
        Assert.True(File.Exists(Path.Combine(_Session.CardFolder, "logs", "wear_in.json")));
        // The pump test ends with Test drive passed and an elapsed time of 3.
        Assert.Equal(3, Pump(_Session, "PumpTest_Polled:[1]", "Test drive passed").GetProperty("elapsedTime").GetDouble());
        Assert.Equal(5, Pump(_Session, "Volumetric_Calibration:[1,5]", "Volume reached").GetProperty("volume").GetDouble());

        // Flow meter calibration answers with the device definition; the Flow Meter feature's
        // extra data must hold 1100.
        var _Meter = Ask(_Session, "Flow_Meter_Set_Calibration:[11,10.0]", "DeviceDefinitionRead").GetProperty("features").EnumerateArray().First(_F => _F.GetProperty("name").GetString() == "Flow Meter");
        Assert.Contains(_Meter.GetProperty("parameterData").GetProperty("extraData").EnumerateArray(), _E => _E.GetProperty("value").GetDouble() == 1100);

        // A 1000 mL run at 100 mL/min, long enough to be cancelled part way.
        Post(_Session, "PumpCommand_Polled:[1,\"forward\",1000,100,5,600]");
        Until(_Session, Done + "Pumping");
        // Two Pumping statuses must arrive before the cancel, so some volume has been pumped.
        Until(_Session, Done + "Pumping");
        var _Stopped = Pump(_Session, "PumpCommand_Cancel:[1]", "Stopped by user");
        // Stopped part way: more than 0.1 mL and at most 100 mL.
        Assert.InRange(_Stopped.GetProperty("volume").GetDouble(), 0.1, 100);
        // The reported volume and the flow meter volume must agree within 0.6 mL.
        Assert.Equal(_Stopped.GetProperty("volume").GetDouble(), _Stopped.GetProperty("fmVolume").GetDouble(), 0.6);
    }

    [Fact]
    public async Task Available_fixative_and_the_pump_log_keep_a_decimal_point_under_a_comma_locale()
    {
        // The Host runs under a German locale, where the decimal separator is a comma.
        await using var _Session = await DeviceTests.Connected("RAS", "de_DE.UTF-8");
        Assert.Equal(321.5, Ask(_Session, "SetAvailableFixative:[321.5]", "FixativeStatusRead").GetProperty("fixativeAvailable").GetDouble());
        Pump(_Session, "PumpCommand_Polled:[1,\"forward\",10,150,5,60]", "Volume reached");
        string _Log = Ask(_Session, "ReadManualPumpOperationLog", "ManualPumpingOperationLogRead").GetProperty("csV_Output").GetString()!;
        // The log writes the 10 mL volume as 10.0, with a point.
        Assert.Contains(", 10.0, ", _Log);
    }

    [Fact]
    public async Task Pressure_sensor_polls_until_told_to_stop_and_applies_saved_and_default_calibrations()
    {
        await using var _Session = await DeviceTests.Connected("PPS");
        Post(_Session, "Pressure_Sensor_Polling_Loop");
        // Polling sends pressure status repeatedly; two are read to show that it keeps going.
        Until(_Session, "PressureStatusRead");
        Until(_Session, "PressureStatusRead");
        // Polling is stopped before the calibration is saved.
        Post(_Session, "ContinuePressureSensorPolling:[false]");
        Post(_Session, "Pressure_Sensor_Save_Calibration:[2.0,0.5]");
        // Saving a calibration answers with the device definition.
        Until(_Session, "DeviceDefinitionRead");
        var _Calibrated = Ask(_Session, "ReadPressureStatus", "PressureStatusRead");
        // With 2.0 and 0.5 saved, dpsi = 2 × mv × 0.01 + 0.5; a reading of 100 mV gives 2.5.
        Assert.Equal(2 * _Calibrated.GetProperty("mv").GetDouble() * 0.01 + 0.5, _Calibrated.GetProperty("dpsi").GetDouble(), 0.001);
        Post(_Session, "Pressure_Sensor_Apply_Default_Calibration");
        Until(_Session, "DeviceDefinitionRead");
        var _Default = Ask(_Session, "ReadPressureStatus", "PressureStatusRead");
        // The default calibration gives dpsi = mv × 0.01, so 100 mV gives 1.0.
        Assert.Equal(_Default.GetProperty("mv").GetDouble() * 0.01, _Default.GetProperty("dpsi").GetDouble(), 0.001);
    }

    [Fact]
    public async Task Fixative_and_antifouling_report_switch_and_keep_their_available_volumes()
    {
        await using var _Session = await DeviceTests.Connected("RAS");
        // A fresh RAS reports fixative Off, and activation switches it On.
        Assert.Equal("Off", Ask(_Session, "ReadFixativeStatus", "FixativeStatusRead").GetProperty("status").GetString());
        Assert.Equal("On", Ask(_Session, "ActivateFixative:[true]", "FixativeStatusRead").GetProperty("status").GetString());
        Assert.Equal(321.5, Ask(_Session, "SetAvailableFixative:[321.5]", "FixativeStatusRead").GetProperty("fixativeAvailable").GetDouble());
        // Antifouling starts with 250 available.
        Assert.Equal(250, Ask(_Session, "ReadAntifoulingStatus", "AntifoulingStatusRead").GetProperty("antifoulingAvailable").GetDouble());
        Assert.Equal(100, Ask(_Session, "SetAvailableAntifouling:[100]", "AntifoulingStatusRead").GetProperty("antifoulingAvailable").GetDouble());
        // The available fixative is kept on the card in config/fixative_parameters.json.
        Assert.Contains("321.5", File.ReadAllText(Path.Combine(_Session.CardFolder, "config", "fixative_parameters.json")));
    }

    [Fact]
    public async Task System_flush_runs_its_stages_to_complete_and_cancels()
    {
        await using var _Session = await DeviceTests.Connected("ROCSI");
        var _Flush = Move(_Session, "SystemFlush:[\"system_flush start p\"]", "SystemFlushReport");
        // Each status message is wrapped in a one-item list so Last can parse it; Distinct keeps
        // each stage once, in order of first appearance.
        var _Stages = _Flush.Where(_M => _M.StartsWith("SystemFlushStatusRead")).Select(_M => Last(new() { _M }, "SystemFlushStatusRead").GetProperty("status").GetString()).Distinct().ToList();
        Assert.Equal("Complete", _Stages.Last());
        Assert.Contains("Flushing port 1", _Stages);
        // The last message taken is the final flush report.
        Assert.EndsWith("CompletedSuccessfully\"}}", _Flush.Last());

        // The cancel is posted on the first flush status.
        var _Canceled = Move(_Session, "SystemFlush:[\"system_flush start p\"]", "SystemFlushReport", "SystemFlushStatusRead", "SystemFlushRequestCancel");
        Assert.Equal("Canceled", Last(_Canceled, "SystemFlushStatusRead").GetProperty("status").GetString());
        Assert.Contains(_Canceled, _M => _M.Contains("\"systemFlushStatus\":\"Canceled\""));
        Assert.EndsWith("CompletedUnsuccessfully\"}}", _Canceled.Last());
    }
}

/// <summary>Seabird 39, system status, diagnostics, trigger test and terminal, run by a client through the Host.</summary>
public class SensorTests
{
    [Fact]
    public async Task Seabird_offset_system_status_diagnostics_and_trigger_test_with_its_cancel()
    {
        await using var _Session = await DeviceTests.Connected("PPS");
        // Entries returns the description of each item in a status's entries array.
        Assert.Contains("Pressure (dbar)", Entries(_Session.Ask("ReadSeabird39:[\"manual\"]", "Seabird39Read").GetProperty("status")));
        // The static Ask goes one level down, so the offset answer wraps its number in a single
        // property.
        Assert.Equal(1.5, Ask(_Session, "SetSeabird39Offset:[1.5]", "Seabird39PressureOffsetRead").GetDouble());
        Assert.Equal(0, Ask(_Session, "ZeroSeabird39Offset", "Seabird39PressureOffsetRead").GetDouble());
        Assert.Equal(0, Ask(_Session, "ReadSeabird39Offset", "Seabird39PressureOffsetRead").GetDouble());
        Assert.Contains("Deployment Status", Entries(Ask(_Session, "ReadSystemStatus", "SystemStatusRead")));
        Assert.Contains("Leak Detect", Entries(Ask(_Session, "ReadDiagnostic", "DiagnosticRead")));

        // Prefix of a trigger status; the message text is appended to match a stage.
        const string _Trigger = "TriggerStatusRead:{\"status\":{\"message\":\"";
        Post(_Session, "TestTrigger");
        var _Received = Until(_Session, _Trigger + "Trigger received");
        // While waiting, the statuses carry timeLeft; the test ends with Trigger received and
        // state Success.
        Assert.Contains(_Received, _M => _M.StartsWith(_Trigger + "Waiting for trigger\",\"timeLeft\""));
        Assert.Contains("\"state\":\"Success\"", _Received.Last());
        // A second test is cancelled while it waits and ends with state Fail.
        Post(_Session, "TestTrigger");
        Until(_Session, _Trigger + "Waiting for trigger");
        Post(_Session, "CancelTriggerTest");
        Assert.Contains("\"state\":\"Fail\"", Until(_Session, _Trigger + "Trigger test canceled").Last());
    }

    [Fact]
    public async Task Seabird_offset_goes_to_and_from_the_instrument_with_a_decimal_point_under_a_comma_locale()
    {
        await using var _Session = await DeviceTests.Connected("PPS", "de_DE.UTF-8");
        Assert.Equal(1.5, Ask(_Session, "SetSeabird39Offset:[1.5]", "Seabird39PressureOffsetRead").GetDouble());
    }

    [Fact]
    public async Task A_trigger_test_ends_when_the_instrument_stops_answering()
    {
        await using var _Session = await DeviceTests.Connected("PPS");
        Post(_Session, "TestTrigger");
        Until(_Session, "TriggerStatusRead:{\"status\":{\"message\":\"Waiting for trigger");
        // The device path is deleted and the Device process stopped while the trigger test waits.
        File.Delete(_Session.DevicePath);   // unplugged: the port is gone
        _Session.Device!.Dispose();
        // The Host must answer getports within 120 s, which shows the trigger test ended when the
        // instrument stopped answering.
        Assert.StartsWith("getports:[", _Session.Send("getports", "getports:", 120000));
    }

    [Fact]
    public async Task Terminal_passes_what_is_typed_to_the_instrument_and_a_jammed_valve_move_times_out()
    {
        await using var _Session = await DeviceTests.Connected("PPS");
        Post(_Session, "TerminalStart");
        Until(_Session, "TerminalDataReceived");          // the prompt that answers the lone CR
        Post(_Session, "TerminalSend:[\"valve jam\\r\"]");
        string _Answer = "";
        // The reply can arrive in several pieces, so text is joined until it holds
        // "Command":"jam".
        while (!_Answer.Contains("\"Command\":\"jam\""))
            _Answer += Read(_Session, "TerminalDataReceived").GetString();
        // The terminal is stopped before the valve move.
        Post(_Session, "TerminalStop");

        var _Stalled = Move(_Session, "ValveMove:[1]", "ValveMovementReport");
        // After the jam, the one-port move ends CompletedUnsuccessfully straight after Started.
        Assert.Equal(new[] { "Starting", "Started", "CompletedUnsuccessfully" }, Statuses(_Stalled, "ValveMovementReport"));
        var _Valve = Last(_Stalled, "ValveStatusRead");
        // The valve still reports Moving, at absolute position 0.
        Assert.Equal("Moving", _Valve.GetProperty("status").GetString());
        Assert.Equal(0, _Valve.GetProperty("absPosition").GetInt32());
    }
}
