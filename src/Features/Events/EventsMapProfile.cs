/*
 * Registers AutoMapper maps from the TM event types to the event DTOs. The latest and archive DTOs
 * both inherit SharedEventDto's members.
 */
using AutoMapper;

namespace Belbeno.Oik.Web.Features.Events
{
    public class EventsMapProfile : Profile
    {
        public EventsMapProfile()
        {
            CreateMap<Belbeno.Oik.Tm.Interfaces.TmEventElix, QueryElix.Response.Dto>();
            CreateMap<Belbeno.Oik.Tm.Interfaces.TmEvent, QueryLatest.Response.Dto>();
            CreateMap<Belbeno.Oik.Tm.Interfaces.TmEvent, QueryArchive.Response.Dto>();
        }
    }
}
