using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cyvitec.Windows.Tests {
    /// <summary>One request as the loopback backend received it.</summary>
    public sealed class ReceivedRequest {
        public string Method;
        public string Path;
        public string Body;
        public string Authorization;
    }

    /// <summary>
    /// Test helper: an HTTP listener on the loopback address that the tests' App.config names as
    /// BackendBaseUrl. The handler gets the method and the path after the base address (query
    /// included) and answers with a status and a JSON body.
    /// </summary>
    public sealed class LoopbackBackend : IDisposable {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Func<ReceivedRequest, Tuple<int, string>> _handler;
        private readonly Thread _thread;
        public readonly List<ReceivedRequest> Requests = new List<ReceivedRequest>();

        public LoopbackBackend(Func<ReceivedRequest, Tuple<int, string>> handler) {
            _handler = handler;
            _listener.Prefixes.Add(ConfigurationManager.AppSettings["BackendBaseUrl"]);
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        /// <summary>Answers every request with 200 and the same body.</summary>
        public static LoopbackBackend Json(string json) {
            return new LoopbackBackend(_ => Tuple.Create(200, json));
        }

        private void Serve() {
            while (_listener.IsListening) {
                HttpListenerContext context;
                try { context = _listener.GetContext(); } catch (Exception) { return; }
                var request = new ReceivedRequest {
                    Method = context.Request.HttpMethod,
                    Path = context.Request.RawUrl.TrimStart('/'),
                    Authorization = context.Request.Headers["Authorization"]
                };
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) request.Body = reader.ReadToEnd();
                lock (Requests) Requests.Add(request);
                Tuple<int, string> answer = _handler(request);
                byte[] bytes = Encoding.UTF8.GetBytes(answer.Item2 ?? string.Empty);
                context.Response.StatusCode = answer.Item1;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose() {
            _listener.Close();
        }
    }

    /// <summary>
    /// Test helper: points the per-user data folder (LOCALAPPDATA on Windows, XDG_DATA_HOME under
    /// Mono) at a fresh temporary folder, so the stores write there.
    /// </summary>
    public sealed class TempAppData : IDisposable {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "cyvitec-tests-" + Guid.NewGuid().ToString("N"));

        public TempAppData() {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("LOCALAPPDATA", Folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
        }

        public string CyvitecFile(string name) {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cyvitec", name);
        }

        public void Dispose() {
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
