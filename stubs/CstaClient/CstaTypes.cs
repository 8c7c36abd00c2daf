/*
 * Stand-in for the CSTA message types of the maker's client library, which no registry serves.
 * It holds only the members that Uni-Connect reads and writes; the stand-in server sends and
 * receives the same types as JSON.
 */
using Ralneren.Csta.Standard.Shared;
using Ralneren.Csta.Standard.Shared.PrivateData;

namespace Ralneren.Csta.Standard.Shared
{
    public sealed class CstaStringKeyValuePair
    {
        public string Key { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
    }

    public sealed class GlobalCallData
    {
        public string? GlobalCallLinkageId { get; set; }
    }

    public sealed class CallLinkageData
    {
        public GlobalCallData? GlobalCallData { get; set; }
    }

    public sealed class ConnectionId
    {
        public string DeviceId { get; set; } = string.Empty;
    }

    public sealed class DeviceIdentifierInfo
    {
        public string DeviceIdentifier { get; set; } = string.Empty;
    }

    public sealed class MonitorObject
    {
        public string DeviceObject { get; set; } = string.Empty;
    }
}

namespace Ralneren.Csta.Standard.Shared.PrivateData
{
    public sealed class RequestResponsePrivateData
    {
        public string? RequestId { get; set; }
    }

    public sealed class EventPrivateData
    {
        public CstaStringKeyValuePair[]? UserInputs { get; set; }
        public string? CstaCallRequestType { get; set; }
    }
}

namespace Ralneren.Csta.Standard.Requests
{
    public sealed class MakeCallRequest
    {
        public string CallingDevice { get; set; } = string.Empty;
        public string CalledDirectoryNumber { get; set; } = string.Empty;
        public RequestResponsePrivateData? PrivateData { get; set; }
    }

    public sealed class MonitorStartRequest
    {
        public MonitorObject MonitorObject { get; set; } = new();
        public RequestResponsePrivateData? PrivateData { get; set; }
    }
}

namespace Ralneren.Csta.Standard.Events
{
    /// <summary>Members shared by the call events of one call leg.</summary>
    public abstract class CallEvent
    {
        public CallLinkageData? CallLinkageData { get; set; }
        public DeviceIdentifierInfo CallingDevice { get; set; } = new();
        public DeviceIdentifierInfo CalledDevice { get; set; } = new();
        public DeviceIdentifierInfo NetworkCalledDevice { get; set; } = new();
        public DeviceIdentifierInfo? LastRedirectionDevice { get; set; }
        public EventPrivateData? PrivateData { get; set; }
    }

    public sealed class DeliveredEvent : CallEvent
    {
        public ConnectionId Connection { get; set; } = new();
    }

    public sealed class EstablishedEvent : CallEvent
    {
        public ConnectionId EstablishedConnection { get; set; } = new();
    }

    public sealed class ConnectionClearedEvent
    {
        public CallLinkageData CallLinkageData { get; set; } = new();
    }

    public sealed class MonitorStartedEvent
    {
        public ConnectionId MonitoredConnection { get; set; } = new();
    }
}
