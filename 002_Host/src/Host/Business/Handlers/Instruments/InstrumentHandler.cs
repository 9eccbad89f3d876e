using Business.Repos.DomainModels;
using Common.Config;
using Common.Constants;
using Common.Enums;
using Common.PodConfig;
using Host.DomainModels;
using Services.SignalrEventHub;
using Telemetry;
using static Business.Repos.Enums.SystemFlowEnums;
using static Common.Constants.HubAlerts;
using static Host.AlertContext;
using static Host.DomainModels.TelemetryLoggingModels;

namespace Host;

public partial class InstrumentHandler
{
    public enum ValveMoveResult
    {
        Moving,
        Canceled,
        Halted,
        Success
    }

    public enum SelectorValveMoveResult
    {
        Moving,
        Canceled,
        Halted,
        Success
    }

    public enum CartridgeHandlerMoveResult
    {
        Moving,
        Canceled,
        Halted,
        Success
    }

    public enum SystemFlushResult
    {
        Flushing,
        Canceled,
        Halted,
        Success
    }
}
