/*
 * Stand-in CSTA hub: monitoring joins the caller to its device's group, and a call sends that
 * group the Delivered, Established and ConnectionCleared events the client library handles.
 */
using Microsoft.AspNetCore.SignalR;
using Ralneren.Csta.Standard.Events;
using Ralneren.Csta.Standard.Requests;
using Ralneren.Csta.Standard.Shared;
using Ralneren.Csta.Standard.Shared.PrivateData;

namespace UniConnect.StubServer;

public sealed class CstaHub : Hub
{
    public async Task MonitorStart(MonitorStartRequest request)
    {
        var device = request.MonitorObject.DeviceObject;
        if (string.IsNullOrEmpty(device) || !device.All(char.IsAsciiDigit))
            throw new HubException($"Device '{device}' cannot be monitored.");

        await Groups.AddToGroupAsync(Context.ConnectionId, device);
        await Clients.Caller.SendAsync("MonitorStarted",
            new MonitorStartedEvent { MonitoredConnection = new ConnectionId { DeviceId = device } });
    }

    public Task MakeCall(MakeCallRequest request)
    {
        if (string.IsNullOrEmpty(request.CalledDirectoryNumber))
            throw new HubException("No number to call.");

        return SendCallAsync(Clients.Group(request.CallingDevice), request.CallingDevice,
            request.CallingDevice, request.CalledDirectoryNumber, null);
    }

    /// <summary>Sends one call's events, as seen from <paramref name="device"/>, to its monitors.</summary>
    public static async Task SendCallAsync(IClientProxy monitors, string device, string calling, string called,
        Dictionary<string, string>? userInputs)
    {
        var linkage = new CallLinkageData { GlobalCallData = new GlobalCallData { GlobalCallLinkageId = Guid.NewGuid().ToString() } };
        DeviceIdentifierInfo Device(string id) => new() { DeviceIdentifier = id };

        await monitors.SendAsync("Delivered", new DeliveredEvent
        {
            CallLinkageData = linkage,
            Connection = new ConnectionId { DeviceId = device },
            CallingDevice = Device(calling),
            CalledDevice = Device(called),
            NetworkCalledDevice = Device(called),
            PrivateData = userInputs is null ? null : new EventPrivateData
            {
                UserInputs = userInputs.Select(x => new CstaStringKeyValuePair { Key = x.Key, Value = x.Value }).ToArray()
            }
        });
        await monitors.SendAsync("Established", new EstablishedEvent
        {
            CallLinkageData = linkage,
            EstablishedConnection = new ConnectionId { DeviceId = device },
            CallingDevice = Device(calling),
            CalledDevice = Device(called),
            NetworkCalledDevice = Device(called)
        });
        await monitors.SendAsync("ConnectionCleared", new ConnectionClearedEvent { CallLinkageData = linkage });
    }
}
