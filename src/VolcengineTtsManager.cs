/*
 * Turns Chinese text into speech with a streaming TTS endpoint and plays it on a caller-supplied
 * AudioSource. Speak checks the text and credentials and cancels any earlier Speak through the
 * shared _lastCts. It then calls SynthesizeAsync, which sends one POST and passes the whole SSE
 * body to ParseSseResponse. That method decodes the base64 audio frames and joins them into one
 * MP3 byte array. LoadMp3ClipAsync loads the array as an AudioClip through a temporary file, and
 * Speak plays the clip and waits out its length. Listeners are told through the three events, and
 * only the newest call or Stop clears IsSpeaking.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// 火山引擎 TTS 管理器 — 通过 SSE HTTP API 流式合成中文语音。
/// 
/// API 文档: https://www.volcengine.com/docs/6561/1329505
/// 
/// 使用方式：
/// 1. 挂载到场景 GameObject，在 Inspector 中填写 AppKey/AccessKey
/// 2. 调用 Speak(text, audioSource) 播放合成语音
/// </summary>
public class VolcengineTtsManager : MonoBehaviour
{
    /// <summary>
    /// True from the start of a Speak until its playback wait ends, it fails, or Stop is called.
    /// </summary>
    public bool IsSpeaking { get; private set; }

    /// <summary>
    /// 合成完成且音频开始播放后触发，传入 AudioClip（可用于获取时长）
    /// </summary>
    public event Action<AudioClip> OnAudioReady;

    /// <summary>
    /// 发生错误时触发
    /// </summary>
    public event Action<string> OnError;

    /// <summary>
    /// 播放结束后触发
    /// </summary>
    public event Action OnPlaybackFinished;

    // ==================== Inspector 配置 ====================

    [Header("火山引擎凭证")]
    [SerializeField] private string _appKey        = "";
    [SerializeField] private string _accessKey     = "";
    /// <summary>
    /// When set, this key alone authenticates, and the AppKey/AccessKey pair is ignored both in
    /// HasCredentials and in the request headers.
    /// </summary>
    [SerializeField] private string _apiKey        = "";

    [Header("TTS 配置")]
    [SerializeField] private string _resourceId    = DEFAULT_RESOURCE_ID;
    [SerializeField] private string _speaker       = DEFAULT_SPEAKER;
    [SerializeField] private string _sseUrl        = DEFAULT_SSE_URL;

    // ==================== 常量 ====================

    private const string DEFAULT_SSE_URL = "https://openspeech.bytedance.com/api/v3/tts/unidirectional/sse";
    private const string DEFAULT_RESOURCE_ID = "seed-tts-2.0";
    private const string DEFAULT_SPEAKER = "zh_female_shuangkuaisisi_uranus_bigtts";
    private const int    DEFAULT_SPEECH_RATE = -8; // 稍微放慢语速

    // ==================== 内部状态 ====================

    private CancellationTokenSource _lastCts;

    // ==================== 速率控制 ====================

    [SerializeField] private int _speechRate = DEFAULT_SPEECH_RATE;

    /// <summary>
    /// 设置 TTS 语速（负数 = 减速，正数 = 加速；0 = 默认速度）
    /// </summary>
    public void SetSpeechRate(int rate) { _speechRate = rate; }

    // ==================== 公开 API ====================

    /// <summary>
    /// 合成中文语音并播放。如果当前正在播放，会先停止。
    /// </summary>
    /// <param name="text">要合成的中文文本</param>
    /// <param name="audioSource">用于播放的 AudioSource</param>
    /// <param name="speaker">可选：音色 ID（默认使用 Inspector 中的 _speaker）</param>
    public async void Speak(string text, AudioSource audioSource, string speaker = null)
    {
        // Blank text is reported and returns before any earlier request is cancelled, so current
        // playback carries on.
        if (string.IsNullOrWhiteSpace(text))
        {
            Debug.LogWarning("[VolcengineTts] Speak called with empty text");
            OnError?.Invoke("合成文本为空");
            return;
        }

        if (!HasCredentials())
        {
            Debug.LogWarning("[VolcengineTts] Missing credentials");
            OnError?.Invoke("缺少火山引擎凭证：请在 Inspector 中配置 AppKey + AccessKey 或 ApiKey");
            return;
        }

        // 取消之前的请求
        _lastCts?.Cancel();
        // Cancelling the old source makes an earlier Speak stop at its next check, and its finally
        // then sees a different _lastCts.
        _lastCts?.Dispose();
        _lastCts = new CancellationTokenSource();
        var token = _lastCts.Token;

        string voice = !string.IsNullOrWhiteSpace(speaker) ? speaker : _speaker;
        IsSpeaking = true;

        try
        {
            // 1. 请求 TTS
            byte[] audioData = await SynthesizeAsync(text, voice);
            // SynthesizeAsync takes no token, so a cancel during synthesis is noticed only here,
            // after it returns, and its audio is dropped.
            token.ThrowIfCancellationRequested();

            // ParseSseResponse throws when no audio frame arrives, so that case reaches the catch;
            // this branch covers null or zero-length data.
            if (audioData == null || audioData.Length == 0)
            {
                Debug.LogError("[VolcengineTts] SynthesizeAsync returned empty data");
                OnError?.Invoke("语音合成未返回音频数据");
                return;
            }

            // 2. 加载 MP3 并播放
            AudioClip clip = await LoadMp3ClipAsync(audioData);
            token.ThrowIfCancellationRequested();

            if (clip != null)
            {
                audioSource.Stop();
                audioSource.clip = clip;
                audioSource.Play();
                // The wait that follows lasts the clip length plus 200 ms, e.g. 2700 ms for a 2.5
                // s clip, and Stop or a newer Speak cancels it.
                OnAudioReady?.Invoke(clip);

                // 等待播放结束
                await Task.Delay((int)(clip.length * 1000) + 200, token);
                // Raised only when the wait ran to the end; a cancelled wait throws and skips it.
                OnPlaybackFinished?.Invoke();
            }
            else
            {
                // A failed load only logs: no OnError is raised, and OnPlaybackFinished does not
                // fire for this call.
                Debug.LogError("[VolcengineTts] LoadMp3ClipAsync returned null clip");
            }
        }
        catch (OperationCanceledException)
        {
            // 被取消 — 静默退出
        }
        catch (Exception ex)
        {
            OnError?.Invoke("语音合成失败: " + ex.Message);
        }
        finally
        {
            // 仅当此调用没有被更新的 Speak 取代时才重置状态
            // （如果已被取消，说明有更新版本的 Speak 正在运行，不要覆盖它的状态）
            if (_lastCts == null || _lastCts.Token == token)
            {
                IsSpeaking = false;
            }
        }
    }

    /// <summary>
    /// 立即停止当前播放
    /// </summary>
    public void Stop(AudioSource audioSource)
    {
        // Cancels the source but keeps it; the cancelled Speak's finally then matches its own
        // token and clears IsSpeaking again, and the next Speak disposes the source.
        _lastCts?.Cancel();
        if (audioSource != null && audioSource.isPlaying)
            audioSource.Stop();
        IsSpeaking = false;
    }

    // ==================== 内部方法 ====================

    /// <summary>
    /// 检查是否有有效的认证凭据
    /// </summary>
    private bool HasCredentials()
    {
        // The ApiKey check comes first, as in the header choice in SynthesizeAsync; an AppKey
        // counts only together with its AccessKey.
        if (!string.IsNullOrWhiteSpace(_apiKey))
        {
            Debug.Log("[VolcengineTts] Auth mode: ApiKey");
            return true;
        }
        if (!string.IsNullOrWhiteSpace(_appKey) && !string.IsNullOrWhiteSpace(_accessKey))
        {
            Debug.Log("[VolcengineTts] Auth mode: AppKey + AccessKey");
            return true;
        }
        return false;
    }

    // ==================== 核心 API 调用 ====================

    /// <summary>
    /// 向火山引擎 TTS API 发送请求，解析 SSE 响应并拼接 MP3 数据
    /// </summary>
    private async Task<byte[]> SynthesizeAsync(string text, string speaker)
    {
        // 每次请求生成唯一 Request-Id
        string requestId = Guid.NewGuid().ToString();

        // 构建请求 JSON
        string reqJson = $@"{{
            ""user"": {{
                ""uid"": ""chinese-level-map-unity""
            }},
            ""req_params"": {{
                ""text"": ""{EscapeJson(text)}"",
                ""speaker"": ""{speaker}"",
                ""audio_params"": {{
                    ""format"": ""mp3"",
                    ""sample_rate"": 24000,
                    ""speech_rate"": {_speechRate},
                    ""loudness_rate"": 0
                }}
            }}
        }}";

        // The JSON is assembled by hand: only the text goes through EscapeJson, and the mp3 format
        // is what LoadMp3ClipAsync loads.
        byte[] bodyRaw = Encoding.UTF8.GetBytes(reqJson);

        // Disposed explicitly on both the failure path and the success path below.
        var request = new UnityWebRequest(_sseUrl, "POST");
        request.uploadHandler = new UploadHandlerRaw(bodyRaw);
        request.downloadHandler = new DownloadHandlerBuffer();

        // 设置头
        request.SetRequestHeader("Content-Type", "application/json");
        request.SetRequestHeader("X-Api-Resource-Id", _resourceId);
        request.SetRequestHeader("X-Api-Request-Id", requestId);

        if (!string.IsNullOrWhiteSpace(_apiKey))
        {
            // API Key 模式
            request.SetRequestHeader("X-Api-Key", _apiKey);
        }
        else
        {
            // APP Key + Access Key 模式
            request.SetRequestHeader("X-Api-App-Id", _appKey);
            request.SetRequestHeader("X-Api-Access-Key", _accessKey);
        }

        // 发送请求 — 使用 TaskCompletionSource 替代 `await op`
        // 避免 `await op` 语法中的 UnityWebRequestAsyncOperation 隐式转换问题
        var tcs = new TaskCompletionSource<bool>();
        var requestOp = request.SendWebRequest();
        requestOp.completed += (_) => tcs.SetResult(true);
        // This wait takes no cancellation token, so it lasts until the request completes.
        await tcs.Task;

        // 检查 HTTP 状态码
        if (request.result != UnityWebRequest.Result.Success)
        {
            // The server's error body becomes part of the exception message.
            string errorBody = request.downloadHandler.text;
            // Code and body are read first because the request is released on the next line.
            long responseCode = request.responseCode;
            request.Dispose();
            throw new Exception($"TTS 请求失败 ({responseCode}): {errorBody}");
        }

        // 解析 SSE 响应
        string sseText = request.downloadHandler.text;
        request.Dispose();

        return ParseSseResponse(sseText);
    }

    /// <summary>
    /// 转义 JSON 字符串中的特殊字符
    /// </summary>
    private static string EscapeJson(string s)
    {
        // Needs a non-null string; Speak rejects blank text before this runs. Only these five
        // characters are escaped and all others are copied, so 他说"好" becomes 他说\"好\".
        var sb = new StringBuilder(s.Length + 4);
        foreach (char c in s)
        {
            switch (c)
            {
                case '"':  sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n");  break;
                case '\r': sb.Append("\\r");  break;
                case '\t': sb.Append("\\t");  break;
                default:   sb.Append(c);       break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// 解析 SSE 响应文本，从所有 "data:" 事件中提取并拼接 mp3 base64 数据。
    /// 实际解析基于响应中的 JSON 对象字段。
    /// </summary>
    private byte[] ParseSseResponse(string sseText)
    {
        // Audio is collected frame by frame and joined at the end; errorMessage keeps only the
        // last error frame.
        var mp3Chunks = new List<byte[]>();
        string errorMessage = null;

        // 按行分割
        var lines = sseText.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (string.IsNullOrEmpty(line)) continue;

            // 跳过 event 行
            if (line.StartsWith("event:"))
                continue;

            // 提取 JSON 部分（不带 "data:" 前缀的可能是直接 JSON）
            string jsonPart = line.StartsWith("data:") ? line.Substring(5).Trim() : line;

            // After the optional data: prefix is removed, any line that does not start with a
            // brace is skipped.
            if (!jsonPart.StartsWith("{")) continue;

            try
            {
                // 提取字段（code 不为 0、3000 或 20000000 表示错误）
                int code = ExtractIntField(jsonPart, "code");
                // A missing code reads as 0, so a frame that carries only data is treated as
                // audio.
                string msg = ExtractStringField(jsonPart, "message");
                string dataB64 = ExtractStringField(jsonPart, "data");

                // 完成帧
                if (code == 20000000) continue;

                // 错误帧
                if (code != 0 && code != 3000)
                {
                    // Error frames do not stop parsing; later audio is still collected, and this
                    // text is used only if no audio arrives at all.
                    errorMessage = $"code={code} {msg}";
                    // 提供更友好的错误提示
                    if (msg != null && msg.Contains("resource not granted"))
                    {
                        errorMessage = "火山语音合成服务未开通，请前往控制台开通「豆包语音合成大模型」后重试";
                    }
                    continue;
                }

                // 音频数据帧
                if (!string.IsNullOrEmpty(dataB64))
                {
                    // Invalid base64 throws FormatException, and the catch below skips that frame.
                    byte[] decoded = Convert.FromBase64String(dataB64);
                    mp3Chunks.Add(decoded);
                }
            }
            catch
            {
                // 解析失败则跳过
            }
        }

        // An error is raised only when nothing was decoded; if any audio frame arrived, recorded
        // errors are dropped.
        if (mp3Chunks.Count == 0)
        {
            throw new Exception(errorMessage ?? "语音合成未返回音频数据");
        }

        // 拼接 MP3 字节
        int totalLength = 0;
        // Two passes: sum the lengths, then copy each chunk at its running offset, so chunks of 3
        // and 5 bytes make an 8-byte array with the second chunk starting at offset 3.
        foreach (var chunk in mp3Chunks)
            totalLength += chunk.Length;

        var result = new byte[totalLength];
        int offset = 0;
        foreach (var chunk in mp3Chunks)
        {
            Buffer.BlockCopy(chunk, 0, result, offset, chunk.Length);
            offset += chunk.Length;
        }

        return result;
    }

    /// <summary>
    /// 将 MP3 字节数据加载为 AudioClip
    /// </summary>
    private async Task<AudioClip> LoadMp3ClipAsync(byte[] mp3Data)
    {
        // 将 MP3 数据写入临时文件，通过 file:// URL 加载
        string tmpPath = Path.Combine(Application.temporaryCachePath, $"tts_{Guid.NewGuid():N}.mp3");

        // A GUID file name under the temporary cache path stops overlapping calls from sharing a
        // file.
        await File.WriteAllBytesAsync(tmpPath, mp3Data);

        // 使用 UnityWebRequest 按 MPEG 格式加载
        var request = UnityWebRequestMultimedia.GetAudioClip($"file://{tmpPath}", AudioType.MPEG);
        var tcs = new TaskCompletionSource<AudioClip>();
        var loadOp = request.SendWebRequest();
        // GetContent runs before Dispose because the clip comes from the request's handler; a
        // failed load resolves to null instead of throwing.
        loadOp.completed += (_) =>
        {
            if (request.result == UnityWebRequest.Result.Success)
            {
                tcs.SetResult(DownloadHandlerAudioClip.GetContent(request));
            }
            else
            {
                tcs.SetResult(null);
            }
            request.Dispose();
        };
        AudioClip clip = await tcs.Task;

        // 清理临时文件
        try { File.Delete(tmpPath); } catch { }

        return clip;
    }

    // ==================== JSON 字段提取辅助方法 ====================

    private static int ExtractIntField(string json, string fieldName)
    {
        // Matches the first "name": in the text, with no space allowed before the colon; a missing
        // key reads as 0.
        string pattern = "\"" + fieldName + "\":";
        int idx = json.IndexOf(pattern, StringComparison.Ordinal);
        if (idx < 0) return 0;

        // Skips spaces and tabs, then takes a run of digits and minus signs: "code":3000, gives
        // 3000. An empty run, or one int.TryParse rejects, gives 0.
        idx += pattern.Length;
        while (idx < json.Length && (json[idx] == ' ' || json[idx] == '\t')) idx++;
        int start = idx;
        while (idx < json.Length && (char.IsDigit(json[idx]) || json[idx] == '-')) idx++;

        if (idx == start) return 0;
        int.TryParse(json.Substring(start, idx - start), out int result);
        return result;
    }

    private static string ExtractStringField(string json, string fieldName)
    {
        // Matches only a quoted value right after the colon; a null or numeric value returns null.
        string pattern = "\"" + fieldName + "\":\"";
        int idx = json.IndexOf(pattern, StringComparison.Ordinal);
        if (idx < 0) return null;

        idx += pattern.Length;
        // The value runs to the next quote character, so "message":"ok" yields ok, and any \" and
        // \\ in it are turned back into " and \.
        int end = json.IndexOf('"', idx);
        if (end < 0) return null;

        return json.Substring(idx, end - idx).Replace("\\\"", "\"").Replace("\\\\", "\\");
    }
}
