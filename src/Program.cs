/*
 * Runs each check from the factory, prints its status, messages and properties, and returns 1 if
 * any check was unavailable, else 0.
 */
using System;
using MeldeRen.Telemetry.Checks;
using MeldeRen.Telemetry.Data;

namespace MeldeRen.Telemetry
{
    internal class Program
    {
        private static int Main()
        {
            var exitCode = 0;

            foreach (var check in SqlServerCheck.CreateSqlCheckForAllConnectionStrings())
            {
                // New telemetry per check keeps one check's output out of the next.
                var telemetry = new AvailabilityTelemetry();
                var available = false;

                try
                {
                    available = check.CheckAvailability(telemetry);
                }
                catch (Exception exception)
                {
                    // A throwing check counts as unavailable, and its message is still printed.
                    telemetry.Messages.Add(exception.Message);
                }

                Console.WriteLine(available ? "Available" : "Unavailable");

                foreach (var message in telemetry.Messages)
                {
                    Console.WriteLine(message);
                }

                foreach (var property in telemetry.Properties)
                {
                    Console.WriteLine(property.Key + ": " + property.Value);
                }

                // Failure sticks: available, unavailable, available still ends at 1.
                exitCode = available ? exitCode : 1;
            }

            return exitCode;
        }
    }
}
