/*
 * Tests SqlServerCheck through the built program's exit code and console output, and on its own
 * through what a check records in telemetry before its exception reaches the caller.
 */
using System;
using System.Diagnostics;
using MeldeRen.Telemetry.Checks;
using MeldeRen.Telemetry.Data;
using Xunit;

namespace MeldeRen.Telemetry.Tests
{
    public class SqlServerCheckTests
    {
        [Fact]
        public void ProgramReportsTheStandInAvailable()
        {
            // Runs the built assembly through the dotnet host and captures stdout for the
            // assertions below.
            var start = new ProcessStartInfo("dotnet", "MeldeRen.Telemetry.dll") { RedirectStandardOutput = true };

            using (var process = Process.Start(start))
            {
                // Reading all output before WaitForExit avoids blocking if the child fills the
                // redirected pipe.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                Assert.Equal(0, process.ExitCode);
                Assert.Contains("Stub.Telemetry", output);
                Assert.Contains("Server: Stub", output);
                Assert.Contains("Database: Telemetry", output);
                Assert.Contains("Password=*****", output);
            }
        }

        [Fact]
        public void ServerNameAloneBuildsATrustedConnectionAndPassesItsFailureOn()
        {
            var telemetry = new AvailabilityTelemetry();
            var check = new SqlServerCheck() { Server = "127.0.0.1" };

            Assert.ThrowsAny<Exception>(() => check.CheckAvailability(telemetry));
            // Given only Server, the check records a connection string with Master and Integrated
            // Security, even though connecting throws.
            Assert.Equal("Data Source=127.0.0.1;Initial Catalog=Master;Integrated Security=True", telemetry.Properties["ConnectionString"]);
            Assert.Equal("False", telemetry.Properties["ConnectedSuccessfully"]);
        }

        [Fact]
        public void UnparsableConnectionStringIsReportedInvalidAndPassedOn()
        {
            var telemetry = new AvailabilityTelemetry();
            var check = new SqlServerCheck() { ConnectionString = "not a connection string" };

            Assert.Throws<ArgumentException>(() => check.CheckAvailability(telemetry));
            // A string that fails parsing is recorded as {invalid}, and the first message is
            // {null}.
            Assert.Equal("{invalid}", telemetry.Properties["ConnectionString"]);
            Assert.Equal("{null}", telemetry.Messages[0]);
        }
    }
}
