/*
 * Checks point tag regeneration: the UpdateAllPointTags endpoint over real measurements, and
 * PointTagOpsCore.IsMeasurementIncluded over the combinations of flags that decide whether a
 * measurement is regenerated.
 */
using Gemstone.Timeseries.Model;
using openHistorian.WebUI.Controllers;

namespace Tests.WebUI;

[Collection("WebHost")]
public class PointTagTests(WebHostFixture host)
{
    [Fact]
    public async Task UpdateAllPointTagsRegeneratesTheIncludedMeasurements()
    {
        int deviceID = host.AddDevice("TAGPMU");
        Guid angle = host.AddMeasurement(deviceID, "VPHA", "OLD ANGLE", "TAGPMU-PA3", 3);
        Guid subscribed = host.AddMeasurement(deviceID, "FREQ", "OLD FREQ", "TAGPMU-FQ");
        // The Subscribed flag alone keeps this one out unless IncludeSubscribed is set.
        host.Sql("UPDATE Measurement SET Subscribed = 1 WHERE SignalID = {0}", subscribed);
        Guid external = host.AddMeasurement(deviceID, "DFDT", "OLD DFDT", "TAGPMU-DF");
        // Internal = 0 marks it as external.
        host.Sql("UPDATE Measurement SET Internal = 0 WHERE SignalID = {0}", external);
        Guid bulkOutput = host.AddMeasurement(deviceID, "ALOG", "OLD ANALOG", "TAGPMU-AV1");
        // Being the output of a bulk adapter mapping keeps it out under the settings used here.
        host.Sql("INSERT INTO BulkAdapterMappings(OutputMeasurementID) VALUES({0})", bulkOutput);

        (await host.Send(HttpMethod.Post, "api/PointTagOps/UpdateAllPointTags", new { IncludeSubscribed = false })).EnsureSuccessStatusCode();

        // Only the angle, the one unflagged measurement, gets a tag rebuilt from the device
        // acronym and the signal reference suffix.
        Assert.Equal("TAGPMU:PA3", host.PointTag(angle));
        Assert.Equal("OLD FREQ", host.PointTag(subscribed));
        Assert.Equal("OLD DFDT", host.PointTag(external));
        Assert.Equal("OLD ANALOG", host.PointTag(bulkOutput));

        (await host.Send(HttpMethod.Post, "api/PointTagOps/UpdateAllPointTags", new { IncludeSubscribed = true })).EnsureSuccessStatusCode();
        // With subscribed measurements included, the second call rebuilds that tag too.
        Assert.Equal("TAGPMU:FQ", host.PointTag(subscribed));
    }

    // Signal type IDs: 10 calculated, 11 statistic.
    [Theory]
    [InlineData(true, 1, false, false, false, true, true)]
    [InlineData(false, 1, false, false, true, true, false)]   // not internal
    [InlineData(true, 11, true, true, true, true, false)]     // statistic, whatever the settings
    [InlineData(true, 1, true, false, false, false, false)]   // subscribed, not included
    [InlineData(true, 1, true, false, true, false, true)]     // subscribed, included
    [InlineData(true, 1, false, true, false, false, false)]   // manual, not included
    [InlineData(true, 10, false, false, false, false, false)] // calculated, not included
    [InlineData(true, 10, false, false, false, true, true)]   // calculated, included
    public void IsMeasurementIncluded(bool isInternal, int signalTypeID, bool subscribed, bool manual, bool includeSubscribed, bool includeCalculated, bool expected)
    {
        Measurement measurement = new() { Internal = isInternal, SignalTypeID = signalTypeID, Subscribed = subscribed, Manual = manual };
        // IncludeManual stays false in every case, so any manual measurement is kept out.
        PointTagUpdateSettings settings = new() { IncludeSubscribed = includeSubscribed, IncludeCalculated = includeCalculated, IncludeManual = false };

        // The last two arguments are the calculated and statistic signal type IDs.
        Assert.Equal(expected, PointTagOpsCore.IsMeasurementIncluded(measurement, settings, 10, 11));
    }

    [Fact]
    public void IsMeasurementIncludedSkipsTheChecksOfUnknownSignalTypes()
    {
        Measurement statistic = new() { Internal = true, SignalTypeID = 11 };
        // With null type IDs no type check is made, so a statistic passes even with calculated
        // measurements excluded.
        Assert.True(PointTagOpsCore.IsMeasurementIncluded(statistic, new PointTagUpdateSettings { IncludeCalculated = false }, null, null));
    }
}
