/*
 * Runs proxy adapters end to end over loopback. The fixture starts the remote host's publisher, a
 * GSFProxyHost, and the program's subscriber and publisher proxies, and routes everything the host
 * subscriber receives into the host publisher. Initializing a DoublingProxy registers a
 * DoublingAdapter of the same name in HostPublisher.RegisteredAdapters. Tests reach that adapter's
 * members through the subscriber's GetProperty, ExecuteFunction and ExecuteAction. Measurements go
 * from the program's publisher to the host subscriber, through the remote adapter, and back to the
 * program's subscriber. All tests share one fixture and the static counters, so each registers its
 * own adapter name and compares counters with their values at its start.
 */
using System.Data;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;
using GemstoneProxyAdapters;
using GSFProxyTypes;
using ProxyHost;

namespace Tests.GSFProxyTypes;

// The adapter that the remote host runs: doubles its input into its output measurement.
public class DoublingAdapter : ActionAdapterBase
{
    /// <summary>
    /// Static, so it counts across every instance and test, and it is changed only through
    /// Interlocked. Readers compare it with a value taken earlier.
    /// </summary>
    public static int ActionCalls;

    public override bool SupportsTemporalProcessing => true;

    /// <summary>
    /// The proxy tests expect "remote doubler" from the local proxy, so this remote value is what
    /// the proxy reports.
    /// </summary>
    public override string? ConnectionInfo => $"remote {Name}";

    public string ExamineQueueState() => $"{Name} queue is empty";

    public void CountAction() => Interlocked.Increment(ref ActionCalls);

    /// <summary>
    /// Its message is what ARemoteFailureIsRethrownLocallyWithTheRemoteMessage expects to see
    /// locally.
    /// </summary>
    public void Fail() => throw new InvalidOperationException("remote adapter failed");

    /// <summary>
    /// Each measurement in the frame becomes a new one with the metadata of the first output
    /// measurement, the same timestamp and twice the value. For example, 21 on the input key
    /// becomes 42 on the output key.
    /// </summary>
    protected override void PublishFrame(IFrame frame, int index) =>
        OnNewMeasurements(frame.Measurements.Values.Select(measurement => (IMeasurement)new Measurement { Metadata = OutputMeasurements[0].Metadata, Timestamp = measurement.Timestamp, Value = measurement.Value * 2 }).ToList());
}

// The local proxy of DoublingAdapter.
public class DoublingProxy : ProxyActionAdapterBase
{
    /// <summary>
    /// These name the assembly and the type of DoublingAdapter, the adapter that runs on the host
    /// for this proxy.
    /// </summary>
    public override string RemoteAssemblyName => "Tests";

    public override string RemoteTypeName => typeof(DoublingAdapter).FullName!;
}

// Counts the user responses that reach the subscriber.
public class CountingSubscriberProxy : STTPSubscriberProxy
{
    /// <summary>
    /// Changed only through Interlocked. OneWayAndRefusedCallsGetNoReply compares it before and
    /// after its calls.
    /// </summary>
    public int Responses;

    protected override void OnReceivedUserCommandResponse(sttp.ServerCommand command, sttp.ServerResponse response, byte[] buffer, int startIndex, int length)
    {
        Interlocked.Increment(ref Responses);
        // The override only counts; the base call keeps the normal handling of each response.
        base.OnReceivedUserCommandResponse(command, response, buffer, startIndex, length);
    }
}

// The program's side (STTPSubscriberProxy, STTPPublisherProxy) and the remote host's side (its publisher and
// subscriber) over loopback, as GSFProxyHost finds the host listening.
public sealed class ProxyFixture : IDisposable
{
    /// <summary>
    /// Fresh signal IDs for each fixture: Input feeds the proxies, and Output is the key the remote
    /// adapter writes to.
    /// </summary>
    public readonly Guid Input = Guid.NewGuid(), Output = Guid.NewGuid();
    /// <summary>
    /// Every adapter started here or in the tests gets this DataSource, so keys can be resolved by
    /// signal ID through its ActiveMeasurements rows.
    /// </summary>
    public readonly DataSet DataSource = new();
    public readonly ProxyHostPublisher HostPublisher;
    public readonly CountingSubscriberProxy Subscriber;
    public readonly STTPPublisherProxy Publisher;
    public readonly string PublisherServer;
    private readonly ProxyHostSubscriber m_hostSubscriber;
    private readonly GSFProxyHost m_proxyHost;

    public ProxyFixture()
    {
        DataTable table = DataSource.Tables.Add("ActiveMeasurements");
        table.Columns.Add("ID");
        table.Columns.Add("SignalID");
        table.Columns.Add("PointTag");
        table.Rows.Add("TEST:1", Input.ToString(), "IN");
        // The ID column holds "TEST:n" names, and SignalID holds the two Guids as strings.
        table.Rows.Add("TEST:2", Output.ToString(), "OUT");

        // hostPort is where the host publisher listens for both GSFProxyHost and the program's
        // subscriber. publisherPort is where the program's publisher listens for the host
        // subscriber.
        int hostPort = FreePort(), publisherPort = FreePort();
        PublisherServer = $"127.0.0.1:{publisherPort}";

        // The host publisher is listening before GSFProxyHost is created and started against the
        // same port.
        HostPublisher = Start(new ProxyHostPublisher { Name = "host", ConnectionString = $"port={hostPort}" });
        m_proxyHost = new GSFProxyHost("ProxyHost.dll", $"127.0.0.1:{hostPort}");
        m_proxyHost.Start();

        // Created here but started only at the end of the constructor. An RPCTimeout of 1 gives a
        // wait of about one second in AnUnansweredCallTimesOutAfterRPCTimeout, so 10 allows each
        // call about ten seconds.
        Subscriber = new CountingSubscriberProxy { Name = "subscriber", ConnectionString = $"server=127.0.0.1:{hostPort}; RPCTimeout=10" };
        Publisher = Start(new STTPPublisherProxy { Name = "publisher", ConnectionString = $"port={publisherPort}" });
        m_hostSubscriber = new ProxyHostSubscriber { Name = "host subscriber", ConnectionString = $"server={PublisherServer}" };
        // The handler is attached before the host subscriber starts, so its measurements reach the
        // remote adapters through HostPublisher.Route from the first one.
        m_hostSubscriber.NewMeasurements += (_, measurements) => HostPublisher.Route(measurements);

        // Both subscribers start only after both publishers are listening.
        Parallel.Invoke(() => Start(Subscriber), () => Start(m_hostSubscriber));
    }

    /// <summary>
    /// Sets DataSource, runs Initialize, sets Initialized and only then calls Start. Returning the
    /// adapter lets the caller start it and keep it in one expression.
    /// </summary>
    public T Start<T>(T adapter) where T : AdapterBase
    {
        adapter.DataSource = DataSource;
        adapter.Initialize();
        adapter.Initialized = true;
        adapter.Start();
        return adapter;
    }

    /// <summary>
    /// Subscribers are closed before the publishers, and the proxy host is closed last.
    /// </summary>
    public void Dispose()
    {
        Subscriber.Dispose();
        m_hostSubscriber.Dispose();
        Publisher.Dispose();
        HostPublisher.Dispose();
        m_proxyHost.Dispose();
    }

    /// <summary>
    /// Binding to port 0 makes the system choose an unused loopback port. The port is read back and
    /// the listener stopped, so an adapter can bind to it.
    /// </summary>
    private static int FreePort()
    {
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

public class ProxyTests(ProxyFixture fixture) : IClassFixture<ProxyFixture>
{
    /// <summary>
    /// Uses the fixture's signal IDs as input and output, sets InputSourceIDs and a lag time of 0,
    /// and only initializes the proxy. Tests that need it running call Start themselves.
    /// </summary>
    private DoublingProxy Register(string name)
    {
        DoublingProxy proxy = new()
        {
            Name = name,
            ConnectionString = $"inputMeasurementKeys={fixture.Input}; outputMeasurements={fixture.Output}; InputSourceIDs=PMU1; lagTime=0",
            DataSource = fixture.DataSource
        };

        proxy.Initialize();
        return proxy;
    }

    [Fact]
    public async Task AProxyAdapterRunsItsAdapterOnTheRemoteHost()
    {
        // RunContinuationsAsynchronously keeps the awaiting test's continuation off the thread
        // that raises NewMeasurements. TrySetResult keeps only the first batch that arrives.
        TaskCompletionSource<IMeasurement> output = new(TaskCreationOptions.RunContinuationsAsynchronously);
        fixture.Subscriber.NewMeasurements += (_, measurements) => output.TrySetResult(measurements.First());

        DoublingProxy proxy = Register("doubler");
        proxy.Start();

        Assert.True(proxy.SupportsTemporalProcessing);
        Assert.Equal("remote doubler", proxy.ConnectionInfo);
        Assert.Contains("Enabled: True", proxy.Status);
        Assert.Equal("doubler queue is empty", proxy.ExamineQueueState());
        // Remote members are called by adapter name and member name, and the value comes back
        // wrapped in a data type.
        Assert.Equal("remote doubler", fixture.Subscriber.GetProperty<NullableStringDataType>("doubler", "ConnectionInfo").Result?.Value);
        // Arguments travel as strings; "7" is passed to GetShortStatus.
        Assert.Equal("Started", fixture.Subscriber.ExecuteFunction<StringDataType>("doubler", "GetShortStatus", "7").Result?.Value);

        // A measurement sent by the program's publisher reaches the remote adapter; its output comes back.
        fixture.Publisher.QueueMeasurementsForProcessing([new Measurement { Metadata = MeasurementKey.LookUpBySignalID(fixture.Input).Metadata, Timestamp = new DateTime(2024, 1, 1, 0, 0, 1), Value = 21 }]);
        // Waits for the round trip for at most 10 seconds, then fails the test.
        IMeasurement result = await output.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(fixture.Output, result.ID);
        Assert.Equal(42, result.Value);

        proxy.Stop();
        // Stopping the local proxy disables the adapter on the host.
        Assert.False(fixture.HostPublisher.RegisteredAdapters["doubler"].Enabled);
    }

    [Fact]
    public void TheSessionsStopReachesTheRemoteAdapterOfAProxy()
    {
        using SessionDatabase database = new();
        // The proxy is configured as a CustomActionAdapter row, so the session creates and starts
        // it as it does any other adapter.
        database.AddAdapter("CustomActionAdapter", "session", typeof(DoublingProxy).FullName!, $"inputMeasurementKeys={fixture.Input}; outputMeasurements={fixture.Output}; lagTime=0");

        using (AdapterSession session = new(database.ConnectionString))
        {
            session.Start();
            Assert.True(fixture.HostPublisher.RegisteredAdapters["session"].Enabled);
        }

        // Leaving the using block disposes the session, and that disables the remote adapter as
        // well.
        Assert.False(fixture.HostPublisher.RegisteredAdapters["session"].Enabled);
    }

    private sealed class SessionDatabase() : ConfigDatabase("proxysession");

    [Fact]
    public void TheProxyHidesItsSelectionSettingsFromItsBaseAndSendsThemToTheRemoteAdapter()
    {
        DoublingProxy proxy = Register("selection");

        // The proxy's own base resolves no input or output keys, while its Settings keep the raw
        // values for the remote side.
        Assert.Empty(proxy.InputMeasurementKeys);
        Assert.Empty(proxy.OutputMeasurements);
        Assert.Equal(fixture.Input.ToString(), proxy.Settings["InputMeasurementKeys"]);
        Assert.Equal("PMU1", proxy.Settings["InputSourceIDs"]);
        Assert.Equal("-1", proxy.Settings["InitializationTimeout"]);

        AdapterBase remote = fixture.HostPublisher.RegisteredAdapters["selection"];
        // On the host, the forwarded setting resolves to the fixture's input signal ID.
        Assert.Equal([fixture.Input], remote.InputMeasurementKeys.Select(key => key.SignalID));
        Assert.Equal("PMU1", remote.Settings["InputSourceIDs"]);
    }

    [Fact]
    public void ARemoteFailureIsRethrownLocallyWithTheRemoteMessage()
    {
        Register("failing");

        (VoidDataType? result, Exception? ex) = fixture.Subscriber.ExecuteFunction<VoidDataType>("failing", "Fail");
        // A failed remote call comes back as a null result and an exception of the remote type
        // with the remote message, not as a throw.
        Assert.Null(result);
        Assert.Equal("remote adapter failed", Assert.IsType<InvalidOperationException>(ex).Message);

        DoublingProxy unregistered = new() { Name = "unregistered" };
        // An adapter that was never initialized was never registered on the host, so Start throws
        // with its name in the message.
        Assert.Equal("No adapter \"unregistered\" is registered.", Assert.Throws<InvalidOperationException>(unregistered.Start).Message);
    }

    [Fact]
    public void CallIDsSkipZeroWhenTheyWrap()
    {
        Register("wrap");
        // Setting the private counter to uint.MaxValue makes the next call ID wrap: uint.MaxValue
        // + 1 overflows to 0, which has to be skipped to reach 1.
        typeof(STTPSubscriberProxyBase).GetField("m_callID", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(fixture.Subscriber, uint.MaxValue);

        // Call ID 0 would be taken for a one-way call and get no reply.
        Assert.True(fixture.Subscriber.GetProperty<BooleanDataType>("wrap", "SupportsTemporalProcessing").Result?.Value);
    }

    [Fact]
    public void OneWayAndRefusedCallsGetNoReply()
    {
        Register("oneway");
        // Baselines taken first, because earlier tests on the shared fixture have already changed
        // both counters.
        int responses = fixture.Subscriber.Responses, calls = DoublingAdapter.ActionCalls;

        fixture.Subscriber.ExecuteAction("oneway", "CountAction");
        fixture.Subscriber.ExecuteAction("oneway", "Fail");
        // The refused registration returns an ArgumentException, and "refused" never appears among
        // the host's adapters.
        Assert.IsType<ArgumentException>(fixture.Subscriber.RegisterAdapter("bogus", "refused", "Tests", typeof(DoublingAdapter).FullName!, "lagTime=0").ex);

        // Replies come in request order, so the reply to this call follows any reply to the calls above.
        Assert.Null(fixture.Subscriber.GetProperty<StringDataType>("oneway", "Status").ex);

        // Only CountAction increments the counter; Fail throws on the host and counts nothing.
        Assert.Equal(calls + 1, DoublingAdapter.ActionCalls);
        // Of the four calls, only GetProperty's reply reaches the subscriber. The one-way actions
        // and the refused registration add no response.
        Assert.Equal(responses + 1, fixture.Subscriber.Responses);
        Assert.False(fixture.HostPublisher.RegisteredAdapters.ContainsKey("refused"));
    }

    [Fact]
    public void AnUnansweredCallTimesOutAfterRPCTimeout()
    {
        // The program's own publisher proxy handles RPC requests without answering.
        using STTPSubscriberProxy subscriber = fixture.Start(new STTPSubscriberProxy { Name = "unanswered", ConnectionString = $"server={fixture.PublisherServer}; RPCTimeout=1" });
        // The clock starts right before the call, so the measured time covers only the wait for a
        // reply.
        Stopwatch elapsed = Stopwatch.StartNew();

        (BooleanDataType? result, Exception? ex) = subscriber.GetProperty<BooleanDataType>("any", "IsConnected");

        Assert.Null(result);
        Assert.IsAssignableFrom<OperationCanceledException>(ex);
        // The call gives up after about the one-second RPCTimeout. The upper bound of 5 seconds
        // allows for slow timers.
        Assert.InRange(elapsed.Elapsed.TotalSeconds, 0.9, 5);
    }
}
