// Stand-in for the OIK TM/RB client library (not served by any registry): the native calls. A
// connection checks the user's credentials against the stand-in tables; the licence answer always
// refuses.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Belbeno.Oik.Tm.Interfaces;
using Dapper;
using Npgsql;

namespace Belbeno.Oik.Tm.Utils
{
    public delegate void TmCallbackDelegate(nint parameter);

    public static class Tms
    {
        private record Connection(string Host, string Server, TmUserInfo User);

        private static readonly ConcurrentDictionary<int, Connection> Connections = new();
        private static readonly ManualResetEvent StopEvent = new(false);
        private static readonly AsyncLocal<(string User, string Password)> Credentials = new();
        private static readonly AsyncLocal<string> LastError = new();
        private static int _lastCid;

        public static readonly TmCallbackDelegate EmptyTmCallbackDelegate = _ => { };

        public static void InitNativeLibrary()
        {
        }

        /// <summary>
        /// Returns the task's name and the handle of the event the server signals to stop it.
        /// </summary>
        public static (string, nint) RegisterOikTaskProcess() =>
            (AppDomain.CurrentDomain.FriendlyName, StopEvent.SafeWaitHandle.DangerousGetHandle());

        public static bool StopEventSignalDuringWait(nint stopEventHandle, int milliseconds) =>
            StopEvent.WaitOne(milliseconds);

        /// <summary>
        /// The credentials of the next Connect made by this flow of execution.
        /// </summary>
        public static void SetUserCredentials(string user, string password) => Credentials.Value = (user, password);

        /// <summary>
        /// Connects to "host\server", optionally followed by a backup "{host\server}". Returns the
        /// connection id, or 0 with GetLastError set.
        /// </summary>
        public static int Connect(string profile, string connectionString, string applicationName,
                                  TmCallbackDelegate callback, nint callbackParameter)
        {
            var primary = connectionString.Split('{')[0].Split('\\');
            var (host, server) = (primary[0], primary.Length > 1 ? primary[1] : "");
            try
            {
                using var db = TmServerStandIn.Open(TmServerStandIn.CreateConnectionString(host));
                var (user, password) = Credentials.Value;
                var userInfo = db.QueryFirstOrDefault<TmUserInfo>(
                    "SELECT id, name, group_id AS groupid, permissions FROM tm_users WHERE name = @user AND password = @password",
                    new { user = user ?? "", password = password ?? "" });
                if (userInfo == null)
                {
                    LastError.Value = "Неверное имя пользователя или пароль";
                    return 0;
                }
                var cid = Interlocked.Increment(ref _lastCid);
                Connections[cid] = new Connection(host, server, userInfo);
                return cid;
            }
            catch (Exception e) when (e is NpgsqlException or ArgumentException)
            {
                LastError.Value = e.Message;
                return 0;
            }
        }

        public static string GetLastError() => LastError.Value ?? "";

        public static void Disconnect(int cid) => Connections.TryRemove(cid, out _);

        public static void Terminate(int tmCid, int rbCid)
        {
            Disconnect(tmCid);
            Disconnect(rbCid);
        }

        /// <summary>
        /// The licence server stand-in: it grants nothing, so every feature answers 0.
        /// </summary>
        public static ulong GetLicenseFeature(int cid, LicenseFeature feature) => 0;

        /// <summary>
        /// The redirector's port to the OIK database, or 0 when the RB connection is unknown.
        /// </summary>
        public static int OpenSqlRedirector(int rbCid) =>
            Connections.TryGetValue(rbCid, out var connection)
                ? new NpgsqlConnectionStringBuilder(TmServerStandIn.CreateConnectionString(connection.Host)).Port
                : 0;

        public static TmUserInfo GetUserInfo(int cid, string server) =>
            Connections.TryGetValue(cid, out var connection) ? connection.User : null;

        public static TmServerFeatures GetTmServerFeatures(int cid) => new();

        public static (string Host, string Server) GetServerName(int cid) =>
            Connections.TryGetValue(cid, out var connection) ? (connection.Host, connection.Server) : (null, null);

        /// <summary>
        /// The stand-in database of a connection.
        /// </summary>
        public static string GetConnectionString(int cid, int port = 0) =>
            Connections.TryGetValue(cid, out var connection)
                ? TmServerStandIn.CreateConnectionString(connection.Host, port)
                : throw new InvalidOperationException("Нет соединения с сервером");

        public static void PrintDebug(string message) => Console.WriteLine($"[DEBUG] {message}");

        public static void PrintMessage(string message) => Console.WriteLine($"[INFO] {message}");

        public static void PrintError(string message) => Console.Error.WriteLine($"[ERROR] {message}");
    }

    public static class DateUtil
    {
        public static DateTime GetDateTimeFromTimestamp(long timestamp) =>
            DateTimeOffset.FromUnixTimeSeconds(timestamp).LocalDateTime;
    }

    public static class Extensions
    {
        public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);

        public static bool IsNullOrEmpty<T>(this List<T> list) => list == null || list.Count == 0;

        public static string GetDescription(this Enum value) =>
            value.GetType().GetField(value.ToString())?
                .GetCustomAttributes(typeof(DescriptionAttribute), false)
                .Cast<DescriptionAttribute>()
                .FirstOrDefault()?.Description ?? value.ToString();
    }
}
