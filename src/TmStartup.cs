/*
 * Runs in the background for the lifetime of the web host and owns its native connections. At
 * start it initializes the native library, registers the task and its stop event, and connects to
 * the TM server. It then checks the license and the build date, connects to the RB server, opens
 * the SQL redirector and passes the connection ids to the shared infrastructure. Any startup
 * failure is logged and stops the whole application. While running, it polls the stop event and
 * shuts the host down on a server request. On stop it terminates the connections.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Belbeno.Oik.Tm.Helpers;
using Belbeno.Oik.Tm.Interfaces;
using Belbeno.Oik.Tm.Native.Interfaces;
using Belbeno.Oik.Tm.Utils;
using Belbeno.Oik.Web.Infrastructure.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace Belbeno.Oik.Web
{
    public class TmStartup : BackgroundService
    {
        private               int            _tmCid;
        private               int            _rbCid;
        private               int            _rbPort;
        private               TmUserInfo     _userInfo;
        private               TmServerFeatures _serverFeatures;
        
        public const          string         ApplicationName = "Web";
        private const         string         TraceName       = "Belbeno.Oik.Web";
        private const         string         TraceComment    = "<Belbeno.Oik.Web>";
        
        /// <summary>
        /// Gives "Host\Tm", or with a backup host "Host\Tm{BackupHost\BackupTm}". For example,
        /// srv1/TMS with backup srv2/TMS2 gives "srv1\TMS{srv2\TMS2}".
        /// </summary>
        public static string CreateTmConnectionString(OikConfig oikConfig) =>
            string.IsNullOrEmpty(oikConfig.BackupHost)
                ? $"{oikConfig.Host}\\{oikConfig.Tm}"
                : $"{oikConfig.Host}\\{oikConfig.Tm}{{{oikConfig.BackupHost}\\{oikConfig.BackupTm}}}";
        
        /// <summary>
        /// Same format as the TM string, using the Rb and BackupRb names.
        /// </summary>
        public static string CreateRbConnectionString(OikConfig oikConfig) =>
            string.IsNullOrEmpty(oikConfig.BackupHost)
                ? $"{oikConfig.Host}\\{oikConfig.Rb}"
                : $"{oikConfig.Host}\\{oikConfig.Rb}{{{oikConfig.BackupHost}\\{oikConfig.BackupRb}}}";

        /// <summary>
        /// Stop-event handle from task registration, polled by ExecuteAsync.
        /// </summary>
        private nint                     _stopEventHandle;
        
        private readonly OikConfig                _oikConfig;
        private readonly IHostApplicationLifetime _applicationLifetime;
        private readonly ICommonInfrastructure    _infr;
        private readonly AppBuildInfo             _appBuildInfo;
        
        public TmStartup(ICommonInfrastructure infr, IHostApplicationLifetime applicationLifetime, OikConfig oikConfig, AppBuildInfo appBuildInfo)
        {
            _infr                        = infr;
            _applicationLifetime         = applicationLifetime;
            _oikConfig                   = oikConfig;
            _appBuildInfo               = appBuildInfo;
        }

        public override async Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                // The task registers itself right after native initialization, and the returned
                // stop handle is kept for ExecuteAsync.
                Tms.InitNativeLibrary();
                (_, _stopEventHandle) = Tms.RegisterOikTaskProcess();
                Tms.SetUserCredentials(_oikConfig.User, _oikConfig.Password);

                // Connect returns 0 on failure. The counter increments before the check, so there
                // are 12 attempts with 11 waits of 5000 ms, about 55 s, before giving up.
                var retryCount = 0;
                
                while (true)
                {
                    _tmCid = Tms.Connect(null, CreateTmConnectionString(_oikConfig), ApplicationName, null, nint.Zero);
                    if (_tmCid != 0) 
                        break;
                    Tms.PrintDebug("Нет связи с ТМ-сервером, ошибка " + Tms.GetLastError());
                    if (++retryCount > 11)
                        throw new Exception("Нет связи с ТМ-сервером, ошибка " + Tms.GetLastError());
                    // Cancellation during the delay throws, and the catch below handles it like
                    // any other failure.
                    await Task.Delay(5000, cancellationToken);
                }

                // A zero WebClient10 license feature means the web client is not licensed. The TM
                // connection is closed before failing.
                if (Tms.GetLicenseFeature(_tmCid, LicenseFeature.WebClient10) == 0)
                {
                    Tms.Disconnect(_tmCid);
                    throw new Exception("Лицензионный файл запрещает использование Веб-Клиент10");
                }
                
                // The license's DateBuild feature is a timestamp. A web client built after that
                // date is refused, and the TM connection is closed first.
                var maxDateTime = DateUtil.GetDateTimeFromTimestamp((long) Tms.GetLicenseFeature(_tmCid, LicenseFeature.DateBuild));
                var serverDateTime = _appBuildInfo.DateTime;
                
                if (serverDateTime > maxDateTime)
                {
                    Tms.Disconnect(_tmCid);
                    throw new Exception($"Дата сборки веб-клиента {serverDateTime:dd.MM.yyyy}, разрешено обновление до {maxDateTime:dd.MM.yyyy}");
                }

                // The RB connection retries the same way. On final failure the TM connection is
                // closed so nothing stays open.
                retryCount = 0;
                while (true)
                {
                    // Unlike the TM connection, the RB connection is given an empty callback
                    // delegate instead of null.
                    _rbCid = Tms.Connect(null, CreateRbConnectionString(_oikConfig), ApplicationName, Tms.EmptyTmCallbackDelegate, nint.Zero);
                    if (_rbCid != 0) break;
                    Tms.PrintDebug("Нет связи с RB-сервером, ошибка " + Tms.GetLastError());
                    if (++retryCount > 11)
                    {
                        Tms.Disconnect(_tmCid);
                        throw new Exception("Нет связи с RB-сервером, ошибка " + Tms.GetLastError());
                    }
                    await Task.Delay(5000, cancellationToken);
                }
                
                retryCount = 0;
                while (true)
                {
                    // Returns the redirector port, or 0 on failure. After 12 failed attempts, both
                    // connections are closed before throwing.
                    _rbPort = Tms.OpenSqlRedirector(_rbCid);
                    if (_rbPort != 0) break;
                    Tms.PrintDebug("Ошибка при открытии редиректора к SQL");
                    if (++retryCount > 11)
                    {
                        Tms.Disconnect(_tmCid);
                        Tms.Disconnect(_rbCid);
                        throw new Exception("Ошибка при открытии редиректора к SQL");
                    }
                    await Task.Delay(5000, cancellationToken);
                }

                _userInfo = Tms.GetUserInfo(_tmCid, _oikConfig.Tm);
                _serverFeatures = Tms.GetTmServerFeatures(_tmCid);
                
                // The shared infrastructure receives the connection ids, port, user info and
                // server features. Services resolved after startup work through it.
                _infr.InitializeTm(_tmCid, _rbCid, _rbPort, _userInfo, _serverFeatures);
                
                Tms.PrintMessage("Соединение с сервером установлено");

                // Calling the base method starts ExecuteAsync, and it is reached only after every
                // connection step has succeeded.
                await base.StartAsync(cancellationToken);
            }
            catch (Exception e)
            {
                // The exception is not rethrown. The failure is logged and the whole application
                // is asked to stop, so ExecuteAsync never starts.
                Tms.PrintError(e.Message);
                Tms.PrintError("Задача будет закрыта");
                _applicationLifetime.StopApplication();
            }
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // The blocking native wait runs on the thread pool with a timeout of 1000, so the
                // loop re-checks stoppingToken between waits.
                var isRequested = await Task.Run(() => Tms.StopEventSignalDuringWait(_stopEventHandle, 1000), stoppingToken);
                if (isRequested)
                {
                    Tms.PrintMessage("Получено сообщение об остановке со стороны сервера");
                    // A stop request from the server shuts down the whole host, not just this
                    // service.
                    _applicationLifetime.StopApplication();
                    break;
                }
            }
        }
        
        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            // Native teardown is skipped when no TM connection id was ever obtained.
            if (_tmCid > 0)
            {
                // Both connections are terminated before the infrastructure is cleared.
                Tms.Terminate(_tmCid, _rbCid);
                _infr.TerminateTm();
            }
            Tms.PrintMessage("Задача будет закрыта");
            await base.StopAsync(cancellationToken);
        }
    }
}
