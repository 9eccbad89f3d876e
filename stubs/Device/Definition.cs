// Stand-in for the TalvoLia instrument (firmware), used to run the Host without hardware.
// Definition: the device configuration per instrument type (identity, boards, features and their parameter files),
// rendered as the Host's DeviceDefinitionInfo / EnabledSupportedInfo JSON (camelCase).
using System.Text.Json.Nodes;

namespace Device;

/// <summary>One property of a supported option: {"text","dataType","values":[{"text","value"}]} (values are strings).</summary>
sealed record Prop(string Text, string DataType, params (string Text, string Value)[] Values)
{
    public static Prop Ro(string text, double v) => new(text, "RO_FLOAT", ("Value", v.ToString("0.0##", Fmt.Inv)));
    public static Prop Rw(string text, double v, double min, double max) =>
        new(text, "RW_FLOAT", ("Value", v.ToString("0.0##", Fmt.Inv)), ("Minimum", min.ToString("0.0##", Fmt.Inv)), ("Maximum", max.ToString("0.0##", Fmt.Inv)));
    public static Prop Int(string text, int v, bool rw = false) => new(text, rw ? "RW_INT_8" : "RO_INT_8", ("Value", v.ToString(Fmt.Inv)));
    public static Prop Str(string text, string v) => new(text, "RO_STRING", ("Value", v));
}

sealed record Option(string Text, params Prop[] Values);

/// <summary>A device feature with its parameter file (EnabledSupportedInfo).</summary>
sealed class Feature(string name, params Option[] supported)
{
    public string Name { get; } = name;
    public string ParameterFile => $"/config/{Name.ToLowerInvariant().Replace(' ', '_')}_parameters.json";
    public List<Option> Supported { get; } = supported.ToList();
    public int EnabledIndex { get; set; }
    public List<(string Text, double Value)> ExtraData { get; } = new();
    public string Summary => Supported[EnabledIndex].Text;

    public Feature Extra(string text, double value) { ExtraData.Add((text, value)); return this; }
    public double GetExtra(string text, double fallback = 0) => ExtraData.FirstOrDefault(e => e.Text == text) is var e && e.Text != null ? e.Value : fallback;
    public void SetExtra(string text, double value)
    {
        int i = ExtraData.FindIndex(e => e.Text == text);
        if (i >= 0) ExtraData[i] = (text, value); else ExtraData.Add((text, value));
    }

    public JsonObject DefinitionEntry() => new() { ["name"] = Name, ["parameterFile"] = ParameterFile, ["parameterSummary"] = Summary };

    public JsonObject ParameterJson() => new()
    {
        ["enabledIndex"] = EnabledIndex,
        ["supported"] = new JsonArray(Supported.Select((o, i) => (JsonNode)new JsonObject
        {
            ["text"] = o.Text,
            ["index"] = i,
            ["values"] = new JsonArray(o.Values.Select(p => (JsonNode)new JsonObject
            {
                ["text"] = p.Text,
                ["dataType"] = p.DataType,
                ["values"] = new JsonArray(p.Values.Select(v => (JsonNode)new JsonObject { ["text"] = v.Text, ["value"] = v.Value }).ToArray())
            }).ToArray())
        }).ToArray()),
        ["extraData"] = new JsonArray(ExtraData.Select(e => (JsonNode)new JsonObject { ["text"] = e.Text, ["value"] = e.Value }).ToArray())
    };
}

/// <summary>The device's own configuration (what the firmware keeps and serializes to /config on the card).</summary>
sealed class DeviceConfig
{
    public const string DefinitionFile = "/config/device_definition.json";
    public static readonly string[] Types = { "PPS", "RAS", "SUPR", "ROCSI", "PST", "WTS-LV" };

    public string Acronym, Name, SerialNumber, CoreVersion = "2.5.1", SupervisorVersion = "1.2.3";
    public string ConnectionType = "USB", ConnectorBoard = "B", ProcessorBoard = "C", DriverBoard = "A";
    public bool Released = true;
    public int Pumps, ValvePorts, SelectorPorts, RotatorPorts, Cartridges;   // 0 = the type has no such mechanism
    public List<Feature> Features = new();

    /// <summary>"X.Y" of the core firmware version, as the definition reports it.</summary>
    public string Firmware => string.Join('.', CoreVersion.Split('.').Take(2));
    /// <summary>The third part of the core firmware version.</summary>
    public string Revision => CoreVersion.Split('.')[2];
    public Feature Feature(string name) => Features.FirstOrDefault(f => f.Name == name);

    public JsonObject DefinitionJson() => new()
    {
        ["connectionType"] = ConnectionType,
        ["connectorBoardRevision"] = ConnectorBoard,
        ["processorBoardRevision"] = ProcessorBoard,
        ["driverBoardRevision"] = DriverBoard,
        ["deviceId"] = new JsonObject
        {
            ["name"] = Name, ["acronym"] = Acronym, ["serialNumber"] = SerialNumber, ["firmware"] = Firmware,
            ["supervisorFirmware"] = SupervisorVersion, ["revision"] = Revision, ["released"] = Released
        },
        ["features"] = new JsonArray(Features.Select(f => (JsonNode)f.DefinitionEntry()).ToArray())
    };

    /// <summary>Takes over what the card's definition file keeps across runs (serial number), if it is for this type.</summary>
    public void LoadFrom(string definitionJson)
    {
        try
        {
            var id = JsonNode.Parse(definitionJson)?["deviceId"];
            if ((string)id?["acronym"] == Acronym && id["serialNumber"] is JsonValue sn) SerialNumber = (string)sn;
        }
        catch (Exception) { }
    }

    public static string Normalize(string type) => Types.FirstOrDefault(t => string.Equals(t, type, StringComparison.OrdinalIgnoreCase));

    public static DeviceConfig ForType(string type)
    {
        var c = new DeviceConfig { Acronym = type, SerialNumber = $"{type}-0001" };
        var f = c.Features;
        switch (type)
        {
            case "PPS":
                c.Name = "Phytoplankton Sampler"; c.Pumps = 1; c.ValvePorts = 25;
                f.Add(Pump()); f.Add(Valve(c.ValvePorts)); f.Add(Pressure()); f.Add(FlowMeter()); f.Add(Fixative("Fixative"));
                break;
            case "RAS":
                c.Name = "Remote Access Sampler"; c.Pumps = 1; c.ValvePorts = 49;
                f.Add(Pump()); f.Add(Valve(c.ValvePorts)); f.Add(Pressure()); f.Add(FlowMeter()); f.Add(Fixative("Fixative")); f.Add(Antifouling());
                break;
            case "SUPR":
                c.Name = "Suspended Particulate Rosette Sampler"; c.Pumps = 1; c.ValvePorts = 25; c.SelectorPorts = 2;
                f.Add(Pump()); f.Add(Valve(c.ValvePorts, "Multi-Port Valve")); f.Add(new Feature("Selector Valve", new Option("Fixative / Water", Prop.Int("Ports", 2))));
                f.Add(Pressure()); f.Add(FlowMeter()); f.Add(Fixative("Fixative"));
                break;
            case "ROCSI":
                c.Name = "Robotic Cartridge Sampling Instrument"; c.Pumps = 2; c.Cartridges = 8;
                f.Add(Pump()); f.Add(new Feature("Cartridge Handler", new Option("8 Cartridge Wheel", Prop.Int("Cartridges", 8)))
                    .Extra("Sample Engaged Hall", 62).Extra("Stabilizer Engaged Hall", 72).Extra("Wheel Engaged Hall", 68));
                f.Add(Pressure()); f.Add(FlowMeter()); f.Add(Fixative("Stabilizer")); f.Add(Antifouling());
                break;
            case "PST":
                c.Name = "Sediment Trap"; c.RotatorPorts = 21;
                f.Add(new Feature("Rotator", new Option("21 Bottle Carousel", Prop.Int("Ports", 21))).Extra("Steps Per Port", 200));
                f.Add(new Feature("Tilt Sensor", new Option("2-Axis", Prop.Ro("Range (deg)", 45))));
                break;
            case "WTS-LV":
                c.Name = "Large Volume Water Transfer System"; c.Pumps = 1;
                f.Add(new Feature("Pump", new Option("Large Volume Pump", Prop.Ro("Max Flow Rate", 30000), Prop.Ro("Min Flow Rate", 1000), Prop.Str("Units", "mL/min"))).Extra("Calibration A", 1.0).Extra("Calibration B", 0.0));
                f.Add(Pressure()); f.Add(FlowMeter());
                break;
            default: throw new ArgumentException($"unknown type {type}");
        }
        return c;
    }

    static Feature Pump() => new Feature("Pump",
            new Option("Micro Pump", Prop.Ro("Max Flow Rate", 150), Prop.Ro("Min Flow Rate", 5), Prop.Str("Units", "mL/min")),
            new Option("Gear Pump", Prop.Ro("Max Flow Rate", 500), Prop.Ro("Min Flow Rate", 20), Prop.Str("Units", "mL/min")))
        .Extra("Calibration A", 1.0).Extra("Calibration B", 0.0);
    static Feature Valve(int ports, string name = "Valve") =>
        new Feature(name, new Option($"{ports} Port Rotary Valve", Prop.Int("Ports", ports), Prop.Int("Flush Port", 1))).Extra("Steps Per Port", 200);
    static Feature Pressure() =>
        new Feature("Pressure Sensor", new Option("Differential 50 PSI", Prop.Ro("Range (PSI)", 50))).Extra("Calibration A", 1.0).Extra("Calibration B", 0.0);
    static Feature FlowMeter() =>
        new Feature("Flow Meter", new Option("Turbine Flow Meter", Prop.Rw("Counts Per Liter", 1000, 100, 10000))).Extra("Counts Per Liter", 1000);
    static Feature Fixative(string name) =>
        new Feature(name, new Option($"{name} Bag", Prop.Rw("Capacity (mL)", 500, 0, 1000))).Extra("Available Volume (mL)", 500);
    static Feature Antifouling() =>
        new Feature("Antifouling", new Option("Antifouling Reservoir", Prop.Rw("Capacity (mL)", 250, 0, 500))).Extra("Available Volume (mL)", 250);
}
