/*
 * Sends chat messages as a JSON POST to a chat completions endpoint and returns the parsed reply.
 * ChatAsync and ChatWithMessagesAsync check their input and both pass into SendRequestAsync.
 * SendRequestAsync serializes a DeepSeekRequest, posts it with a bearer key and parses the body
 * into a DeepSeekResponse. ChatSimpleAsync wraps ChatAsync and returns only the first choice's
 * cleaned text, or null. Each request gets its own linked cancellation source in _lastCts, which
 * Cancel and OnDestroy end. IsBusy and LastError describe the most recent request, and the
 * Inspector key must be set before any send.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// DeepSeek Chat Completions API — 发送文本并获取回复。
///
/// 支持 OpenAI 兼容的 Chat Completions 格式。
/// 使用场景: 话题闲聊、评估反馈生成、开放式口语对话。
///
/// 使用方式:
///   挂载到场景 GameObject，在 Inspector 中填写 API Key
///   调用 ChatAsync(userMessage) 发送消息并获取回复
/// </summary>
public class DeepSeekChatManager : MonoBehaviour
{
    private const string DEFAULT_API_URL = "https://api.deepseek.com/v1/chat/completions";
    private const string DEFAULT_MODEL = "deepseek-chat";

    [Header("DeepSeek 凭证")]
    [SerializeField] private string _apiUrl = DEFAULT_API_URL;
    [SerializeField] private string _apiKey = "";

    [Header("默认参数")]
    [SerializeField] private string _model = DEFAULT_MODEL;
    [SerializeField] private float _temperature = 0.3f;
    [SerializeField] private int _maxTokens = 2048;

    /// <summary>
    /// Holds the source of the newest request; each SendRequestAsync replaces it, and its finally
    /// compares tokens to tell whether a newer request has taken over.
    /// </summary>
    private CancellationTokenSource _lastCts;

    /// <summary>当前是否正在请求中</summary>
    public bool IsBusy { get; private set; }

    /// <summary>上一次请求的错误信息</summary>
    public string LastError { get; private set; }

    // ==================== 核心 API ====================

    /// <summary>
    /// 发送一条用户消息并等待模型回复（非流式），返回完整响应。
    /// </summary>
    /// <param name="userMessage">用户消息</param>
    /// <param name="systemPrompt">系统提示词（可选）</param>
    /// <param name="cancellationToken">取消令牌（可选）</param>
    /// <returns>模型的完整响应</returns>
    public async Task<DeepSeekResponse> ChatAsync(string userMessage, string systemPrompt = null,
        CancellationToken cancellationToken = default)
    {
        // Blank or whitespace-only input throws before any network work, so IsBusy and LastError
        // keep their values from the previous call.
        if (string.IsNullOrWhiteSpace(userMessage))
            throw new ArgumentException("userMessage 不能为空", nameof(userMessage));

        var messages = BuildMessages(systemPrompt, userMessage);
        return await SendRequestAsync(messages, cancellationToken);
    }

    /// <summary>
    /// 发送已完整构建的消息列表给 DeepSeek（用于多轮对话）。
    /// </summary>
    /// <param name="messages">消息列表</param>
    /// <param name="cancellationToken">取消令牌（可选）</param>
    /// <returns>模型的完整响应</returns>
    public async Task<DeepSeekResponse> ChatWithMessagesAsync(DeepSeekMessage[] messages,
        CancellationToken cancellationToken = default)
    {
        if (messages == null || messages.Length == 0)
            throw new ArgumentException("messages 不能为空", nameof(messages));

        return await SendRequestAsync(messages, cancellationToken);
    }

    /// <summary>
    /// 仅取纯文本回复（忽略完整响应结构）。
    /// </summary>
    public async Task<string> ChatSimpleAsync(string userMessage, string systemPrompt = null)
    {
        try
        {
            var response = await ChatAsync(userMessage, systemPrompt);
            // SendRequestAsync already throws on null or empty choices, so index 0 exists whenever
            // a response returns; content itself may still be null.
            var content = response?.choices?[0]?.message?.content;
            if (content != null)
                content = CleanContent(content);
            return content;
        }
        catch (Exception ex)
        {
            // Every failure, including a cancel through Cancel, becomes null here, so a caller
            // cannot tell an error from missing content; LastError holds detail only for
            // non-cancel failures.
            Debug.LogError($"[DeepSeekChat] ChatSimpleAsync failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// 取消当前请求。
    /// </summary>
    public void Cancel()
    {
        // Cancelling aborts the web request through the registration in SendRequestAsync; setting
        // the field to null lets that request's finally clear IsBusy.
        _lastCts?.Cancel();
        _lastCts?.Dispose();
        _lastCts = null;
    }

    private void OnDestroy()
    {
        Cancel();
    }

    // ==================== 内部方法 ====================

    /// <summary>
    /// 构建消息列表（自动添加 system prompt 前缀）。
    /// </summary>
    private DeepSeekMessage[] BuildMessages(string systemPrompt, string userMessage)
    {
        // Without a usable system prompt only the user turn is sent; otherwise the system message
        // goes first, e.g. ("be brief", "hi") gives [system, user].
        if (string.IsNullOrWhiteSpace(systemPrompt))
            return new[] { new DeepSeekMessage("user", userMessage) };

        return new[]
        {
            new DeepSeekMessage("system", systemPrompt),
            new DeepSeekMessage("user", userMessage)
        };
    }

    /// <summary>
    /// 发送 HTTP 请求到 DeepSeek API。
    /// </summary>
    private async Task<DeepSeekResponse> SendRequestAsync(DeepSeekMessage[] messages, CancellationToken cancellationToken)
    {
        // Checked before IsBusy is set, so a missing key throws without marking the manager busy.
        if (string.IsNullOrWhiteSpace(_apiKey))
            throw new InvalidOperationException("DeepSeek API Key 未配置：请在 Inspector 中设置 _apiKey");

        LastError = null;
        IsBusy = true;

        _lastCts?.Dispose();
        // Linking to the caller's token means either that token or Cancel() ends this request.
        _lastCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var token = _lastCts.Token;

        try
        {
            var body = new DeepSeekRequest
            {
                model = _model,
                messages = messages,
                temperature = _temperature,
                max_tokens = _maxTokens
            };

            // JsonUtility writes public fields by name, so the field names in DeepSeekRequest are
            // the JSON keys that are sent.
            string json = JsonUtility.ToJson(body);

            using var request = new UnityWebRequest(_apiUrl, "POST");
            byte[] bodyRaw = Encoding.UTF8.GetBytes(json);
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();

            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("Authorization", "Bearer " + _apiKey);

            // 发送请求
            var tcs = new TaskCompletionSource<bool>();
            request.SendWebRequest().completed += (_) => tcs.SetResult(true);
            // A cancel aborts the request, so the wait ends without the server's reply.
            using (token.Register(request.Abort))
                await tcs.Task;

            // An aborted request still completes; this turns that result into
            // OperationCanceledException instead of reporting it as an HTTP error.
            token.ThrowIfCancellationRequested();

            if (request.result != UnityWebRequest.Result.Success)
            {
                string errorBody = request.downloadHandler?.text ?? "";
                string msg = $"DeepSeek API error ({request.responseCode}): {errorBody}";
                LastError = msg;
                throw new Exception(msg);
            }

            string responseText = request.downloadHandler.text;
            // JsonUtility leaves fields missing from the body at their defaults, so a reply
            // without choices parses with null choices and is rejected below.
            var response = JsonUtility.FromJson<DeepSeekResponse>(responseText);

            if (response?.choices == null || response.choices.Length == 0)
            {
                string errMsg = "DeepSeek 返回了空的 choices。原始响应: " + responseText;
                LastError = errMsg;
                throw new Exception(errMsg);
            }

            return response;
        }
        catch (OperationCanceledException)
        {
            throw; // 取消请求——直接透传
        }
        catch (Exception ex)
        {
            // Keeps a message already set by the HTTP or empty-choices branch; only other
            // failures, such as a JSON parse error, fill it from the exception.
            if (LastError == null) LastError = ex.Message;
            throw;
        }
        finally
        {
            // If a newer request has replaced _lastCts, this one leaves IsBusy set for it: A
            // starts, B starts, A ends, and IsBusy stays true until B ends.
            if (_lastCts == null || _lastCts.Token == token)
                IsBusy = false;
        }
    }

    /// <summary>
    /// 清理模型回复内容，去掉可能包裹 JSON 的 markdown code blocks。
    /// </summary>
    public static string CleanContent(string raw)
    {
        // Null or empty input comes back unchanged, so a missing reply can be passed straight in.
        if (string.IsNullOrEmpty(raw)) return raw;

        var content = raw.Trim();
        // Takes the first fenced block, with an optional json tag in any letter case, up to the
        // nearest closing fence: ```json {"a":1} ``` yields {"a":1}. Text without a closed fence
        // comes back only trimmed.
        var match = System.Text.RegularExpressions.Regex.Match(content,
            @"```(?:json)?\s*([\s\S]*?)\s*```",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        if (match.Success)
            return match.Groups[1].Value.Trim();

        return content;
    }
}
