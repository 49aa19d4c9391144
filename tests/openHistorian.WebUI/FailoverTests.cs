/*
 * Exercises failover on two levels: the Failover HTTP endpoints of the shared host, whose node is
 * Alpha with priority 1 and no peers, and FailoverModule's static PeerTable, Decide, Start and
 * CurrentState directly. PeerTable is process-wide and the host's node reads it too. Each test
 * therefore ends by clearing it, restarting or re-deciding, which leaves Alpha alone and active
 * for the other WebHost tests.
 */
using System.Net;
using System.Net.Sockets;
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
        // A wrong secret is refused outright. A request without a Name is rejected as bad even
        // with the right secret.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Send(HttpMethod.Post, "api/Failover/Register", new { Name = "Beta", ClusterSecret = "wrong", Priority = 5 })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await host.Send(HttpMethod.Post, "api/Failover/Register", new { ClusterSecret = "s3cret", Priority = 5 })).StatusCode);

        // Registering answers with the responding node's own entry, here the fixture's Alpha.
        JsonElement self = await host.Json(await host.Send(HttpMethod.Post, "api/Failover/Register", new { Name = "Beta", ClusterSecret = "s3cret", Priority = 5 }));
        Assert.Equal("Alpha", self.GetProperty("Name").GetString());
        // After Beta announces itself active, the node list reports Beta, not Alpha, as the single
        // active node.
        await host.Json(await host.Send(HttpMethod.Post, "api/Failover/Active", new { Name = "Beta", ClusterSecret = "s3cret", Priority = 5 }));

        JsonElement nodes = await host.Json(await host.Client.GetAsync("api/FailoverNode/GetAllNodes"));
        Assert.Equal(["Alpha", "Beta"], nodes.EnumerateArray().Select(node => node.GetProperty("Name").GetString()).Order());
        Assert.Equal("Beta", Assert.Single(nodes.EnumerateArray(), node => node.GetProperty("State").GetString() == "Active").GetProperty("Name").GetString());

        // A re-check too takes the cluster's secret.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Send(HttpMethod.Post, "api/Failover/ReCheck", new { ClusterSecret = "wrong" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await host.Send(HttpMethod.Post, "api/Failover/ReCheck", new { ClusterSecret = "s3cret" })).StatusCode);

        // This puts Alpha back as the only and active node.
        PeerTable.Clear();
        Decide(DateTime.UtcNow);
    }

    [Fact]
    public void DecisionGoesToTheLiveNodeOfHighestPriority()
    {
        DateTime now = DateTime.UtcNow;
        PeerTable.Clear();
        // With no peers, the node is its own best candidate.
        Assert.Equal(NodeState.Active, Decide(now));

        PeerTable["Beta"] = new PeerEntry { Name = "Beta", Priority = 2, LastCheckIn = now, State = NodeState.Standby };
        // Beta's priority 2 outranks this node's 1, so a higher number wins.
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

    [Fact]
    public async Task APeerThatStopsAnsweringStaysLiveUntilItsCheckInTimesOut()
    {
        // Binding to port 0 and stopping at once yields a local URL where nothing listens, so
        // every call to the peer fails.
        TcpListener closed = new(IPAddress.Loopback, 0);
        closed.Start();
        string url = $"http://127.0.0.1:{((IPEndPoint)closed.LocalEndpoint).Port}";
        closed.Stop();

        using CancellationTokenSource checks = new();
        // The node checks its peers every 100 ms and drops one after 2 s without a check-in.
        Task checking = Start("Alpha", 1, "s3cret", [url], TimeSpan.FromMilliseconds(100), TimeSpan.FromSeconds(2), checks.Token);
        // Beta is seeded as having just checked in, at priority 2.
        PeerTable["Beta"] = new PeerEntry { Name = "Beta", Priority = 2, URL = url, LastCheckIn = DateTime.UtcNow, State = NodeState.Active };

        try
        {
            // Its calls fail, but it checked in within the timeout: it stays active and this node stands by.
            await Task.Delay(1000);
            Assert.Equal(NodeState.Active, PeerTable["Beta"].State);
            Assert.Equal(NodeState.Standby, CurrentState);

            // Silent longer than the timeout: offline, and this node takes over.
            await Task.Delay(2000);
            Assert.Equal(NodeState.Offline, PeerTable["Beta"].State);
            Assert.Equal(NodeState.Active, CurrentState);
        }
        finally
        {
            // The fixture's node again, without peers (a cancelled token: no second loop).
            checks.Cancel();
            // ContinueWith waits for the loop to end without rethrowing its cancellation.
            await checking.ContinueWith(_ => { });
            // These are the fixture's configured values: priority 1, a 600 s interval and a 10 s
            // timeout.
            Start("Alpha", 1, "s3cret", [], TimeSpan.FromSeconds(600), TimeSpan.FromSeconds(10), checks.Token);
            Decide(DateTime.UtcNow);
        }
    }
}
