/*
 * Event record that pairs a CDEF file name and a CPSD file name with a computation Guid and an
 * identification Guid.
 */
using Gemstone.Data.Model;
using OscillationDetection;
using System;

namespace OscillationSourceLocationAdapters.Model;

[EventType("DEFVisualization")]
public class VisualInformation: IEventType
{
    public string CDEFFileName { get; set; }
    public string CPSDFileName { get; set; }

    public Guid ComputationID { get; set; }
    public Guid IdentificationID { get; set; }
}
