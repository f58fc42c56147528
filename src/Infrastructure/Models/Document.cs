using System;

namespace Belbeno.Oik.Web.Infrastructure.Models
{
    /// <summary>
    /// A row of the document catalogue.
    /// </summary>
    public class Document
    {
        public Guid Id { get; set; }
        public DocumentType DocType { get; set; }
        public string Name { get; set; }
        public int? UserId { get; set; }
        public int? GroupId { get; set; }
        public string[] Tags { get; set; }
    }
}
