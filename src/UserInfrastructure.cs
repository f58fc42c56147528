/*
 * Declares a CommonInfrastructure subtype that adds nothing. It passes the data, TMS and SQL APIs
 * and the server service straight to the base constructor.
 */
using Belbeno.Oik.Tm.Api;
using Belbeno.Oik.Tm.Helpers;
using Belbeno.Oik.Tm.Interfaces;

namespace Belbeno.Oik.Web
{
    public class UserInfrastructure : CommonInfrastructure
    {
        public UserInfrastructure(IOikDataApi api, ITmsApi tms, IOikSqlApi sql, ICommonServerService serverService) : base(api, tms, sql, serverService) { }
    }
}
