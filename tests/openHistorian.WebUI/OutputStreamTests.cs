/*
 * Checks how existing devices are copied into an output stream through AddExisitingDeviceToStream.
 * It covers which phasors, digitals and analogs become stream rows, how stream measurements are
 * counted, and how digital labels are reshaped for the stream's protocol. Streams are inserted
 * straight into the database, and each source device gets a fixed set of eight signals, so every
 * expected count follows from what the request's filters keep.
 */
using System.Net;
using System.Text.Json;

namespace Tests.WebUI;

[Collection("WebHost")]
public class OutputStreamTests(WebHostFixture host)
{
    /// <summary>
    /// The acronym must be unique, since the ID is read back by it.
    /// </summary>
    private int AddStream(string acronym, string connectionString)
    {
        host.Sql("INSERT INTO OutputStream(Acronym, ConnectionString) VALUES({0}, {1})", acronym, connectionString);
        return Convert.ToInt32(host.Sql("SELECT ID FROM OutputStream WHERE Acronym = {0}", acronym));
    }

    // A device with a voltage phasor (A phase) and a current phasor, a digital, an analog, status flags and a statistic.
    private (int DeviceID, Guid Digital) AddSourceDevice(string acronym, string digitalLabel, int accessID = 0, int? parentID = null)
    {
        int deviceID = host.AddDevice(acronym, accessID: accessID, parentID: parentID);
        // Source index 1 is the A-phase voltage and 2 the current, and the phasor indexes of the
        // measurements below tie to them.
        host.Sql("INSERT INTO Phasor(DeviceID, Label, Type, Phase, SourceIndex) VALUES({0}, 'VA', 'V', 'A', 1), ({0}, 'IA', 'I', 'A', 2)", deviceID);
        host.AddMeasurement(deviceID, "VPHM", $"{acronym}:PM1", $"{acronym}-PM1", 1);
        host.AddMeasurement(deviceID, "VPHA", $"{acronym}:PA1", $"{acronym}-PA1", 1);
        host.AddMeasurement(deviceID, "IPHM", $"{acronym}:PM2", $"{acronym}-PM2", 2);
        host.AddMeasurement(deviceID, "IPHA", $"{acronym}:PA2", $"{acronym}-PA2", 2);
        Guid digital = host.AddMeasurement(deviceID, "DIGI", $"{acronym}:DV", $"{acronym}-DV", alternateTag: digitalLabel);
        host.AddMeasurement(deviceID, "ALOG", $"{acronym}:AV2", $"{acronym}-AV2");
        host.AddMeasurement(deviceID, "FLAG", $"{acronym}:FLAG", $"{acronym}-SF");
        host.AddMeasurement(deviceID, "STAT", $"{acronym}:STAT", $"{acronym}-ST1");
        return (deviceID, digital);
    }

    /// <summary>
    /// The request asks for voltage phasors of phases A, B or C plus digitals and analogs, so
    /// current phasors are left out.
    /// </summary>
    private Task<HttpResponseMessage> AddToStream(string stream, params int[] deviceIDs) =>
        host.Send(HttpMethod.Post, "api/OutputStreamDevice/AddExisitingDeviceToStream", new
        {
            ExistingDeviceIDs = deviceIDs, OutputStreamAcronym = stream, PhasorTypesToInclude = "V", PhasorPhasesToInclude = "ABC", IncludeDigitals = true, IncludeAnalogs = true
        });

    [Fact]
    public async Task AddExistingDevicesCopiesTheirSignalsIntoTheStream()
    {
        int streamID = AddStream("STREAM2011", "PhasorProtocol=IEEEC37_118V2; dataFormat=FixedInteger");
        int first = AddSourceDevice("SRC1", "A|B").DeviceID;
        int parent = host.AddDevice("PDC1");
        // The second device has access ID 7 and a parent, to check that the access ID becomes the
        // stream device's ID code.
        int second = AddSourceDevice("SRC2", "C", accessID: 7, parentID: parent).DeviceID;

        JsonElement added = await host.Json(await AddToStream("STREAM2011", first, second));
        // The answer is the first device added, carrying the stream's data format.
        Assert.Equal("SRC1", added.GetProperty("Acronym").GetString());
        Assert.Equal("FixedInteger", added.GetProperty("PhasorDataFormat").GetString());
        Assert.Equal(2, host.Count("OutputStreamDevice WHERE AdapterID = {0}", streamID));
        Assert.Equal(7L, host.Sql("SELECT IDCode FROM OutputStreamDevice WHERE Acronym = 'SRC2'"));

        // Per device: the voltage phasor only, one digital, one analog (not the status flags nor the statistic); 2 + 1 + 1 output measurements.
        string ofStream = "OutputStreamDeviceID IN (SELECT ID FROM OutputStreamDevice WHERE AdapterID = {0})";
        Assert.Equal(2, host.Count($"OutputStreamDevicePhasor WHERE Type = 'V' AND {ofStream}", streamID));
        Assert.Equal(0, host.Count($"OutputStreamDevicePhasor WHERE Type = 'I' AND {ofStream}", streamID));
        Assert.Equal(2, host.Count($"OutputStreamDeviceAnalog WHERE Label LIKE 'SRC%:AV2' AND {ofStream}", streamID));
        Assert.Equal(2, host.Count($"OutputStreamDeviceAnalog WHERE {ofStream}", streamID));
        // ExecuteScalar returns SRC1's label, the first by ID. It is A|B padded with 14 more
        // separators to 16 parts.
        Assert.Equal("A|B" + new string('|', 14), host.Sql($"SELECT Label FROM OutputStreamDeviceDigital WHERE {ofStream} ORDER BY ID", streamID));
        // 8 = 2 devices × 4 measurements each.
        Assert.Equal(8, host.Count("OutputStreamMeasurement WHERE AdapterID = {0}", streamID));

        // Added again: new stream devices, but the stream's measurements are not doubled.
        await host.Json(await AddToStream("STREAM2011", first));
        Assert.Equal(8, host.Count("OutputStreamMeasurement WHERE AdapterID = {0}", streamID));

        // An unknown stream and an unknown device both give 404.
        Assert.Equal(HttpStatusCode.NotFound, (await AddToStream("NOSTREAM", first)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await AddToStream("STREAM2011", 999999)).StatusCode);
    }

    [Theory]
    [InlineData("PhasorProtocol=IEEEC37_118V2", "A|B", "A|B||||||||||||||")]
    [InlineData("PhasorProtocol=IEEEC37_118V1", "A|B", "A|B")]
    [InlineData("", "", "")]
    public async Task DigitalLabelsAreNormalisedForTheStreamProtocol(string connectionString, string label, string expectedStart)
    {
        // Each case gets a fresh 12-character acronym, used for both stream and device, so the
        // cases can't collide in the shared database.
        string acronym = $"DL{Guid.NewGuid():N}"[..12].ToUpperInvariant();
        int streamID = AddStream(acronym, connectionString);
        await host.Json(await AddToStream(acronym, AddSourceDevice(acronym, label).DeviceID));

        string stored = (string)host.Sql("SELECT Label FROM OutputStreamDeviceDigital WHERE OutputStreamDeviceID IN (SELECT ID FROM OutputStreamDevice WHERE AdapterID = {0})", streamID)!;

        // Only the V2 protocol pads to 16 parts. V1 and an empty protocol give a fixed
        // 256-character label padded with trailing blanks.
        if (connectionString.Contains("V2"))
        {
            Assert.Equal(expectedStart, stored);
        }
        else
        {
            Assert.Equal(256, stored.Length);
            Assert.Equal(expectedStart, stored.TrimEnd());
        }
    }

    [Fact]
    public async Task DigitalLabelParts2011AreCutTo256()
    {
        int streamID = AddStream("LONG2011", "PhasorProtocol=IEEEC37_118V2");
        // The label has 18 parts: the first is 300 characters long, and the rest are one character
        // each.
        string label = string.Join('|', Enumerable.Range(0, 18).Select(i => new string('x', i == 0 ? 300 : 1)));
        await host.Json(await AddToStream("LONG2011", AddSourceDevice("LONGSRC", label).DeviceID));

        string[] parts = ((string)host.Sql("SELECT Label FROM OutputStreamDeviceDigital WHERE OutputStreamDeviceID IN (SELECT ID FROM OutputStreamDevice WHERE AdapterID = {0})", streamID)!).Split('|');
        // The stored label is cut to 16 parts, and the first part to 256 characters.
        Assert.Equal(16, parts.Length);
        Assert.Equal(256, parts[0].Length);
    }
}
