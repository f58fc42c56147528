// Stand-in for the OIK TM/RB client library (not served by any registry): the interfaces the web
// service is written against.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace Belbeno.Oik.Tm.Interfaces
{
    public interface ICommonInfrastructure
    {
        IOikDataApi OikDataApi { get; }
        ICommonServerService ServerService { get; }
        int TmCid { get; }
        int RbCid { get; }
        TmUserInfo TmUserInfo { get; }

        OikSqlConnection CreateOikSqlConnection();
        void InitializeTm(int tmCid, int rbCid, int rbPort, TmUserInfo userInfo, TmServerFeatures serverFeatures);
        void TerminateTm();
    }

    public interface ICommonServerService
    {
        bool IsConnected { get; }
    }

    public interface ITmsApi
    {
    }

    public interface IOikSqlApi
    {
        OikSqlConnection CreateConnection(int rbCid, int rbPort);
    }

    public interface IOikDataApi
    {
        void SetInfrastructure(ICommonInfrastructure infr);

        Task SetStatus(int ch, int rtu, int point, int status);
        Task SwitchStatusManually(TmStatus status, bool alsoBlockManually);
        Task UpdateStatus(TmStatus status);
        Task UpdateStatuses(IEnumerable<TmStatus> statuses);
        Task UpdateAnalog(TmAnalog analog);
        Task UpdateAnalogs(IEnumerable<TmAnalog> analogs);
        Task UpdateTagPropertiesAndClassData(TmTag tag);
        Task UpdateTagsPropertiesAndClassData(IEnumerable<TmTag> tags);

        Task<IEnumerable<TmEvent>> GetEventsArchive(TmEventFilter filter);
        Task<TmEventElix> GetCurrentEventsElix();
        Task<(List<TmEvent>, TmEventElix)> GetCurrentEvents(TmEventElix elix);

        Task<IEnumerable<TmAnalogImpulseArchiveInstant>> GetImpulseArchiveInstant(TmAnalog analog, TmAnalogRetroFilter filter);
        Task<IEnumerable<TmAnalogImpulseArchiveAverage>> GetImpulseArchiveAverage(TmAnalog analog, TmAnalogRetroFilter filter);
        Task<IEnumerable<TmAnalogRetro>> GetAnalogRetro(TmAnalog analog, TmAnalogRetroFilter filter, int retroIndex = 0);

        Task<(string, string)> GetCurrentServerName();
        Task<DateTime?> GetSystemTime();
        Task<string> GetChannelName(int ch);
        Task<string> GetRtuName(int ch, int rtu);

        Task<IEnumerable<TmStatus>> LookupStatuses(TmStatusFilter filter);
        Task<IEnumerable<TmAnalog>> LookupAnalogs(TmAnalogFilter filter);
        Task<IEnumerable<TmAlert>> GetAlerts();
        Task<IEnumerable<TmClassStatus>> GetStatusClasses();
        Task<IEnumerable<TmClassAnalog>> GetAnalogClasses();
        Task<IEnumerable<TmChannel>> GetTmTreeChannels();
        Task<IEnumerable<TmRtu>> GetTmTreeRtus(int ch);
        Task<IEnumerable<TmStatus>> GetTmTreeStatuses(int ch, int rtu);
        Task<IEnumerable<TmAnalog>> GetTmTreeAnalogs(int ch, int rtu);
    }

    /// <summary>
    /// A connection to the OIK database through the RB server's SQL redirector.
    /// </summary>
    public sealed class OikSqlConnection : IDisposable
    {
        public DbConnection DbConnection { get; }

        public OikSqlConnection(DbConnection dbConnection)
        {
            DbConnection = dbConnection;
        }

        public Task OpenAsync(CancellationToken cancellationToken = default) => DbConnection.OpenAsync(cancellationToken);

        public void Dispose() => DbConnection.Dispose();
    }
}

namespace Belbeno.Oik.Tm.Native.Interfaces
{
    public interface ITmNative
    {
    }
}
