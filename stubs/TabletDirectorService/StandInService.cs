// A stand-in for the Tablet Director service, which can't be had here: not the real service. It keeps
// print jobs in memory, each with a status (Queued, Sent, Printed or Errored), and answers the calls
// that the printer agent makes, plus POST api/printjobs to queue a job and GET api/printjobs/{id}.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace TabletDirectorService
{
    public class StandInService
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _apiKey;
        private readonly List<JObject> _jobs = new List<JObject>();

        public StandInService(string prefix, string apiKey)
        {
            _listener.Prefixes.Add(prefix);
            _apiKey = apiKey;
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }

                var response = context.Response;
                try
                {
                    Console.WriteLine("{0} {1}", context.Request.HttpMethod, context.Request.Url.PathAndQuery);
                    JToken answer;
                    try
                    {
                        answer = Answer(context.Request, response);
                    }
                    catch (Exception ex)
                    {
                        answer = ex.Message;
                        response.StatusCode = 500;
                    }

                    if (answer != null)
                    {
                        var body = Encoding.UTF8.GetBytes(answer.ToString());
                        response.ContentType = "application/json";
                        response.OutputStream.Write(body, 0, body.Length);
                    }

                    response.Close();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message); // the listener has answered the request itself
                }
            }
        }

        private JToken Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (request.Headers["ApiKey"] != _apiKey) return Fail(response, 401);
            var parts = request.Url.AbsolutePath.Trim('/').Split('/');
            if (parts.Length < 2 || parts[0] != "api" || parts[1] != "printjobs") return Fail(response, 404);
            var post = request.HttpMethod == "POST";

            lock (_jobs)
            {
                if (parts.Length == 2 && post)
                {
                    JObject job;
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                        job = JObject.Parse(reader.ReadToEnd());
                    job["Id"] = _jobs.Count + 1;
                    job["Status"] = "Queued";
                    _jobs.Add(job);
                    return job;
                }

                if (parts.Length == 2)
                {
                    var printer = request.QueryString["printer"];
                    var sent = _jobs.Where(j => (string)j["Status"] == "Queued" && (string)j["Printer"] == printer)
                        .ToList();
                    foreach (var job in sent) job["Status"] = "Sent";
                    return new JArray(sent);
                }

                int id;
                var found = int.TryParse(parts[2], out id) ? _jobs.FirstOrDefault(j => (int)j["Id"] == id) : null;
                if (found == null) return Fail(response, 404);
                if (parts.Length == 3 && !post) return found;
                if (parts.Length == 4 && post && parts[3] == "printed") found["Status"] = "Printed";
                else if (parts.Length == 4 && post && parts[3] == "errored") found["Status"] = "Errored";
                else return Fail(response, 404);
                return found;
            }
        }

        private static JToken Fail(HttpListenerResponse response, int statusCode)
        {
            response.StatusCode = statusCode;
            return null;
        }
    }
}
