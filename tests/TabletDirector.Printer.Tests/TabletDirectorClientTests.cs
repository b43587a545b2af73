/*
 * Runs TabletDirectorClient against StandInService on a fixed local port. xUnit builds a new
 * instance for each test, so each test starts a service with no jobs, and Dispose closes the
 * listener before the next test binds the port.
 */
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using TabletDirector.Models.Enums;
using TabletDirectorService;
using TabletDirectorSDK;
using Xunit;

namespace TabletDirector.Printer.Tests
{
    public class TabletDirectorClientTests : IDisposable
    {
        private const string Url = "http://127.0.0.1:5089/";
        private const string ApiKey = "test-key";
        private readonly StandInService _service = new StandInService(Url, ApiKey);

        public TabletDirectorClientTests()
        {
            _service.Start();
        }

        public void Dispose()
        {
            _service.Stop();
        }

        /// <summary>
        /// Sends raw requests that bypass the client, to queue jobs and read their status; any
        /// method but GET sends the job as JSON, an empty object when none is given.
        /// </summary>
        private static JObject Call(string method, string path, object job = null)
        {
            using (var web = new WebClient())
            {
                web.Headers["ApiKey"] = ApiKey;
                return JObject.Parse(method == "GET"
                    ? web.DownloadString(Url + path)
                    : web.UploadString(Url + path, method, JObject.FromObject(job ?? new object()).ToString()));
            }
        }

        [Fact]
        public void GetsThePrintersJobsOnceAndReportsTheirStatus()
        {
            // Jobs take ids 1, 2 and 3 in the order posted; the second goes to another queue, and
            // the third has empty data.
            Call("POST", "api/printjobs", new { DocumentName = "label.pdf", DocumentData = "JVBERg==", DocumentType = DocumentType.PDFLabel, Printer = "FrontDesk", PaperSize = "Letter" });
            Call("POST", "api/printjobs", new { DocumentName = "other.pdf", DocumentData = "JVBERg==", Printer = "BackOffice" });
            Call("POST", "api/printjobs", new { DocumentName = "empty.pdf", DocumentData = "", Printer = "FrontDesk" });
            var client = new TabletDirectorClient(Url, ApiKey);

            var jobs = client.GetPrintJobs("FrontDesk");

            // Only FrontDesk's jobs come back, in the order they were queued.
            Assert.Equal(new[] { "label.pdf", "empty.pdf" }, jobs.Select(j => j.DocumentName));
            var label = jobs[0];
            Assert.Equal(1, label.Id);
            Assert.Equal("JVBERg==", label.DocumentData);
            Assert.Equal(DocumentType.PDFLabel, label.DocumentType);
            Assert.Equal("FrontDesk", label.Printer);
            Assert.Equal("Letter", label.PaperSize);
            // A second fetch for the same queue is expected to be empty: jobs already handed out
            // are not handed out again.
            Assert.Empty(client.GetPrintJobs("FrontDesk"));

            client.SetPrintJobPrinted(jobs[0]);
            client.SetPrintJobErrored(jobs[1]);
            Assert.Equal("Printed", (string)Call("GET", "api/printjobs/1")["Status"]);
            // Id 3 is empty.pdf, the second FrontDesk job; job 2 belongs to BackOffice, was never
            // fetched, and so stays Queued.
            Assert.Equal("Errored", (string)Call("GET", "api/printjobs/3")["Status"]);
            Assert.Equal("Queued", (string)Call("GET", "api/printjobs/2")["Status"]);
        }

        [Fact]
        public void AWrongApiKeyThrows()
        {
            var client = new TabletDirectorClient(Url, "wrong-key");

            var error = Assert.Throws<WebException>(() => client.GetPrintJobs("FrontDesk"));

            // The service's 401 surfaces as a WebException whose Response carries the status code.
            Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)error.Response).StatusCode);
        }
    }
}
