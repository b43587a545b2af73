/*
 * Tests DocumentUtilities and PdfPrinting by running the real converters and the lp found first on
 * PATH. The static constructor runs once, before any test of the class. It points PATH and
 * PRINT_SPOOL at the stubs folder and a new spool. The print tests then read the spool's print.log
 * to see which queue, options and file each lp call got.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using DocumentServices;
using PdfSharp.Pdf.IO;
using Xunit;

namespace TabletDirector.Printer.Tests
{
    /// <summary>
    /// Runs against the stand-in printer stubs/lp, put first on PATH, with a spool of its own.
    /// </summary>
    public class DocumentServicesTests
    {
        /// <summary>
        /// A random name under the temp folder, so print.log and the per-queue numbering the print
        /// tests expect (1.pdf, 2.pdf) start empty for each run.
        /// </summary>
        private static readonly string Spool = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly DocumentUtilities _utilities = new DocumentUtilities();

        static DocumentServicesTests()
        {
            // Walks up from the test output folder until a parent holds a stubs folder; if none
            // does, Parent reaches null and the loop throws.
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(folder.FullName, "stubs"))) folder = folder.Parent;
            // The stubs folder is put ahead of the rest of PATH so that "lp" started by
            // ExternalCommand resolves there; child processes inherit this process's environment.
            Environment.SetEnvironmentVariable("PATH",
                Path.Combine(folder.FullName, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("PRINT_SPOOL", Spool);
        }

        /// <summary>
        /// A blank 40 by 20 bitmap; on Letter (612 by 792 points) it scales by min(612/40, 792/20)
        /// = 15.3 to 612 by 306, centred 243 points from the top.
        /// </summary>
        private static byte[] Png()
        {
            var stream = new MemoryStream();
            using (var bitmap = new Bitmap(40, 20)) bitmap.Save(stream, ImageFormat.Png);
            return stream.ToArray();
        }

        private static PdfSharp.Pdf.PdfDocument Read(byte[] pdf)
        {
            return PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
        }

        /// <summary>
        /// Both print tests share one log, so callers keep only the lines of their own queue.
        /// </summary>
        private static string[] PrintLog()
        {
            return File.ReadAllLines(Path.Combine(Spool, "print.log"));
        }

        [Fact]
        public void APngBecomesOnePageOfTheSizeAsked()
        {
            var pdf = Read(_utilities.ConvertImageToPdf(Png(), "Letter"));

            var page = Assert.Single(pdf.Pages.Cast<PdfSharp.Pdf.PdfPage>());
            // Letter is 8.5 by 11 inches at 72 points per inch; the last argument rounds both
            // values to whole numbers before comparing.
            Assert.Equal(612, page.Width.Point, 0);
            Assert.Equal(792, page.Height.Point, 0);
        }

        [Fact]
        public void ATiffOfTwoFramesBecomesTwoA4Pages()
        {
            // An empty paper size falls back to A4, 595 points wide; the second page is checked so
            // the size is shown to apply to every frame, not just the first.
            var pdf = Read(_utilities.ConvertTiffToPdf(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "two-frames.tif")), ""));

            Assert.Equal(2, pdf.PageCount);
            Assert.Equal(595, pdf.Pages[1].Width.Point, 0);
        }

        [Fact]
        public void BytesThatAreNoImageThrow()
        {
            // ThrowsAny, because Image.FromStream's exception type is not pinned down here.
            Assert.ThrowsAny<Exception>(() => _utilities.ConvertImageToPdf(Encoding.UTF8.GetBytes("not an image"), "A4"));
        }

        [Fact]
        public void HtmlBecomesAPdfOfTheSizeAsked()
        {
            // The en dash lies outside ASCII, so the text goes through the UTF-8 bytes and the
            // --encoding option, though only the page width is checked.
            var pdf = Read(_utilities.ConvertHtmlToPdfByteArray("<p>Room 12 – checked in</p>", "Letter"));

            Assert.Equal(612, pdf.Pages[0].Width.Point, 0);
        }

        [Fact]
        public void PrintLandsThePdfInItsQueueFittedOrAtActualSize()
        {
            // Only the first bytes look like a PDF; no converter reads them, and the last
            // assertion expects them stored unchanged.
            var pdf = Encoding.ASCII.GetBytes("%PDF-1.4 label");
            var printing = new PdfPrinting();

            printing.Print(pdf, "Labels");
            printing.Print(pdf, "Labels", false);

            var lines = PrintLog().Where(l => l.StartsWith("Labels ")).ToArray();
            // The two-argument overload prints fitted to the page; at actual size the options are
            // empty, which leaves two spaces between queue and path.
            Assert.Equal($"Labels fit-to-page {Spool}/Labels/1.pdf", lines[0]);
            Assert.Equal($"Labels  {Spool}/Labels/2.pdf", lines[1]);
            Assert.Equal(pdf, File.ReadAllBytes(Path.Combine(Spool, "Labels", "2.pdf")));
        }

        [Fact]
        public void PrintThrowsWithLpsErrorText()
        {
            // An empty queue name; the expected text reaches the exception through lp's standard
            // error.
            var error = Assert.Throws<InvalidOperationException>(() => new PdfPrinting().Print(new byte[1], ""));

            Assert.Contains("no printer queue given", error.Message);
        }

        [Fact]
        public void PrintWordDocLandsAPdfInItsQueue()
        {
            // A minimal RTF document for soffice; PrintWordDoc prints at actual size, hence the
            // double space in the expected line.
            _utilities.PrintWordDoc(Encoding.ASCII.GetBytes(@"{\rtf1\ansi Welcome to room 12.\par}"), "Word");

            Assert.Equal($"Word  {Spool}/Word/1.pdf", Assert.Single(PrintLog(), l => l.StartsWith("Word ")));
            // Checks that the converted PDF, not the RTF, was sent to the queue.
            Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(Spool, "Word", "1.pdf")));
        }
    }
}
