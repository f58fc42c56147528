/*
 * Defines two CommonServerService variants: one the host can run as a hosted service, and one that
 * is marked connected as soon as it is built.
 */
using Belbeno.Oik.Tm.Helpers;
using Microsoft.Extensions.Hosting;

namespace Belbeno.Oik.Web
{
    public class ServerService : CommonServerService, IHostedService
    {
        public ServerService() { }      
    }
    
    public class UserServerService : CommonServerService
    {
        public UserServerService()
        {
            IsConnected = true;
        }
    }
}
