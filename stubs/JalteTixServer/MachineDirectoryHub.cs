// Stand-in for the program's server (not ours): the /machineDirectoryHub change feed.
using Microsoft.AspNetCore.SignalR;

namespace JalteTixServer;

/// <summary>Joins each signed-in connection to its company's group; the server only sends MachineDirectoryChanged.</summary>
public sealed class MachineDirectoryHub(Store store) : Hub
{
    public override async Task OnConnectedAsync()
    {
        if (Context.GetHttpContext() is not { } http || store.Authenticate(http) is not { } user)
        {
            Context.Abort();
            return;
        }

        await Groups.AddToGroupAsync(Context.ConnectionId, Store.CompanyGroup(user.CompanyId));
    }
}
