// Stand-in for Unity's UnityEngine.Networking web requests (UnityWebRequest, upload/download handlers): real HTTP through System.Net.Http, completion reported on the frame loop.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler : IDisposable
    {
        internal byte[] _data;

        public byte[] data => _data;

        /// <summary>
        /// This does nothing in the stub. Unity's Dispose releases the handler's native memory.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            _data = data;
        }
    }

    public class DownloadHandler : IDisposable
    {
        internal byte[] _data;

        public string text => _data == null ? null : Encoding.UTF8.GetString(_data);

        /// <summary>
        /// This does nothing in the stub. Unity's Dispose releases the handler's native memory.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbPOST = "POST";

        static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        readonly List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; set; }
        public string method { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public int timeout { get; set; }   // seconds; 0 waits for ever

        // 0 until an answer arrives, and when none does.
        public long responseCode { get; private set; }

        public void SetRequestHeader(string name, string value)
        {
            _headers.Add(new KeyValuePair<string, string>(name, value));
        }

        // Sends on a worker; the operation's completed event is raised on the frame loop's thread.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            Task.Run(async () =>
            {
                try
                {
                    await Send();
                }
                catch (Exception)
                {
                    responseCode = 0;   // no answer: refused, unreachable or timed out
                }
                op.SetDone();
            });
            return op;
        }

        async Task Send()
        {
            using var msg = new HttpRequestMessage(new HttpMethod(method), url);
            if (uploadHandler != null && uploadHandler.data != null) msg.Content = new ByteArrayContent(uploadHandler.data);
            foreach (var h in _headers)
            {
                // Content headers (Content-Type…) belong on the body, the rest on the request.
                if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value))
                {
                    if (msg.Content == null) msg.Content = new ByteArrayContent(new byte[0]);
                    msg.Content.Headers.Remove(h.Key);
                    msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
            }
            using var cts = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            using HttpResponseMessage resp = await Client.SendAsync(msg, cts.Token);
            byte[] body = await resp.Content.ReadAsByteArrayAsync(cts.Token);
            if (downloadHandler != null) downloadHandler._data = body;
            responseCode = (long)resp.StatusCode;
        }

        public void Dispose()
        {
            uploadHandler?.Dispose();
            downloadHandler?.Dispose();
        }
    }
}
