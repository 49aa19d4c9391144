/*
 * Drives the REST model controllers of the shared host and checks the results both in the JSON
 * answers and directly in its database. One test covers vendors, including bulk add, edit and
 * delete, and the regeneration of point tags when a vendor's acronym changes. Another covers
 * vendor devices and the read-only views, and a third covers output stream devices and their
 * digitals. Each test creates its own rows under acronyms the others don't use, since all of them
 * share one database.
 */
using System.Net;
using System.Text.Json;

namespace Tests.WebUI;

[Collection("WebHost")]
public class ModelControllerTests(WebHostFixture host)
{
    [Fact]
    public async Task VendorCrudBulkAndPointTagRegeneration()
    {
        // A POST answers with the stored record, including its new ID.
        JsonElement vendor = await host.Json(await host.Send(HttpMethod.Post, "api/Vendor", new { Acronym = "SEL", Name = "Schweitzer" }));
        int vendorID = vendor.GetProperty("ID").GetInt32();
        Assert.True(vendorID > 0);
        Assert.Equal("SEL", (await host.Json(await host.Client.GetAsync($"api/Vendor/{vendorID}"))).GetProperty("Acronym").GetString());

        // Bulk calls answer with the number of records they touched.
        Assert.Equal(2, (await host.Json(await host.Send(HttpMethod.Post, "api/Vendor/BulkAdd", new[] { new { Acronym = "X1", Name = "x" }, new { Acronym = "X2", Name = "y" } }))).GetInt32());
        // The new rows are picked by acronym prefix, since the bulk add answers only with a count.
        JsonElement[] added = (await host.Json(await host.Client.GetAsync("api/Vendor"))).EnumerateArray().Where(item => item.GetProperty("Acronym").GetString()!.StartsWith('X')).ToArray();
        // Both rows are renamed to the same acronym Y. That is why the count below checks all
        // three names.
        Assert.Equal(2, (await host.Json(await host.Send(HttpMethod.Patch, "api/Vendor/BulkEdit", added.Select(item => new { ID = item.GetProperty("ID").GetInt32(), Acronym = "Y", Name = "z" }).ToArray()))).GetInt32());
        // Bulk delete takes the records as fetched, not just their IDs.
        Assert.Equal(2, (await host.Json(await host.Send(HttpMethod.Delete, "api/Vendor/BulkDelete", added))).GetInt32());
        Assert.Equal(0, host.Count("Vendor WHERE Acronym IN ('X1', 'X2', 'Y')"));

        // This links a vendor device to the vendor, and the device below takes the newest
        // VendorDevice ID.
        host.Sql("INSERT INTO VendorDevice(VendorID, Name) VALUES({0}, 'PMU model')", vendorID);
        int deviceID = host.AddDevice("VPMU", Convert.ToInt32(host.Sql("SELECT MAX(ID) FROM VendorDevice")));
        // This tag is built from the vendor acronym, the device acronym and the signal suffix,
        // unlike the hand-written one below.
        Guid generated = host.AddMeasurement(deviceID, "VPHA", "SEL_VPMU:PA1", "VPMU-PA1", 1);
        Guid handEdited = host.AddMeasurement(deviceID, "FREQ", "MY FREQUENCY", "VPMU-FQ");

        // Only the generated tag counts for regeneration, so the count is 1.
        Assert.Equal(1, (await host.Json(await host.Client.GetAsync($"api/Vendor/PointTagUpdateCount/{vendorID}"))).GetInt32());
        // Renaming with a tag update rewrites the vendor part of the generated tag only, and it
        // also stores the new name.
        Assert.Equal(1, (await host.Json(await host.Send(HttpMethod.Patch, "api/Vendor/BulkEditAndUpdatePointTags", new[] { new { ID = vendorID, Acronym = "ABB", Name = "Renamed" } }))).GetInt32());
        Assert.Equal("ABB_VPMU:PA1", host.PointTag(generated));
        Assert.Equal("MY FREQUENCY", host.PointTag(handEdited));
        Assert.Equal("Renamed", host.Sql("SELECT Name FROM Vendor WHERE ID = {0}", vendorID));

        // Editing an ID that does not exist gives a 404.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Send(HttpMethod.Patch, "api/Vendor", new { ID = 999999, Acronym = "N", Name = "n" })).StatusCode);
    }

    [Fact]
    public async Task VendorDeviceCrudAndReadOnlyViews()
    {
        int vendorID = (await host.Json(await host.Send(HttpMethod.Post, "api/Vendor", new { Acronym = "GE", Name = "General" }))).GetProperty("ID").GetInt32();
        JsonElement device = await host.Json(await host.Send(HttpMethod.Post, "api/VendorDevice", new { VendorID = vendorID, Name = "N60" }));
        Assert.Equal(1, (await host.Json(await host.Send(HttpMethod.Post, "api/VendorDevice/BulkAdd", new[] { new { VendorID = vendorID, Name = "D60" } }))).GetInt32());
        Assert.Equal(1, (await host.Json(await host.Send(HttpMethod.Patch, "api/VendorDevice/BulkEdit", new[] { new { ID = device.GetProperty("ID").GetInt32(), VendorID = vendorID, Name = "N60 v2" } }))).GetInt32());

        // The view joins each device with its vendor's acronym.
        JsonElement view = await host.Json(await host.Client.GetAsync("api/VendorDeviceView"));
        Assert.Contains(view.EnumerateArray(), row => row.GetProperty("Name").GetString() == "N60 v2" && row.GetProperty("VendorAcronym").GetString() == "GE");
        // The views reject writes with 405.
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await host.Send(HttpMethod.Post, "api/VendorDeviceView", new { Name = "x" })).StatusCode);

        Assert.Equal(1, (await host.Json(await host.Send(HttpMethod.Delete, "api/VendorDevice/BulkDelete", new[] { device }))).GetInt32());
        // A single DELETE also takes the whole row as its body, found here by name.
        Assert.Equal(HttpStatusCode.OK, (await host.Send(HttpMethod.Delete, "api/VendorDevice", (await host.Json(await host.Client.GetAsync("api/VendorDevice"))).EnumerateArray().First(row => row.GetProperty("Name").GetString() == "D60"))).StatusCode);

        int pmu = host.AddDevice("PVPMU");
        // The phasor at source index 1 pairs with the magnitude measurement of the same phasor
        // index.
        host.Sql("INSERT INTO Phasor(DeviceID, Label, SourceIndex) VALUES({0}, 'Bus 1', 1)", pmu);
        Guid magnitude = host.AddMeasurement(pmu, "VPHM", "PVPMU:PM1", "PVPMU-PM1", 1);
        JsonElement phasors = await host.Json(await host.Client.GetAsync("api/PhasorValues"));
        Assert.Contains(phasors.EnumerateArray(), row => row.GetProperty("Device").GetString() == "PVPMU" && row.GetProperty("MagnitudeSignalID").GetGuid() == magnitude);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await host.Send(HttpMethod.Delete, "api/PhasorValues", new { ID = 1 })).StatusCode);
    }

    [Fact]
    public async Task OutputStreamDeviceAndDigitalCrud()
    {
        // The stream is inserted straight into the table, without using any stream endpoint.
        host.Sql("INSERT INTO OutputStream(Acronym) VALUES('CRUDSTREAM')");
        int streamID = Convert.ToInt32(host.Sql("SELECT ID FROM OutputStream WHERE Acronym = 'CRUDSTREAM'"));
        Guid digital = host.AddMeasurement(host.AddDevice("CRUDPMU"), "DIGI", "CRUDPMU:DV", "CRUDPMU-DV");

        JsonElement device = await host.Json(await host.Send(HttpMethod.Post, "api/OutputStreamDevice", new { AdapterID = streamID, Acronym = "OUT1", Name = "Out", PhasorDataFormat = "FixedInteger" }));
        int deviceID = device.GetProperty("ID").GetInt32();
        // The data format comes back as sent.
        Assert.Equal("FixedInteger", device.GetProperty("PhasorDataFormat").GetString());
        Assert.Equal(HttpStatusCode.OK, (await host.Send(HttpMethod.Patch, "api/OutputStreamDevice", new { ID = deviceID, AdapterID = streamID, Acronym = "OUT1", Name = "Renamed" })).StatusCode);
        Assert.Equal("Renamed", host.Sql("SELECT Name FROM OutputStreamDevice WHERE ID = {0}", deviceID));

        JsonElement record = await host.Json(await host.Send(HttpMethod.Post, "api/OutputStreamDeviceDigital", new { OutputStreamDeviceID = deviceID, OutputMeasurementID = digital, Label = "Breaker" }));
        // Adding a digital also adds its signal to the stream's measurements. The edit below keeps
        // that at one row instead of adding another.
        Assert.Equal(1, host.Count("OutputStreamMeasurement WHERE AdapterID = {0}", streamID));
        Assert.Equal(HttpStatusCode.OK, (await host.Send(HttpMethod.Patch, "api/OutputStreamDeviceDigital", new { ID = record.GetProperty("ID").GetInt32(), OutputStreamDeviceID = deviceID, OutputMeasurementID = digital, Label = "Breaker 2" })).StatusCode);
        Assert.Equal(1, host.Count("OutputStreamMeasurement WHERE AdapterID = {0}", streamID));
        Assert.Contains((await host.Json(await host.Client.GetAsync("api/OutputStreamDeviceDigital"))).EnumerateArray(), row => row.GetProperty("Label").GetString() == "Breaker 2");

        // The digital's delete takes the full record as its body, while the device's needs only
        // its ID.
        Assert.Equal(HttpStatusCode.OK, (await host.Send(HttpMethod.Delete, "api/OutputStreamDeviceDigital", record)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await host.Send(HttpMethod.Delete, "api/OutputStreamDevice", new { ID = deviceID })).StatusCode);
        Assert.Equal(0, host.Count("OutputStreamDevice WHERE ID = {0}", deviceID));
    }
}
