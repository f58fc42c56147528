/*
 * Registers the AutoMapper maps that the impulse-archive handlers use to turn archive records into
 * response DTOs.
 */
using AutoMapper;
using Belbeno.Oik.Tm.Interfaces;

namespace Belbeno.Oik.Web.Features.ImpulseArchive
{
    public class ImpulseArchiveMapProfile : Profile
    {
        public ImpulseArchiveMapProfile()
        {
            CreateMap<TmAnalogImpulseArchiveInstant, QueryInstant.Response.Dto>();
            CreateMap<TmAnalogImpulseArchiveAverage, AverageRetroDto>();
        }
    }
}
