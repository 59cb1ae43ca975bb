/*
 * Runs one fill-in-the-blank sentence exercise. Setup splits a template on "___" into fixed text
 * pieces and answer slots laid out in a row, and fills a shuffled word bank with one card per
 * option. Tapping a card fills the leftmost empty slot and tapping a filled slot returns its word.
 * Check compares the slots with the answers position by position, then passes the result to
 * OnVerifyResult or finishes it itself through the feedback panel, TTS playback and a Next button.
 * In voice mode the bank and Check button are hidden and a recorded transcript is compared with
 * the completed sentence. _selectedWords, _wordPile and the cards' used flags are shared state
 * changed by taps, redo, and the speak and view-answer previews.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

/// <summary>
/// 单句听写：图片+语音，方块拼出正确句子。
/// 方块来自题目数据（不硬编码）。
/// 使用 LayoutGroup 自动布局，让 LayoutGroup 管理坑位位置。
/// </summary>
public class Level3SentenceBuilder : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private TextMeshProUGUI _questionTitle;
    [SerializeField] private Image _illustrationImage;
    [SerializeField] private Transform _slotsContainer;
    [SerializeField] private GameObject _slotPrefab;
    [SerializeField] private Transform _wordBankContainer;
    [SerializeField] private GameObject _wordCardPrefab;
    [SerializeField] private Button _verifyButton;

    [Header("Fixed Text Settings")]
    [SerializeField] private float _charWidth = 60f;
    /// <summary>
    /// Slot width is the larger of _slotMinWidth and answer length times this value: "bottle" (6)
    /// gives 420, and a one-character answer gives max(100, 70) = 100.
    /// </summary>
    [SerializeField] private float _slotWidthPerChar = 70f;
    [SerializeField] private float _slotMinWidth = 100f;
    [SerializeField] private float _fixedTextHeight = 80f;
    [SerializeField] private float _spacing = 12f;
    [SerializeField] private float _fontSize = 48f;
    [SerializeField] private Color _textColor = new Color(0.2f, 0.2f, 0.2f, 1f);
    /// <summary>
    /// Applied to a slot's character and pinyin text whenever a word or a preview answer fills it;
    /// red replaces it on a wrong check.
    /// </summary>
    [SerializeField] private Color _slotFillColor = new Color(1f, 0.6f, 0f);
    [SerializeField] private Image _verifyButtonImage;
    [SerializeField] private TextMeshProUGUI _verifyButtonText;
    /// <summary>
    /// The Check/Next button swaps between these two sprites in SetVerifyMode and SetNextMode.
    /// </summary>
    [SerializeField] private Sprite _verifySprite;
    [SerializeField] private Sprite _nextSprite;
    [SerializeField] private Button _redoButton;

    [Header("Voice Input")]
    [SerializeField] private Button _modeSwitchButton;
    [SerializeField] private TextMeshProUGUI _modeSwitchLabel;
    [SerializeField] private Button _voiceInputButton;
    [SerializeField] private Image _voiceInputButtonImage;
    [SerializeField] private TextMeshProUGUI _recordText;
    [SerializeField] private TMP_FontAsset _fontAsset;

    [Header("Feedback")]
    [SerializeField] private FeedbackPanel _feedbackPanel;
    [SerializeField] private GameObject _sentenceSpeakPanel;
    [SerializeField] private Button _speakButton;
    [SerializeField] private Button _speedButton;
    [SerializeField] private TextMeshProUGUI _speedButtonLabel;
    [SerializeField] private Button _viewAnswerButton;

    private enum Mode { Sentence, Voice }
    /// <summary>
    /// One entry per blank, in template order; slot i is checked against entry i.
    /// </summary>
    private string[] _correctAnswers;
    /// <summary>
    /// May hold characters that are not answers; these can be placed only once.
    /// </summary>
    private WordOption[] _allOptions;
    /// <summary>
    /// Parallel to _correctAnswers, with null marking an empty slot; it is null before Setup and
    /// after Clear.
    /// </summary>
    private string[] _selectedWords;
    private string _feedbackTextContent;
    private string _template;
    private string _speaker;
    /// <summary>
    /// At most one answer preview runs at a time; StartAnswerVisual stops the previous routine
    /// before starting a new one.
    /// </summary>
    private Coroutine _answerVisualRoutine;
    /// <summary>
    /// Read by OnFeedbackConfirm to choose between completing the question and raising OnIncorrect,
    /// so it is set before each feedback panel is shown.
    /// </summary>
    private bool _pendingIsCorrect;
    /// <summary>
    /// Wrong checks since the last Setup; the second one reveals the view-answer button.
    /// </summary>
    private int _checkCount;
    /// <summary>
    /// Holds the player's placements while the speak preview empties the slots, so they can be put
    /// back afterwards.
    /// </summary>
    private string[] _selectedWordsSnapshot;
    /// <summary>
    /// Voice is the starting mode, applied once in Start.
    /// </summary>
    private Mode _mode = Mode.Voice;
    private VolcengineAsrManager _asr;
    private bool _isRecording;
    private string _voiceTranscript;
    private Color _modeSwitchLabelOriginalColor;
    /// <summary>
    /// Static, so the chosen speed is shared by all instances and kept across questions; index 1
    /// matches the initial 1x.
    /// </summary>
    private static float _sharedSpeed = 1f;
    private static readonly float[] SPEEDS = { 0.5f, 1f, 2f };
    private static int _speedIndex = 1;

    /// <summary>Shows a voice evaluation on the FeedbackPanel; its confirm advances on a pass.</summary>
    public void ShowVoiceFeedback(string message, bool passed)
    {
        if (_feedbackPanel == null) return;
        // Set before showing because the panel's confirm handler reads it: a pass fills the
        // answers and advances, a fail raises OnIncorrect.
        _pendingIsCorrect = passed;
        _feedbackPanel.Show(message, passed ? new Color(0.2f, 0.7f, 0.3f) : new Color(1f, 0.5f, 0.2f));
    }

    public Action OnCorrect;
    public Action OnIncorrect;
    public Action OnNext;
    /// <summary>
    /// When set, this listener receives the result and the default completion is skipped, so it has
    /// to call CompleteVerify itself.
    /// </summary>
    public Action<bool, string[], string[]> OnVerifyResult;
    /// <summary>
    /// When set, it receives the transcript and the full sentence, and the built-in comparison is
    /// skipped.
    /// </summary>
    public Action<string, string> OnVoiceTranscript;

    private Transform _trashBin;
    private List<string> _wordPile = new();
    private List<SentenceSlotUI> _slots = new();
    private List<WordCardUI> _cards = new();
    private List<GameObject> _fixedTexts = new();

    // Read-only exposure for test
    public IReadOnlyList<SentenceSlotUI> Slots => _slots;
    /// <summary>
    /// Both lists read as empty before a question has been set up.
    /// </summary>
    public IReadOnlyList<string> CorrectAnswers => _correctAnswers ?? Array.Empty<string>();
    public IReadOnlyList<string> SelectedWords => _selectedWords ?? Array.Empty<string>();

    private void Awake()
    {
    }

    /// <summary>
    /// Listeners are wired once here; the view-answer button stays hidden until two wrong checks.
    /// </summary>
    private void Start()
    {
        if (_verifyButton != null)
            _verifyButton.onClick.AddListener(OnVerifyClick);
        if (_redoButton != null)
            _redoButton.onClick.AddListener(OnRedo);
        if (_feedbackPanel != null)
            _feedbackPanel.OnConfirm += OnFeedbackConfirm;
        if (_speakButton != null)
            _speakButton.onClick.AddListener(OnSpeakSentence);
        if (_speedButton != null)
            _speedButton.onClick.AddListener(OnSpeedClick);
        if (_viewAnswerButton != null)
            _viewAnswerButton.onClick.AddListener(OnViewAnswer);

        if (_sentenceSpeakPanel != null)
        {
            _sentenceSpeakPanel.SetActive(true);
            if (_viewAnswerButton != null) _viewAnswerButton.gameObject.SetActive(false);
        }
        if (_modeSwitchButton != null)
            _modeSwitchButton.onClick.AddListener(OnModeSwitch);
        if (_modeSwitchLabel != null)
            _modeSwitchLabelOriginalColor = _modeSwitchLabel.color;
        if (_voiceInputButton != null)
            _voiceInputButton.onClick.AddListener(OnVoiceInputClick);

        // Null when there is no GameManager or no recognizer under it; voice input then only logs
        // a warning.
        _asr = GameManager.Instance?.GetComponentInChildren<VolcengineAsrManager>();
        UpdateSpeedLabel();
        // SetVerifyMode removes all runtime listeners and re-adds OnVerifyClick, so the listener
        // added above does not run twice.
        SetVerifyMode();
        // Since the mode starts as Voice, the bank and Check button are hidden as soon as the
        // scene starts.
        ApplyMode();
    }

    private void OnSpeedClick()
    {
        // Cycles through SPEEDS: from 1x, the clicks give 2x, then 0.5x, then 1x again.
        _speedIndex = (_speedIndex + 1) % SPEEDS.Length;
        _sharedSpeed = SPEEDS[_speedIndex];
        // The new speed is applied to the shared TTS player as well as the label.
        GameManager.Instance?.Tts?.SetSpeed(_sharedSpeed);
        UpdateSpeedLabel();
    }

    private void UpdateSpeedLabel()
    {
        if (_speedButtonLabel != null)
            _speedButtonLabel.text = _sharedSpeed == 1f ? "x1" : _sharedSpeed == 0.5f ? "x.5" : "x2";
    }

    /// <summary>
    /// Setup sentence using LayoutGroup to auto-arrange slots and fixed text.
    /// Format: [Text][Slot][Text][Slot]... 
    /// </summary>
    public void Setup(string title, Sprite illustration, string template, string[] correctAnswers, WordOption[] allOptions, string feedbackText = null, string speaker = null)
    {
        // Removes the previous question's slots, texts and cards before new ones are built.
        Clear();

        _correctAnswers = correctAnswers;
        _allOptions = allOptions;
        // Slot i reads correctAnswers[i], so the answers must be at least as many as the
        // template's blanks.
        _selectedWords = new string[correctAnswers.Length];
        _feedbackTextContent = feedbackText;
        _template = template;
        _speaker = speaker;
        _checkCount = 0;
        if (_speakButton != null) _speakButton.gameObject.SetActive(true);
        if (_speedButton != null) _speedButton.gameObject.SetActive(true);

        if (_questionTitle != null)
            _questionTitle.text = title;
        if (_illustrationImage != null)
        {
            _illustrationImage.sprite = illustration;
            _illustrationImage.preserveAspect = true;
        }

        // Split template: "the ___ can be ___ placed inside this ___ bottle"
        var parts = template.Split(new[] { "___" }, StringSplitOptions.None);

        // Setup slots container with HorizontalLayoutGroup + ContentSizeFitter
        var layoutGroup = _slotsContainer.GetComponent<HorizontalLayoutGroup>();
        // Reuses the components if the container already has them, so repeated Setup calls do not
        // stack layout groups.
        if (layoutGroup == null)
            layoutGroup = _slotsContainer.gameObject.AddComponent<HorizontalLayoutGroup>();
        layoutGroup.childAlignment = TextAnchor.MiddleCenter;
        layoutGroup.spacing = _spacing;
        layoutGroup.childForceExpandWidth = false;
        layoutGroup.childForceExpandHeight = false;
        // With child control off, the group only positions children, and the sizeDelta values set
        // below remain their sizes.
        layoutGroup.childControlWidth = false;
        layoutGroup.childControlHeight = false;

        var fitter = _slotsContainer.GetComponent<ContentSizeFitter>();
        if (fitter == null)
            fitter = _slotsContainer.gameObject.AddComponent<ContentSizeFitter>();
        // The container grows or shrinks to fit its children, so the sentence stays centred
        // whatever its length.
        fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        // Build children in order: text, slot, text, slot, ...
        for (int i = 0; i < parts.Length; i++)
        {
            // Add fixed text if not empty
            if (parts[i].Length > 0)
            {
                // Splitting "the ___ can be ___" gives ["the ", " can be ", ""]: two slots are
                // built, and the empty last part adds no text. A template starting with "___" puts
                // a slot first.
                var textObj = new GameObject("FixedText", typeof(RectTransform), typeof(TextMeshProUGUI));
                textObj.transform.SetParent(_slotsContainer, false);
                var rect = textObj.GetComponent<RectTransform>();
                rect.sizeDelta = new Vector2(_charWidth * parts[i].Length, _fixedTextHeight);
                var tmp = textObj.GetComponent<TextMeshProUGUI>();
                tmp.text = parts[i];
                tmp.fontSize = _fontSize;
                tmp.alignment = TextAlignmentOptions.Center;
                tmp.color = _textColor;
                if (_fontAsset != null) tmp.font = _fontAsset;
                _fixedTexts.Add(textObj);
            }

            // Add answer slot after each text part (except last)
            if (i < parts.Length - 1)
            {
                string answer = correctAnswers[i];
                float slotWidth = Mathf.Max(_slotMinWidth, answer.Length * _slotWidthPerChar);

                var slotObj = Instantiate(_slotPrefab, _slotsContainer);
                slotObj.SetActive(true);
                var slotRect = slotObj.GetComponent<RectTransform>();
                // Only the width is set; the height comes from the prefab.
                slotRect.sizeDelta = new Vector2(slotWidth, slotRect.sizeDelta.y);
                var slot = slotObj.GetComponent<SentenceSlotUI>();
                // Only the first slot starts highlighted.
                slot.SetupEmpty(index: i, highlight: (i == 0));
                slot.SetUnderlineWidth(slotWidth);
                _slots.Add(slot);
            }
        }

        // Word bank: shuffled
        _wordPile.Clear();
        // Indices are shuffled instead of the options, so allOptions keeps its order. Each option
        // gets its own card, so a repeated character gets several cards.
        var indices = new int[allOptions.Length];
        for (int i = 0; i < indices.Length; i++) indices[i] = i;
        Shuffle(indices);

        foreach (var idx in indices)
        {
            var opt = allOptions[idx];
            _wordPile.Add(opt.character);
            var cardObj = Instantiate(_wordCardPrefab, _wordBankContainer);
            cardObj.SetActive(true);
            var card = cardObj.GetComponent<WordCardUI>();
            card.Setup(opt.character, opt.pinyin, OnWordSelected, opt);
            _cards.Add(card);
        }

        // The button starts as Check, disabled until every slot is filled.
        SetVerifyMode();
        UpdateVerifyButton();
    }

    public void Clear()
    {
        // With this null, UpdateVerifyButton keeps Check disabled until Setup builds a new
        // selection.
        _selectedWords = null;
        _wordPile.Clear();
        _slots.Clear();
        _cards.Clear();
        _fixedTexts.Clear();

        // Created once, as an inactive child of this object, and reused by later calls.
        if (_trashBin == null)
        {
            var trashGo = new GameObject("__TrashBin");
            trashGo.SetActive(false);
            trashGo.transform.SetParent(transform, false);
            _trashBin = trashGo.transform;
        }

        // Old children are reparented under the inactive trash object, so they disappear from view
        // and from the layout at once, and are destroyed there.
        MoveChildrenToTrash(_slotsContainer, _trashBin);
        MoveChildrenToTrash(_wordBankContainer, _trashBin);
    }

    private static void MoveChildrenToTrash(Transform container, Transform trash)
    {
        if (container == null) return;
        while (container.childCount > 0)
        {
            // Index 0 each time, because reparenting removes the child from the container and the
            // count drops by one per pass; Destroy itself takes effect later in the frame.
            var child = container.GetChild(0);
            child.SetParent(trash, false);
            Destroy(child.gameObject);
        }
    }

    public void OnRedo()
    {
        // Needs a question set up first; ApplyMode guards this with its null check.
        for (int i = 0; i < _selectedWords.Length; i++) _selectedWords[i] = null;
        _wordPile.Clear();
        // The pile is rebuilt from all options in their original order, not in card order.
        for (int i = 0; i < _allOptions.Length; i++) _wordPile.Add(_allOptions[i].character);
        for (int i = 0; i < _slots.Count; i++)
        {
            _slots[i].Clear();
            _slots[i].SetupEmpty(index: i, highlight: (i == 0));
        }
        foreach (var card in _cards) card.SetUsed(false);
        SetVerifyMode();
        UpdateVerifyButton();
    }

    private void OnWordSelected(string character)
    {
        // Always targets the leftmost empty slot; if none is empty the tap is ignored.
        int targetSlot = -1;
        for (int i = 0; i < _selectedWords.Length; i++)
        {
            if (_selectedWords[i] == null) { targetSlot = i; break; }
        }
        if (targetSlot < 0) return;

        // Deduplicate: a character is placed as often as the answers hold it, a distractor once
        int placed = 0;
        for (int i = 0; i < _selectedWords.Length; i++)
        {
            // Cards are matched by their character.
            if (_selectedWords[i] == character) placed++;
        }
        // With answers ["a", "a", "b"], "a" may be placed twice: the third tap sees placed = 2 and
        // returns. A distractor "c" gets max(1, 0) = 1 placement.
        int times = Math.Max(1, Array.FindAll(_correctAnswers, a => a == character).Length);
        if (placed >= times) return;

        _selectedWords[targetSlot] = character;
        // Removes one occurrence only, and does nothing if the character is not in the pile.
        _wordPile.Remove(character);

        var wordOption = FindWordOption(character);
        // The slot is given OnSlotClicked, so tapping it sends its word back to the bank; an
        // unknown character gets empty pinyin.
        _slots[targetSlot].Fill(character, wordOption?.pinyin ?? "", OnSlotClicked, wordOption);

        _slots[targetSlot].CharacterText.color = _slotFillColor;
        _slots[targetSlot].PinyinText.color = _slotFillColor;

        foreach (var card in _cards)
        {
            // One card is marked used per placement, and every card whose character matches once
            // the character is placed as often as it can be.
            if (card.Character != character || card.IsUsed) continue;
            card.SetUsed(true);
            // With two "a" cards and two allowed: the first placement marks card one and breaks (0
            // + 1 < 2), the second marks card two.
            if (placed + 1 < times) break;
        }

        UpdateVerifyButton();
    }

    private void OnSlotClicked(int slotIndex)
    {
        // Ignores indexes outside the selection and slots that are already empty.
        if (slotIndex < 0 || slotIndex >= _selectedWords.Length) return;
        string word = _selectedWords[slotIndex];
        if (word == null) return;

        _selectedWords[slotIndex] = null;
        _wordPile.Add(word);
        _slots[slotIndex].Clear();
        // A slot emptied this way is never highlighted, even slot 0.
        _slots[slotIndex].SetupEmpty(index: slotIndex, highlight: false);

        foreach (var card in _cards)
        {
            // Every card with that character is re-enabled, because the count is now below its
            // limit.
            if (card.Character == word) card.SetUsed(false);
        }
        UpdateVerifyButton();
    }

    public void OnVerifyClick()
    {
        bool correct = true;
        // Case-sensitive exact match per position; the loop does not stop early, so every slot is
        // checked.
        for (int i = 0; i < _correctAnswers.Length; i++)
        {
            if (_selectedWords[i] != _correctAnswers[i]) correct = false;
        }

        // Stays disabled until a slot changes and UpdateVerifyButton runs, or until SetNextMode
        // enables it for Next.
        _verifyButton.interactable = false;

        if (!correct)
        {
            _checkCount++;
            // Reached on the second wrong check and after it, since the counter only resets in
            // Setup.
            if (_checkCount >= 2 && _viewAnswerButton != null)
                _viewAnswerButton.gameObject.SetActive(true);

            for (int i = 0; i < _correctAnswers.Length; i++)
            {
                if (_selectedWords[i] != _correctAnswers[i])
                {
                    var slot = _slots[i];
                    slot.CharacterText.color = Color.red;
                    slot.PinyinText.color = Color.red;
                    // Only the wrong slots turn red and shake; correct ones keep the fill colour.
                    StartCoroutine(ShakeSlot(slot.transform));
                }
            }
        }

        // Each shaking slot's coroutine has already started, so a listener gets the result while
        // the shake is running.
        if (OnVerifyResult != null)
            OnVerifyResult(correct, _selectedWords, _correctAnswers);
        else
            CompleteVerify(correct);
    }

    private System.Collections.IEnumerator ShakeSlot(Transform target)
    {
        float elapsed = 0f;
        float duration = 0.4f;
        Vector3 originalPos = target.localPosition;
        while (elapsed < duration)
        {
            // Offsets by up to ±8 units; at 40 radians per second a cycle takes about 0.157 s, so
            // 0.4 s gives about two and a half shakes.
            float x = Mathf.Sin(elapsed * 40f) * 8f;
            target.localPosition = originalPos + new Vector3(x, 0, 0);
            elapsed += Time.deltaTime;
            yield return null;
        }
        // Restores the exact starting position, whatever the frame timing was.
        target.localPosition = originalPos;
    }

    /// <summary>Applies a verify result; a listener of OnVerifyResult calls it when it is done.</summary>
    public void CompleteVerify(bool correct)
    {
        // A correct answer skips the feedback panel and goes straight to speaking the sentence.
        if (correct)
        {
            FinishVerify(true);
        }
        else
        {
            if (_feedbackPanel != null)
            {
                _pendingIsCorrect = false;
                // The panel's confirm then leads to FinishVerify(false) through OnFeedbackConfirm.
                _feedbackPanel.Show(_feedbackTextContent ?? "再想想！");
            }
            else
            {
                // Without a panel, a wrong answer raises OnIncorrect at once.
                FinishVerify(false);
            }
        }
    }

    private void OnFeedbackConfirm()
    {
        // Re-enables the controls that StartVoiceRecording disabled, whichever path opened the
        // panel.
        if (_speakButton != null)
            _speakButton.interactable = true;
        if (_modeSwitchButton != null)
        {
            _modeSwitchButton.interactable = true;
            if (_modeSwitchLabel != null) _modeSwitchLabel.color = _modeSwitchLabelOriginalColor;
        }
        ResetVoiceUI();
        if (_pendingIsCorrect)
        {
            // Fills only the slots still empty so the full sentence shows, then raises OnNext
            // before OnCorrect, as the Next button does.
            FillCorrectAnswersIntoSlots();
            OnNext?.Invoke();
            OnCorrect?.Invoke();
        }
        else
        {
            FinishVerify(false);
        }
    }

    private void FinishVerify(bool correct)
    {
        if (correct)
        {
            // On a correct check the sentence is spoken, and the button becomes Next only when
            // playback ends.
            if (_verifyButton != null)
                _verifyButton.interactable = false;
            if (_sentenceSpeakPanel != null)
                _sentenceSpeakPanel.SetActive(true);
            PlaySentenceAudio();
        }
        else
        {
            OnIncorrect?.Invoke();
        }
    }

    private void PlaySentenceAudio()
    {
        // The manual speak and speed controls are hidden while the answer is played.
        if (_speakButton != null) _speakButton.gameObject.SetActive(false);
        if (_speedButton != null) _speedButton.gameObject.SetActive(false);

        if (_correctAnswers == null || _correctAnswers.Length == 0)
        {
            SetNextMode();
            return;
        }

        string sentence = BuildFullSentence();

        // Locks the whole bank, so no card can change the solved sentence.
        foreach (var card in _cards)
            card.SetUsed(true);

        var tts = GameManager.Instance?.Tts;
        if (tts != null)
        {
            // Removing before adding keeps one subscription even when this runs more than once.
            tts.OnPlaybackFinished -= OnAutoSpeakFinished;
            tts.OnPlaybackFinished += OnAutoSpeakFinished;
            tts.Speak(sentence, _speaker);
        }
        else
        {
            // Without TTS, Next mode is set at once.
            OnAutoSpeakFinished();
        }
    }

    private void OnAutoSpeakFinished()
    {
        var tts = GameManager.Instance?.Tts;
        // Unsubscribes, so each PlaySentenceAudio call triggers Next mode once.
        if (tts != null)
            tts.OnPlaybackFinished -= OnAutoSpeakFinished;
        SetNextMode();
    }

    private void OnDestroy()
    {
        // Detaches the handlers this component may have added to the shared TTS player and
        // recognizer.
        var tts = GameManager.Instance?.Tts;
        if (tts != null)
        {
            tts.OnPlaybackFinished -= OnAutoSpeakFinished;
            tts.OnAudioStarted -= OnSpeakAudioStarted;
            tts.OnPlaybackFinished -= OnSpeakTtsFinished;
        }
        if (_asr != null)
        {
            _asr.OnResult -= OnVoiceResult;
            _asr.OnError -= OnVoiceError;
        }
    }

    private void SetVerifyMode()
    {
        if (_verifyButtonImage != null && _verifySprite != null)
            _verifyButtonImage.sprite = _verifySprite;
        if (_verifyButtonText != null)
            _verifyButtonText.text = "Check";
        if (_verifyButton != null)
        {
            // Clears the Next lambda, so a click never runs both Check and Next.
            _verifyButton.onClick.RemoveAllListeners();
            _verifyButton.onClick.AddListener(OnVerifyClick);
        }
    }

    private void SetNextMode()
    {
        if (_verifyButtonImage != null && _nextSprite != null)
            _verifyButtonImage.sprite = _nextSprite;
        if (_verifyButtonText != null)
            _verifyButtonText.text = "Next";
        if (_verifyButton != null)
        {
            _verifyButton.onClick.RemoveAllListeners();
            // Raises OnNext then OnCorrect, the same order used after a passed feedback confirm.
            _verifyButton.onClick.AddListener(() => { OnNext?.Invoke(); OnCorrect?.Invoke(); });
            _verifyButton.interactable = true;
        }
    }

    private void UpdateVerifyButton()
    {
        if (_verifyButton != null)
            _verifyButton.interactable = _selectedWords != null && Array.TrueForAll(_selectedWords, w => w != null);
    }

    private void DisableCardsForSpeaking()
    {
        // A copy is needed because OnSlotClicked below sets the entries to null.
        _selectedWordsSnapshot = _selectedWords != null ? (string[])_selectedWords.Clone() : null;

        for (int i = 0; i < _slots.Count; i++)
        {
            // Slots are emptied through the normal tap path, so the pile and cards stay in step
            // before the bank is locked.
            if (_slots[i].IsFilled)
                OnSlotClicked(i);
        }
        foreach (var card in _cards)
            card.SetUsed(true);
    }

    private void RestoreCardsAfterSpeaking()
    {
        // Cards are unlocked first because OnWordSelected marks them used again as each word is
        // placed.
        foreach (var card in _cards)
            card.SetUsed(false);

        if (_selectedWordsSnapshot == null) return;

        for (int i = 0; i < _selectedWordsSnapshot.Length && i < _slots.Count; i++)
        {
            string word = _selectedWordsSnapshot[i];
            // Words are placed again through the tap path, which fills the leftmost empty slot
            // each time.
            if (!string.IsNullOrEmpty(word))
                OnWordSelected(word);
        }
        _selectedWordsSnapshot = null;
    }

    private WordOption FindWordOption(string character)
    {
        // Returns the first option with that character, or null when none matches; callers then
        // use empty pinyin.
        if (_allOptions != null)
        {
            for (int i = 0; i < _allOptions.Length; i++)
            {
                if (_allOptions[i].character == character)
                    return _allOptions[i];
            }
        }
        return null;
    }

    private void OnSpeakSentence()
    {
        // With no answers there is no sentence to speak.
        if (_correctAnswers == null || _correctAnswers.Length == 0) return;

        string sentence = BuildFullSentence();
        // The player's words are stored and removed before the audio starts, so the preview can
        // show the answers in the slots.
        DisableCardsForSpeaking();

        var tts = GameManager.Instance?.Tts;
        if (tts != null)
        {
            // Remove-then-add keeps exactly one subscription per event across repeated taps.
            tts.OnAudioStarted -= OnSpeakAudioStarted;
            tts.OnAudioStarted += OnSpeakAudioStarted;
            tts.OnPlaybackFinished -= OnSpeakTtsFinished;
            tts.OnPlaybackFinished += OnSpeakTtsFinished;

            tts.Speak(sentence, _speaker);
        }
        else
        {
            // Without TTS both steps run at once; the fade-out replaces the fade-in, and its end
            // restores the player's words.
            OnSpeakAudioStarted();
            OnSpeakTtsFinished();
        }
    }

    private void OnSpeakAudioStarted()
    {
        // One-shot handler: it unsubscribes before starting the fade-in.
        var tts = GameManager.Instance?.Tts;
        if (tts != null)
            tts.OnAudioStarted -= OnSpeakAudioStarted;
        StartAnswerVisual(FadeInAnswers());
    }

    private void OnSpeakTtsFinished()
    {
        var tts = GameManager.Instance?.Tts;
        if (tts != null)
            tts.OnPlaybackFinished -= OnSpeakTtsFinished;
        StartAnswerVisual(FadeOutAnswers());
    }

    private void OnViewAnswer()
    {
        if (_correctAnswers == null || _slots == null) return;
        StartAnswerVisual(ViewAnswerSequence());
    }

    private void StartAnswerVisual(System.Collections.IEnumerator routine)
    {
        // A new preview cuts off the running one, such as a fade-in when playback finishes.
        if (_answerVisualRoutine != null)
            StopCoroutine(_answerVisualRoutine);
        _answerVisualRoutine = StartCoroutine(routine);
    }

    private System.Collections.IEnumerator ViewAnswerSequence()
    {
        // With three slots this takes about 0.45 s to fade in, a 0.8 s hold, and 0.45 s to fade
        // out before the slots are cleared.
        yield return FadeInAnswers();
        yield return new WaitForSeconds(0.8f);
        yield return FadeOutAnswers();
    }

    private System.Collections.IEnumerator FadeInAnswers()
    {
        // Any player words go back to the bank first. On the view-answer path no snapshot is
        // taken, so they are not put back afterwards.
        for (int i = 0; i < _slots.Count && i < _selectedWords.Length; i++)
        {
            if (_slots[i].IsFilled)
                OnSlotClicked(i);
        }

        for (int i = 0; i < _slots.Count && i < _correctAnswers.Length; i++)
        {
            var slot = _slots[i];
            // Fills only the visuals; _selectedWords is not changed, so the check state is
            // untouched.
            FillSlotVisual(slot, _correctAnswers[i]);

            var charText = slot.CharacterText;
            var pinyinText = slot.PinyinText;

            // Alpha is set to zero before the 0.3 s DOTween fade to full, so each answer appears
            // from invisible. Starts are staggered by 0.15 s, so fades overlap.
            if (charText != null)
                charText.color = new Color(charText.color.r, charText.color.g, charText.color.b, 0f);
            if (pinyinText != null)
                pinyinText.color = new Color(pinyinText.color.r, pinyinText.color.g, pinyinText.color.b, 0f);

            if (charText != null)
                charText.DOFade(1f, 0.3f);
            if (pinyinText != null)
                pinyinText.DOFade(1f, 0.3f);

            yield return new WaitForSeconds(0.15f);
        }
    }

    private System.Collections.IEnumerator FadeOutAnswers()
    {
        for (int i = 0; i < _slots.Count && i < _correctAnswers.Length; i++)
        {
            var charText = _slots[i].CharacterText;
            var pinyinText = _slots[i].PinyinText;

            // Fades run over 0.3 s with the same 0.15 s stagger as the fade-in.
            if (charText != null)
                charText.DOFade(0f, 0.3f);
            if (pinyinText != null)
                pinyinText.DOFade(0f, 0.3f);

            yield return new WaitForSeconds(0.15f);
        }

        // Runs when the last slot's wait ends, resetting all slots and giving the bank back.
        ClearSlotsAndRestoreCards();
    }

    private void ClearSlotsAndRestoreCards()
    {
        // Also called from StartVoiceRecording, where it cuts short any preview that is running.
        if (_answerVisualRoutine != null) { StopCoroutine(_answerVisualRoutine); _answerVisualRoutine = null; }
        // Slots are reset directly rather than through OnSlotClicked, so _selectedWords is left as
        // it is.
        for (int i = 0; i < _slots.Count; i++)
        {
            _slots[i].Clear();
            _slots[i].SetupEmpty(index: i, highlight: (i == 0));
        }
        RestoreCardsAfterSpeaking();
    }

    private void FillSlotVisual(SentenceSlotUI slot, string character)
    {
        var wordOption = FindWordOption(character);
        // Given no click callback, unlike a player placement.
        slot.Fill(character, wordOption?.pinyin ?? "", null, wordOption);
        slot.CharacterText.color = _slotFillColor;
        slot.PinyinText.color = _slotFillColor;
    }

    private void OnModeSwitch()
    {
        // Toggles between the two modes and rebuilds the controls to match.
        _mode = _mode == Mode.Sentence ? Mode.Voice : Mode.Sentence;
        ApplyMode();
    }

    private void ApplyMode()
    {
        bool isVoice = _mode == Mode.Voice;

        // Voice mode hides the bank and Check button and shows the mic button; sentence mode does
        // the reverse.
        if (_wordBankContainer != null)
            _wordBankContainer.gameObject.SetActive(!isVoice);
        if (_verifyButton != null)
            _verifyButton.gameObject.SetActive(!isVoice);
        if (_voiceInputButton != null)
            _voiceInputButton.gameObject.SetActive(isVoice);

        // The label names the mode the button switches to, not the current one.
        if (_modeSwitchLabel != null)
            _modeSwitchLabel.text = isVoice ? "Sentence Builder" : "Voice Mode";

        // The recording flag and transcript are cleared on each switch.
        _isRecording = false;
        _voiceTranscript = null;
        ResetVoiceUI();

        // Entering voice mode clears placed words; the null check skips this before the first
        // Setup.
        if (isVoice && _selectedWords != null)
        {
            OnRedo();
        }
    }

    private void ResetVoiceUI()
    {
        if (_voiceInputButton != null)
        {
            // Restores the idle mic look: enabled, white, with the status text hidden.
            _voiceInputButton.interactable = true;
            if (_voiceInputButtonImage != null)
                _voiceInputButtonImage.color = Color.white;
        }
        if (_recordText != null)
            _recordText.gameObject.SetActive(false);
    }

    private void OnVoiceInputClick()
    {
        // Without a recognizer, voice input only logs a warning.
        if (_asr == null)
        {
            Debug.LogWarning("[SentenceBuilder] No VolcengineAsrManager found");
            return;
        }

        // The same button starts and stops recording.
        if (_isRecording)
        {
            StopVoiceRecording();
        }
        else
        {
            StartVoiceRecording();
        }
    }

    private void StartVoiceRecording()
    {
        // Stops any speech and preview, so playback does not overlap the recording.
        GameManager.Instance?.Tts?.Stop();
        ClearSlotsAndRestoreCards();

        // Removes then adds, so each handler is attached once however many times recording starts.
        _asr.OnResult -= OnVoiceResult;
        _asr.OnError -= OnVoiceError;
        _asr.OnResult += OnVoiceResult;
        _asr.OnError += OnVoiceError;

        // Set before StartRecording because OnVoiceError can clear it, and the check below then
        // skips the recording UI.
        _isRecording = true;
        _asr.StartRecording();

        if (!_isRecording) return; // already handled by error callback

        if (_speakButton != null)
            _speakButton.interactable = false;
        if (_modeSwitchButton != null)
        {
            _modeSwitchButton.interactable = false;
            if (_modeSwitchLabel != null)
                _modeSwitchLabel.color = Color.gray;
        }

        if (_voiceInputButton != null)
            _voiceInputButton.interactable = true; // keep enabled so it can be clicked to stop
        // The grey tint marks recording while the button stays clickable.
        if (_voiceInputButtonImage != null)
            _voiceInputButtonImage.color = new Color(0.7f, 0.7f, 0.7f, 1f);
        if (_recordText != null)
        {
            _recordText.gameObject.SetActive(true);
            _recordText.text = "Recording...Click to stop";
        }
    }

    private void StopVoiceRecording()
    {
        // Ignores a second stop, and a stop after an error.
        if (!_isRecording) return;
        _isRecording = false;

        if (_voiceInputButton != null)
            _voiceInputButton.interactable = false;
        if (_recordText != null)
            _recordText.text = "Recognizing...";

        _asr.StopRecordingAndRecognize();
    }

    private void OnVoiceResult(string text)
    {
        _voiceTranscript = text;
        // One-shot: handlers are removed on the first result and added again on the next
        // recording.
        _asr.OnResult -= OnVoiceResult;
        _asr.OnError -= OnVoiceError;

        if (_recordText != null)
            _recordText.text = "Evaluating...";

        string fullSentence = BuildFullSentence();
        // A listener takes over the evaluation entirely; nothing below runs.
        if (OnVoiceTranscript != null)
        {
            OnVoiceTranscript(_voiceTranscript, fullSentence);
            return;
        }

        // On a match, the full sentence is shown with a passed feedback, whose confirm advances as
        // a listener's pass does (voice mode hides the check button that Next would use).
        if (CompareVoiceResult(_voiceTranscript, fullSentence))
        {
            // Shows the full sentence before the pass message; the confirm then fills the
            // remaining slots and advances.
            FillCorrectAnswersIntoSlots();
            ShowVoiceFeedback("你朗读的句子：" + text, true);
        }
        else if (_feedbackPanel != null)
        {
            _pendingIsCorrect = false;
            _feedbackPanel.Show("你朗读的句子：" + text);
        }
    }

    /// <summary>答对时把标准答案填入所有未填充的坑位，展现完整句子。</summary>
    private void FillCorrectAnswersIntoSlots()
    {
        if (_correctAnswers == null || _slots == null) return;
        for (int i = 0; i < _slots.Count && i < _correctAnswers.Length; i++)
        {
            var slot = _slots[i];
            // Slots that already hold a word are left as they are.
            if (!slot.IsFilled)
                FillSlotVisual(slot, _correctAnswers[i]);
        }
    }

    private void OnVoiceError(AsrErrorType type, string error)
    {
        // Clears the flag so the check after StartRecording, and a later click, see no recording
        // in progress.
        _isRecording = false;
        ResetVoiceUI();

        if (_feedbackPanel != null)
        {
            // Known error types get specific messages; any other type gets the generic message.
            string msg = type switch
            {
                AsrErrorType.NoMicDevice => "No microphone detected. Check your device and try again.",
                AsrErrorType.MicPermissionDenied => "Microphone permission required. Enable it in system settings and try again.",
                AsrErrorType.NoRecording => "No audio captured. Please try again.",
                _ => "Recognition failed. Please try again."
            };
            // The raw error detail, if any, is appended in brackets on a new line.
            if (!string.IsNullOrEmpty(error))
                msg += "\n(" + error + ")";
            // A failed recording counts as a fail, so confirming raises OnIncorrect.
            _pendingIsCorrect = false;
            _feedbackPanel.Show(msg);
        }
    }

    private static bool CompareVoiceResult(string transcript, string fullSentence)
    {
        string Normalize(string s)
        {
            // Trims the ends and removes the listed Chinese and quote punctuation; inner spaces
            // and the ASCII comma and full stop are kept. "你好。" and "你好" both become "你好" and
            // match.
            return System.Text.RegularExpressions.Regex.Replace(s.Trim(), "[，。！？、\"'']", "");
        }

        // An empty or null transcript never counts as a match.
        if (string.IsNullOrEmpty(transcript) || string.IsNullOrEmpty(fullSentence))
            return false;

        // Ignores case, which only matters for Latin letters.
        return string.Equals(Normalize(transcript), Normalize(fullSentence), StringComparison.OrdinalIgnoreCase);
    }

    private string BuildFullSentence()
    {
        if (string.IsNullOrEmpty(_template) || _correctAnswers == null) return "";
        string result = _template;
        // Fills blanks from left to right: "the ___ can be ___" with ["cat", "big"] gives "the cat
        // can be big". Answers beyond the last blank change nothing.
        foreach (var answer in _correctAnswers)
            result = ReplaceFirst(result, "___", answer);
        return result;
    }

    private static void Shuffle(int[] array)
    {
        // Fisher–Yates shuffle; an array of 0 or 1 items is left as it is.
        for (int i = array.Length - 1; i > 0; i--)
        {
            // The integer Range excludes its upper bound, so i + 1 lets an item stay in place.
            int j = UnityEngine.Random.Range(0, i + 1);
            (array[i], array[j]) = (array[j], array[i]);
        }
    }

    private static string ReplaceFirst(string text, string search, string replace)
    {
        // Ordinal search, so blanks are matched by exact characters.
        int pos = text.IndexOf(search, StringComparison.Ordinal);
        // With no blank left, the text is returned unchanged.
        if (pos < 0) return text;
        // Rebuilds the text around the first occurrence only: "a ___ b ___" becomes "a X b ___".
        return text.Substring(0, pos) + replace + text.Substring(pos + search.Length);
    }
}
