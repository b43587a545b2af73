using System.IO;

namespace DocumentServices
{
    /// <summary>
    /// Sends PDF documents to a printer queue through the system's print command, lp.
    /// </summary>
    public class PdfPrinting
    {
        /// <summary>
        /// Prints the PDF fitted to the page.
        /// </summary>
        public void Print(byte[] pdf, string printer)
        {
            Print(pdf, printer, true);
        }

        /// <summary>
        /// Prints the PDF on the printer queue, fitted to the page or at actual size. lp's exit
        /// that is not 0 throws with its error text.
        /// </summary>
        public void Print(byte[] pdf, string printer, bool fitToPage)
        {
            var file = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(file, pdf);
                var options = fitToPage ? "-o fit-to-page " : string.Empty;
                ExternalCommand.Run("lp", $"-d \"{printer}\" {options}\"{file}\"");
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
