/*
 * Supplies Telerik Reporting with report definitions stored in the OIK database. Resolve takes the
 * report name as a document id and reads the report XML, together with the document's owner and
 * group, through Dapper. It returns the report only if UserService says the current user may read
 * that document; every other outcome is null.
 */
using System;
using Belbeno.Oik.Web.Infrastructure.Models;
using Dapper;
using Telerik.Reporting;
using Telerik.Reporting.Services.Engine;

namespace Belbeno.Oik.Web.Infrastructure.Services
{
    /// <summary>
    /// Resolves a report by its document id: a Report document that the current user may read.
    /// </summary>
    public class TelerikReportResolver : IReportResolver
    {
        private readonly UserService _userService;

        public TelerikReportResolver(UserService userService)
        {
            _userService = userService;
        }

        public XmlReportSource Resolve(string report)
        {
            // A name that is not a GUID yields null before any user lookup or database work.
            if (!Guid.TryParse(report, out var id))
                return null;
            var user = _userService.GetCurrentUserInfo();
            using var sql = _userService.GetCurrentUserInfrastructure().CreateOikSqlConnection();
            // Resolve is synchronous, so it blocks on the asynchronous open.
            sql.OpenAsync().GetAwaiter().GetResult();

            const string q = "SELECT r.content, doc.user_id, doc.group_id " +
                             "FROM oik_doc AS doc " +
                             "  INNER JOIN oik_doc_report AS r ON doc.id = r.id " +
                             "WHERE doc.id = @Id AND doc.doc_type = @DocType";
            var doc = sql.DbConnection.QueryFirstOrDefault<(string Content, int? UserId, int? GroupId)>(q, new
            {
                Id = id,
                DocType = DocumentType.Report
            });

            // When no row matches, the tuple stays at its default, so Content is null and the
            // access check is skipped. Passing user on avoids looking up the current user a second
            // time.
            return doc.Content == null || !_userService.CanReadDocument(doc.UserId, doc.GroupId, user)
                ? null
                : new XmlReportSource { Xml = doc.Content };
        }
    }
}
