/*
 * Starts the program's own web application in-process for the WebHost collection and gives tests
 * HTTP and SQL access to it. InitializeAsync builds the app from key=value settings and starts it.
 * The helpers then insert, query and count rows in the configured database through
 * Settings.Default, while Json and Send wrap HTTP calls with JSON bodies. All test classes in the
 * collection share this one instance and its database.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Gemstone.Configuration;
using Gemstone.Data;
using Microsoft.AspNetCore.Builder;

namespace Tests.WebUI;

/// <summary>
/// The program's own web host, started in-process on a loopback port with a temporary database.
/// </summary>
public sealed class WebHostFixture : IAsyncLifetime
{
    /// <summary>
    /// Each fixture gets a unique folder, which holds the database and the export profiles.
    /// </summary>
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "webui-" + Guid.NewGuid().ToString("N"));

    public WebApplication App { get; private set; } = null!;

    public HttpClient Client { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // The folder is created first, since the connection string and profile path point inside
        // it.
        Directory.CreateDirectory(Folder);

        // Port 0 lets the system pick a free port. The failover values are the ones FailoverTests
        // restores after changing them.
        App = ServiceHost.Program.BuildApp([
            $"System:ConnectionString=Data Source={Path.Combine(Folder, "config.db")}",
            "System:WebHostURL=http://127.0.0.1:0",
            $"System:ExportProfilePath={Path.Combine(Folder, "profiles")}",
            "Failover:SystemName=Alpha", "Failover:Priority=1", "Failover:ClusterSecret=s3cret", "Failover:PeerURLs=",
            "Failover:CheckInterval=600", "Failover:CheckInTimeout=10"]);

        await App.StartAsync();
        // The real address is known only after StartAsync, through App.Urls.
        Client = new HttpClient { BaseAddress = new Uri(App.Urls.First()) };
    }

    public async Task DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
    }

    /// <summary>Runs SQL on the database; returns the first column of the first row.</summary>
    public object? Sql(string sql, params object?[] parameters)
    {
        using AdoDataConnection connection = new(Settings.Default);
        // Each call opens a new connection, and the {n} placeholders take the parameters in order.
        return connection.ExecuteScalar(sql, parameters);
    }

    /// <summary>
    /// The caller supplies the table and any WHERE clause.
    /// </summary>
    public long Count(string sql, params object?[] parameters) => Convert.ToInt64(Sql($"SELECT COUNT(*) FROM {sql}", parameters));

    /// <summary>Adds a measurement; returns its signal ID.</summary>
    public Guid AddMeasurement(int? deviceID, string signalType, string pointTag, string signalReference, int? phasorIndex = null, string? alternateTag = null)
    {
        Guid signalID = Guid.NewGuid();
        // The signal type ID is looked up by acronym, and an unknown acronym stores null.
        Sql("INSERT INTO Measurement(SignalID, DeviceID, PointTag, SignalTypeID, PhasorSourceIndex, SignalReference, AlternateTag) " +
            "VALUES({0}, {1}, {2}, (SELECT ID FROM SignalType WHERE Acronym = {3}), {4}, {5}, {6})",
            signalID, deviceID, pointTag, signalType, phasorIndex, signalReference, alternateTag);
        return signalID;
    }

    public int AddDevice(string acronym, int? vendorDeviceID = null, int accessID = 0, int? parentID = null)
    {
        // Name is set to the acronym. The ID is read back by acronym, so acronyms must be unique.
        Sql("INSERT INTO Device(Acronym, Name, AccessID, VendorDeviceID, ParentID) VALUES({0}, {0}, {1}, {2}, {3})", acronym, accessID, vendorDeviceID, parentID);
        return Convert.ToInt32(Sql("SELECT ID FROM Device WHERE Acronym = {0}", acronym));
    }

    public string? PointTag(Guid signalID) => (string?)Sql("SELECT PointTag FROM Measurement WHERE SignalID = {0}", signalID);

    public async Task<JsonElement> Json(HttpResponseMessage response)
    {
        // A failure shows the status code and the body in the assertion message.
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// A body is sent as JSON only when it is not null, so DELETE and PATCH calls can carry one
    /// too.
    /// </summary>
    public Task<HttpResponseMessage> Send(HttpMethod method, string url, object? body = null) =>
        Client.SendAsync(new HttpRequestMessage(method, url) { Content = body is null ? null : JsonContent.Create(body) });
}

/// <summary>
/// This ties the fixture to the WebHost collection: one instance is shared, and its classes don't
/// run in parallel.
/// </summary>
[CollectionDefinition("WebHost")]
public class WebHostCollection : ICollectionFixture<WebHostFixture>;
