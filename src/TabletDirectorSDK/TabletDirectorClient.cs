using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using TabletDirector.Models.ImportModels;

namespace TabletDirectorSDK
{
    /// <summary>
    /// Client of the Tablet Director service's print job calls. Every request carries the header
    /// "ApiKey", and an answer that is no success throws a <see cref="WebException"/>.
    /// </summary>
    public class TabletDirectorClient
    {
        private readonly string _url;
        private readonly string _apiKey;

        /// <param name="url">the service's address, ending in "/".</param>
        /// <param name="apiKey">the key sent with every request.</param>
        public TabletDirectorClient(string url, string apiKey)
        {
            _url = url;
            _apiKey = apiKey;
        }

        /// <summary>
        /// Gets the print jobs that the service holds for the printer queue.
        /// </summary>
        public List<PrintJob> GetPrintJobs(string printer)
        {
            using (var web = CreateWebClient())
            {
                var json = web.DownloadString($"{_url}api/printjobs?printer={Uri.EscapeDataString(printer)}");
                return JsonConvert.DeserializeObject<List<PrintJob>>(json);
            }
        }

        public void SetPrintJobPrinted(PrintJob printJob)
        {
            Post($"api/printjobs/{printJob.Id}/printed");
        }

        public void SetPrintJobErrored(PrintJob printJob)
        {
            Post($"api/printjobs/{printJob.Id}/errored");
        }

        private void Post(string path)
        {
            using (var web = CreateWebClient())
            {
                web.UploadString(_url + path, "POST", string.Empty);
            }
        }

        private WebClient CreateWebClient()
        {
            var web = new WebClient { Encoding = Encoding.UTF8 };
            web.Headers["ApiKey"] = _apiKey;
            return web;
        }
    }
}
