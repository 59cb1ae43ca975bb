// Stand-in for UnityWebRequest: requests go through HttpClient (file:// URLs are read from disk),
// and `completed` fires on the main thread inside the frame loop. DownloadHandlerAudioClip decodes
// MP3 with NLayer and WAV directly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        private Action<AsyncOperation> _completed;
        public bool isDone { get; private set; }

        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value(this); else _completed += value; }
            remove { _completed -= value; }
        }

        internal void Complete()
        {
            isDone = true;
            var handlers = _completed;
            _completed = null;
            handlers?.Invoke(this);
        }
    }
}

namespace UnityEngine.Networking
{
    public class UploadHandler : IDisposable
    {
        internal byte[] payload;
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { payload = data; }
    }

    public class DownloadHandler : IDisposable
    {
        internal byte[] bytes = Array.Empty<byte>();
        public byte[] data => bytes;
        public string text => Encoding.UTF8.GetString(bytes);
        internal virtual void Receive(byte[] received) { bytes = received; }
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly AudioType _type;
        internal AudioClip clip;
        public DownloadHandlerAudioClip(string uri, AudioType audioType) { _type = audioType; }

        internal override void Receive(byte[] received)
        {
            base.Receive(received);
            clip = _type == AudioType.MPEG ? DecodeMp3(received) : DecodeWav(received);
        }

        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.clip;

        private static AudioClip DecodeMp3(byte[] mp3)
        {
            using var file = new NLayer.MpegFile(new MemoryStream(mp3));
            var samples = new List<float>();
            var buffer = new float[8192];
            int read;
            while ((read = file.ReadSamples(buffer, 0, buffer.Length)) > 0)
                for (int i = 0; i < read; i++) samples.Add(buffer[i]);
            if (samples.Count == 0) throw new InvalidDataException("no MPEG audio frames");
            var clip = AudioClip.Create("mp3", samples.Count / file.Channels, file.Channels, file.SampleRate, false);
            clip.SetData(samples.ToArray(), 0);
            return clip;
        }

        private static AudioClip DecodeWav(byte[] wav)
        {
            if (wav.Length < 44 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF") throw new InvalidDataException("not a WAV file");
            int channels = BitConverter.ToInt16(wav, 22);
            int rate = BitConverter.ToInt32(wav, 24);
            int count = (wav.Length - 44) / 2;
            var data = new float[count];
            for (int i = 0; i < count; i++) data[i] = BitConverter.ToInt16(wav, 44 + i * 2) / 32768f;
            var clip = AudioClip.Create("wav", count / channels, channels, rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        /// <summary>
        /// Requests give up after 60 seconds through HttpClient's timeout and complete as a
        /// connection error; Unity's own request timeout defaults to none.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>();
        private readonly System.Threading.CancellationTokenSource _abort = new System.Threading.CancellationTokenSource();

        public string url { get; set; }
        public string method { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public void SetRequestHeader(string name, string value) => _headers[name] = value;

        /// <summary>Ends a request in flight: it completes as a connection error.</summary>
        public void Abort() => _abort.Cancel();

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (System.Threading.Thread.CurrentThread != World.mainThread)
                throw new InvalidOperationException("SendWebRequest can only be called from the main thread.");
            var op = new UnityWebRequestAsyncOperation();
            var task = Task.Run(SendAsync);
            World.pollers.Add(() =>
            {
                if (!task.IsCompleted) return false;
                var (res, code, body, err) = task.Result;
                responseCode = code;
                error = err;
                result = res;
                if (body != null && downloadHandler != null)
                {
                    try { downloadHandler.Receive(body); }
                    catch (Exception e) { result = Result.DataProcessingError; error = e.Message; }
                }
                isDone = true;
                op.Complete();
                return true;
            });
            return op;
        }

        private async Task<(Result, long, byte[], string)> SendAsync()
        {
            try
            {
                var uri = new Uri(url);
                if (uri.IsFile)
                    return File.Exists(uri.LocalPath)
                        ? (Result.Success, 200L, await File.ReadAllBytesAsync(uri.LocalPath), null)
                        : (Result.ConnectionError, 0L, null, "Cannot connect to destination host");

                using var request = new HttpRequestMessage(new HttpMethod(method), uri);
                if (uploadHandler?.payload != null) request.Content = new ByteArrayContent(uploadHandler.payload);
                foreach (var h in _headers)
                {
                    if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        if (request.Content != null) request.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                    else request.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                using var response = await Client.SendAsync(request, _abort.Token);
                var body = await response.Content.ReadAsByteArrayAsync(_abort.Token);
                int code = (int)response.StatusCode;
                return code >= 400
                    ? (Result.ProtocolError, code, body, $"HTTP/1.1 {code} {response.ReasonPhrase}")
                    : (Result.Success, code, body, null);
            }
            catch (Exception e)
            {
                return (Result.ConnectionError, 0L, null, e.Message);
            }
        }

        /// <summary>
        /// Nothing is aborted or released here; Unity's Dispose ends a request still in flight and
        /// disposes its handlers.
        /// </summary>
        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }
}
