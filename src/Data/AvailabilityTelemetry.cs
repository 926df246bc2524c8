/*
 * Mutable telemetry container; messages and properties start empty and are filled during a check.
 */
using System.Collections.Generic;

namespace MeldeRen.Telemetry.Data
{
    public class AvailabilityTelemetry : IAvailabilityTelemetry
    {
        public IList<string> Messages { get; } = new List<string>();
        public IDictionary<string, string> Properties { get; } = new Dictionary<string, string>();
    }
}
