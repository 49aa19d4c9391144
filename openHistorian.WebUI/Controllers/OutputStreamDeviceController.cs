/*
 * Adds devices that already exist to an output stream in one request. For each requested device
 * ID, the loop reads the device and the target stream, saves a new output stream device through
 * the inherited Post, and uses the saved record's ID as the parent key for its phasor, digital and
 * analog child rows. Before each child row is added, a call ensures that the matching output
 * measurement exists for the stream device. The response carries the stream device created for the
 * first ID.
 */
using Gemstone.Data;
using Gemstone.Data.Model;
using Gemstone.Numeric.EE;
using Gemstone.PhasorProtocols;
using Gemstone.StringExtensions;
using Gemstone.Timeseries.Model;
using Microsoft.AspNetCore.Mvc;
using openHistorian.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace openHistorian.WebUI.Controllers;

[Route("api/[controller]")]
[ApiController]
public class OutputStreamDeviceController : ReloadController<OutputStreamDevice>
{
    /// <summary>
    /// Stops at the first missing device, missing stream or failed save and returns NotFound; any
    /// records already written for earlier IDs in the same request stay in place.
    /// </summary>
    [Microsoft.AspNetCore.Mvc.HttpPost("AddExisitingDeviceToStream")]
    public async Task<IActionResult> AddExisitingDeviceToStream([FromBody] AddDeviceToStreamRequest request, CancellationToken cancellationToken)
    {
        await using AdoDataConnection connection = CreateConnection();

        TableOperations<MeasurementDetail> measurementTable = new(connection);
        // Holds the stream device created for the first requested ID; if the ID list is empty it
        // stays null, so Ok carries null.
        OutputStreamDevice osDevice = null;
        int deviceIndex = 0;

        // for loop to add all existing devices to the output stream device table
        for (; deviceIndex < request.ExistingDeviceIDs.Count(); deviceIndex++)
        {
            TableOperations<DeviceDetail> deviceTable = new(connection);

            // Get the device detail record for the existing device ID
            DeviceDetail device = await deviceTable.QueryRecordWhereAsync("ID = {0}", cancellationToken, request.ExistingDeviceIDs[deviceIndex])
                .ConfigureAwait(false);

            if (device == null)
                return NotFound();

            TableOperations<OutputStream> outputTable = new(connection);

            // Get the output stream record for the output stream acronym
            OutputStream outputStream = await outputTable.QueryRecordWhereAsync("Acronym = {0}", cancellationToken, request.OutputStreamAcronym)
                .ConfigureAwait(false);

            // The stream is looked up by acronym on every iteration, and a missing stream ends the
            // request.
            if (outputStream == null)
                return NotFound();

            // Create the output stream device record using the device detail and the output stream record
            TableOperations<OutputStreamDevice> outputStreamDevTable = new(connection);
            OutputStreamDevice newStreamDevice = outputStreamDevTable.NewRecord();
            newStreamDevice.AdapterID = outputStream.ID;
            newStreamDevice.IDCode = device.AccessID;
            newStreamDevice.Name = device.Name;
            newStreamDevice.Acronym = device.Acronym;

            // Parse the output stream's connection string to get the data format settings used for the device
            Dictionary<string, string> settings = outputStream.ConnectionString.ParseKeyValuePairs(';', '=', '{', '}');
            // When the key is absent, the format defaults to FloatingPoint; a present value is
            // matched ignoring case, and a value naming no DataFormat member makes Enum.Parse
            // throw.
            DataFormat dataFormat = settings.TryGetValue("dataFormat", out string? dataFormatString)
                ? (DataFormat)Enum.Parse(typeof(DataFormat), dataFormatString, true)
                : DataFormat.FloatingPoint;
            // Follows the same rule as the data format, defaulting to Polar.
            CoordinateFormat coordinateFormat = settings.TryGetValue("coordinateFormat", out string? coordinateFormatString)
                 ? (CoordinateFormat)Enum.Parse(typeof(CoordinateFormat), coordinateFormatString, true)
                 : CoordinateFormat.Polar;

            // The single data format read from the stream is applied to phasor, frequency and
            // analog values alike.
            newStreamDevice.PhasorDataFormat = dataFormat;
            newStreamDevice.FrequencyDataFormat = dataFormat;
            newStreamDevice.AnalogDataFormat = dataFormat;
            newStreamDevice.CoordinateFormat = coordinateFormat;
            newStreamDevice.Enabled = true;

            // Only an OkObjectResult counts as success, and its Value supplies the saved record
            // whose ID every child row references.
            IActionResult result = await base.Post(newStreamDevice, cancellationToken).ConfigureAwait(false);

            if (result is not OkObjectResult okResult)
                return NotFound();

            OutputStreamDevice addedStreamDevice = (OutputStreamDevice)okResult.Value;

            if (deviceIndex == 0)
                osDevice = addedStreamDevice;

            if (addedStreamDevice == null)
                return NotFound();

            TableOperations<Phasor> phasorTable = new(connection);

            // Get a list of phasors for the device based on the phasor types and phases to include in the request
            List<Phasor> phasors = phasorTable.QueryRecordsWhere("DeviceID = {0}", device.ID).ToList();

            // The requested characters become sets, and a phasor is kept only when both its Type
            // and its Phase appear, so an empty list for either excludes every phasor.
            HashSet<char> includedPhasorTypes = [];
            foreach (char type in request.PhasorTypesToInclude)
                includedPhasorTypes.Add(type);
            HashSet<char> includedPhases = [];
            foreach (char phase in request.PhasorPhasesToInclude)
                includedPhases.Add(phase);

            foreach (Phasor? phasor in phasors)
            {
                if (phasor is null || !includedPhasorTypes.Contains(phasor.Type) || !includedPhases.Contains(phasor.Phase))
                    continue;

                // Query the two corresponding measurement records for the actual phasor angle and magnitude
                List<MeasurementDetail> measurements = measurementTable.QueryRecordsWhere("PhasorSourceIndex = {0} AND DeviceID = {1}", phasor.SourceIndex, device.ID).ToList();

                // A phasor is mapped only if the device has both an angle (PA) and a magnitude
                // (PM) measurement at the same PhasorSourceIndex; if several match, the first of
                // each is used.
                MeasurementDetail? phasorAngle = measurements.FirstOrDefault(m => m?.SignalTypeSuffix == "PA");
                MeasurementDetail? phasorMagnitude = measurements.FirstOrDefault(m => m?.SignalTypeSuffix == "PM");

                if (phasorAngle is null || phasorMagnitude is null)
                    continue;

                TableOperations<OutputStreamDevicePhasor> outputPhasorTable = new(connection);
                OutputStreamDevicePhasor newOutputPhasor = outputPhasorTable.NewRecord();

                newOutputPhasor.OutputStreamDeviceID = addedStreamDevice.ID;
                newOutputPhasor.AngleSignalID = phasorAngle.SignalID;
                newOutputPhasor.MagnitudeSignalID = phasorMagnitude.SignalID;
                newOutputPhasor.Type = phasor.Type;
                newOutputPhasor.Phase = phasor.Phase;
                // Using the source index as LoadOrder carries the device's own phasor order into
                // the stream.
                newOutputPhasor.LoadOrder = phasor.SourceIndex;
                newOutputPhasor.Label = phasor.Label ?? string.Empty;

                // Both signals are registered as output measurements of the stream device before
                // the phasor row that refers to them is added.
                OutputStreamDeviceMeasurementController.EnsureOutputMeasurementExists(newOutputPhasor.OutputStreamDeviceID, newOutputPhasor.AngleSignalID);
                OutputStreamDeviceMeasurementController.EnsureOutputMeasurementExists(newOutputPhasor.OutputStreamDeviceID, newOutputPhasor.MagnitudeSignalID);

                outputPhasorTable.AddNewRecord(newOutputPhasor);
            }

            if (request.IncludeDigitals)
            {
                // Only a PhasorProtocol setting that parses, ignoring case, to IEEEC37_118V2
                // selects the 2011 label format; a missing or unparsable value selects the 2005
                // format.
                bool is2011Protocol = settings.TryGetValue("PhasorProtocol", out string? protocolString)
                    && Enum.TryParse(protocolString, true, out PhasorProtocol protocol)
                    && protocol == PhasorProtocol.IEEEC37_118V2;

                // Query all digital measurement records (SignalTypeSuffix = "DV") for the device
                List<MeasurementDetail> digitalMeasurements = measurementTable
                    .QueryRecordsWhere("DeviceID = {0} AND SignalTypeSuffix = {1}", device.ID, "DV").ToList();

                foreach (MeasurementDetail? digitalMeasurement in digitalMeasurements)
                {
                    if (digitalMeasurement is null)
                        continue;

                    TableOperations<OutputStreamDeviceDigital> outputDigitalTable = new(connection);
                    OutputStreamDeviceDigital newDigital = outputDigitalTable.NewRecord();

                    newDigital.OutputStreamDeviceID = addedStreamDevice.ID;
                    newDigital.OutputMeasurementID = digitalMeasurement.SignalID;

                    // Priority for determining the digital label: 
                    // 1. Alternate Tag from Measurement Records
                    // 2. Alternate Tag 2 from Measurement Records
                    // 3. Alternate Tag 3 from Measurement Records
                    string digitalLabel = digitalMeasurement.AlternateTag ?? digitalMeasurement.AlternateTag2 ?? digitalMeasurement.AlternateTag3 ?? string.Empty;
                    // For example, a tag of "Trip|Close" becomes "Trip|Close" followed by fourteen
                    // empty entries under the 2011 format, while the 2005 format pads the whole
                    // text with spaces to 256 characters.
                    newDigital.Label = is2011Protocol ? NormalizeDigitalLabel2011(digitalLabel) : NormalizeDigitalLabel2005(digitalLabel);

                    OutputStreamDeviceMeasurementController.EnsureOutputMeasurementExists(addedStreamDevice.ID, digitalMeasurement.SignalID);

                    outputDigitalTable.AddNewRecord(newDigital);
                }
            }

            // Analogs - query all analog measurement records (other than phasor angle, magnitude, digital, and status flags) for the device,
            // create the output stream measurement records, and then create the output stream device analog records with the appropriate mappings
            if (request.IncludeAnalogs)
            {
                // Everything except the digital, phasor angle, phasor magnitude and status flag
                // suffixes is treated as an analog.
                List<MeasurementDetail> analogMeasurements = measurementTable
                    .QueryRecordsWhere("DeviceID = {0} AND SignalTypeSuffix NOT IN ('DV', 'PA', 'PM', 'ST')", device.ID).ToList();

                foreach (MeasurementDetail? analogMeasurement in analogMeasurements)
                {
                    if (analogMeasurement is null)
                        continue;

                    TableOperations<OutputStreamDeviceAnalog> outputAnalogTable = new(connection);
                    OutputStreamDeviceAnalog newAnalog = outputAnalogTable.NewRecord();

                    newAnalog.OutputStreamDeviceID = addedStreamDevice.ID;
                    newAnalog.OutputMeasurementID = analogMeasurement.SignalID;
                    newAnalog.Label = analogMeasurement.PointTag ?? string.Empty;

                    // get the signal index from the analog measurement's signal reference
                    SignalReference signalReference = new(analogMeasurement.SignalReference);
                    // An index of 0 is raised to 1, so index 0 and index 1 resolve to the same
                    // analog type lookup.
                    if (signalReference.Index == 0)
                        signalReference.Index = 1;

                    // For a device with a parent, the lookup uses the parent's acronym as station
                    // name and the device's AccessID as macID; a device without a parent uses its
                    // own acronym and a null macID.
                    string stationName = device.ParentID is not null
                        ? device.ParentAcronym
                        : device.Acronym;

                    int? macID = device.ParentID is not null
                        ? device.AccessID
                        : null;

                    newAnalog.Type = OutputStreamDeviceMeasurementController.GetCachedAnalogType(signalReference.Index, stationName, macID);
                    OutputStreamDeviceMeasurementController.EnsureOutputMeasurementExists(addedStreamDevice.ID, analogMeasurement.SignalID);

                    outputAnalogTable.AddNewRecord(newAnalog);
                }
            }
        }

        return Ok(osDevice);
    }

    /// <summary>
    /// Splits the label on '|' into exactly 16 entries, filling missing ones with empty strings and
    /// dropping any past the sixteenth, then cuts each entry to at most 256 characters before
    /// rejoining; an empty label yields fifteen '|' characters.
    /// </summary>
    private static string NormalizeDigitalLabel2011(string label)
    {
        string[] labels = (label ?? "").Split('|');
        Array.Resize(ref labels, 16);

        for (int i = 0; i < labels.Length; ++i)
        {
            string item = labels[i] ?? "";
            labels[i] = item.Length > 256 ? item[..256] : item;
        }

        return string.Join("|", labels);
    }

    /// <summary>
    /// Always returns exactly 256 characters: shorter labels get trailing spaces, longer ones are
    /// cut, and a null label becomes 256 spaces.
    /// </summary>
    private static string NormalizeDigitalLabel2005(string label) => (label ?? "").PadRight(256)[..256];
}
