/*
 * Checks whether SQL Server is reachable by opening a connection and reading back the server and
 * database names, then records the outcome on an availability telemetry object. A static factory
 * builds one check for each configured connection string. A check can also be given only Server
 * and optionally Database, and a trusted-connection string is composed from them before
 * connecting. CheckAvailability resets the per-call result state, fills it through the two
 * helpers, and reports it.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

// ReSharper disable once CheckNamespace - intentional
namespace MeldeRen.Telemetry.Checks
{
    internal class SqlServerCheck : ICheckAvailability
    {
        public string ConnectionString { get; set; }
        public string Server { get; set; }
        public string Database { get; set; }

        private bool ConnectedSuccessfully { get; set; }
        private string ScalarValue { get; set; }

        /// <summary>
        /// Lazily yields one check for each entry in the application's connection strings section,
        /// setting only ConnectionString. Server and Database stay null until a successful query
        /// fills them.
        /// </summary>
        public static IEnumerable<SqlServerCheck> CreateSqlCheckForAllConnectionStrings()
        {
            foreach (ConnectionStringSettings connectionString in ConfigurationManager.ConnectionStrings)
            {
                yield return new SqlServerCheck()
                {
                    ConnectionString = connectionString.ConnectionString,
                };
            }
        }

        #region ICheckAvailability implementation

        public bool CheckAvailability(MeldeRen.Telemetry.Data.IAvailabilityTelemetry availabilityTelemetry)
        {
            try
            {
                // Resetting here keeps a failed run from reporting values left over from an
                // earlier successful run on the same instance.
                ConnectedSuccessfully = false;
                ScalarValue = null;

                // This must run before connecting, because it may be what creates the connection
                // string.
                this.CheckConnectionString();

                this.ConnectToSqlServer();

            }
            finally
            {
                // The finally block records telemetry even when connecting throws, and the
                // exception still propagates to the caller.
                availabilityTelemetry.Messages.Add(ScalarValue ?? "{null}");
                availabilityTelemetry.Properties.Add("ConnectedSuccessfully", ConnectedSuccessfully.ToString());
                availabilityTelemetry.Properties.Add("Server", Server);
                availabilityTelemetry.Properties.Add("Database", Database);
                availabilityTelemetry.Properties.Add("ConnectionString", MaskPassword(ConnectionString));
            }

            return ConnectedSuccessfully;
        }

        #endregion

        #region Helper Methods

        protected virtual void ConnectToSqlServer()
        {
            using (var connection = new SqlConnection(this.ConnectionString))
            {
                connection.Open();

                var command = new SqlCommand("Select @@ServerName + '.' + db_Name()", connection);
                command.CommandType = CommandType.Text;

                using (command)
                {
                    var result = command.ExecuteScalar();

                    // This is set as soon as the query returns, whatever type the result has.
                    this.ConnectedSuccessfully = true;

                    if (result != null && result is string)
                    {
                        this.ScalarValue = result.ToString();

                        // For example, "SQL01.Orders" gives Server "SQL01" and Database "Orders".
                        // A name containing a dot yields more than two parts, so the properties
                        // stay unchanged.
                        var values = this.ScalarValue.Split('.');

                        if (values.Length == 2)
                        {
                            this.Server = values[0];
                            this.Database = values[1];
                        }
                    }
                }
            }
        }
        protected virtual void CheckConnectionString()
        {
            // A connection string is built only when none exists. For example, Server "SQL01" with
            // no Database gives "Server=SQL01;Database=Master;Trusted_Connection=True;".
            if (String.IsNullOrEmpty(this.ConnectionString))
            {
                if (!String.IsNullOrWhiteSpace(this.Server))
                {
                    this.Database = String.IsNullOrWhiteSpace(Database) ? "Master" : this.Database;
                    this.ConnectionString = String.Format("Server={0};Database={1};Trusted_Connection=True;", this.Server, this.Database);
                }
            }
        }

        /// <summary>
        /// Null or empty input is returned unchanged. Otherwise the string is parsed, any non-empty
        /// password is replaced with asterisks, and the builder's rebuilt string is returned. Input
        /// that cannot be parsed yields "{invalid}".
        /// </summary>
        private static string MaskPassword(string connectionString)
        {
            if (String.IsNullOrEmpty(connectionString))
            {
                return connectionString;
            }

            try
            {
                var builder = new SqlConnectionStringBuilder(connectionString);

                if (!String.IsNullOrEmpty(builder.Password))
                {
                    builder.Password = "*****";
                }

                return builder.ConnectionString;
            }
            catch (ArgumentException)
            {
                return "{invalid}";
            }
            catch (KeyNotFoundException)
            {
                return "{invalid}";
            }
        }

        #endregion
    }
}
