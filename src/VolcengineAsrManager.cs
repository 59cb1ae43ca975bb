using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// 火山引擎语音识别管理器 —— Unity 组件版本。
/// 使用协议层处理二进制帧。
///
/// 使用方式：
/// 1. 将本脚本挂载到场景中的空 GameObject 上
/// 2. 在 Inspector 面板中填写 AppKey、AccessKey 和 ResourceId
/// 3. 调用 StartRecording() 开始录音，StopRecordingAndRecognize() 停止并识别
/// 4. 通过 OnResult/OnError 事件接收结果
///
/// 依赖：.NET Standard 2.1（System.Net.WebSockets）
/// </summary>
public class VolcengineAsrManager : MonoBehaviour
{
    [Header("火山引擎凭证")]
    [SerializeField] private string _appKey = "";
    [SerializeField] private string _accessKey = "";
    [SerializeField] private string _apiKey = "";  // X-Api-Key 认证方式（与 AppKey+AccessKey 二选一）

    [SerializeField] private string _resourceId = DEFAULT_RESOURCE_ID;
    [SerializeField] private string _wsUrl = DEFAULT_WS_URL;

    private AudioClip _recordedClip;
    private CancellationTokenSource _cts;

    private const string DEFAULT_WS_URL = "wss://openspeech.bytedance.com/api/v3/sauc/bigmodel_nostream";
    private const string DEFAULT_RESOURCE_ID = "volc.seedasr.sauc.duration";
    private const int SAMPLE_RATE = 16000;
    private const int SEND_INTERVAL_MS = 0;  // 无需模拟实时流，直接读取

    public bool IsRecording { get; private set; }
    public bool IsProcessing { get; private set; }

    public event Action<string> OnResult;
    public event Action<AsrErrorType, string> OnError;
    public event Action<string> OnDebugLog; // 调试日志事件

    public bool HasCredentials()
    {
        if (!string.IsNullOrWhiteSpace(_apiKey))
        {
            UnityEngine.Debug.Log("[VolcengineAsr] Auth mode: ApiKey");
            return true;
        }
        if (!string.IsNullOrWhiteSpace(_appKey) && !string.IsNullOrWhiteSpace(_accessKey))
        {
            UnityEngine.Debug.Log("[VolcengineAsr] Auth mode: AppKey + AccessKey");
            return true;
        }
        return false;
    }

    private static bool IsMicPermissionDenied()
    {
#if UNITY_ANDROID && !UNITY_EDITOR
        return !UnityEngine.Android.Permission.HasUserAuthorizedPermission(UnityEngine.Android.Permission.Microphone);
#else
        return false;
#endif
    }

    // ======================== 公共 API ========================

    /// <summary>开始录音</summary>
    public void StartRecording()
    {
        if (Microphone.devices.Length == 0)
        {
            if (IsMicPermissionDenied())
            {
                OnError?.Invoke(AsrErrorType.MicPermissionDenied, "Microphone permission not granted");
                return;
            }
            OnError?.Invoke(AsrErrorType.NoMicDevice, "No microphone detected");
            return;
        }
        if (IsRecording || IsProcessing) return;

        string device = Microphone.devices[0];
        _recordedClip = Microphone.Start(device, false, 30, SAMPLE_RATE);
        IsRecording = true;
        UnityEngine.Debug.Log($"[ASR] 开始录音: {device}, {SAMPLE_RATE}Hz");
    }

    /// <summary>停止录音并发送识别请求</summary>
    public async void StopRecordingAndRecognize()
    {
        if (!IsRecording) return;

        int position = Microphone.GetPosition(null);
        Microphone.End(null);
        IsRecording = false;

        if (_recordedClip == null)
        {
            OnError?.Invoke(AsrErrorType.NoRecording, "No audio recorded");
            return;
        }

        IsProcessing = true;

        try
        {
            byte[] wavData = AudioClipToWav(_recordedClip, position);
            UnityEngine.Debug.Log($"[ASR] 录音完成: {wavData.Length} bytes WAV");

            string transcript = await RecognizeAsync(wavData);

            if (!string.IsNullOrWhiteSpace(transcript))
            {
                OnResult?.Invoke(transcript);
            }
            else
            {
                OnError?.Invoke(AsrErrorType.RecognitionFailed, "No valid speech recognized");
            }
        }
        catch (Exception e)
        {
            OnError?.Invoke(AsrErrorType.RecognitionFailed, $"Speech recognition failed: {e.Message}");
        }
        finally
        {
            IsProcessing = false;
            _recordedClip = null;
        }
    }

    /// <summary>取消当前录音</summary>
    public void CancelRecording()
    {
        if (!IsRecording) return;
        Microphone.End(null);
        IsRecording = false;
        _recordedClip = null;
    }

    // ======================== 核心识别逻辑 ========================

    private async Task<string> RecognizeAsync(byte[] wavData)
    {
        string connectId = Guid.NewGuid().ToString();
        byte[] pcm = VolcengineProtocol.ExtractPcmFromWav(wavData);
        byte[][] chunks = VolcengineProtocol.ChunkPcmAudio(pcm);

        string initJson = $"{{\"user\":{{\"uid\":\"{_appKey}\"}},"
                        + $"\"audio\":{{\"format\":\"pcm\",\"codec\":\"raw\",\"rate\":{SAMPLE_RATE},\"bits\":16,\"channel\":1,\"language\":\"zh-CN\"}},"
                        + $"\"request\":{{\"model_name\":\"bigmodel\",\"enable_itn\":true,\"enable_punc\":true,\"enable_ddc\":true,\"show_utterances\":false,\"result_type\":\"full\"}}}}";

        _cts = new CancellationTokenSource();

        try
        {
            using (var ws = new ClientWebSocket())
            {
                // 认证方式：ApiKey 单值 或者 AppKey + AccessKey 双值（二选一）
                if (!string.IsNullOrWhiteSpace(_apiKey))
                    ws.Options.SetRequestHeader("X-Api-Key", _apiKey);
                else
                {
                    ws.Options.SetRequestHeader("X-Api-App-Key", _appKey);
                    ws.Options.SetRequestHeader("X-Api-Access-Key", _accessKey);
                }
                ws.Options.SetRequestHeader("X-Api-Resource-Id", _resourceId);
                ws.Options.SetRequestHeader("X-Api-Connect-Id", connectId);

                await ws.ConnectAsync(new Uri(_wsUrl), _cts.Token);

                // 1. 发送 full client request
                byte[] initFrame = VolcengineProtocol.BuildFullClientRequestFrame(initJson);
                await ws.SendAsync(new ArraySegment<byte>(initFrame), WebSocketMessageType.Binary, true, _cts.Token);

                // 2. 分块发送音频
                for (int i = 0; i < chunks.Length; i++)
                {
                    bool isFinal = (i == chunks.Length - 1);
                    byte[] frame = VolcengineProtocol.BuildAudioRequestFrame(chunks[i], isFinal);
                    await ws.SendAsync(new ArraySegment<byte>(frame), WebSocketMessageType.Binary, true, _cts.Token);

                    if (!isFinal)
                        await Task.Delay(SEND_INTERVAL_MS);
                }

                // 3. 接收响应
                byte[] recvBuf = new byte[64 * 1024];
                string finalTranscript = "";

                // 设置 30 秒超时：超过后主动关闭连接（防止服务端不返回 final 导致永久等待）
                using (var timeoutCts = new CancellationTokenSource(30000))
                {
                    while (ws.State == WebSocketState.Open)
                    {
                        using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token, timeoutCts.Token))
                        {
                        WebSocketReceiveResult result;
                        try
                        {
                            result = await ws.ReceiveAsync(new ArraySegment<byte>(recvBuf), linkedCts.Token);
                        }
                        catch (OperationCanceledException)
                        {
                            // 取消→退出整个 while 循环（不是只退出 using）
                            break;
                        }

                        if (result.MessageType == WebSocketMessageType.Close) break;

                        if (result.Count > 0)
                        {
                            var packet = VolcengineProtocol.ParseServerPacket(recvBuf, 0, result.Count);
                            if (packet.type == VolcenginePacketType.Error)
                            {
                                throw new Exception($"火山引擎 ASR 错误 ({packet.errorCode}): {packet.errorMessage}");
                            }
                            else if (packet.type == VolcenginePacketType.Response && !string.IsNullOrEmpty(packet.rawJson))
                            {
                                string t = VolcengineProtocol.ExtractTranscript(packet.rawJson);
                                if (!string.IsNullOrEmpty(t))
                                    finalTranscript = t;
                                if (packet.isFinal)
                                    break;
                            }
                        }
                    }
                    } // end while
                } // end using timeoutCts

                // 关闭
                if (ws.State == WebSocketState.Open)
                {
                    try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch { }
                }

                return finalTranscript?.Trim() ?? "";
            }
        }
        finally
        {
            _cts?.Dispose();
            _cts = null;
        }
    }

    // ======================== 工具方法 ========================

    /// <summary>将 AudioClip 转为 WAV 格式字节数组</summary>
    private byte[] AudioClipToWav(AudioClip clip, int sampleCount)
    {
        if (sampleCount <= 0) sampleCount = clip.samples;

        float[] audioData = new float[sampleCount * clip.channels];
        clip.GetData(audioData, 0);

        short[] pcm = new short[sampleCount * clip.channels];
        for (int i = 0; i < audioData.Length; i++)
        {
            float val = Mathf.Clamp(audioData[i], -1f, 1f);
            pcm[i] = (short)(val * short.MaxValue);
        }

        int dataSize = pcm.Length * 2;
        using (var stream = new MemoryStream(44 + dataSize))
        using (var writer = new BinaryWriter(stream))
        {
            // WAV 头
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(36 + dataSize);
            writer.Write(Encoding.ASCII.GetBytes("WAVE"));
            writer.Write(Encoding.ASCII.GetBytes("fmt "));
            writer.Write(16);
            writer.Write((short)1); // PCM
            writer.Write((short)clip.channels);
            writer.Write(clip.frequency);
            writer.Write(clip.frequency * clip.channels * 2);
            writer.Write((short)(clip.channels * 2));
            writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(dataSize);
            foreach (short sample in pcm) writer.Write(sample);

            return stream.ToArray();
        }
    }

    // ======================== Unity 生命周期 ========================

    void OnDestroy()
    {
        if (IsRecording)
        {
            Microphone.End(null);
            IsRecording = false;
        }
        _cts?.Cancel();
        _cts?.Dispose();
    }
}
