/*
 * Lets AutoMapper turn Document rows into catalog entries by matching property names.
 */
using AutoMapper;
using Belbeno.Oik.Web.Infrastructure.Models;

namespace Belbeno.Oik.Web.Features.Documents
{
    public class DocumentsMapProfile : Profile
    {
        public DocumentsMapProfile()
        {
            CreateMap<Document, QueryCatalog.Response.Dto>();
        }
    }
}
