/*
 * Contract for a check that records telemetry and returns availability.
 */
namespace MeldeRen.Telemetry.Checks
{
    public interface ICheckAvailability
    {
        bool CheckAvailability(MeldeRen.Telemetry.Data.IAvailabilityTelemetry availabilityTelemetry);
    }
}
