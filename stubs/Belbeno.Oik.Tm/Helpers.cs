// Stand-in for the OIK TM/RB client library (not served by any registry): the infrastructure that
// holds one set of TM/RB connections and the APIs bound to them.
using System.Threading;
using System.Threading.Tasks;
using Belbeno.Oik.Tm.Interfaces;

namespace Belbeno.Oik.Tm.Helpers
{
    public class CommonInfrastructure : ICommonInfrastructure
    {
        private readonly IOikSqlApi _sql;
        private          int        _rbPort;

        public IOikDataApi          OikDataApi    { get; }
        public ICommonServerService ServerService { get; }
        public int                  TmCid         { get; private set; }
        public int                  RbCid         { get; private set; }
        public TmUserInfo           TmUserInfo    { get; private set; }

        public CommonInfrastructure(IOikDataApi api, ITmsApi tms, IOikSqlApi sql, ICommonServerService serverService)
        {
            OikDataApi    = api;
            _sql          = sql;
            ServerService = serverService;
            api.SetInfrastructure(this);
        }

        public void InitializeTm(int tmCid, int rbCid, int rbPort, TmUserInfo userInfo, TmServerFeatures serverFeatures)
        {
            TmCid      = tmCid;
            RbCid      = rbCid;
            _rbPort    = rbPort;
            TmUserInfo = userInfo;
        }

        public void TerminateTm()
        {
            TmCid = RbCid = _rbPort = 0;
        }

        public OikSqlConnection CreateOikSqlConnection() => _sql.CreateConnection(RbCid, _rbPort);
    }

    /// <summary>
    /// Tells whether the server connection is up: from start until stop.
    /// </summary>
    public class CommonServerService : ICommonServerService
    {
        public bool IsConnected { get; set; }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            IsConnected = true;
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            IsConnected = false;
            return Task.CompletedTask;
        }
    }
}
