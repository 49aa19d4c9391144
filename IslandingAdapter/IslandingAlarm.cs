/*
 * Describes an "island" event type for the adapter UI, holding string, Guid and coordinate arrays
 * that may each be null.
 */
using Gemstone.Data.Model;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;
using System;

namespace IslandingAdapter
{
    [EventType("island")]
    [UIResource("AdaptersUI", ".EventDetails.IslandEvent.main.js")]
    [UIResource("AdaptersUI", ".EventDetails.IslandEvent.chunk.js")]
    public class IslandingAlarm : IEventType
    {
        public string[]? Devices { get; set; }
        public Guid[]? Frequencies { get; set; }
        /// <summary>
        /// Jagged array, so each inner array may differ in length; no pairing with Devices is
        /// enforced.
        /// </summary>
        public double[][]? LatLong { get; set; }
    }
}
