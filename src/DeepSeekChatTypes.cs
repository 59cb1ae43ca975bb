/// <summary>
/// DeepSeek Chat Completions API message — OpenAI 兼容格式。
/// </summary>
[System.Serializable]
public class DeepSeekMessage
{
    public string role;
    public string content;

    /// <summary>
    /// JsonUtility needs a parameterless constructor to deserialize.
    /// </summary>
    public DeepSeekMessage() { }

    public DeepSeekMessage(string role, string content)
    {
        this.role = role;
        this.content = content;
    }
}

/// <summary>
/// DeepSeek API 请求体 — 用于构建 Chat Completions 请求。
/// JsonUtility 会序列化此类。
/// </summary>
[System.Serializable]
public class DeepSeekRequest
{
    /// <summary>
    /// These defaults are overwritten by SendRequestAsync on each request.
    /// </summary>
    public string model = "deepseek-chat";
    public DeepSeekMessage[] messages;
    public float temperature = 0.3f;
    public int max_tokens = 2048;
}

/// <summary>
/// DeepSeek API 返回的 choice。
/// </summary>
[System.Serializable]
public class DeepSeekChoice
{
    public int index;
    public DeepSeekMessage message;
    public string finish_reason;
}

/// <summary>
/// DeepSeek Chat Completions 完整响应。
/// </summary>
[System.Serializable]
public class DeepSeekResponse
{
    public string id;
    /// <summary>
    /// @ lets C# use the reserved word so the field maps to the JSON key "object".
    /// </summary>
    public string @object;
    /// <summary>
    /// Holds Unix seconds, so int is enough until 2038.
    /// </summary>
    public int created;
    public string model;
    public DeepSeekChoice[] choices;
    public DeepSeekUsage usage;
}

/// <summary>
/// Token 使用统计。
/// </summary>
[System.Serializable]
public class DeepSeekUsage
{
    public int prompt_tokens;
    public int completion_tokens;
    public int total_tokens;
}

/// <summary>
/// 口语评估 AI 评估结果结构体——从 DeepSeek 返回的 JSON 中解析。
/// 字段名与 LLM 返回的 JSON key 一致，JsonUtility 直接反序列化。
/// </summary>
[System.Serializable]
public class DeepSeekEvalResult
{
    /// <summary>
    /// JsonUtility does not fail on missing keys, so passed reads as false when the reply leaves it
    /// out.
    /// </summary>
    public bool passed;
    public string feedback;
    public int confidence;
}
