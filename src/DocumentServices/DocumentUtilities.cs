using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace DocumentServices
{
    /// <summary>
    /// Turns Word, HTML and image documents into PDF, and prints Word documents.
    /// </summary>
    public class DocumentUtilities
    {
        private readonly PdfPrinting _pdfPrinting = new PdfPrinting();

        /// <summary>
        /// Converts the Word document (.doc, .docx or RTF) to PDF with LibreOffice and prints it at
        /// actual size.
        /// </summary>
        public void PrintWordDoc(byte[] doc, string printer)
        {
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            try
            {
                var file = Path.Combine(folder, "document");
                File.WriteAllBytes(file, doc);
                ExternalCommand.Run("soffice", $"--headless --convert-to pdf --outdir \"{folder}\" \"{file}\"");
                _pdfPrinting.Print(File.ReadAllBytes(file + ".pdf"), printer, false);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// The PDF that wkhtmltopdf makes of the HTML on the paper size.
        /// </summary>
        public byte[] ConvertHtmlToPdfByteArray(string html, string paperSize)
        {
            return ExternalCommand.Run("wkhtmltopdf",
                $"--quiet --encoding utf-8 --page-size \"{PaperSizeOrA4(paperSize)}\" - -",
                Encoding.UTF8.GetBytes(html));
        }

        /// <summary>
        /// A PDF with one page of the paper size holding the image scaled to fit.
        /// </summary>
        public byte[] ConvertImageToPdf(byte[] image, string paperSize)
        {
            return ConvertToPdf(image, paperSize, false);
        }

        /// <summary>
        /// A PDF with one page of the paper size for each frame of the TIFF.
        /// </summary>
        public byte[] ConvertTiffToPdf(byte[] tiff, string paperSize)
        {
            return ConvertToPdf(tiff, paperSize, true);
        }

        private static byte[] ConvertToPdf(byte[] bytes, string paperSize, bool everyFrame)
        {
            var size = (PageSize)Enum.Parse(typeof(PageSize), PaperSizeOrA4(paperSize), true);
            using (var image = Image.FromStream(new MemoryStream(bytes)))
            using (var document = new PdfDocument())
            {
                var frames = everyFrame ? image.GetFrameCount(FrameDimension.Page) : 1;
                for (var frame = 0; frame < frames; frame++)
                {
                    if (everyFrame) image.SelectActiveFrame(FrameDimension.Page, frame);
                    var png = new MemoryStream();
                    image.Save(png, ImageFormat.Png);
                    var page = document.AddPage();
                    page.Size = size;
                    using (var xImage = XImage.FromStream(png))
                    using (var graphics = XGraphics.FromPdfPage(page))
                    {
                        var scale = Math.Min(page.Width.Point / xImage.PixelWidth,
                            page.Height.Point / xImage.PixelHeight);
                        var width = xImage.PixelWidth * scale;
                        var height = xImage.PixelHeight * scale;
                        graphics.DrawImage(xImage, (page.Width.Point - width) / 2,
                            (page.Height.Point - height) / 2, width, height);
                    }
                }

                var pdf = new MemoryStream();
                document.Save(pdf);
                return pdf.ToArray();
            }
        }

        private static string PaperSizeOrA4(string paperSize)
        {
            return string.IsNullOrEmpty(paperSize) ? "A4" : paperSize;
        }
    }
}
