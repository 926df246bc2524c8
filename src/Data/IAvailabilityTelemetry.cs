/*
 * Shape of telemetry a check writes into: ordered messages and keyed properties.
 */
using System.Collections.Generic;

namespace MeldeRen.Telemetry.Data
{
    public interface IAvailabilityTelemetry
    {
        IList<string> Messages { get; }
        IDictionary<string, string> Properties { get; }
    }
}
