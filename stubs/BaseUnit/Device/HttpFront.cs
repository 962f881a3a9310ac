// Stand-in for the X2 base unit device: its HTTP interface, as HttpSdkConnection uses it.
// GET <path> reads a file (404 when absent), POST <path> writes one, and GET /events returns the
// next pushed file with its name in the Location header, or an empty body after a short wait.
using System;
using System.IO;
using System.Net;

namespace X2BaseUnit
{
    public class HttpFront : IDisposable
    {
        private static readonly TimeSpan eventWait = TimeSpan.FromMilliseconds(100);

        /// <summary>A host polls /events all the time; this long a silence means it has gone.</summary>
        private static readonly TimeSpan hostTimeout = TimeSpan.FromSeconds(10);

        private readonly VirtualBaseUnit unit;
        private readonly HttpListener listener = new HttpListener();
        private readonly object lockObject = new object();
        private DateTime lastRequest = DateTime.MinValue;

        /// <summary>Serves the unit on http://127.0.0.1:port/.</summary>
        public HttpFront(VirtualBaseUnit unit, int port)
        {
            this.unit = unit;
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            listener.BeginGetContext(OnRequest, null);
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception)
            {
                // The listener was closed.
                return;
            }

            var response = context.Response;
            byte[] body;
            try
            {
                body = Answer(context.Request, response);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("{0} {1}: {2}", context.Request.HttpMethod, context.Request.Url, e.Message);
                response.StatusCode = 500;
                body = new byte[0];
            }
            try
            {
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
                response.Close();
            }
            catch (Exception)
            {
                // The host went away before the answer.
            }
        }

        private byte[] Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            var session = unit.Session;
            lock (lockObject)
            {
                if (DateTime.UtcNow - lastRequest > hostTimeout)
                {
                    unit.HostGone();
                }
                lastRequest = DateTime.UtcNow;
            }

            var path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            if (request.HttpMethod == "POST")
            {
                var data = new MemoryStream();
                request.InputStream.CopyTo(data);
                unit.Write(path, data.ToArray());
                return new byte[0];
            }
            if (path == "/events")
            {
                string name;
                byte[] pushed;
                if (!unit.TakePush(session, eventWait, out name, out pushed))
                {
                    return new byte[0];
                }
                response.RedirectLocation = name;
                return pushed;
            }
            var file = unit.Read(path);
            if (file == null)
            {
                response.StatusCode = 404;
                return new byte[0];
            }
            return file;
        }
    }
}
