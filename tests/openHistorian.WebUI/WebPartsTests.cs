/*
 * Integration tests run against a shared web host and cover four web parts: a WebSocket log stream
 * filtered by level and source, create/list/delete of export profiles over HTTP, the file store
 * that maps profile names to JSON file names, and resources served under Home/Index. The profile
 * tests use Assert.Single and Assert.Empty, so they assume no other profiles are left in the
 * host's store.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Gemstone.Diagnostics;
using openHistorian.WebUI.Controllers;

namespace Tests.WebUI;

/// <summary>
/// Every test in the "WebHost" xUnit collection shares one WebHostFixture, and those tests run one
/// after another, not in parallel.
/// </summary>
[Collection("WebHost")]
public class WebPartsTests(WebHostFixture host)
{
    [Fact]
    public async Task LogStreamSendsTheMessagesOfTheFilteredSourcesAtOrAboveTheLevel()
    {
        using ClientWebSocket socket = new();
        Uri url = new(host.Client.BaseAddress!, "api/SystemLog/Stream?level=Warning&filter=*PUMP*&prefixSource=true");
        // The socket connects before anything is logged, so the stream is subscribed when the
        // messages are raised; the URI scheme changes from http to ws.
        await socket.ConnectAsync(new UriBuilder(url) { Scheme = "ws" }.Uri, CancellationToken.None);

        // Only the third message passes both filters: Info is below Warning, and the second
        // message has no source that matches *PUMP*.
        Logger.Log(MessageLevel.Info, "quiet info message", "PUMP1");
        Logger.Log(MessageLevel.Error, "other error message");
        Logger.Log(MessageLevel.Error, "loud error message", "PUMP1");

        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(10));
        List<string> received = [];

        // Each receive reads one frame, up to 8192 bytes. Every frame is kept so the test can
        // check that no excluded message arrived, and the timeout ends the wait after 10 seconds.
        while (!received.Any(message => message.Contains("loud error message")))
        {
            byte[] buffer = new byte[8192];
            WebSocketReceiveResult result = await socket.ReceiveAsync(buffer, timeout.Token);
            received.Add(Encoding.UTF8.GetString(buffer, 0, result.Count));
        }

        Assert.DoesNotContain(received, message => message.Contains("quiet info message") || message.Contains("other error message"));
        JsonElement last = JsonDocument.Parse(received[^1]).RootElement;
        Assert.Equal((int)MessageLevel.Error, last.GetProperty("Level").GetInt32());
        // With prefixSource=true the source name and a space come before the message text.
        Assert.Equal("PUMP1 loud error message", last.GetProperty("Message").GetString());
        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
    }

    [Fact]
    public async Task ExportProfilesAreSavedListedAndDeleted()
    {
        JsonElement saved = await host.Json(await host.Send(HttpMethod.Post, "api/ExportProfile", new { Name = "Daily", PointTags = new[] { "A:FQ" } }));
        string id = saved.GetProperty("ID").GetString()!;
        // Posting with an existing ID renames that profile; the Single check below shows no second
        // profile is created.
        await host.Json(await host.Send(HttpMethod.Post, "api/ExportProfile", new { ID = id, Name = "Weekly" }));

        JsonElement profiles = await host.Json(await host.Client.GetAsync("api/ExportProfile"));
        Assert.Equal("Weekly", Assert.Single(profiles.EnumerateArray()).GetProperty("Name").GetString());

        Assert.Equal(HttpStatusCode.OK, (await host.Client.DeleteAsync($"api/ExportProfile/{id}")).StatusCode);
        // Deleting the same ID a second time returns NotFound.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.DeleteAsync($"api/ExportProfile/{id}")).StatusCode);
        Assert.Empty((await host.Json(await host.Client.GetAsync("api/ExportProfile"))).EnumerateArray());
    }

    [Fact]
    public async Task ProfileStoreRenamesAndDeletesFiles()
    {
        string folder = Path.Combine(host.Folder, "store");
        await ExportProfileFileStore.MutateAsync<ExportProfile, bool>(folder, CancellationToken.None, profiles =>
        {
            profiles.Add(new ExportProfile { ID = "1", Name = "First" });
            // The slash in the name becomes an underscore in the file name.
            profiles.Add(new ExportProfile { ID = "2", Name = "Second/Copy" });
            profiles.Add(new ExportProfile { ID = "3", Name = "Third" });
            return true;
        });
        Assert.Equal(["First.json", "Second_Copy.json", "Third.json"], Directory.GetFiles(folder).Select(Path.GetFileName).Order());

        // The deleted profile's file name goes to the profile renamed after it.
        await ExportProfileFileStore.MutateAsync<ExportProfile, bool>(folder, CancellationToken.None, profiles =>
        {
            profiles.Single(profile => profile.ID == "1").Name = "Renamed";
            // Profile 3 takes the name whose file belonged to profile 2, which is removed in the
            // same change.
            profiles.Single(profile => profile.ID == "3").Name = "Second/Copy";
            return profiles.RemoveAll(profile => profile.ID == "2") == 1;
        });
        Assert.Equal(["Renamed.json", "Second_Copy.json"], Directory.GetFiles(folder).Select(Path.GetFileName).Order());
        Assert.Equal(["1", "3"], (await ExportProfileFileStore.ReadProfilesAsync(folder, CancellationToken.None)).Select(profile => profile.ID).Order());
    }

    [Fact]
    public async Task HomeIndexServesTheResourcesThatAttributesName()
    {
        // The part of the path after Home/Index names the resource, which is served as
        // text/javascript; an unknown name returns 404.
        HttpResponseMessage response = await host.Client.GetAsync("Home/Index/AdaptersUI/EventDetails/IslandEvent.main.js");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("text/javascript", response.Content.Headers.ContentType?.MediaType);

        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync("Home/Index/AdaptersUI/EventDetails/Unknown.js")).StatusCode);
    }
}
