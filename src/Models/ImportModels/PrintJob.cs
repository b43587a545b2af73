using System;
using TabletDirector.Models.Enums;

namespace TabletDirector.Models.ImportModels
{
    /// <summary>
    /// A print job as the Tablet Director service hands it out.
    /// </summary>
    public class PrintJob
    {
        public int Id { get; set; }
        public string DocumentName { get; set; }

        /// <summary>
        /// The document, base64.
        /// </summary>
        public string DocumentData { get; set; }

        public DocumentType DocumentType { get; set; }

        /// <summary>
        /// The printer queue the job names.
        /// </summary>
        public string Printer { get; set; }

        /// <summary>
        /// The sheet to print on, such as "A4" or "Letter"; empty means A4.
        /// </summary>
        public string PaperSize { get; set; }

        public DateTime PrintedDateTime { get; set; }
    }
}
