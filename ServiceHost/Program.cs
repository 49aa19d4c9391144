// The start of the service: settings, configuration database, remote proxy host, adapter session, web server.

using Gemstone.Configuration;
using Gemstone.Timeseries;
using GemstoneProxyAdapters;
using Microsoft.Data.Sqlite;

namespace ServiceHost;

public static class Program
{
    public static void Main(string[] args) => BuildApp(args).Run();

    /// <summary>
    /// Builds the program from its settings (<paramref name="args"/> overriding the file): the database and the web
    /// application with all its parts.
    /// </summary>
    public static WebApplication BuildApp(string[] args)
    {
        Settings.Initialize(args);
        dynamic system = Settings.Default["System"];
        string connectionString = system.ConnectionString;
        string url = system.WebHostURL;

        OpenDatabase(connectionString);

        ServiceCommands serviceCommands = new();

        // The remote proxy host of the proxy adapters gets the same settings; it ends after the adapter session.
        dynamic proxyHostSettings = Settings.Default["GSFProxyHost"];
        bool proxyHostEnabled = proxyHostSettings.Enabled;
        string proxyHostPath = proxyHostSettings.HostPath, proxyHostServer = proxyHostSettings.Server;
        GSFProxyHost? proxyHost = proxyHostEnabled ? new GSFProxyHost(proxyHostPath, proxyHostServer, [.. args, $"GSFProxyHost:ParentProcessID={Environment.ProcessId}"]) : null;
        proxyHost?.Start();

        AdapterSession session = new(connectionString);
        session.Start();

        WebApplicationBuilder builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        WebParts.AddServices(builder.Services, serviceCommands);

        WebApplication app = builder.Build();
        app.Lifetime.ApplicationStopped.Register(() => proxyHost?.Dispose());
        app.MapControllers();
        app.MapGet("/", () => "Service is running.");
        WebParts.Map(app);
        app.Lifetime.ApplicationStopped.Register(session.Dispose);

        return app;
    }

    /// <summary>
    /// Creates the configuration database from the shipped schema when its file does not exist yet.
    /// </summary>
    public static void OpenDatabase(string connectionString)
    {
        string path = new SqliteConnectionStringBuilder(connectionString).DataSource;

        if (File.Exists(path))
            return;

        using SqliteConnection connection = new(connectionString);
        connection.Open();

        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql"));
        command.ExecuteNonQuery();
    }
}
