/*
 * Runs a word-ordering exercise. Setup builds one empty slot per word of the correct sentence and
 * a shuffled bank of cards from all options. Clicking a card fills the first empty slot, and
 * clicking a filled slot returns its word. _selectedWords records what sits in each slot, and the
 * slots, cards and verify button are brought into step with it after every change. Checking
 * compares slot by slot, then either passes the result to OnVerifyResult listeners or completes at
 * once, and a wrong answer may go through the feedback panel first. After a correct answer the
 * verify button becomes a Next button and the speak panel appears; its speed setting is static and
 * shared by every instance.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using System;

public class SentenceBuilder : MonoBehaviour
{
    [Header("Question Context")]
    [SerializeField] private TextMeshProUGUI _questionTitle;
    [SerializeField] private Image _illustrationImage;

    [Header("Sentence References")]
    [SerializeField] private Transform _slotsContainer;
    [SerializeField] private GameObject _slotPrefab;
    [SerializeField] private Transform _wordBankContainer;
    [SerializeField] private GameObject _wordCardPrefab;

    [SerializeField] private Button _verifyButton;
    [SerializeField] private Image _verifyButtonImage;
    [SerializeField] private TextMeshProUGUI _verifyButtonText;
    [SerializeField] private Sprite _verifySprite;
    [SerializeField] private Sprite _nextSprite;
    [SerializeField] private Button _redoButton;

    [Header("Sentence Speak Panel")]
    [SerializeField] private GameObject _sentenceSpeakPanel;
    [SerializeField] private Button _speedButton;
    [SerializeField] private Image _speedButtonImage;
    [SerializeField] private TextMeshProUGUI _speedButtonLabel;
    [SerializeField] private Sprite[] _speedSprites;
    [SerializeField] private Button _speakButton;

    [Header("Feedback Panel")]
    [SerializeField] private FeedbackPanel _feedbackPanel;

    /// <summary>
    /// _correctOrder fixes both the number of slots and the answer, while _allOptions is the card
    /// bank and may hold extra distractors.
    /// </summary>
    private WordOption[] _correctOrder;
    private WordOption[] _allOptions;
    private List<string> _wordPile = new List<string>();
    /// <summary>
    /// One entry per slot, null while a slot is empty; after Setup its length equals
    /// _correctOrder.Length, and Clear sets it to null until the next Setup.
    /// </summary>
    private string[] _selectedWords;
    private List<SentenceSlotUI> _slots = new List<SentenceSlotUI>();
    private List<WordCardUI> _cards = new List<WordCardUI>();
    private bool _pendingIsCorrect;
    private string _feedbackTextContent;

    public Action OnCorrect;
    public Action OnIncorrect;
    public Action OnNext;
    /// <summary>
    /// Receives the verdict, the live _selectedWords array (not a copy) and the correct characters.
    /// While any listener is attached, OnVerifyClick does not complete the check itself, so the
    /// flow stays with the listener until CompleteVerify is called.
    /// </summary>
    public Action<bool, string[], string[]> OnVerifyResult;
    public Action OnIncorrectEffect;

    public IReadOnlyList<SentenceSlotUI> Slots => _slots;
    /// <summary>
    /// Builds a new array on every read.
    /// </summary>
    public IReadOnlyList<string> CorrectCharacters =>
        _correctOrder == null ? Array.Empty<string>() : Array.ConvertAll(_correctOrder, o => o.character);
    public IReadOnlyList<string> SelectedWords =>
        _selectedWords == null ? Array.Empty<string>() : _selectedWords;

    private void Awake()
    {
        // Removes children already placed in the containers in the scene, so only objects created
        // by Setup remain.
        ClearContainer(_slotsContainer);
        ClearContainer(_wordBankContainer);
    }

    private void Start()
    {
        if (_verifyButton != null)
            _verifyButton.onClick.AddListener(OnVerifyClick);
        if (_redoButton != null)
            _redoButton.onClick.AddListener(OnRedo);
        // The default is installed only when no effect was assigned before Start, so an effect set
        // in another component's Awake is kept.
        if (OnIncorrectEffect == null)
            OnIncorrectEffect = DefaultIncorrectEffect;
        if (_feedbackPanel != null)
            _feedbackPanel.OnConfirm += OnFeedbackConfirm;
        if (_speedButton != null)
            _speedButton.onClick.AddListener(OnToggleSpeed);
        if (_speakButton != null)
            _speakButton.onClick.AddListener(OnSpeakSentence);
        if (_sentenceSpeakPanel != null)
            _sentenceSpeakPanel.SetActive(false);
        // The event is static, so every live builder relabels its speed button when any one of
        // them toggles speed; OnDestroy removes the handler again.
        OnSpeedChanged += UpdateSpeedUI;
        UpdateSpeedUI();
        SetVerifyMode();
    }

    private void OnDestroy()
    {
        OnSpeedChanged -= UpdateSpeedUI;
    }
    private static void ClearContainer(Transform container)
    {
        if (container == null) return;
        for (int i = container.childCount - 1; i >= 0; i--)
            Destroy(container.GetChild(i).gameObject);
    }

    /// <summary>
    /// Rebuilds the exercise from scratch. correctOrder and allOptions must not be null, and each
    /// option's character string is what cards, slots and the check compare.
    /// </summary>
    public void Setup(string title, Sprite illustration, WordOption[] correctOrder, WordOption[] allOptions, string feedbackText = null)
    {
        Clear();

        _correctOrder = correctOrder;
        _allOptions = allOptions;
        _selectedWords = new string[correctOrder.Length];
        _feedbackTextContent = feedbackText;

        if (_sentenceSpeakPanel != null)
            _sentenceSpeakPanel.SetActive(false);

        if (_questionTitle != null)
            _questionTitle.text = title;

        if (_illustrationImage != null)
        {
            _illustrationImage.sprite = illustration;
            _illustrationImage.preserveAspect = true;
        }

        for (int i = 0; i < correctOrder.Length; i++)
        {
            GameObject slotObj = Instantiate(_slotPrefab, _slotsContainer);
            slotObj.SetActive(true);
            SentenceSlotUI slot = slotObj.GetComponent<SentenceSlotUI>();
            // Only the first slot is set up with true as the second argument.
            slot.SetupEmpty(i, i == 0);
            _slots.Add(slot);
        }

        _wordPile.Clear();
        // Shuffling an index array gives a random card order while leaving the caller's allOptions
        // array in its original order.
        int[] indices = new int[allOptions.Length];
        for (int i = 0; i < indices.Length; i++) indices[i] = i;
        Shuffle(indices);
        foreach (int idx in indices)
        {
            WordOption opt = allOptions[idx];
            _wordPile.Add(opt.character);
            GameObject cardObj = Instantiate(_wordCardPrefab, _wordBankContainer);
            cardObj.SetActive(true);
            WordCardUI card = cardObj.GetComponent<WordCardUI>();
            card.Setup(opt.character, opt.pinyin, OnWordSelected, opt);
            _cards.Add(card);
        }

        SetVerifyMode();
        // Leaves the button disabled because no slot is filled yet; with an empty correctOrder
        // every slot counts as filled, so the button is enabled.
        UpdateVerifyButton();
    }

    /// <summary>
    /// Unity defers Destroy to the end of the frame, but the lists are emptied at once, so later
    /// calls never reach these objects.
    /// </summary>
    public void Clear()
    {
        _selectedWords = null;
        _wordPile.Clear();

        foreach (var slot in _slots)
            Destroy(slot.gameObject);
        _slots.Clear();

        foreach (var card in _cards)
            Destroy(card.gameObject);
        _cards.Clear();
    }

    /// <summary>
    /// Empties every slot and frees every card without recreating them, so the shuffled bank order
    /// is kept. Setup must have run first, because _selectedWords and _correctOrder are read
    /// without a null check.
    /// </summary>
    public void OnRedo()
    {
        for (int i = 0; i < _selectedWords.Length; i++)
            _selectedWords[i] = null;

        _wordPile.Clear();
        for (int i = 0; i < _correctOrder.Length; i++)
            _wordPile.Add(_correctOrder[i].character);
        for (int i = 0; i < _slots.Count; i++)
        {
            _slots[i].Clear();
            _slots[i].SetupEmpty(i, i == 0);
        }

        foreach (var card in _cards)
            card.SetUsed(false);

        // Restores the Check behaviour in case a correct answer had switched the button to Next.
        SetVerifyMode();
        UpdateVerifyButton();
    }

    /// <summary>
    /// Called by a card with its character and fills the leftmost empty slot, so a gap left by
    /// removing a middle word is filled before any later slot.
    /// </summary>
    private void OnWordSelected(string character)
    {
        int slotIdx = -1;
        for (int i = 0; i < _selectedWords.Length; i++)
        {
            if (_selectedWords[i] == null)
            {
                slotIdx = i;
                break;
            }
        }
        // Every slot is filled, so the click is ignored.
        if (slotIdx < 0) return;

        // A character is placed as often as the correct sentence holds it, a distractor once.
        int placed = 0;
        for (int i = 0; i < _selectedWords.Length; i++)
        {
            if (_selectedWords[i] == character)
                placed++;
        }
        // Example: if the correct sentence holds "a" twice, times is 2; a distractor absent from
        // it gives Math.Max(1, 0) = 1.
        int times = Math.Max(1, Array.FindAll(_correctOrder, o => o.character == character).Length);
        if (placed >= times)
            return;

        _selectedWords[slotIdx] = character;
        _wordPile.Remove(character);

        WordOption opt = FindWordOption(character);
        _slots[slotIdx].Fill(character, opt?.pinyin ?? "", OnSlotClicked, opt, true);

        // One card is marked used per placement, and every card with the same character once the
        // character is placed as often as it can be.
        foreach (var card in _cards)
        {
            // Example with times 2: the first placement has placed 0, marks one card and stops
            // because 1 < 2; the second has placed 1, so 2 < 2 fails and every remaining "a" card
            // is marked.
            if (card.Character == character && !card.IsUsed)
            {
                card.SetUsed(true);
                if (placed + 1 < times) break;
            }
        }

        UpdateVerifyButton();
    }

    /// <summary>
    /// Returns a placed word to the bank; the emptied slot is set up with false even when it is
    /// slot 0.
    /// </summary>
    private void OnSlotClicked(int slotIndex)
    {
        if (slotIndex < 0 || slotIndex >= _selectedWords.Length) return;

        string character = _selectedWords[slotIndex];
        if (character == null) return;

        _selectedWords[slotIndex] = null;
        _wordPile.Add(character);
        _slots[slotIndex].Clear();
        _slots[slotIndex].SetupEmpty(slotIndex, false);

        foreach (var card in _cards)
        {
            // Every card with this character is freed, not just one, and the per-character limit
            // in OnWordSelected still caps how often it can be placed.
            if (card.Character == character)
                card.SetUsed(false);
        }

        UpdateVerifyButton();
    }

    public void OnVerifyClick()
    {
        // Slots are compared by string equality, so options that share a character are
        // interchangeable; an empty slot holds null and counts as wrong.
        string[] correctChars = new string[_correctOrder.Length];
        bool isCorrect = true;
        for (int i = 0; i < _correctOrder.Length; i++)
        {
            correctChars[i] = _correctOrder[i].character;
            if (_selectedWords[i] != _correctOrder[i].character)
                isCorrect = false;
        }

        // The button stays disabled until SetNextMode re-enables it or UpdateVerifyButton runs
        // after the selection changes.
        _verifyButton.interactable = false;

        if (OnVerifyResult != null)
            OnVerifyResult(isCorrect, _selectedWords, correctChars);
        else
            CompleteVerify(isCorrect);
    }

    /// <summary>
    /// Public so that a verify-result listener can finish the check, for example after its own
    /// animation. A wrong answer with a feedback panel waits for the panel's OnConfirm; any other
    /// case is applied at once.
    /// </summary>
    public void CompleteVerify(bool correct)
    {
        if (correct)
        {
            FinishVerify(true);
        }
        else if (_feedbackPanel != null)
        {
            _pendingIsCorrect = false;
            // Uses a built-in fallback text when Setup received no feedback text.
            _feedbackPanel.Show(_feedbackTextContent ?? "\u518d\u60f3\u60f3！");
        }
        else
        {
            FinishVerify(false);
        }
    }

    private void OnFeedbackConfirm()
    {
        FinishVerify(_pendingIsCorrect);
    }

    /// <summary>
    /// On success the button already reads Next before OnCorrect fires. On failure OnIncorrect runs
    /// before the effect, and the button stays disabled until the selection changes or Redo runs.
    /// </summary>
    private void FinishVerify(bool correct)
    {
        if (correct)
        {
            SetNextMode();
            if (_sentenceSpeakPanel != null)
                _sentenceSpeakPanel.SetActive(true);
            OnCorrect?.Invoke();
        }
        else
        {
            OnIncorrect?.Invoke();
            OnIncorrectEffect?.Invoke();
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
            // RemoveAllListeners clears runtime listeners, including the one added in Start and
            // the Next lambda, so OnVerifyClick ends up registered only once.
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
            // Next only raises OnNext, so moving to the following question is left to its
            // listener.
            _verifyButton.onClick.AddListener(() => OnNext?.Invoke());
            _verifyButton.interactable = true;
        }
    }

    /// <summary>
    /// Searches the bank before the correct order and returns the first match, so with duplicate
    /// characters the slot shows the first match's pinyin.
    /// </summary>
    private WordOption FindWordOption(string character)
    {
        if (_allOptions != null)
        {
            for (int i = 0; i < _allOptions.Length; i++)
            {
                if (_allOptions[i].character == character) return _allOptions[i];
            }
        }
        for (int i = 0; i < _correctOrder.Length; i++)
        {
            if (_correctOrder[i].character == character) return _correctOrder[i];
        }
        return null;
    }

    private void UpdateVerifyButton()
    {
        if (_verifyButton == null) return;
        // The button is enabled only when every slot holds a word.
        _verifyButton.interactable = _selectedWords != null && Array.TrueForAll(_selectedWords, w => w != null);
    }

    private void DefaultIncorrectEffect()
    {
        StartCoroutine(ShakeCoroutine());
    }

    /// <summary>
    /// Moves the whole builder sideways by sin(t·40)·8 for 0.4 s; at t = 0.04 s, sin(1.6) ≈ 1.0
    /// gives an offset of about 8. The start position is restored at the end.
    /// </summary>
    private System.Collections.IEnumerator ShakeCoroutine()
    {
        float elapsed = 0f;
        float duration = 0.4f;
        Vector3 originalPos = transform.localPosition;

        while (elapsed < duration)
        {
            float offset = Mathf.Sin(elapsed * 40f) * 8f;
            transform.localPosition = originalPos + new Vector3(offset, 0, 0);
            elapsed += Time.deltaTime;
            yield return null;
        }

        transform.localPosition = originalPos;
    }

    /// <summary>
    /// Fisher–Yates shuffle: Random.Range with int arguments excludes its upper bound, so i + 1
    /// lets an element keep its own place.
    /// </summary>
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

    /// <summary>
    /// Static, so all builders share one speed for the session; _speedIndex starts at 1 to match
    /// the starting speed of 1.
    /// </summary>
    private static float _sharedSpeed = 1f;
    private static readonly float[] SPEEDS = { 0.5f, 1f, 2f };
    private static int _speedIndex = 1;
    private static event Action OnSpeedChanged;

    private void OnToggleSpeed()
    {
        // Cycles the index 1 → 2 → 0, which shows x1, then x2, then x.5, then x1 again.
        _speedIndex = (_speedIndex + 1) % SPEEDS.Length;
        _sharedSpeed = SPEEDS[_speedIndex];
        // Without a GameManager instance or TTS service, only the shared value and the labels
        // change.
        GameManager.Instance?.Tts?.SetSpeed(_sharedSpeed);
        OnSpeedChanged?.Invoke();
    }

    private void UpdateSpeedUI()
    {
        if (_speedButtonLabel != null)
        {
            // Any speed other than 1 and 0.5 shows x2, which is the only other value in SPEEDS.
            _speedButtonLabel.text = _sharedSpeed == 1f ? "x1" : _sharedSpeed == 0.5f ? "x.5" : "x2";
        }
    }

    private void OnSpeakSentence()
    {
        if (_correctOrder == null || _correctOrder.Length == 0) return;
        // Speaks the correct sentence, not the player's arrangement, joining its characters with
        // no separator.
        string sentence = string.Join("", Array.ConvertAll(_correctOrder, o => o.character));
        GameManager.Instance?.Tts?.Speak(sentence, null);
    }
}
