using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Gemstone.Diagnostics;

namespace openHistorian.Utility;

/// <summary>
/// Decides which one of several nodes of a cluster is active. Each node knows its name, priority, the cluster's
/// secret and its peers' URLs; it registers with its peers over HTTP at every check and answers their calls
/// (<c>api/Failover/Register</c>, <c>Check</c>, <c>Active</c>). Among the nodes that checked in within the timeout,
/// the one of highest priority (then lowest name) is active and tells its peers so.
/// </summary>
public static class FailoverModule
{
    /// <summary>States of a node.</summary>
    [JsonConverter(typeof(JsonStringEnumConverter<NodeState>))]
    public enum NodeState
    {
        Standby,
        Active,
        Offline
    }

    /// <summary>A peer node as last heard of.</summary>
    public class PeerEntry
    {
        public string Name { get; set; } = "";

        public int Priority { get; set; }

        public string? URL { get; set; }

        public DateTime LastCheckIn { get; set; }

        public DateTime LastActive { get; set; }

        public NodeState State { get; set; }
    }

    public class RegisterRequest
    {
        public string Name { get; set; } = "";

        public string ClusterSecret { get; set; } = "";

        public int Priority { get; set; }
    }

    /// <summary>A node's answer: its name, priority and state.</summary>
    public class RegisterResponse
    {
        public string Name { get; set; } = "";

        public int Priority { get; set; }

        public NodeState State { get; set; }
    }

    public class CheckRequest
    {
        public string ClusterSecret { get; set; } = "";
    }

    public class CheckResponse : RegisterResponse;

    public class ActiveRequest : RegisterRequest;

    public class ActiveResponse : RegisterResponse;

    private static readonly object s_stateLock = new();
    private static readonly SemaphoreSlim s_recheck = new(0);
    private static readonly HttpClient s_httpClient = new() { Timeout = TimeSpan.FromSeconds(2) };
    private static string[] s_peerURLs = [];
    private static TimeSpan s_checkInterval = TimeSpan.FromSeconds(2);

    /// <summary>Gets the nodes heard of, by name.</summary>
    public static ConcurrentDictionary<string, PeerEntry> PeerTable { get; } = new(StringComparer.OrdinalIgnoreCase);

    public static string? ClusterSecret { get; private set; }

    public static string SystemName { get; private set; } = "";

    public static int SystemPriority { get; private set; }

    public static NodeState CurrentState { get; private set; } = NodeState.Standby;

    /// <summary>Gets the time after which a peer that has not checked in counts as offline.</summary>
    public static TimeSpan CheckInTimeout { get; private set; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Starts the checks of this node, which run until <paramref name="cancellationToken"/> is cancelled.
    /// </summary>
    public static Task Start(string systemName, int priority, string? clusterSecret, IEnumerable<string> peerURLs, TimeSpan checkInterval, TimeSpan checkInTimeout, CancellationToken cancellationToken)
    {
        SystemName = systemName;
        SystemPriority = priority;
        ClusterSecret = clusterSecret;
        s_peerURLs = peerURLs.Select(url => url.Trim().TrimEnd('/')).Where(url => url.Length > 0).ToArray();
        s_checkInterval = checkInterval;
        CheckInTimeout = checkInTimeout;
        CurrentState = NodeState.Standby;
        PeerTable.Clear();

        return Task.Run(() => RunAsync(cancellationToken), CancellationToken.None);
    }

    /// <summary>Has the node check its peers and decide again now.</summary>
    public static void TriggerReCheck() => s_recheck.Release();

    /// <summary>Records a peer's check-in; answers with this node's state.</summary>
    public static RegisterResponse HandleIncomingRegister(string name, int priority)
    {
        CheckIn(name, priority, null);
        return Respond<RegisterResponse>();
    }

    /// <summary>Answers with this node's state.</summary>
    public static CheckResponse HandleIncomingCheck() => Respond<CheckResponse>();

    /// <summary>
    /// Records that a peer went active; this node steps down to standby when the peer outranks it.
    /// </summary>
    public static ActiveResponse HandleIncomingActive(string name, int priority)
    {
        lock (s_stateLock)
        {
            CheckIn(name, priority, NodeState.Active);

            if (CurrentState == NodeState.Active && Outranks(priority, name, SystemPriority, SystemName))
                SetState(NodeState.Standby);
        }

        return Respond<ActiveResponse>();
    }

    /// <summary>
    /// Decides whether this node is active: it is when no live peer outranks it. A peer is live when it checked in
    /// within <see cref="CheckInTimeout"/> of <paramref name="now"/>; the others are marked offline.
    /// </summary>
    /// <returns>The state this node takes.</returns>
    public static NodeState Decide(DateTime now)
    {
        lock (s_stateLock)
        {
            foreach (PeerEntry peer in PeerTable.Values.Where(peer => now - peer.LastCheckIn > CheckInTimeout))
                peer.State = NodeState.Offline;

            bool outranked = PeerTable.Values.Any(peer => peer.State != NodeState.Offline && Outranks(peer.Priority, peer.Name, SystemPriority, SystemName));
            SetState(outranked ? NodeState.Standby : NodeState.Active);
            return CurrentState;
        }
    }

    // Higher priority first, then the lower name.
    private static bool Outranks(int priority, string name, int otherPriority, string otherName) =>
        priority != otherPriority ? priority > otherPriority : string.Compare(name, otherName, StringComparison.OrdinalIgnoreCase) < 0;

    private static async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            await Task.WhenAll(s_peerURLs.Select(url => RegisterWithPeerAsync(url, cancellationToken))).ConfigureAwait(false);
            NodeState previous = CurrentState;

            if (Decide(DateTime.UtcNow) == NodeState.Active && previous != NodeState.Active)
                await Task.WhenAll(PeerTable.Values.Where(peer => peer.URL is not null && peer.State != NodeState.Offline).Select(peer => AnnounceActiveAsync(peer.URL!, cancellationToken))).ConfigureAwait(false);

            try
            {
                await s_recheck.WaitAsync(s_checkInterval, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private static async Task RegisterWithPeerAsync(string url, CancellationToken cancellationToken)
    {
        try
        {
            RegisterRequest request = new() { Name = SystemName, ClusterSecret = ClusterSecret ?? "", Priority = SystemPriority };
            using HttpResponseMessage response = await s_httpClient.PostAsJsonAsync($"{url}/api/Failover/Register", request, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            RegisterResponse? peer = await response.Content.ReadFromJsonAsync<RegisterResponse>(cancellationToken).ConfigureAwait(false);

            if (peer is not null)
                CheckIn(peer.Name, peer.Priority, peer.State, url);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // A peer that does not answer goes offline once it has been silent for CheckInTimeout (see Decide).
            Logger.SwallowException(ex);
        }
    }

    private static async Task AnnounceActiveAsync(string url, CancellationToken cancellationToken)
    {
        try
        {
            ActiveRequest request = new() { Name = SystemName, ClusterSecret = ClusterSecret ?? "", Priority = SystemPriority };
            using HttpResponseMessage response = await s_httpClient.PostAsJsonAsync($"{url}/api/Failover/Active", request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            Logger.SwallowException(ex);
        }
    }

    private static void CheckIn(string name, int priority, NodeState? state, string? url = null)
    {
        DateTime now = DateTime.UtcNow;
        PeerEntry peer = PeerTable.GetOrAdd(name, _ => new PeerEntry { Name = name, State = NodeState.Standby });

        lock (peer)
        {
            peer.Priority = priority;
            peer.LastCheckIn = now;
            peer.URL = url ?? peer.URL;

            if (state is not null)
                peer.State = state.Value;
            else if (peer.State == NodeState.Offline)
                peer.State = NodeState.Standby;

            if (peer.State == NodeState.Active)
                peer.LastActive = now;
        }
    }

    private static void SetState(NodeState state)
    {
        if (CurrentState == state)
            return;

        CurrentState = state;
        Logger.Log(MessageLevel.Info, $"Failover: node \"{SystemName}\" is now {state}");
    }

    private static T Respond<T>() where T : RegisterResponse, new() => new() { Name = SystemName, Priority = SystemPriority, State = CurrentState };
}
