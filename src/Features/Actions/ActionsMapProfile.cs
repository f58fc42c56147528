/*
 * Registers the one AutoMapper map, from TmControlScriptCondition to the telecontrol script
 * response's condition DTO.
 */
using AutoMapper;
using Belbeno.Oik.Tm.Interfaces;

namespace Belbeno.Oik.Web.Features.Actions
{
    public class ActionsMapProfile : Profile
    {
        public ActionsMapProfile()
        {
            CreateMap<TmControlScriptCondition, QueryTelecontrolScript.Response.ConditionDto>();
        }
    }
}
