// Part of the HTTP stand-ins in stubs/ (linked into each, internal to each): the listener on
// 127.0.0.1:<port> that hands every request to the stand-in's handler on a background thread,
// and the form-body parser they share.
using System;
using System.Collections.Specialized;
using System.Net;
using System.Threading;

namespace StandIns
{
    internal sealed class LoopbackHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _name;
        private readonly Action<HttpListenerContext> _handle;
        private readonly Action<HttpListenerContext> _onFailure;

        /// <param name="name">Names the thread and prefixes the error lines ("[name] ...").</param>
        /// <param name="onFailure">Answers a request whose handler threw; by default the connection is aborted.</param>
        public LoopbackHttpServer(int port, string name, Action<HttpListenerContext> handle, Action<HttpListenerContext> onFailure = null)
        {
            _name = name;
            _handle = handle;
            _onFailure = onFailure ?? (ctx => ctx.Response.Abort());
            BaseUrl = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(BaseUrl);
        }

        public string BaseUrl { get; }

        public void Start()
        {
            _listener.Start();
            new Thread(Loop) { IsBackground = true, Name = _name }.Start();
        }

        public void Dispose()
        {
            try { _listener.Close(); } catch { }
        }

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch { return; }
                try { _handle(ctx); }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("[" + _name + "] " + ex.Message);
                    try { _onFailure(ctx); } catch { }
                }
            }
        }

        // Not System.Web's HttpUtility: in a test host loading System.Web swaps the process's
        // configuration system, and the app's appSettings read empty.
        internal static NameValueCollection ParseForm(string body)
        {
            var form = new NameValueCollection();
            foreach (string pair in (body ?? "").Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                form.Add(WebUtility.UrlDecode(eq < 0 ? pair : pair.Substring(0, eq)), WebUtility.UrlDecode(eq < 0 ? "" : pair.Substring(eq + 1)));
            }
            return form;
        }
    }
}
