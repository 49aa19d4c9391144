// Stand-in for the remote proxy host of the proxy adapters (a server that cannot be had here): a process
// whose publisher (ProxyHostPublisher) answers the RPCs of STTPSubscriberProxy at GSFProxyHost:Server, and
// whose subscriber takes the measurements of the program's STTPPublisherProxy at
// GSFProxyHost:PublisherProxyServer and hands them to the registered adapters. The adapters get their
// DataSource from the configuration database of System:ConnectionString. Settings as the program's
// (settings.ini beside it, then Section:Key=value arguments). Started by the program, it ends with it;
// started alone, Ctrl+C stops it.

using System.Data;
using System.Diagnostics;
using System.Runtime.Loader;
using Gemstone.Configuration;
using Gemstone.Diagnostics;
using Gemstone.Timeseries;
using GSFProxyTypes;

namespace ProxyHost;

/// <summary>
/// The subscriber of the remote proxy host to the program's STTPPublisherProxy.
/// </summary>
public class ProxyHostSubscriber : STTPSubscriberProxyBase
{
}

public static class Program
{
    public static void Main(string[] args)
    {
        Settings.Initialize(args);
        dynamic system = Settings.Default["System"];
        dynamic proxyHost = Settings.Default["GSFProxyHost"];
        string connectionString = system.ConnectionString;
        string server = proxyHost.Server;
        string publisherProxyServer = proxyHost.PublisherProxyServer;

        // Adapter assemblies named in RegisterAdapter are looked for beside the host.
        AssemblyLoadContext.Default.Resolving += (context, name) =>
            Path.Combine(AppContext.BaseDirectory, $"{name.Name}.dll") is var path && File.Exists(path) ? context.LoadFromAssemblyPath(path) : null;

        DataSet dataSource;

        using (AdapterSession session = new(connectionString))
            dataSource = session.LoadDataSource();

        int colon = server.LastIndexOf(':');

        using ProxyHostPublisher publisher = new()
        {
            Name = "ProxyHost",
            ConnectionString = $"interface={server[..colon]}; port={server[(colon + 1)..]}",
            DataSource = dataSource
        };

        using ProxyHostSubscriber subscriber = new()
        {
            Name = "ProxyHost subscriber",
            ConnectionString = $"server={publisherProxyServer}",
            DataSource = dataSource
        };

        publisher.StatusMessage += (source, level, message) => Logger.Log(level, $"[{source.Name}] {message}");
        publisher.ProcessException += (source, level, exception) => Logger.Log(level, $"[{source.Name}] {exception.Message}");
        subscriber.StatusMessage += (source, level, message) => Logger.Log(level, $"[{source.Name}] {message}");
        subscriber.ProcessException += (source, level, exception) => Logger.Log(level, $"[{source.Name}] {exception.Message}");
        subscriber.NewMeasurements += (_, measurements) => publisher.Route(measurements);

        publisher.Initialize();
        publisher.Initialized = true;
        publisher.Start();

        subscriber.Initialize();
        subscriber.Initialized = true;
        subscriber.Start();

        // Started by the program (GSFProxyHost), the host runs until the program ends it or exits; alone, until Ctrl+C.
        using ManualResetEventSlim exit = new();
        string? parent = args.FirstOrDefault(arg => arg.StartsWith("GSFProxyHost:ParentProcessID="))?.Split('=')[1];

        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;

            if (parent is null)
                exit.Set();
        };

        if (parent is not null)
            Process.GetProcessById(int.Parse(parent)).WaitForExit();
        else
            exit.Wait();

        Logger.Log(MessageLevel.Info, "[ProxyHost] Stopped.");
    }
}
