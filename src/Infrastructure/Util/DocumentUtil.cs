/*
 * Lists the document types the web application supports: schemes and reports.
 */
using Belbeno.Oik.Web.Infrastructure.Models;

namespace Belbeno.Oik.Web.Infrastructure.Util
{
    public static class DocumentUtil
    {
        public static readonly DocumentType[] SupportedTypes = { DocumentType.Scheme, DocumentType.Report };
    }
}
