using System.Net;
using System.Text.Json;
using openHistorian.Utility;
using static openHistorian.Utility.FailoverModule;

namespace Tests.WebUI;

[Collection("WebHost")]
public class FailoverTests(WebHostFixture host)
{
    [Fact]
    public async Task PeersRegisterAndOneNodeIsActive()
    {
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Send(HttpMethod.Post, "api/Failover/Register", new { Name = "Beta", ClusterSecret = "wrong", Priority = 5 })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await host.Send(HttpMethod.Post, "api/Failover/Register", new { ClusterSecret = "s3cret", Priority = 5 })).StatusCode);

        JsonElement self = await host.Json(await host.Send(HttpMethod.Post, "api/Failover/Register", new { Name = "Beta", ClusterSecret = "s3cret", Priority = 5 }));
        Assert.Equal("Alpha", self.GetProperty("Name").GetString());
        await host.Json(await host.Send(HttpMethod.Post, "api/Failover/Active", new { Name = "Beta", ClusterSecret = "s3cret", Priority = 5 }));

        JsonElement nodes = await host.Json(await host.Client.GetAsync("api/FailoverNode/GetAllNodes"));
        Assert.Equal(["Alpha", "Beta"], nodes.EnumerateArray().Select(node => node.GetProperty("Name").GetString()).Order());
        Assert.Equal("Beta", Assert.Single(nodes.EnumerateArray(), node => node.GetProperty("State").GetString() == "Active").GetProperty("Name").GetString());

        PeerTable.Clear();
        Decide(DateTime.UtcNow);
    }

    [Fact]
    public void DecisionGoesToTheLiveNodeOfHighestPriority()
    {
        DateTime now = DateTime.UtcNow;
        PeerTable.Clear();
        Assert.Equal(NodeState.Active, Decide(now));

        PeerTable["Beta"] = new PeerEntry { Name = "Beta", Priority = 2, LastCheckIn = now, State = NodeState.Standby };
        Assert.Equal(NodeState.Standby, Decide(now));

        // Silent beyond the timeout: offline, and no longer outranks.
        Assert.Equal(NodeState.Active, Decide(now + CheckInTimeout + TimeSpan.FromSeconds(1)));
        Assert.Equal(NodeState.Offline, PeerTable["Beta"].State);

        // Same priority: the lower name wins ("Alpha" over "Beta", "Aaron" over "Alpha").
        PeerTable["Beta"] = new PeerEntry { Name = "Beta", Priority = SystemPriority, LastCheckIn = now };
        Assert.Equal(NodeState.Active, Decide(now));
        PeerTable["Aaron"] = new PeerEntry { Name = "Aaron", Priority = SystemPriority, LastCheckIn = now };
        Assert.Equal(NodeState.Standby, Decide(now));

        PeerTable.Clear();
        Decide(now);
    }
}
