/*
 * Drives level 3 through street, dialogue and recorder views, then a resolution dialogue and a
 * summary. ShowView hides the shared panels and turns on the chosen view. Clicking the key NPC on
 * the street opens the greeting, and the greeting's end opens the recorder. The recorder walks the
 * sentence steps in order through the sentence builder, sending each voice transcript to the
 * DeepSeek service for a pass or fail. The last correct step, or either submit button, sets
 * _challengeResult and starts the matching resolution lines; after them the summary, or level 4
 * directly, follows. _dialogPhase is shared state that keeps ShowView from restarting the greeting
 * once the resolution begins.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Level 3 flow:
///   1. Street view -- tap NPCs to reveal bubbles
///   2. Key NPC -> greeting dialogue
///   3. RecorderView: fill-in-the-blank steps with voice evaluation
///   4. Resolution dialogue
///   5. Summary panel
/// </summary>
public class Level3Manager : MonoBehaviour
{
    // ===== Config =====
    [Header("Config")]
    [SerializeField] private Level3ConfigSO _config;
    [SerializeField] private Level3DialogueSO _dialogue;

    // ===== Sentence Steps (fill-in-the-blank) =====
    [Header("Sentence Steps (Fill-in-the-Blank)")]
    [SerializeField] private Level3SentenceStepSO[] _sentenceSteps;
    /// <summary>
    /// Position in _sentenceSteps; SetupRecorder resets it to 0 and each OnCorrect callback moves
    /// it forward by one.
    /// </summary>
    private int _currentStepIndex;

    // ===== Top Bar =====
    [Header("Top Bar")]
    [SerializeField] private GameObject _topOrnament;
    [SerializeField] private TextMeshProUGUI _titleLabel;
    [SerializeField] private TextMeshProUGUI _bilingualTitleLabel;
    [SerializeField] private Button _homeButton;
    [SerializeField] private Image _homeButtonIcon;

    // ===== Street View =====
    [Header("Street View")]
    [SerializeField] private GameObject _streetView;
    [SerializeField] private Image _streetBackground;
    [SerializeField] private Transform _npcContainer;
    [SerializeField] private GameObject _npcPrefab;
    [SerializeField] private GameObject _npcBubblePrefab;
    /// <summary>
    /// Filled by SetupStreet from the NPCs found under _npcContainer and searched on every NPC
    /// click.
    /// </summary>
    private List<GameObject> _streetNpcs = new List<GameObject>();

    // ===== Dialogue (unified) =====
    [Header("Dialogue (unified)")]
    [SerializeField] private DialoguePanel _dialoguePanel;

    // ===== Dialog View (legacy — kept for potential TTS narration) =====
    [Header("Dialog View (legacy - keep for potential TTS)")]
    [SerializeField] private GameObject _dialogView;

    // ===== Sentence Builder =====
    [Header("Sentence Builder")]
    [SerializeField] private Level3SentenceBuilder _sentenceBuilder;

    // ===== Recorder View =====
    [Header("Recorder View")]
    [SerializeField] private GameObject _recorderView;
    [SerializeField] private GameObject _recorderBlur;

    // ===== Result Tray =====
    [Header("Result Tray")]
    [SerializeField] private GameObject _resultTray;
    [SerializeField] private Button _passSubmitBtn;
    [SerializeField] private Button _failSubmitBtn;
    [SerializeField] private TextMeshProUGUI _passSubmitLabel;
    [SerializeField] private TextMeshProUGUI _failSubmitLabel;

    // ===== Summary =====
    [Header("Summary")]
    [SerializeField] private SummaryPanelView _summaryPanel;
    [SerializeField] private LevelSummarySO _summaryConfig;

    private enum View { Street, Dialog, Recorder }
    private View _view;

    private enum DialogPhase { Greeting, Resolution }
    private DialogPhase _dialogPhase;

    /// <summary>
    /// ShowResolutionDialog compares this against "success" only; any other value, including null,
    /// selects the fail line.
    /// </summary>
    private string _challengeResult; // "success" or "fail"

    void Start()
    {
        _homeButton.onClick.AddListener(OnBack);
        // Each lambda captures a fixed result string, so the two buttons differ only in the
        // outcome they report.
        _passSubmitBtn.onClick.AddListener(() => OnChallengeSubmit("success"));
        _failSubmitBtn.onClick.AddListener(() => OnChallengeSubmit("fail"));

        ShowView(View.Street);
    }

    // ========== View management ==========
    private void ShowView(View view)
    {
        // Hide all views first
        if (_dialoguePanel != null)
            _dialoguePanel.Hide();
        if (_dialogView != null)
            _dialogView.SetActive(false);
        // The street view is not deactivated here, so it stays in whatever state it had, for
        // example still visible under the recorder view.
        _recorderView.SetActive(false);
        _resultTray.SetActive(false);
        if (_recorderBlur != null)
            _recorderBlur.SetActive(false);

        _view = view;

        switch (view)
        {
            case View.Street:
                _streetView.SetActive(true);
                _topOrnament.SetActive(true);
                // Street NPCs are registered only on the first visit; returning to the street view
                // keeps the existing registrations.
                if (!_streetInitialized)
                {
                    SetupStreet();
                    _streetInitialized = true;
                }
                break;

            case View.Dialog:
                _streetView.SetActive(true);
                _topOrnament.SetActive(true);
                // The greeting runs only before the resolution phase.
                if (_dialogPhase != DialogPhase.Resolution)
                    SetupDialog();
                break;

            case View.Recorder:
                SetupRecorder();
                break;
        }
    }

    // ========== Phase 1: Street View ==========
    private bool _streetInitialized;

    private void SetupStreet()
    {
        _streetBackground.sprite = _config.backgroundSprite;

        // Clearing first keeps the list from holding duplicates if setup runs again.
        _streetNpcs.Clear();

        // Register each NPC already placed in the container
        foreach (var npc in _npcContainer.GetComponentsInChildren<Level3NPC>(false))
        {
            _streetNpcs.Add(npc.gameObject);
            // Each NPC gets the shared config and reports clicks by its id through OnNPCClicked.
            npc.Setup(_config, OnNPCClicked);
        }
    }

    private void OnNPCClicked(string npcId)
    {
        // Hide all bubbles
        Level3NPC npc = null;
        // One pass hides every bubble and finds the clicked NPC by id. If two NPCs share an id,
        // the last one in the list is used.
        foreach (var go in _streetNpcs)
        {
            var n = go.GetComponent<Level3NPC>();
            if (n != null) n.HideBubble();
            if (n != null && n.NpcId == npcId) npc = n;
        }

        // The key NPC opens the dialogue view instead of a bubble. An id that matches no NPC only
        // leaves all bubbles hidden.
        if (npc != null && npc.IsKeyNpc)
        {
            ShowView(View.Dialog);
        }
        else if (npc != null)
        {
            npc.ShowBubble();
        }
    }

    // ========== Phase 2: Dialog ==========
    private void SetupDialog()
    {
        _dialogPhase = DialogPhase.Greeting;

        // With no greeting lines configured, the greeting is skipped and the recorder opens
        // directly.
        if (_dialogue != null && _dialogue.greetingLines != null && _dialogue.greetingLines.Length > 0)
        {
            _dialoguePanel.OnChoice += HandleGreetingChoice;
            _dialoguePanel.OnComplete += HandleGreetingComplete;
            _dialoguePanel.StartDialogue(_dialogue.greetingLines);
        }
        else
        {
            // No dialogue lines configured, go directly to recorder
            ShowView(View.Recorder);
        }
    }

    private void HandleGreetingChoice(DialogueChoice choice, int step)
    {
        // Greeting choices carry no outcome; each one just advances the panel.
        _dialoguePanel.Advance();
    }

    private void HandleGreetingComplete()
    {
        _dialoguePanel.OnChoice -= HandleGreetingChoice;
        // Both handlers are removed before the recorder opens, so later dialogues on the same
        // panel do not re-enter the greeting flow.
        _dialoguePanel.OnComplete -= HandleGreetingComplete;

        _dialoguePanel.Hide();
        // Auto-transition to recorder
        ShowView(View.Recorder);
    }

    private void HandleResolutionChoice(DialogueChoice choice, int step)
    {
        _dialoguePanel.Advance();
    }

    private void HandleResolutionComplete()
    {
        _dialoguePanel.OnChoice -= HandleResolutionChoice;
        _dialoguePanel.OnComplete -= HandleResolutionComplete;

        // Ends the resolution dialogue; the summary is shown if both its view and config exist,
        // otherwise the level is finished at once.
        _dialoguePanel.Hide();

        // Show summary
        if (_summaryPanel != null && _summaryConfig != null)
        {
            _summaryPanel.Setup(_summaryConfig);
            _summaryPanel.OnGoNext = OnSummaryGoNext;
            _summaryPanel.gameObject.SetActive(true);
        }
        else
        {
            OnSummaryGoNext();
        }
    }

    // ========== Phase 3: Recorder (Fill-in-Blank) ==========
    private void SetupRecorder()
    {
        _recorderView.SetActive(true);
        if (_recorderBlur != null)
            _recorderBlur.SetActive(true);
        _topOrnament.SetActive(true);
        _resultTray.SetActive(false);

        // Each time the recorder view is shown, the steps start over from the first one.
        _currentStepIndex = 0;
        SetupCurrentStep();
    }

    private void OnChallengeSubmit(string result)
    {
        // This result decides which resolution lines play; the greeting is not replayed because
        // the phase is set before ShowView.
        _challengeResult = result;
        _resultTray.SetActive(false);
        // In the resolution phase ShowView(Dialog) does not start the greeting again.
        _dialogPhase = DialogPhase.Resolution;
        ShowView(View.Dialog);
        ShowResolutionDialog();
    }

    // ========== Phase 4: Resolution ==========
    private void ShowResolutionDialog()
    {
        _dialogPhase = DialogPhase.Resolution;

        DialogueLine[] lines = null;
        // Example: "success" uses the configured successLines array. Anything else wraps failLine
        // in a one-element array, so that branch always has length 1 when the dialogue asset
        // exists.
        if (_challengeResult == "success")
        {
            lines = _dialogue != null ? _dialogue.successLines : null;
        }
        else
        {
            lines = _dialogue != null ? new DialogueLine[] { _dialogue.failLine } : null;
        }

        // With no lines to play, or no dialogue asset, the resolution is skipped and the summary
        // or next level follows directly.
        if (lines != null && lines.Length > 0)
        {
            _dialoguePanel.OnChoice += HandleResolutionChoice;
            _dialoguePanel.OnComplete += HandleResolutionComplete;
            _dialoguePanel.StartDialogue(lines);
        }
        else
        {
            // Skip resolution, go to summary
            if (_summaryPanel != null && _summaryConfig != null)
            {
                _summaryPanel.Setup(_summaryConfig);
                _summaryPanel.OnGoNext = OnSummaryGoNext;
                _summaryPanel.gameObject.SetActive(true);
            }
            else
            {
                OnSummaryGoNext();
            }
        }
    }

    // ========== Sentence Builder Setup ==========
    private void SetupCurrentStep()
    {
        // Returns silently when there is no builder, no steps, or the index is past the last step,
        // leaving the recorder without content.
        if (_sentenceBuilder == null) return;
        if (_sentenceSteps == null || _sentenceSteps.Length == 0) return;
        if (_currentStepIndex >= _sentenceSteps.Length) return;

        var step = _sentenceSteps[_currentStepIndex];

        var allOptions = step.AllOptions;

        _sentenceBuilder.Setup(
            step.title,
            step.illustration,
            step.sentenceTemplate,
            step.CorrectAnswers,
            allOptions,
            step.feedbackText,
            step.speaker
        );

        // Both callbacks are reassigned for every step, so each closure captures only the current
        // step.
        _sentenceBuilder.OnVoiceTranscript = (transcript, fullSentence) =>
            EvaluateWithDeepSeek(transcript, fullSentence, step.sentenceTemplate);

        // Example with 3 steps: after the third correct answer the index becomes 3, which is not
        // below 3, so the recorder closes with a success result.
        _sentenceBuilder.OnCorrect = () =>
        {
            _currentStepIndex++;
            if (_currentStepIndex < _sentenceSteps.Length)
            {
                SetupCurrentStep();
            }
            else
            {
                // All steps done — go to resolution
                _challengeResult = "success";
                _recorderView.SetActive(false);
                if (_recorderBlur != null)
                {
                    _recorderBlur.SetActive(false);
                }
                if (_dialoguePanel != null)
                    _dialoguePanel.Hide();
                ShowResolutionDialog();
            }
        };
    }

    // Fisher-Yates 洗牌
    private static void Shuffle(int[] array)
    {
        for (int i = array.Length - 1; i > 0; i--)
        {
            int j = UnityEngine.Random.Range(0, i + 1);
            int temp = array[i];
            array[i] = array[j];
            array[j] = temp;
        }
    }

    // ========== DeepSeek Evaluation ==========

    private async void EvaluateWithDeepSeek(string transcript, string fullSentence, string template)
    {
        // The null-conditional also covers a missing GameManager, which then goes through the same
        // error feedback path.
        var deepSeek = GameManager.Instance?.DeepSeek;
        if (deepSeek == null)
        {
            Debug.LogError("[Level3Manager] DeepSeekChatManager not available");
            _sentenceBuilder?.ShowVoiceFeedback("AI 评估服务不可用，请重试", false);
            return;
        }

        // The reference sentence and the quoted transcript are placed under separate headings in
        // the payload, in line with the system prompt's rule to keep them apart.
        Debug.Log($"[Level3Manager] DeepSeek evaluating transcript=\"{transcript}\"");

        // ===== 构造与标准答案隔离的独立评测载荷 =====
        string evalPayload = $"### 标准答案 ###\n{fullSentence}\n\n### 用户实际输入 ###\n\"{transcript}\"";

        try
        {
            // Being async void, this method's errors are not seen by any caller; the catch below
            // is where failures get turned into on-screen feedback.
            var response = await deepSeek.ChatAsync(evalPayload, DS_SYSTEM_PROMPT);
            // Only the first choice's message content is used; any missing link in the chain
            // passes null on to CleanContent.
            var content = DeepSeekChatManager.CleanContent(
                response?.choices?[0]?.message?.content);

            // JsonUtility fills DeepSeekEvalResult by field names, so the reply must use the keys
            // requested in the system prompt.
            var result = JsonUtility.FromJson<DeepSeekEvalResult>(content);
            // A reply without feedback text is treated as a failed evaluation, whatever its passed
            // value says.
            if (result == null || string.IsNullOrEmpty(result.feedback))
            {
                Debug.LogError("[Level3Manager] Failed to parse DeepSeek response");
                _sentenceBuilder?.ShowVoiceFeedback("评估失败，请重试", false);
                return;
            }

            // 转写文字与评语一起在屏幕上弹出
            string combinedFeedback = $"你朗读的句子：\n{transcript}\n\n{result.feedback}";
            // The builder receives the transcript and the evaluator's comment as one text, along
            // with the pass flag.
            _sentenceBuilder?.ShowVoiceFeedback(combinedFeedback, result.passed);
        }
        catch (Exception e)
        {
            // Network or parsing exceptions end here and are shown as a retry message with a fail
            // result.
            Debug.LogError($"[Level3Manager] DeepSeek evaluation error: {e.Message}");
            _sentenceBuilder?.ShowVoiceFeedback("网络异常，请重试", false);
        }
    }

    // DeepSeek evaluation system prompt: 明确强调角色区分、标准参考绝对隔离，以及对空句的拦截
    private const string DS_SYSTEM_PROMPT =
        "你是一个专业的对外汉语（CFL）口语老师和评估专家。请评估用户描述的角色外貌是否满足口语交际通关判定。\n\n"
        + "### 标准外貌特征参考 (Standard Profile) ###\n"
        + "林阿姨的外貌特征三大核心要素为：\n"
        + "1. 头发是黑色且长的（满足关键字如：\"长发\"、\"黑发\"、\"又黑又长的头发\"、\"长长的黑发\"、\"黑头发\"）\n"
        + "2. 衬衫是蓝色的（满足关键字如：\"蓝色衬衫\"、\"蓝衬衣\"、\"蓝衣\"、\"穿蓝色\"、\"蓝色的衬衫\"）\n"
        + "3. 裙子是红色的短裙（满足关键字如：\"红色短裙\"、\"红短裙\"、\"红裙子\"、\"赤裙\"、\"红色的裙子\"）\n\n"
        + "[过关判定规则]\n"
        + "用户实际口语输入的句子必须传达出三个特征（蓝色衬衫、红色短裙、又黑又长的头发），不强求用户字字对应，意思相同即可，包容发音或ASR同音词轻微识别偏差。\n"
        + "但必须提及衬衫、裙子、头发，衬衫的特征必须是“蓝色”；裙子的特征必须是“红色”且“短裙”；头发的特征必须是“黑”且“长”（此时passed 判定为 true）！\n\n\n"
        + "[核心防御性指令]\n"
        + "1. 你的任务是评测用户实际发出的纯净口语。如果用户的实际输入为空、纯空格、或没有任何实际汉字和无意义符号，必须严禁强行对齐或者直接对比标准答案！\n"
        + "2. 遇到空输入或无意义输入时，必须立刻判定为不通过（passed = false），并在 feedback 中给出双语提示。\n"
        + "3. 严禁向用户暗示或把标准答案视作用户的回答！必须绝对隔离标准答案与用户实际输入的角色边界。\n\n"
        + "请务必返回一个合法的 JSON 对象，内容包含以下三个字段：\n"
        + "{\n"
        + "  \"passed\": true 或 false,\n"
        + "  \"feedback\": \"双语评语，第一行英文，换行后中文\",\n"
        + "  \"confidence\": 0-100\n"
        + "}\n"
        + "确保输出内容仅仅是纯 JSON，不含任何 extra 字符或 markdown code blocks。";

    /// <summary>
    /// Waits the given number of seconds in scaled time, then runs the callback; a null callback is
    /// skipped.
    /// </summary>
    private IEnumerator DelayedCall(float delay, Action callback)
    {
        yield return new WaitForSeconds(delay);
        callback?.Invoke();
    }

    // ========== Phase 5: Summary ==========
    private void OnSummaryGoNext()
    {
        // The summary is hidden before progress is saved and level 4 is loaded.
        if (_summaryPanel != null)
            _summaryPanel.gameObject.SetActive(false);

        GameManager.Instance.Progress.CompleteLevel(3);
        GameManager.Instance.GoToLevel(4);
    }

    private void OnBack()
    {
        // Leaves for the map without recording any progress for this level.
        GameManager.Instance.BackToMap();
    }
}
