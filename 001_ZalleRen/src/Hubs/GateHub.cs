/*
 * SignalR hub that logs each client's connection ID when it connects and disconnects, and defines
 * no methods clients can call.
 */
using Microsoft.AspNetCore.SignalR;

namespace ZalleRen.Hubs;

public sealed class GateHub : Hub
{
    private readonly ILogger<GateHub> _logger;
    public GateHub(ILogger<GateHub> logger) => _logger = logger;

    public override Task OnConnectedAsync()
    {
        _logger.LogInformation("Client connected: {ConnectionId}", Context.ConnectionId);
        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        _logger.LogInformation("Client disconnected: {ConnectionId}", Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }
}
