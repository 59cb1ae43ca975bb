/*
 * Drives one slot of the sentence builder through an empty, filled and cleared state, and gives
 * filled slots a hint panel that opens from a top button. SetupEmpty assigns the index and
 * highlight, Fill stores the character and word data and rewires every button, and Clear drops
 * them again. SetCorrect and SetIncorrect swap in feedback sprites, and ResetImagesToDefault
 * restores them. Playback speed is not kept here: the speed button and label go through
 * WordCardUI's shared static speed and its OnSpeedChanged event. While the panel is open, Update
 * closes it on a press outside it, and each open shifts it back inside the screen.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using TMPro;

/// <summary>
/// 句子构造器中的单个字槽UI，支持三种状态：
/// - 空状态：虚线框，显示序号
/// - 已填充：显示字符+拼音，高亮
/// - 点击展开面板：显示词汇信息详情（图文封装）
/// Slot widget for the sentence builder. Shows an empty state, or a character with pinyin, and an
/// optional hint panel toggled by the top expand button.
/// </summary>
public class SentenceSlotUI : MonoBehaviour
{
    [Header("Slot Main")]
    [SerializeField] private TextMeshProUGUI _characterText;
    [SerializeField] private TextMeshProUGUI _pinyinText;
    [SerializeField] private Image _background;
    [SerializeField] private RectTransform _underlineRect;
    [SerializeField] private Button _button;
    [SerializeField] private GameObject _characterContainer;
    [SerializeField] private Image _characterContainerImage;

    [Header("Feedback Images")]
    [SerializeField] private Sprite _correctSprite;
    [SerializeField] private Sprite _incorrectSprite;
    [SerializeField] private Sprite _topExpandCorrectSprite;
    [SerializeField] private Sprite _topExpandIncorrectSprite;

    [Header("Hint Panel")]
    [SerializeField] private Button _topExpandButton;
    [SerializeField] private Image _topExpandButtonImage;
    [SerializeField] private GameObject _hintPanel;
    [SerializeField] private TextMeshProUGUI _hintTitle;
    [SerializeField] private TextMeshProUGUI _hintPinyin;
    [SerializeField] private TextMeshProUGUI _hintEngWord;
    [SerializeField] private TextMeshProUGUI _hintEngSentence;
    [SerializeField] private TextMeshProUGUI _hintChiSentence;

    [Header("Hint Side Buttons")]
    [SerializeField] private Button _starButton;
    [SerializeField] private Button _speedButton;
    [SerializeField] private TextMeshProUGUI _speedButtonLabel;
    [SerializeField] private Button _soundButton;

    private string _character;
    private string _title;
    private bool _filled;
    /// <summary>
    /// Set only by SetupEmpty. Fill keeps whatever index that call gave, and the click callback
    /// reports it.
    /// </summary>
    private int _slotIndex;
    private Action<int> _onClicked;
    private WordOption _option;
    /// <summary>
    /// Captured on the first Fill only, so a later fill cannot record a correct or incorrect sprite
    /// as the default.
    /// </summary>
    private Sprite _defaultTopExpandSprite;
    private Sprite _defaultCharacterContainerSprite;
    private RectTransform _hintPanelRt;
    /// <summary>
    /// Unclamped anchored position of the hint panel. Every clamp offsets from it and every close
    /// returns to it, so shifts never pile up.
    /// </summary>
    private Vector2 _hintPanelOriginalPos;

    public bool IsFilled => _filled;
    public string Character => _character;
    public int SlotIndex => _slotIndex;
    public GameObject CharacterContainer => _characterContainer;
    public TextMeshProUGUI CharacterText => _characterText;
    public TextMeshProUGUI PinyinText => _pinyinText;

    /// <summary>
    /// 设置下划线宽度
    /// </summary>
    public void SetUnderlineWidth(float width)
    {
        if (_underlineRect != null)
        {
            _underlineRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
        }
    }

    /// <summary>
    /// 显示空状态
    /// </summary>
    public void SetupEmpty(int index, bool highlight)
    {
        // Unlike Clear, this leaves the main button's listeners and interactable state as they
        // were.
        _slotIndex = index;
        _filled = false;
        _character = null;
        _option = null;
        _title = null;

        // The character text, pinyin text and background are used without a null check, so they
        // must be assigned.
        _characterText.text = "";
        _pinyinText.text = "";
        _characterText.color = new Color(0.5f, 0.5f, 0.5f);

        // 当前激活槽高亮
        _background.GetComponent<RectTransform>().localScale =
            highlight ? Vector3.one * 1.05f : Vector3.one;

        // 收起提示面板并隐藏展开按钮
        if (_hintPanel != null) _hintPanel.SetActive(false);
        if (_topExpandButton != null) _topExpandButton.gameObject.SetActive(false);

        if (_characterContainer != null)
        {
            _characterContainer.SetActive(false);
        }

        // Before the first Fill the cached defaults are still null, so this leaves the images
        // unchanged.
        ResetImagesToDefault();
    }

    /// <summary>
    /// 填入字符
    /// </summary>
    public void Fill(string character, string pinyin, Action<int> onClicked, WordOption option = null, bool showTopExpand = true)
    {
        _filled = true;
        _character = character;
        _option = option;
        // With no WordOption the title is the bare character, which the sound button speaks when
        // there is no clip.
        _title = option?.title ?? character;
        _onClicked = onClicked;

        _characterText.text = character;
        _pinyinText.text = pinyin;
        _characterText.color = Color.black;
        // A filled slot drops the 1.05 highlight scale that SetupEmpty may have set.
        _background.GetComponent<RectTransform>().localScale = Vector3.one;

        if (_characterContainer != null)
        {
            _characterContainer.SetActive(true);
        }

        if (_topExpandButtonImage != null && _defaultTopExpandSprite == null)
            _defaultTopExpandSprite = _topExpandButtonImage.sprite;
        if (_characterContainerImage != null && _defaultCharacterContainerSprite == null)
            _defaultCharacterContainerSprite = _characterContainerImage.sprite;

        if (_button != null)
        {
            _button.onClick.RemoveAllListeners();
            // The lambda reads _onClicked and _slotIndex at press time, so the values current then
            // are reported.
            _button.onClick.AddListener(() => _onClicked?.Invoke(_slotIndex));
            _button.interactable = true;
        }

        // --- Wire up the hint panel ---
        if (_topExpandButton != null)
        {
            _topExpandButton.gameObject.SetActive(showTopExpand);
            _topExpandButton.onClick.RemoveAllListeners();
            _topExpandButton.onClick.AddListener(() =>
            {
                if (_hintPanel != null)
                {
                    // Each press flips the panel. Opening clamps it to the screen, and closing
                    // puts it back at its original spot.
                    bool willOpen = !_hintPanel.activeSelf;
                    _hintPanel.SetActive(willOpen);
                    if (willOpen)
                    {
                        ClampHintPanelToScreen();
                    }
                    else if (_hintPanelRt != null)
                    {
                        _hintPanelRt.anchoredPosition = _hintPanelOriginalPos;
                    }
                }
            });
        }

        // With no WordOption every hint field is blanked rather than keeping text from an earlier
        // fill.
        if (_hintTitle != null) _hintTitle.text = option?.title ?? "";
        if (_hintPinyin != null) _hintPinyin.text = option?.pinyin ?? "";
        if (_hintEngWord != null) _hintEngWord.text = option?.engWord ?? "";
        if (_hintEngSentence != null) _hintEngSentence.text = option?.engSentence ?? "";
        if (_hintChiSentence != null) _hintChiSentence.text = option?.chiSentence ?? "";

        // Hide hint panel until user clicks the top expand button
        if (_hintPanel != null) _hintPanel.SetActive(false);

        // Cache original position for clamping, undoing a clamp that a clear left behind
        if (_hintPanelRt != null) _hintPanelRt.anchoredPosition = _hintPanelOriginalPos;
        // Example: a panel clamped open 20 units right and then cleared still sits at original
        // plus 20. Without the reset above, that shifted spot would be cached here as the new
        // original.
        _hintPanelRt = _hintPanel?.GetComponent<RectTransform>();
        if (_hintPanelRt != null)
            _hintPanelOriginalPos = _hintPanelRt.anchoredPosition;

        // Star button shows floating "已收藏" text above
        if (_starButton != null)
        {
            _starButton.onClick.RemoveAllListeners();
            _starButton.onClick.AddListener(() =>
            {
                FloatingText.Show("已收藏", _starButton.transform as RectTransform);
            });
        }

        if (_soundButton != null)
        {
            _soundButton.onClick.RemoveAllListeners();
            _soundButton.onClick.AddListener(() =>
            {
                // Checked at press time. A clip plays through WordCardUI at the shared speed;
                // otherwise the title goes to Tts if GameManager and its Tts exist.
                if (_option != null && _option.audio != null)
                    WordCardUI.PlayLocalAudio(_option.audio);
                else
                    GameManager.Instance?.Tts?.Speak(_title);
            });
        }

        if (_speedButton != null)
        {
            _speedButton.onClick.RemoveAllListeners();
            _speedButton.onClick.AddListener(WordCardUI.ToggleSharedSpeed);
            WordCardUI.UpdateSharedSpeedLabel(_speedButtonLabel);
            // Keeps the speed label in step when any card or slot changes the shared speed. Clear
            // and OnDestroy remove this handler; a fill replaces the one before.
            WordCardUI.OnSpeedChanged -= OnSpeedChanged;
            WordCardUI.OnSpeedChanged += OnSpeedChanged;
        }
    }

    /// <summary>
    /// 清除字符（点击已填充槽时调用）
    /// </summary>
    public void Clear()
    {
        // Keeps the slot index and highlight scale and drops the content. The main button is left
        // non-interactable with no listeners until the next Fill.
        _filled = false;
        _character = null;
        _option = null;
        _title = null;

        _characterText.text = "";
        _pinyinText.text = "";
        _characterText.color = new Color(0.5f, 0.5f, 0.5f);

        if (_button != null)
        {
            _button.onClick.RemoveAllListeners();
            _button.interactable = false;
        }

        if (_hintPanel != null) _hintPanel.SetActive(false);
        if (_topExpandButton != null) _topExpandButton.gameObject.SetActive(false);

        if (_characterContainer != null)
        {
            _characterContainer.SetActive(false);
        }

        WordCardUI.OnSpeedChanged -= OnSpeedChanged;
        ResetImagesToDefault();
    }

    private void ResetImagesToDefault()
    {
        if (_topExpandButtonImage != null && _defaultTopExpandSprite != null)
            _topExpandButtonImage.sprite = _defaultTopExpandSprite;
        if (_characterContainerImage != null && _defaultCharacterContainerSprite != null)
            _characterContainerImage.sprite = _defaultCharacterContainerSprite;
    }

    private void Update()
    {
        // Runs only while the panel is open and PointerPress yields a press position.
        if (_hintPanel == null || !_hintPanel.activeSelf) return;

        if (!PointerPress.TryGetPressPosition(out Vector2 pressPos)) return;
        var eventData = new PointerEventData(EventSystem.current) { position = pressPos };
        var results = new List<RaycastResult>();
        // RaycastAll gathers every UI object under the press, not just the top one, so a hit on
        // the panel anywhere in the stack counts.
        EventSystem.current.RaycastAll(eventData, results);

        bool clickedHintOrButton = false;
        foreach (var r in results)
        {
            // A press on the panel, any of its descendants or the expand button keeps it open.
            // Excluding the button leaves that press to its own toggle handler.
            if (r.gameObject == _hintPanel || r.gameObject.transform.IsChildOf(_hintPanel.transform) ||
                r.gameObject == _topExpandButton.gameObject)
            {
                clickedHintOrButton = true;
                break;
            }
        }

        if (!clickedHintOrButton)
        {
            _hintPanel.SetActive(false);
            // Closing by an outside press also undoes any clamp, matching a close through the
            // button.
            _hintPanelRt.anchoredPosition = _hintPanelOriginalPos;
        }
    }

    private void ClampHintPanelToScreen()
    {
        if (_hintPanelRt == null) return;

        // Converts the bottom-left and top-right world corners (indices 0 and 2) to screen pixels
        // to measure how far the open panel spills past either side.
        var corners = new Vector3[4];
        _hintPanelRt.GetWorldCorners(corners);

        var canvas = _hintPanelRt.GetComponentInParent<Canvas>();
        if (canvas == null) return;

        Vector2 leftScreen = RectTransformUtility.WorldToScreenPoint(canvas.worldCamera, corners[0]);
        Vector2 rightScreen = RectTransformUtility.WorldToScreenPoint(canvas.worldCamera, corners[2]);

        // Positive values are overflow in pixels. A left edge at x = -40 gives overflowLeft 40; a
        // right edge at 1120 on a 1080-wide screen gives overflowRight 40.
        float overflowLeft = -leftScreen.x;
        float overflowRight = rightScreen.x - Screen.width;
        float scale = canvas.scaleFactor;
        // Pixels are divided by the canvas scale factor to get anchored units. A near-zero factor
        // is treated as 1 to avoid a huge or infinite shift.
        if (scale < 0.001f) scale = 1f;

        Vector2 offset = Vector2.zero;
        // Left overflow wins when both sides spill, and the vertical position never changes. With
        // scale 2, a 40-pixel left overflow moves the panel 20 units right.
        if (overflowLeft > 0)
            offset.x = overflowLeft / scale;
        else if (overflowRight > 0)
            offset.x = -overflowRight / scale;

        // Applied to the cached original, so opening twice gives the same position rather than
        // doubling the shift.
        _hintPanelRt.anchoredPosition = _hintPanelOriginalPos + offset;
    }

    /// <summary>
    /// Feedback sprites replace the defaults only when both the image and the sprite are assigned.
    /// SetupEmpty and Clear undo them through ResetImagesToDefault.
    /// </summary>
    public void SetCorrect()
    {
        if (_characterContainerImage != null && _correctSprite != null)
            _characterContainerImage.sprite = _correctSprite;
        if (_topExpandButtonImage != null && _topExpandCorrectSprite != null)
            _topExpandButtonImage.sprite = _topExpandCorrectSprite;
    }

    public void SetIncorrect()
    {
        if (_characterContainerImage != null && _incorrectSprite != null)
            _characterContainerImage.sprite = _incorrectSprite;
        if (_topExpandButtonImage != null && _topExpandIncorrectSprite != null)
            _topExpandButtonImage.sprite = _topExpandIncorrectSprite;
    }


    public void ResetSlotImage()
    {
        // Sprites are already set by SetCorrect/SetIncorrect; reset isn't needed per-slot
    }

    /// <summary>
    /// The event is static, so without this a destroyed slot would stay subscribed and be called on
    /// every speed change.
    /// </summary>
    private void OnDestroy()
    {
        WordCardUI.OnSpeedChanged -= OnSpeedChanged;
    }

    private void OnSpeedChanged() => WordCardUI.UpdateSharedSpeedLabel(_speedButtonLabel);
}
