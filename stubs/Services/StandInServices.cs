// Stand-in for the game's three outside services, on 127.0.0.1 only:
// - Volcengine speech synthesis (SSE over HTTP): espeak-ng speaks the text, lame encodes MP3, and
//   the MP3 comes back in base64 SSE frames followed by the 20000000 end frame;
// - Volcengine speech recognition (WebSocket, binary frames): recognizing speech is a plain
//   stand-in that answers the transcript it was started with, or an empty text for silent audio;
// - DeepSeek chat completions (OpenAI format): a plain stand-in for the language model that
//   compares the learner's input with the standard answer when asked for the passed/feedback JSON,
//   and otherwise answers a reply built from the user's message.
// Start: dotnet run --project stubs/Services -- --urls http://127.0.0.1:PORT [--transcript TEXT]
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace StandInServices
{
    /// <summary>One synthesis request as the stand-in received it.</summary>
    public sealed record TtsRequest(string Text, string Speaker, int SpeechRate);

    public sealed class ServiceState
    {
        /// <summary>What the recognizer answers for audio that is not silent.</summary>
        public string Transcript { get; set; } = "";
        public ConcurrentQueue<TtsRequest> TtsRequests { get; } = new ConcurrentQueue<TtsRequest>();
    }

    /// <summary>The stand-in run in-process, on a free port of 127.0.0.1.</summary>
    public sealed class StandInServer : IDisposable
    {
        private readonly WebApplication _app;
        public ServiceState State { get; }
        public string BaseUrl { get; }
        public string TtsUrl => BaseUrl + Services.TtsPath;
        public string AsrUrl => "ws" + BaseUrl.Substring(4) + Services.AsrPath;
        public string ChatUrl => BaseUrl + Services.ChatPath;

        public StandInServer(string transcript = "")
        {
            State = new ServiceState { Transcript = transcript };
            _app = Services.Create(new[] { "--urls", "http://127.0.0.1:0" }, State);
            _app.StartAsync().GetAwaiter().GetResult();
            BaseUrl = _app.Urls.First().TrimEnd('/');
        }

        public void Dispose() => _app.StopAsync().GetAwaiter().GetResult();
    }

    public static class Services
    {
        public const string TtsPath = "/api/v3/tts/unidirectional/sse";
        public const string AsrPath = "/api/v3/sauc/bigmodel_nostream";
        public const string ChatPath = "/v1/chat/completions";

        private static readonly JsonSerializerOptions Compact = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static void Main(string[] args)
        {
            var state = new ServiceState();
            int t = Array.IndexOf(args, "--transcript");
            if (t >= 0 && t + 1 < args.Length)
            {
                state.Transcript = args[t + 1];
                args = args.Where((_, i) => i != t && i != t + 1).ToArray();
            }
            if (!args.Contains("--urls")) args = args.Concat(new[] { "--urls", "http://127.0.0.1:5080" }).ToArray();
            var app = Create(args, state);
            Console.WriteLine("Stand-in services on " + string.Join(", ", args.SkipWhile(a => a != "--urls").Skip(1).Take(1)));
            app.Run();
        }

        public static WebApplication Create(string[] args, ServiceState state)
        {
            var builder = WebApplication.CreateBuilder(args);
            string urls = builder.Configuration["urls"] ?? "";
            if (urls.Split(';').Any(u => !u.Contains("://127.0.0.1:") && !u.Contains("://localhost:")))
                throw new ArgumentException("The stand-in listens on 127.0.0.1 only: " + urls);
            builder.Logging.ClearProviders();
            var app = builder.Build();
            app.UseWebSockets();
            app.MapPost(TtsPath, ctx => Synthesis(ctx, state));
            app.Map(AsrPath, ctx => Recognition(ctx, state));
            app.MapPost(ChatPath, Chat);
            return app;
        }

        private static bool HasHeader(HttpContext ctx, string name) => !string.IsNullOrWhiteSpace(ctx.Request.Headers[name]);

        // ───────── speech synthesis ─────────

        private static async Task Synthesis(HttpContext ctx, ServiceState state)
        {
            ctx.Response.ContentType = "text/event-stream";
            var request = JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync());
            var p = request?["req_params"];
            string text = (string)p?["text"] ?? "";
            int rate = (int?)p?["audio_params"]?["speech_rate"] ?? 0;
            state.TtsRequests.Enqueue(new TtsRequest(text, (string)p?["speaker"], rate));

            // Any non-empty key headers pass here, whereas the real Volcengine service checks the
            // keys themselves.
            if (!HasHeader(ctx, "X-Api-Key") && !(HasHeader(ctx, "X-Api-App-Id") && HasHeader(ctx, "X-Api-Access-Key")))
            {
                await SseFrame(ctx, 45000010, "load grant: requested grant not found", null);
                return;
            }
            if (!HasHeader(ctx, "X-Api-Resource-Id"))
            {
                await SseFrame(ctx, 45000030, "requested resource not granted", null);
                return;
            }
            if (string.IsNullOrWhiteSpace(text))
            {
                await SseFrame(ctx, 40402003, "text is empty", null);
                return;
            }

            // Every speaker gets the same espeak-ng voice, and the speaker is only recorded in
            // TtsRequests; the real service chooses the voice by speaker.
            byte[] mp3 = await Task.Run(() => SpeakMp3(text, rate));
            for (int i = 0; i < mp3.Length; i += 4096)
                await SseFrame(ctx, 0, "", Convert.ToBase64String(mp3, i, Math.Min(4096, mp3.Length - i)));
            await SseFrame(ctx, 20000000, "ok", null);
        }

        private static Task SseFrame(HttpContext ctx, int code, string message, string data)
        {
            string json = JsonSerializer.Serialize(new { code, message, data }, Compact);
            return ctx.Response.WriteAsync("event: 352\ndata: " + json + "\n\n");
        }

        /// <summary>espeak-ng (voice cmn, speed from the speech rate: -50 is half, 100 double) then lame.</summary>
        public static byte[] SpeakMp3(string text, int speechRate)
        {
            string dir = Directory.CreateTempSubdirectory("tts").FullName;
            try
            {
                string wav = Path.Combine(dir, "speech.wav"), mp3 = Path.Combine(dir, "speech.mp3");
                int wordsPerMinute = (int)Math.Round(175 * (1 + speechRate / 100.0));
                Run("espeak-ng", "-v", "cmn", "-s", wordsPerMinute.ToString(), "-w", wav, text);
                Run("lame", "--quiet", wav, mp3);
                return File.ReadAllBytes(mp3);
            }
            finally { Directory.Delete(dir, true); }
        }

        private static void Run(string program, params string[] args)
        {
            var info = new ProcessStartInfo(program) { RedirectStandardError = true, UseShellExecute = false };
            foreach (var a in args) info.ArgumentList.Add(a);
            using var process = Process.Start(info);
            string error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0) throw new Exception($"{program} exited with {process.ExitCode}: {error}");
        }

        // ───────── speech recognition ─────────

        private static async Task Recognition(HttpContext ctx, ServiceState state)
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            bool auth = HasHeader(ctx, "X-Api-Key") || (HasHeader(ctx, "X-Api-App-Key") && HasHeader(ctx, "X-Api-Access-Key"));
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            if (!auth)
            {
                await SendError(ws, 45000001, "missing authentication headers");
                return;
            }

            var pcm = new MemoryStream();
            bool gotRequest = false;
            while (true)
            {
                byte[] frame = await ReceiveMessage(ws);
                if (frame == null) return;
                if (frame.Length < 8) { await SendError(ws, 45000002, "frame too short"); return; }
                int type = frame[1] >> 4, flags = frame[1] & 0x0F;
                bool gzip = (frame[2] & 0x0F) == 1;
                int size = (int)ReadUInt32BE(frame, 4);
                byte[] payload = frame.Skip(8).Take(size).ToArray();
                if (gzip) payload = Gunzip(payload);
                if (type == 0b0001) gotRequest = true;
                else if (type == 0b0010 && gotRequest)
                {
                    pcm.Write(payload);
                    if ((flags & 0b0010) != 0) break;
                }
                else { await SendError(ws, 45000002, "unexpected frame"); return; }
            }

            // Any audio that is not silent gets the configured Transcript, whatever was said; the
            // real recognizer transcribes the audio itself.
            string text = IsSilent(pcm.ToArray()) ? "" : state.Transcript;
            string json = JsonSerializer.Serialize(new { result = new { text } }, Compact);
            byte[] body = Gzip(Encoding.UTF8.GetBytes(json));
            var response = new byte[12 + body.Length];
            response[0] = 0x11;
            response[1] = 0b1001_0011; // full server response, final with sequence
            response[2] = 0x11;        // JSON, gzip
            WriteUInt32BE(response, 4, unchecked((uint)-1));
            WriteUInt32BE(response, 8, (uint)body.Length);
            body.CopyTo(response, 12);
            await ws.SendAsync(response, WebSocketMessageType.Binary, true, CancellationToken.None);
            await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }

        /// <summary>16-bit PCM whose loudest sample stays under 1.5% of full scale.</summary>
        private static bool IsSilent(byte[] pcm)
        {
            for (int i = 0; i + 1 < pcm.Length; i += 2)
                if (Math.Abs((int)BitConverter.ToInt16(pcm, i)) > 500) return false;
            return true;
        }

        private static async Task SendError(WebSocket ws, uint code, string message)
        {
            byte[] msg = Encoding.UTF8.GetBytes(message);
            var frame = new byte[12 + msg.Length];
            frame[0] = 0x11;
            frame[1] = 0b1111_0000;
            WriteUInt32BE(frame, 4, code);
            WriteUInt32BE(frame, 8, (uint)msg.Length);
            msg.CopyTo(frame, 12);
            await ws.SendAsync(frame, WebSocketMessageType.Binary, true, CancellationToken.None);
            await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, message, CancellationToken.None);
        }

        private static async Task<byte[]> ReceiveMessage(WebSocket ws)
        {
            var buffer = new byte[64 * 1024];
            using var message = new MemoryStream();
            while (true)
            {
                var result = await ws.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close) return null;
                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage) return message.ToArray();
            }
        }

        private static uint ReadUInt32BE(byte[] b, int o) => (uint)(b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]);

        private static void WriteUInt32BE(byte[] b, int o, uint v)
        {
            b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v;
        }

        private static byte[] Gzip(byte[] data)
        {
            using var ms = new MemoryStream();
            using (var gz = new GZipStream(ms, CompressionLevel.Fastest)) gz.Write(data);
            return ms.ToArray();
        }

        private static byte[] Gunzip(byte[] data)
        {
            using var gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
            using var result = new MemoryStream();
            gz.CopyTo(result);
            return result.ToArray();
        }

        // ───────── chat completions ─────────

        private static async Task Chat(HttpContext ctx)
        {
            string auth = ctx.Request.Headers.Authorization.ToString();
            // Any non-empty bearer token is accepted; DeepSeek rejects keys it does not know.
            if (!auth.StartsWith("Bearer ") || string.IsNullOrWhiteSpace(auth.Substring(7)))
            {
                ctx.Response.StatusCode = 401;
                await ctx.Response.WriteAsJsonAsync(new { error = new { message = "Authentication Fails, no api key", type = "authentication_error" } });
                return;
            }

            var request = JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync());
            var messages = request?["messages"]?.AsArray().Select(m => ((string)m?["role"], (string)m?["content"] ?? "")).ToArray()
                           ?? Array.Empty<(string, string)>();
            string system = string.Join("\n", messages.Where(m => m.Item1 == "system").Select(m => m.Item2));
            string user = messages.LastOrDefault(m => m.Item1 == "user").Item2 ?? "";

            // No model runs here. A system prompt that mentions passed, feedback and confidence
            // gets Evaluate's exact string comparison, and any other prompt gets a fixed sentence
            // that quotes the last user message.
            string reply = system.Contains("passed") && system.Contains("feedback") && system.Contains("confidence")
                ? Evaluate(user)
                : "你说的是：“" + user + "”。我明白了！";

            // The usage figures are character counts of the messages and the reply, not counts
            // from DeepSeek's tokenizer.
            int promptTokens = messages.Sum(m => m.Item2.Length);
            var body = new JsonObject
            {
                ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N"),
                ["object"] = "chat.completion",
                ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["model"] = (string)request?["model"] ?? "deepseek-chat",
                ["choices"] = new JsonArray(new JsonObject
                {
                    ["index"] = 0,
                    ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = reply },
                    ["finish_reason"] = "stop",
                }),
                ["usage"] = new JsonObject
                {
                    ["prompt_tokens"] = promptTokens,
                    ["completion_tokens"] = reply.Length,
                    ["total_tokens"] = promptTokens + reply.Length,
                },
            };
            ctx.Response.ContentType = "application/json";
            await ctx.Response.WriteAsync(body.ToJsonString(Compact));
        }

        /// <summary>The learner's input against the standard answer in the message, punctuation and spaces aside.</summary>
        public static string Evaluate(string message)
        {
            const string answerMark = "### 标准答案 ###", inputMark = "### 用户实际输入 ###";
            int a = message.IndexOf(answerMark, StringComparison.Ordinal);
            int i = message.IndexOf(inputMark, StringComparison.Ordinal);
            string answer = a >= 0 && i > a ? message.Substring(a + answerMark.Length, i - a - answerMark.Length) : "";
            string input = i >= 0 ? message.Substring(i + inputMark.Length) : message;
            int q1 = input.IndexOf('"'), q2 = q1 >= 0 ? input.IndexOf('"', q1 + 1) : -1;
            if (q2 > q1) input = input.Substring(q1 + 1, q2 - q1 - 1);

            string given = Normalize(input), expected = Normalize(answer);
            bool passed = given.Length > 0 && given == expected;
            string feedback = passed
                ? "Great! Your sentence matches the standard answer.\n很好！你说的句子和标准答案一致。"
                : given.Length == 0
                    ? "No valid input detected. Please try speaking again.\n未检测到有效输入，请再说一次。"
                    : "Not quite. Some words differ from the standard answer.\n不太对，有些词和标准答案不一样。";
            // The confidence is fixed at 95 on a match and 30 otherwise, not judged by a model.
            return JsonSerializer.Serialize(new { passed, feedback, confidence = passed ? 95 : 30 }, Compact);
        }

        private static string Normalize(string s) =>
            new string(s.Where(c => !char.IsPunctuation(c) && !char.IsWhiteSpace(c) && !char.IsSymbol(c)).ToArray());
    }
}
