/*
 * Fills a dialogue box from one DialogueLine and runs its choice flow. Setup copies the speaker
 * sprite, name, pinyin and text into the UI, clears old choice buttons and, when the line has
 * choices, hides the text area and spawns one button per choice. Clicking a choice starts a
 * coroutine that locks all buttons, waits, writes the choice into the main text, restores the text
 * area and raises OnChoiceSelected. The speak, speed and translate buttons read _currentTextZh and
 * _currentTextEn, which both Setup and a picked choice overwrite, so they act on the latest line
 * or choice.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// 对话行视图：承接 DialogueManager.ShowLine，填充 UI 并处理选项。
/// </summary>
public class DialogueLineView : MonoBehaviour
{
    [Header("Speaker")]
    [SerializeField] private Image _speakerImage;
    [SerializeField] private TextMeshProUGUI _speakerName;

    [Header("Dialogue Text")]
    [SerializeField] private TextMeshProUGUI _dialogueTextPinyin;
    [SerializeField] private TextMeshProUGUI _dialogueTextChar;
    [SerializeField] private GameObject _dialogueTextArea;

    [Header("Choices")]
    [SerializeField] private GameObject _choicesContainer;
    [SerializeField] private GameObject _choiceBtnPrefab;

    [Header("Settings")]
    [SerializeField] private float _choiceIndicatorDelay = 0.5f;

    [Header("Func Buttons")]
    [SerializeField] private Button _speakBtn;
    [SerializeField] private Button _speedBtn;
    [SerializeField] private TextMeshProUGUI _speedBtnLabel;
    [SerializeField] private Button _translateBtn;

    private DialogueLine _currentLine;
    /// <summary>
    /// True while the character text shows English instead of Chinese; Setup and a picked choice
    /// reset it to false.
    /// </summary>
    private bool _showingTranslation;
    /// <summary>
    /// Chinese and English texts used by speak and translate; Setup sets them from the line, and a
    /// picked choice replaces them with the option's texts.
    /// </summary>
    private string _currentTextZh;
    private string _currentTextEn;

    /// <summary>
    /// Playback rates the speed button cycles through in order; _currentSpeed must hold one of
    /// these values for the lookup in OnSpeedClick to find its position.
    /// </summary>
    private static readonly float[] SPEEDS = { 0.5f, 1f, 2f };
    private float _currentSpeed = 1f;

    /// <summary>
    /// Raised at the end of HandleChoiceClick, after the delay and after the view has been reset to
    /// show the chosen text.
    /// </summary>
    public event Action<DialogueChoice> OnChoiceSelected;

    private void Awake()
    {
        if (_speakBtn != null)
        {
            _speakBtn.onClick.AddListener(OnSpeakClick);
        }

        if (_speedBtn != null)
        {
            _speedBtn.onClick.AddListener(OnSpeedClick);
        }

        if (_translateBtn != null)
        {
            _translateBtn.onClick.AddListener(OnTranslateClick);
        }

        // Shows the starting rate of 1 as "x1" before any click.
        UpdateSpeedLabel();
    }

    /// <summary>
    /// 配置当前台词显示。
    /// </summary>
    public void Setup(DialogueLine line)
    {
        _currentLine = line;
        _showingTranslation = false;
        _currentTextZh = line.dialogueText;
        _currentTextEn = line.dialogueTextEn;

        if (_speakerImage != null)
        {
            _speakerImage.sprite = line.speakerSprite;
            // A negative X scale mirrors the portrait horizontally when flipSpeaker is set.
            _speakerImage.transform.localScale = new Vector3(line.flipSpeaker ? -1 : 1, 1, 1);
        }

        if (_speakerName != null)
        {
            _speakerName.text = line.speakerName;
        }

        if (_dialogueTextPinyin != null)
        {
            _dialogueTextPinyin.text = line.pinyin;
            // The translate toggle may have hidden pinyin on an earlier line, so it is switched
            // back on here.
            _dialogueTextPinyin.gameObject.SetActive(true);
        }

        if (_dialogueTextChar != null)
        {
            _dialogueTextChar.text = line.dialogueText;
        }

        // Removes buttons left from the previous line before any new ones are built.
        ClearChoices();

        if (line.choices != null && line.choices.Length > 0)
        {
            // 有选项时隐藏底部对话文本
            if (_dialogueTextArea != null)
            {
                // The text area stays hidden until a choice is picked; HandleChoiceClick turns it
                // back on.
                _dialogueTextArea.SetActive(false);
            }
            BuildChoices(line.choices);
        }
    }

    private void OnSpeakClick()
    {
        string text = _currentTextZh;
        string speaker = _currentLine?.speaker;
        // Falls back to the line's own text when the stored Chinese text is null or empty; nothing
        // is spoken if both are empty.
        if (string.IsNullOrEmpty(text) && _currentLine != null)
        {
            text = _currentLine.dialogueText;
        }

        if (!string.IsNullOrEmpty(text))
        {
            // If the GameManager instance or its Tts is absent, the call is skipped.
            GameManager.Instance?.Tts?.Speak(text, speaker);
        }
    }

    private void OnSpeedClick()
    {
        // Steps to the next rate and wraps: 0.5 goes to 1, 1 goes to 2, and 2 (index 2, (2+1)%3 =
        // 0) goes back to 0.5. A value not in the array gives -1, which becomes index 0.
        int current = Array.IndexOf(SPEEDS, _currentSpeed);
        current = (current + 1) % SPEEDS.Length;
        _currentSpeed = SPEEDS[current];
        GameManager.Instance?.Tts?.SetSpeed(_currentSpeed);
        UpdateSpeedLabel();
    }

    private void UpdateSpeedLabel()
    {
        if (_speedBtnLabel != null)
        {
            // Produces "x1", "x.5", or for any other rate such as 2, "x2".
            _speedBtnLabel.text = _currentSpeed == 1f ? "x1" : _currentSpeed == 0.5f ? "x.5" : "x" + _currentSpeed;
        }
    }

    private void OnTranslateClick()
    {
        // The flag flips even with no current line, but the UI only changes once a line is set.
        _showingTranslation = !_showingTranslation;
        if (_currentLine == null) return;

        if (_showingTranslation)
        {
            // Translation mode hides the pinyin row and swaps the character text for English; the
            // else branch restores both.
            if (_dialogueTextPinyin != null) _dialogueTextPinyin.gameObject.SetActive(false);
            if (_dialogueTextChar != null) _dialogueTextChar.text = _currentTextEn;
        }
        else
        {
            if (_dialogueTextPinyin != null) _dialogueTextPinyin.gameObject.SetActive(true);
            if (_dialogueTextChar != null) _dialogueTextChar.text = _currentTextZh;
        }
    }

    /// <summary>
    /// 供子类或外部替换主对话文本。
    /// </summary>
    public void ReplaceContent(string pinyin, string text)
    {
        // Leaves _currentTextZh and _currentTextEn untouched, so speak and translate keep using
        // the stored texts unless the caller also updates them.
        if (_dialogueTextPinyin != null)
        {
            _dialogueTextPinyin.text = pinyin;
        }

        if (_dialogueTextChar != null)
        {
            _dialogueTextChar.text = text;
        }
    }

    private void BuildChoices(DialogueChoice[] choices)
    {
        // Requires _choicesContainer and _choiceBtnPrefab to be assigned; they are used here
        // without a null check.
        _choicesContainer.SetActive(true);

        foreach (var choice in choices)
        {
            var btnObj = Instantiate(_choiceBtnPrefab, _choicesContainer.transform);
            btnObj.SetActive(true);

            var texts = btnObj.GetComponentsInChildren<TextMeshProUGUI>();
            // With two or more text children, the first gets the Chinese text and the second the
            // English; with one, only Chinese is shown; with none, the button has no label.
            if (texts.Length >= 2)
            {
                texts[0].text = choice.choiceText;
                texts[1].text = choice.choiceTextEn;
            }
            else if (texts.Length >= 1)
            {
                texts[0].text = choice.choiceText;
            }

            // 查找子物体中的"ChooseIndicator"作为选中提示
            var indicator = btnObj.transform.Find("ChooseIndicator");

            var btn = btnObj.GetComponent<Button>();
            // Each listener captures its own choice, button and indicator, so every button reports
            // its own option.
            btn.onClick.AddListener(() =>
            {
                StartCoroutine(HandleChoiceClick(indicator, btn, choice));
            });
        }
    }

    private IEnumerator HandleChoiceClick(Transform indicator, Button btn, DialogueChoice choice)
    {
        // 显示选中提示
        if (indicator != null)
        {
            indicator.gameObject.SetActive(true);
        }

        // 临时禁用所有选项按钮
        foreach (var b in _choicesContainer.GetComponentsInChildren<Button>())
        {
            // Locks every option so further clicks during the delay cannot start a second
            // coroutine or pick another choice.
            b.interactable = false;
        }

        yield return new WaitForSeconds(_choiceIndicatorDelay);

        // 替换主对话文本为所选选项的内容
        ReplaceContent(choice.choicePinyin, choice.choiceText);
        // Stores the choice's texts so that speak and translate now act on the choice rather than
        // the original line.
        _currentTextZh = choice.choiceText;
        _currentTextEn = choice.choiceTextEn;
        _showingTranslation = false;

        // 重新显示主对话文本的拼音区域
        if (_dialogueTextPinyin != null)
        {
            _dialogueTextPinyin.gameObject.SetActive(true);
        }

        ClearChoices();
        _choicesContainer.SetActive(false);

        // 选择后展示选项内容（替代原主对话文本）
        if (_dialogueTextArea != null)
        {
            _dialogueTextArea.SetActive(true);
        }

        // 触发回调
        OnChoiceSelected?.Invoke(choice);
    }

    /// <summary>
    /// Destroys every button under the container and hides it; called before building new choices
    /// and again after a pick.
    /// </summary>
    private void ClearChoices()
    {
        foreach (Transform child in _choicesContainer.transform)
        {
            Destroy(child.gameObject);
        }
        _choicesContainer.SetActive(false);
    }
}
