// Stand-in for the activation/licence server that LicenseSDK talks to (LicenseSDK.API_BASE_URL),
// which these machines cannot reach. It listens on 127.0.0.1 at a given port and answers
// POST <base>activate and POST <base>renew with the JSON of the SDK's response models
// (ActivationResponse / RenewResponse: Data, Success, Message). It ALWAYS refuses: Success is
// false, Message is built from what was sent, and no license is ever returned.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace LicenseServerStandIn
{
    public class LicenseServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private Thread thread;

        /// <param name="port">Port on 127.0.0.1; 0 takes a free one.</param>
        /// <param name="basePath">Path the endpoints live under, e.g. "/v40/api/".</param>
        public LicenseServer(int port = 0, string basePath = "/v40/api/")
        {
            BasePath = "/" + basePath.Trim('/') + "/";
            BasePath = BasePath == "//" ? "/" : BasePath;
            Port = port != 0 ? port : FreePort();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", Port));
        }

        public int Port { get; private set; }

        public string BasePath { get; private set; }

        /// <summary>The URL to give LicenseSDK (CustomSDKUrl, the wizard's customSDKUrl).</summary>
        public string BaseUrl
        {
            get { return string.Format("http://127.0.0.1:{0}{1}", Port, BasePath); }
        }

        /// <summary>Called with the method, path and body of each request.</summary>
        public event Action<string, string, string> RequestReceived;

        public void Start()
        {
            listener.Start();
            thread = new Thread(Serve) { IsBackground = true, Name = "LicenseServer" };
            thread.Start();
        }

        public void Stop()
        {
            if (listener.IsListening)
                listener.Stop();
            listener.Close();
        }

        public void Dispose()
        {
            Stop();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                try
                {
                    Answer(context);
                }
                catch (Exception ex)
                {
                    Reply(context.Response, HttpStatusCode.InternalServerError, ex.Message, null);
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            string path = request.Url.AbsolutePath;
            var received = RequestReceived;
            if (received != null)
                received(request.HttpMethod, path, body);

            string endpoint = path.StartsWith(BasePath, StringComparison.OrdinalIgnoreCase) ? path.Substring(BasePath.Length).TrimEnd('/').ToLowerInvariant() : null;
            if (endpoint != "activate" && endpoint != "renew")
            {
                Reply(context.Response, HttpStatusCode.NotFound, "Not Found", null);
                return;
            }
            if (request.HttpMethod != "POST")
            {
                Reply(context.Response, HttpStatusCode.MethodNotAllowed, "Method Not Allowed", null);
                return;
            }

            Dictionary<string, object> sent;
            try
            {
                sent = json.Deserialize<Dictionary<string, object>>(body);
            }
            catch (Exception)
            {
                sent = null;
            }
            if (sent == null)
            {
                Reply(context.Response, HttpStatusCode.BadRequest, "Bad Request: the body is not a JSON object", null);
                return;
            }

            string message = endpoint == "activate"
                ? string.Format("Serial number '{0}' cannot be activated for machine '{1}' and user '{2}': this licence server stand-in activates no serial.",
                    Value(sent, "SerialNumber"), Value(sent, "MachineKey"), Value(sent, "UserKey"))
                : string.Format("License {0} (registration {1}) cannot be renewed: this licence server stand-in renews no subscription.",
                    Value(sent, "id"), Value(sent, "regid"));
            var refusal = new Dictionary<string, object> { { "Data", null }, { "Success", false }, { "Message", message } };
            Reply(context.Response, HttpStatusCode.OK, "OK", json.Serialize(refusal));
        }

        private static string Value(Dictionary<string, object> sent, string name)
        {
            foreach (var pair in sent)
            {
                if (string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase))
                    return Convert.ToString(pair.Value);
            }
            return "";
        }

        private static void Reply(HttpListenerResponse response, HttpStatusCode status, string description, string jsonBody)
        {
            response.StatusCode = (int)status;
            response.StatusDescription = description;
            byte[] bytes = Encoding.UTF8.GetBytes(jsonBody ?? "");
            response.ContentType = jsonBody != null ? "application/json; charset=utf-8" : "text/plain; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
