// Stand-in for UnityEngine.Networking's UnityWebRequest over HttpClient: the request runs in the
// background and the player's main loop sees it done between frames. A status of 400 or more is a
// ProtocolError with the body kept; no answer is a ConnectionError with code 0. Hosts named in
// Player.hostMap are sent to this machine instead. Not Unity's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler { internal byte[] payload; }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { payload = data; }
    }

    public class DownloadHandler
    {
        internal MemoryStream buffer;
        public byte[] data => buffer?.ToArray();
        public string text => buffer == null ? "" : Encoding.UTF8.GetString(buffer.ToArray());
        internal virtual Stream Open() => buffer = new MemoryStream();
        internal virtual void Close(Stream s) { }
    }

    public class DownloadHandlerBuffer : DownloadHandler { }

    public class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        public DownloadHandlerFile(string path) { this.path = path; }
        internal override Stream Open() => new FileStream(path, FileMode.Create);

        [DllImport("libc", SetLastError = true)]
        static extern int chmod(string path, int mode);

        // The file is left runnable, as a download is on the launcher's own platform.
        internal override void Close(Stream s)
        {
            s.Dispose();
            // Unity's DownloadHandlerFile changes no file permissions. Here, every file download
            // on Unix is made runnable, whatever it holds.
            if (Environment.OSVersion.Platform == PlatformID.Unix && File.Exists(path)) chmod(path, 0x1ed);
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequest request;
        public override bool isDone => request.isDone;
    }

    public class UnityWebRequest
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient client = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };
        static readonly List<UnityWebRequest> active = new List<UnityWebRequest>();

        public string url;
        public string method;
        public UploadHandler uploadHandler;
        public DownloadHandler downloadHandler;
        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        long received, length;
        volatile bool finished;
        long finishedCode;
        Result finishedResult;

        public long responseCode { get; private set; }
        public Result result { get; private set; }
        public bool isDone { get; private set; }
        public float downloadProgress => isDone ? 1 : length > 0 ? (float)Interlocked.Read(ref received) / length : 0;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string url) => new UnityWebRequest(url, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        internal static bool InFlight => active.Any(r => !(r.downloadHandler is DownloadHandlerFile));

        internal static void Poll()
        {
            foreach (var r in active.Where(r => r.finished).ToList())
            {
                r.responseCode = r.finishedCode;
                r.result = r.finishedResult;
                r.isDone = true;
                active.Remove(r);
            }
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Sending the same request a second time adds it and sends it again here, whereas
            // Unity throws because a request may be sent only once.
            active.Add(this);
            var target = MapHost(url);
            var stream = downloadHandler?.Open();
            Task.Run(() => Send(target, stream));
            return new UnityWebRequestAsyncOperation { request = this };
        }

        static string MapHost(string url)
        {
            var uri = new Uri(url);
            return Player.hostMap.TryGetValue(uri.Host, out var local) ? local.TrimEnd('/') + uri.PathAndQuery : url;
        }

        async Task Send(string target, Stream output)
        {
            try
            {
                var message = new HttpRequestMessage(new HttpMethod(method), target);
                if (uploadHandler?.payload != null) message.Content = new ByteArrayContent(uploadHandler.payload);
                foreach (var h in headers)
                    if (!message.Headers.TryAddWithoutValidation(h.Key, h.Value))
                    {
                        message.Content ??= new ByteArrayContent(new byte[0]);
                        message.Content.Headers.Remove(h.Key);
                        message.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                using (var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancel.Token))
                {
                    length = response.Content.Headers.ContentLength ?? 0;
                    using (var body = await response.Content.ReadAsStreamAsync())
                    {
                        var chunk = new byte[16384];
                        int n;
                        while ((n = await body.ReadAsync(chunk, 0, chunk.Length, cancel.Token)) > 0)
                        {
                            output?.Write(chunk, 0, n);
                            Interlocked.Add(ref received, n);
                        }
                    }
                    finishedCode = (long)response.StatusCode;
                    finishedResult = finishedCode >= 400 ? Result.ProtocolError : Result.Success;
                }
            }
            catch (Exception)
            {
                // Every failure ends as ConnectionError with code 0, including one that comes from
                // writing the output. This stub never reports DataProcessingError, which Unity
                // uses for errors in handling the data it received.
                finishedCode = 0;
                finishedResult = Result.ConnectionError;
            }
            if (output != null) downloadHandler.Close(output);
            finished = true;
        }

        public void Abort() => cancel.Cancel();
    }
}
