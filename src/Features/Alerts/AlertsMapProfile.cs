/*
 * Registers an AutoMapper map from TmAlert to the alerts response Dto, pairing properties by name.
 */
using AutoMapper;
using Belbeno.Oik.Tm.Interfaces;

namespace Belbeno.Oik.Web.Features.Alerts
{
  public class AlertsMapProfile : Profile
  {
    public AlertsMapProfile()
    {
      CreateMap<TmAlert, QueryAlerts.Response.Dto>();
    }
  }
}
