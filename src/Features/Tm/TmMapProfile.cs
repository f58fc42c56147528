/*
 * Configures AutoMapper conversions from telemetry model types to the response DTOs of the Tm
 * query features. Most maps copy same-named members. The map from a status to the info DTO instead
 * fills its caption array and four flag arrays through resolver classes. Those resolvers return
 * null when the source has nothing to show, so a client gets either a fixed-order array or
 * nothing.
 */
using AutoMapper;
using Belbeno.Oik.Tm.Interfaces;

namespace Belbeno.Oik.Web.Features.Tm
{
    public class TmMapProfile : Profile
    {
        public TmMapProfile()
        {
            CreateMap<TmStatus, SharedTmStatusDto>();
            CreateMap<TmAnalog, SharedTmAnalogDto>();

            // Members not configured with ForMember are still mapped by name matching.
            CreateMap<TmStatus, QueryTmInfo.Response.StatusDto>()
                .ForMember(dest => dest.Captions, opt => opt.MapFrom<TmStatusCaptionsResolver>())
                .ForMember(dest => dest.Flag1, opt => opt.MapFrom<TmStatusFlag1Resolver>())
                .ForMember(dest => dest.Flag2, opt => opt.MapFrom<TmStatusFlag2Resolver>())
                .ForMember(dest => dest.Flag3, opt => opt.MapFrom<TmStatusFlag3Resolver>())
                .ForMember(dest => dest.Flag4, opt => opt.MapFrom<TmStatusFlag4Resolver>())
                ;
            // This map and the ones below have no ForMember calls and rely only on name matching.
            CreateMap<TmAnalog, QueryTmInfo.Response.AnalogDto>();

            CreateMap<TmStatus, QueryTmValues.Response.StatusDto>();
            CreateMap<TmAnalog, QueryTmValues.Response.AnalogDto>();

            CreateMap<TmClassStatus, QueryTmClassesStatus.Response.TmClassStatusDto>();
            CreateMap<TmClassAnalog, QueryTmClassesAnalog.Response.TmClassAnalogDto>();
        }
    }

    public class TmStatusCaptionsResolver : IValueResolver<TmStatus, QueryTmInfo.Response.StatusDto, string[]>
    {
        public string[] Resolve(TmStatus source, QueryTmInfo.Response.StatusDto destination, string[] destMember, ResolutionContext context)
        {
            // A null or zero ClassId yields null. Otherwise the result always has four entries in
            // the order off, on, break, malfunction, and any entry may itself be null.
            return source.ClassId == null || source.ClassId == 0
                ? null
                : new[]
                {
                    source.CaptionOff,
                    source.CaptionOn,
                    source.CaptionBreak,
                    source.CaptionMalfunction
                };
        }
    }

    public class TmStatusFlag1Resolver : IValueResolver<TmStatus, QueryTmInfo.Response.StatusDto, string[]>
    {
        public string[] Resolve(TmStatus source, QueryTmInfo.Response.StatusDto destination, string[] destMember, ResolutionContext context)
        {
            // The result is null only when the name and both captions are all null or empty.
            // Otherwise the order is name, off caption, on caption, even though the check lists on
            // first. Example: name null, off "" and on "A" give [null, "", "A"].
            return string.IsNullOrEmpty(source.Flag1Name)
                   && string.IsNullOrEmpty(source.CaptionFlag1On)
                   && string.IsNullOrEmpty(source.CaptionFlag1Off)
                ? null
                : new[] {source.Flag1Name, source.CaptionFlag1Off, source.CaptionFlag1On};
        }
    }

    public class TmStatusFlag2Resolver : IValueResolver<TmStatus, QueryTmInfo.Response.StatusDto, string[]>
    {
        public string[] Resolve(TmStatus source, QueryTmInfo.Response.StatusDto destination, string[] destMember, ResolutionContext context)
        {
            // Same rule and order as the Flag1 resolver, applied to the Flag2 fields.
            return string.IsNullOrEmpty(source.Flag2Name)
                   && string.IsNullOrEmpty(source.CaptionFlag2On)
                   && string.IsNullOrEmpty(source.CaptionFlag2Off)
                ? null
                : new[] {source.Flag2Name, source.CaptionFlag2Off, source.CaptionFlag2On};
        }
    }

    public class TmStatusFlag3Resolver : IValueResolver<TmStatus, QueryTmInfo.Response.StatusDto, string[]>
    {
        public string[] Resolve(TmStatus source, QueryTmInfo.Response.StatusDto destination, string[] destMember, ResolutionContext context)
        {
            // Same rule and order as the Flag1 resolver, applied to the Flag3 fields.
            return string.IsNullOrEmpty(source.Flag3Name)
                   && string.IsNullOrEmpty(source.CaptionFlag3On)
                   && string.IsNullOrEmpty(source.CaptionFlag3Off)
                ? null
                : new[] {source.Flag3Name, source.CaptionFlag3Off, source.CaptionFlag3On};
        }
    }

    public class TmStatusFlag4Resolver : IValueResolver<TmStatus, QueryTmInfo.Response.StatusDto, string[]>
    {
        public string[] Resolve(TmStatus source, QueryTmInfo.Response.StatusDto destination, string[] destMember, ResolutionContext context)
        {
            // Same rule and order as the Flag1 resolver, applied to the Flag4 fields.
            return string.IsNullOrEmpty(source.Flag4Name)
                   && string.IsNullOrEmpty(source.CaptionFlag4On)
                   && string.IsNullOrEmpty(source.CaptionFlag4Off)
                ? null
                : new[] {source.Flag4Name, source.CaptionFlag4Off, source.CaptionFlag4On};
        }
    }
}
