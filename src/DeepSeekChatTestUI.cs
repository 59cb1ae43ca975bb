/*
 * Runs a test panel that sends the typed message, with an optional system prompt, through
 * DeepSeekChatManager and shows the reply. Start wires the buttons and OnDestroy unwires them. For
 * each request OnSend disables Send and enables Cancel, and adds the user turn and then the reply
 * or error to a rich-text history. It also writes timestamped lines to a log. Update shows a busy
 * status each frame while the manager reports a request in flight, and the preset buttons fill the
 * prompt box and clear the message box.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// DeepSeek Chat API 自由对话测试面板。
///
/// 使用方式:
/// 1. 挂载到场景 GameObject 上
/// 2. 在 DeepSeekChatManager Inspector 中填入 API Key
/// 3. 在 Unity 编辑器顶部点击 Play
/// 4. 输入消息发送到 DeepSeek 获取回复
///
/// 测试场景:
///   A. 发送简单消息，查看回复
///   B. 自由对话模式 — 可以聊任何主题
///   C. 取消按钮 — 测试中断请求
///   D. 显示聊天历史记录
/// </summary>
public class DeepSeekChatTestUI : MonoBehaviour
{
    /// <summary>
    /// Must be assigned before Send is pressed; Update and OnCancel skip their work when it is
    /// missing.
    /// </summary>
    [Header("DeepSeek 组件")]
    [SerializeField] private DeepSeekChatManager _deepSeek;

    [Header("输入区域")]
    [SerializeField] private TMP_InputField _systemPromptInput;
    [SerializeField] private TMP_InputField _userInput;
    [SerializeField] private Button _sendButton;
    [SerializeField] private Button _cancelButton;
    [SerializeField] private TextMeshProUGUI _statusText;

    [Header("聊天历史")]
    [SerializeField] private TextMeshProUGUI _historyText;
    [SerializeField] private RectTransform _historyScrollRect;

    [Header("日志")]
    [SerializeField] private TextMeshProUGUI _logText;

    [Header("快捷预设")]
    [SerializeField] private Button _presetEvalButton;
    [SerializeField] private Button _presetChatButton;

    /// <summary>
    /// Both builders keep the full text between calls; AppendHistory and AppendLog cut them back by
    /// line count.
    /// </summary>
    private readonly System.Text.StringBuilder _historyBuilder = new System.Text.StringBuilder();
    private readonly System.Text.StringBuilder _logBuilder = new System.Text.StringBuilder();

    /// <summary>
    /// Asks the model for a JSON object whose keys match DeepSeekEvalResult; doubled quotes in this
    /// verbatim string become single quotes in the prompt.
    /// </summary>
    private const string EVAL_SYSTEM_PROMPT = @"你是一个专业的对外汉语（CFL）口语老师和评估专家。请评估用户描述的角色外貌是否满足口语交际通关判定。

### 标准外貌特征参考 (Standard Profile) ###
林阿姨的外貌特征三大核心要素为：
1. 头发是黑色且长的（满足关键字如：""长发""、""黑发""、""又黑又长的头发""、""长长的黑发""、""黑头发""）
2. 衬衫是蓝色的（满足关键字如：""蓝色衬衫""、""蓝衬衣""、""蓝衣""、""穿蓝色""、""蓝色的衬衫""）
3. 裙子是红色的裙子（满足关键字如：""红色短裙""、""红短裙""、""红裙子""、""赤裙""、""红色的裙子""）

[过关判定规则]
只要用户实际口语输入的信息或句子传达出了上述这三个主要准确的特征需求（蓝色衬衫、红色短裙、又黑又长的头发），完成了核心外貌描述的口语交际任务就算通过（passed 判定为 true）！

请务必返回一个合法的 JSON 对象，内容包含以下三个字段：
{
  ""passed"": true/false,
  ""feedback"": ""双语评语，第一行英文，换行后中文"",
  ""confidence"": 0-100
}
确保输出内容仅仅是纯 JSON，不含任何 extra 字符或 markdown code blocks。";

    private const string EVAL_USER_TEMPLATE = @"### 标准答案 ###
她穿蓝色的衬衫、红色短裙，有又黑又长的头发。

### 用户实际输入 ###
""{0}""

[注意] 如果用户实际输入为空或无意义符号，请直接输出：{""passed"": false, ""feedback"": ""未检测到有效输入。\nPlease try speaking again."", ""confidence"": 0}";

    private void Start()
    {
        _sendButton.onClick.AddListener(OnSend);
        _cancelButton.onClick.AddListener(OnCancel);
        _presetEvalButton.onClick.AddListener(OnPresetEval);
        _presetChatButton.onClick.AddListener(OnPresetChat);

        // Cancel stays disabled except while SetBusy(true) is in effect.
        _cancelButton.interactable = false;
        UpdateStatus("就绪");
        AppendLog("DeepSeek Chat 测试已就绪");
    }

    private void Update()
    {
        // Overwrites the status on every frame of a request; OnSend sets the final status after
        // IsBusy has dropped.
        if (_deepSeek != null && _deepSeek.IsBusy)
        {
            _statusText.text = "请求中...";
        }
    }

    /// <summary>
    /// 点击发送按钮——发送用户消息到 DeepSeek。
    /// </summary>
    private async void OnSend()
    {
        // A missing input field counts as empty, and whitespace-only input is rejected before
        // anything is sent.
        string userMsg = (_userInput?.text ?? "").Trim();
        if (string.IsNullOrEmpty(userMsg))
        {
            AppendLog("请输入要发送的消息");
            return;
        }

        string systemPrompt = (_systemPromptInput?.text ?? "").Trim();
        // A blank prompt becomes null so that the manager sends only the user message.
        if (string.IsNullOrEmpty(systemPrompt)) systemPrompt = null;

        SetBusy(true);
        // The user turn is recorded before the request, so it stays in the history even if the
        // call fails.
        AppendHistory("You", userMsg);
        AppendLog("发送中... systemPrompt=" + (systemPrompt != null ? systemPrompt.Length + "chars" : "无"));

        try
        {
            var response = await _deepSeek.ChatAsync(
                userMessage: userMsg,
                systemPrompt: systemPrompt);

            string reply = response?.choices?[0]?.message?.content;
            // CleanContent passes null through, and the next line then shows an empty-response
            // marker.
            reply = DeepSeekChatManager.CleanContent(reply);

            AppendHistory("DeepSeek", reply ?? "(空响应)");
            // When usage is absent the null-conditional yields null, so nothing is printed after
            // the equals signs.
            AppendLog($"完成, tokens: prompt={response?.usage?.prompt_tokens}, completion={response?.usage?.completion_tokens}");
            UpdateStatus("完成");
        }
        catch (Exception e)
        {
            // Any failure, including the OperationCanceledException from a cancelled request, is
            // reported to history, log and status here.
            AppendHistory("Error", e.Message);
            AppendLog("错误: " + e.Message);
            UpdateStatus("错误");
        }
        finally
        {
            // Runs on success and on failure, re-enabling Send and disabling Cancel.
            SetBusy(false);
        }
    }

    /// <summary>
    /// 点击取消按钮——中断当前请求。
    /// </summary>
    private void OnCancel()
    {
        // Only asks the manager to cancel; OnSend's catch and finally then report the result and
        // reset the buttons.
        _deepSeek?.Cancel();
        AppendLog("已取消");
        UpdateStatus("已取消");
    }

    /// <summary>
    /// 预设按钮：加载口语评估的 system prompt。
    /// </summary>
    private void OnPresetEval()
    {
        // Replaces any typed prompt and clears the message box, so the next Send uses this prompt.
        _systemPromptInput.text = EVAL_SYSTEM_PROMPT;
        _userInput.text = "";
        AppendLog("已加载「口语评估」预设");
    }

    /// <summary>
    /// 预设按钮：加载自由聊天的 system prompt。
    /// </summary>
    private void OnPresetChat()
    {
        _systemPromptInput.text = "你是一个友好的中文学习助手，请用简单易懂的中文回答问题。";
        _userInput.text = "";
        AppendLog("已加载「通用聊天」预设");
    }

    // ==================== 辅助方法 ====================

    private void SetBusy(bool busy)
    {
        _sendButton.interactable = !busy;
        _cancelButton.interactable = busy;
    }

    private void UpdateStatus(string status)
    {
        if (_statusText != null) _statusText.text = status;
    }

    private void AppendHistory(string role, string content)
    {
        // Each entry is a coloured role header, the content and a blank line, which is three line
        // breaks when the content fits on one line.
        _historyBuilder.AppendLine($"<color=#4AC0FF><b>[{role}]</b></color>");
        _historyBuilder.AppendLine($"<color=#E0E0E0>{content}</color>");
        _historyBuilder.AppendLine();

        // The label is updated before trimming, so a trim shows up only from the next append
        // onward.
        if (_historyText != null)
            _historyText.text = _historyBuilder.ToString();

        // 历史记录太长时裁剪
        var lines = _historyBuilder.ToString().Split('\n');
        // Split yields one more element than there are line breaks; past 200 elements only the
        // last 100 are kept. For example, 67 single-line entries give 202 elements and are cut to
        // 100.
        if (lines.Length > 200)
        {
            _historyBuilder.Clear();
            for (int i = lines.Length - 100; i < lines.Length; i++)
                _historyBuilder.AppendLine(lines[i]);
        }
    }

    private void AppendLog(string msg)
    {
        string ts = DateTime.Now.ToString("HH:mm:ss");
        _logBuilder.AppendLine("[" + ts + "] " + msg);
        if (_logText != null)
            _logText.text = _logBuilder.ToString();

        string[] lines = _logBuilder.ToString().Split('\n');
        // Past 50 split elements the log keeps its last 30; 50 entries give 51 elements and are
        // cut to 30.
        if (lines.Length > 50)
        {
            _logBuilder.Clear();
            for (int i = lines.Length - 30; i < lines.Length; i++)
                _logBuilder.AppendLine(lines[i]);
        }
    }

    private void OnDestroy()
    {
        // Removes the handlers added in Start; the null-conditional skips buttons that were never
        // assigned.
        _sendButton?.onClick.RemoveListener(OnSend);
        _cancelButton?.onClick.RemoveListener(OnCancel);
        _presetEvalButton?.onClick.RemoveListener(OnPresetEval);
        _presetChatButton?.onClick.RemoveListener(OnPresetChat);
    }
}
