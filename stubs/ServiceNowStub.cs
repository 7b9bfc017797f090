// A stand-in for the ServiceNow Change Management REST API that Program calls; it is not the real service.
// It serves the two calls in memory: POST .../api/sn_chg_rest/change/standard/<template id> opens a
// change request, PATCH .../api/sn_chg_rest/change/standard/<sys_id> moves it to its next state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class ServiceNowStub
    {
        // The order a change request moves through.
        static readonly string[] States = { "New", "Scheduled", "Implement", "Review", "Closed" };

        // Change requests by sys_id, each one its fields and their values.
        public readonly Dictionary<string, JObject> Records = new Dictionary<string, JObject>();
        private readonly HttpListener listener = new HttpListener();
        private readonly string path;


        static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8080/";
            new ServiceNowStub(prefix);
            Console.WriteLine("ServiceNow stand-in listening on " + prefix);
            Thread.Sleep(Timeout.Infinite);
        }

        //start serving prefix on a thread of its own
        public ServiceNowStub(string prefix)
        {
            path = new Uri(prefix).AbsolutePath + "api/sn_chg_rest/change/standard/";
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        //answer each request with its record, or with an error
        void Serve() {
            while (true)
            {
                var context = listener.GetContext();
                string method = context.Request.HttpMethod;
                JObject record = null;
                string error = null;
                int status = Handle(context.Request, ref record, ref error);

                JObject answer;
                if (error == null)
                {
                    var result = new JObject();
                    foreach (var field in record.Properties())
                        result[field.Name] = new JObject { ["value"] = field.Value };
                    answer = new JObject { ["result"] = result };
                    Console.WriteLine(method + " " + record["number"] + " " + record["state"]);
                }
                else {
                    answer = new JObject { ["error"] = new JObject { ["message"] = error }, ["status"] = "failure" };
                    Console.WriteLine(method + " " + status + " " + error);
                }

                var bytes = Encoding.UTF8.GetBytes(answer.ToString());
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        //open or move a change request; returns the status, and sets record or error
        int Handle(HttpListenerRequest request, ref JObject record, ref string error) {
            string url = request.Url.AbsolutePath;
            string id = url.StartsWith(path) ? url.Substring(path.Length) : "";
            if (id == "" || id.Contains("/") || (request.HttpMethod != "POST" && request.HttpMethod != "PATCH"))
            {
                error = "No such resource: " + request.HttpMethod + " " + url;
                return 400;
            }

            JObject fields;
            try
            {
                fields = JObject.Parse(new StreamReader(request.InputStream).ReadToEnd());
            }
            catch (JsonReaderException e)
            {
                error = e.Message;
                return 400;
            }

            if (request.HttpMethod == "POST")
            {
                fields["number"] = "CHG" + (Records.Count + 1).ToString("D7");
                fields["sys_id"] = Guid.NewGuid().ToString("N");
                fields["state"] = "New";
                Records[(string)fields["sys_id"]] = fields;
                record = fields;
                return 200;
            }

            if (!Records.TryGetValue(id, out record))
            {
                error = "No record with sys_id " + id;
                return 404;
            }
            // Only the next state is taken, and Closed needs its close code and notes.
            string state = (string)fields["state"];
            if (Array.IndexOf(States, state) != Array.IndexOf(States, (string)record["state"]) + 1)
                error = "State " + state + " does not follow " + record["state"];
            else if (state == "Closed" && (fields["close_code"] == null || fields["close_notes"] == null))
                error = "Closed needs close_code and close_notes";
            if (error != null)
                return 400;
            record.Merge(fields);
            return 200;
        }
    }
}
