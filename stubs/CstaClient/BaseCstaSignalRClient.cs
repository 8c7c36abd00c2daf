/*
 * Stand-in for the connection part of the maker's CSTA SignalR client library, which no registry
 * serves. It runs over the real SignalR client: hub messages named after the CSTA events are
 * handed to the virtual event methods, and requests are invoked as hub methods of the same name.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Ralneren.Csta.Standard.Events;
using Ralneren.Csta.Standard.Requests;

namespace Ralneren.Csta.SignalR.Client;

public interface ISignalRHubConnectionFactory
{
    HubConnection CreateConnection(Func<Task<string>> accessTokenProvider);
}

public abstract class BaseCstaSignalRClient : IAsyncDisposable
{
    /// <summary>Pauses between the connection attempts of one ConnectWithRetryAsync call.</summary>
    private static readonly TimeSpan[] RetryDelays = [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(5)];

    private readonly ISignalRHubConnectionFactory _connectionFactory;
    private HubConnection? _connection;

    protected BaseCstaSignalRClient(ISignalRHubConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public virtual Task OnClosed(Exception? exception) => Task.CompletedTask;
    public virtual Task OnReconnected(string? connectionId) => Task.CompletedTask;
    public virtual Task OnReconnecting(Exception? exception) => Task.CompletedTask;
    public virtual Task ConnectionCleared(ConnectionClearedEvent message) => Task.CompletedTask;
    public virtual Task Delivered(DeliveredEvent message) => Task.CompletedTask;
    public virtual Task Established(EstablishedEvent message) => Task.CompletedTask;
    public virtual Task MonitorStarted(MonitorStartedEvent message) => Task.CompletedTask;

    /// <summary>
    /// Starts the hub connection, trying again after each delay in RetryDelays. Returns true once
    /// connected (at once when already connected), false when every attempt failed or the token
    /// was cancelled.
    /// </summary>
    public async Task<bool> ConnectWithRetryAsync(Func<Task<string>> accessTokenProvider, CancellationToken cancellationToken = default)
    {
        var connection = _connection ??= CreateConnection(accessTokenProvider);
        for (var attempt = 0; ; attempt++)
        {
            if (connection.State == HubConnectionState.Connected)
                return true;
            try
            {
                if (connection.State == HubConnectionState.Disconnected)
                    await connection.StartAsync(cancellationToken);
                return connection.State == HubConnectionState.Connected;
            }
            catch (Exception) when (attempt < RetryDelays.Length && !cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(RetryDelays[attempt], cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    protected Task MakeCall(MakeCallRequest request) => Invoke(nameof(MakeCall), request);

    protected Task MonitorStart(MonitorStartRequest request) => Invoke(nameof(MonitorStart), request);

    /// <summary>
    /// Stops and drops the connection without raising OnClosed; the next ConnectWithRetryAsync
    /// builds a new one.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        var connection = _connection;
        _connection = null;
        if (connection is not null)
        {
            connection.Closed -= OnClosed;
            await connection.DisposeAsync();
        }
    }

    private Task Invoke(string method, object request)
    {
        var connection = _connection;
        if (connection is null || connection.State != HubConnectionState.Connected)
            throw new InvalidOperationException("The CSTA hub connection is not open.");
        return connection.InvokeAsync(method, request);
    }

    private HubConnection CreateConnection(Func<Task<string>> accessTokenProvider)
    {
        var connection = _connectionFactory.CreateConnection(accessTokenProvider);
        connection.Closed += OnClosed;
        connection.Reconnecting += OnReconnecting;
        connection.Reconnected += OnReconnected;
        connection.On<ConnectionClearedEvent>(nameof(ConnectionCleared), ConnectionCleared);
        connection.On<DeliveredEvent>(nameof(Delivered), Delivered);
        connection.On<EstablishedEvent>(nameof(Established), Established);
        connection.On<MonitorStartedEvent>(nameof(MonitorStarted), MonitorStarted);
        return connection;
    }
}
