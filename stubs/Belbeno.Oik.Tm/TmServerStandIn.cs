// Stand-in for the OIK TM/RB client library (not served by any registry). The TM and RB servers
// are not rebuilt: their state lives in plain tables of the local PostgreSQL (stubs/oik.sql), which
// this library reads and writes. OIK_STANDIN_DB may override the database settings; the host is the
// one the application connects to (Oik:Host).
using System;
using Npgsql;

namespace Belbeno.Oik.Tm
{
    public static class TmServerStandIn
    {
        public static string CreateConnectionString(string host, int port = 0)
        {
            var builder = new NpgsqlConnectionStringBuilder(
                Environment.GetEnvironmentVariable("OIK_STANDIN_DB") ?? "Database=oik;Username=oik;Password=oik")
            {
                Host = host
            };
            if (port != 0)
                builder.Port = port;
            return builder.ConnectionString;
        }

        public static NpgsqlConnection Open(string connectionString)
        {
            var connection = new NpgsqlConnection(connectionString);
            connection.Open();
            return connection;
        }
    }
}
