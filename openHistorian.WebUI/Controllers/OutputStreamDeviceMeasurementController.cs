using Gemstone.Configuration;
using Gemstone.Data;
using Gemstone.Data.Model;
using Gemstone.Timeseries.Model;
using Microsoft.AspNetCore.Mvc;
using openHistorian.Model;

namespace openHistorian.WebUI.Controllers;

/// <summary>
/// Serves the measurements that output streams send, and makes sure a stream sends the signals of its devices.
/// </summary>
[Route("api/[controller]")]
[ApiController]
public class OutputStreamDeviceMeasurementController : ReloadController<OutputStreamMeasurement>
{
    /// <inheritdoc cref="EnsureOutputMeasurementExists"/>
    public static Task EnsureOutputMeasurementExistsAsync(int outputStreamDeviceID, Guid signalID, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        EnsureOutputMeasurementExists(outputStreamDeviceID, signalID);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Adds the measurement of <paramref name="signalID"/> to the measurements of the output stream of the stream device
    /// <paramref name="outputStreamDeviceID"/>, unless the stream already sends it or either is unknown.
    /// </summary>
    public static void EnsureOutputMeasurementExists(int outputStreamDeviceID, Guid signalID)
    {
        using AdoDataConnection connection = new(Settings.Default);
        OutputStreamDevice? device = new TableOperations<OutputStreamDevice>(connection).QueryRecordWhere("ID = {0}", outputStreamDeviceID);
        Measurement? measurement = new TableOperations<Measurement>(connection).QueryRecordWhere("SignalID = {0}", signalID);

        if (device is null || measurement is null)
            return;

        TableOperations<OutputStreamMeasurement> outputMeasurementTable = new(connection);

        if (outputMeasurementTable.QueryRecordWhere("AdapterID = {0} AND PointID = {1}", device.AdapterID, measurement.PointID) is not null)
            return;

        OutputStreamMeasurement outputMeasurement = outputMeasurementTable.NewRecord();
        outputMeasurement.AdapterID = device.AdapterID;
        outputMeasurement.HistorianID = measurement.HistorianID;
        outputMeasurement.PointID = measurement.PointID;
        outputMeasurement.SignalReference = measurement.SignalReference;
        outputMeasurementTable.AddNewRecord(outputMeasurement);
    }

    /// <summary>
    /// Gets the analog type of analog <paramref name="index"/> (1-based) of station <paramref name="stationName"/>
    /// (<paramref name="macID"/> the ID code of a device within a concentrator).
    /// </summary>
    /// <remarks>
    /// The type comes from a station's source configuration frame, and this service keeps none: every analog gets the
    /// default type, single point-on-wave (0).
    /// </remarks>
    public static int GetCachedAnalogType(int index, string stationName, int? macID) => 0;
}
