/*
 * Shows one candidate word card: pinyin over a character, a select button, and a hint panel with a
 * title, pinyin, English word and two sentences. Setup stores the word and clip, rewires every
 * button and clears the used state. A select press plays the clip or speaks the character, then
 * passes the character to the caller. Playback speed lives in static fields shared by every card
 * and by SentenceSlotUI, which cycles it through ToggleSharedSpeed, plays clips through
 * PlayLocalAudio and follows changes through OnSpeedChanged. Open hint panels are clamped inside
 * the screen and closed by any press outside them.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using TMPro;

/// <summary>
/// 单个拼音+词汇卡片的UI
/// 显示：拼音（上方）+ 汉字（下方）
/// A selectable candidate card with pinyin above a character, plus the same hint panel as a
/// sentence slot. It owns the playback speed that all cards and slots share.
/// </summary>
public class WordCardUI : MonoBehaviour
{
    [Header("Main")]
    [SerializeField] private TextMeshProUGUI _pinyinText;
    [SerializeField] private TextMeshProUGUI _characterText;
    [SerializeField] private Button _selectButton;
    [SerializeField] private Image _background;

    [Header("Hint Panel")]
    [SerializeField] private Button _topExpandButton;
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
    private string _pinyin;
    private string _title;
    private Action<string> _onSelected;
    private AudioClip _localAudio;
    /// <summary>
    /// Static, so one value serves every card and slot. It starts at 1, matching SPEEDS at index 1.
    /// </summary>
    private static float _sharedSpeed = 1f;
    private static readonly float[] SPEEDS = { 0.5f, 1f, 2f };
    private static int _speedIndex = 1;
    public static event Action OnSpeedChanged;
    private RectTransform _hintPanelRt;
    private Vector2 _hintPanelOriginalPos;
    private Color _normalColor = new Color(1f, 1f, 1f, 1f);
    private Color _disabledColor = new Color(0.8f, 0.8f, 0.8f, 0.5f);
    private bool _isUsed = false;

    /// <summary>
    /// 切换全局音速（cycles 0.5x → 1x → 2x），通知所有订阅者。
    /// </summary>
    public static void ToggleSharedSpeed()
    {
        // From the start index 1 the cycle runs 1, 2, 0.5, 1: (1+1)%3 = 2 gives 2x, and (2+1)%3 =
        // 0 gives 0.5x. Tts gets the new speed before listeners refresh their labels.
        _speedIndex = (_speedIndex + 1) % SPEEDS.Length;
        _sharedSpeed = SPEEDS[_speedIndex];
        GameManager.Instance?.Tts?.SetSpeed(_sharedSpeed);
        OnSpeedChanged?.Invoke();
    }

    /// <summary>
    /// 根据当前速度更新速度按钮标签（x1/x.5/x2）。
    /// </summary>
    public static void UpdateSharedSpeedLabel(TextMeshProUGUI label)
    {
        // Any speed other than 1 or 0.5 shows x2. Exact float comparison holds because the speed
        // is only ever taken from SPEEDS.
        if (label != null)
            label.text = _sharedSpeed == 1f ? "x1" : _sharedSpeed == 0.5f ? "x.5" : "x2";
    }

    private void OnEnable()
    {
        // The subscription lives only while the card is enabled, so disabled cards skip label
        // updates; each enable refreshes the label.
        OnSpeedChanged += UpdateSpeedLabel;
        UpdateSpeedLabel();
    }

    private void OnDisable()
    {
        OnSpeedChanged -= UpdateSpeedLabel;
    }

    private void Start()
    {
        UpdateSpeedLabel();
    }

    public string Character => _character;
    public bool IsUsed => _isUsed;

    /// <summary>
    /// 初始化卡片
    /// </summary>
    /// <param name="character">汉字</param>
    /// <param name="pinyin">拼音</param>
    /// <param name="onSelected">点击回调</param>
    /// <param name="fullOption">完整词汇数据（含音频和提示信息），可为 null 则回退到文字 TTS</param>
    public void Setup(string character, string pinyin, Action<string> onSelected, WordOption fullOption = null)
    {
        _character = character;
        _pinyin = pinyin;
        _onSelected = onSelected;

        // The two main texts, the select button and the background are used without a null check,
        // so they must be assigned.
        _characterText.text = character;
        _pinyinText.text = pinyin;

        _localAudio = fullOption?.audio;

        _selectButton.onClick.RemoveAllListeners();
        // Sound plays before the callback runs. With no clip the character is spoken through Tts,
        // and the speech is skipped if GameManager or its Tts is null.
        _selectButton.onClick.AddListener(() =>
        {
            if (_localAudio != null)
            {
                PlayLocalAudio(_localAudio);
            }
            else
            {
                GameManager.Instance?.Tts?.Speak(_character);
            }
            _onSelected?.Invoke(_character);
        });

        // With no WordOption this falls back to the character, and the sound button speaks it when
        // there is no clip.
        _title = fullOption?.title ?? character;

        // --- Wire up the hint panel ---
        if (_topExpandButton != null)
        {
            _topExpandButton.onClick.RemoveAllListeners();
            _topExpandButton.onClick.AddListener(() =>
            {
                if (_hintPanel != null)
                {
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

        if (_hintTitle != null) _hintTitle.text = fullOption?.title ?? "";
        if (_hintPinyin != null) _hintPinyin.text = fullOption?.pinyin ?? "";
        if (_hintEngWord != null) _hintEngWord.text = fullOption?.engWord ?? "";
        if (_hintEngSentence != null) _hintEngSentence.text = fullOption?.engSentence ?? "";
        if (_hintChiSentence != null) _hintChiSentence.text = fullOption?.chiSentence ?? "";

        // Hide hint panel until user clicks the top expand button
        if (_hintPanel != null) _hintPanel.SetActive(false);

        // Cache original position for clamping
        _hintPanelRt = _hintPanel?.GetComponent<RectTransform>();
        // Read from the panel's position as it stands. It becomes the base for every later clamp
        // and close.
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
                if (_localAudio != null)
                    PlayLocalAudio(_localAudio);
                else
                    GameManager.Instance?.Tts?.Speak(_title);
            });
        }

        if (_speedButton != null)
        {
            _speedButton.onClick.RemoveAllListeners();
            // OnToggleSpeed cycles the same static index as ToggleSharedSpeed, so cards and slots
            // step through one shared sequence.
            _speedButton.onClick.AddListener(OnToggleSpeed);
            UpdateSpeedLabel();
        }

        // Every Setup leaves the card unused, with the normal colour and an interactable select
        // button.
        SetUsed(false);
    }

    private void Update()
    {
        // Same outside-press rule as the sentence slot. A press whose raycast hits neither the
        // panel, its descendants nor the expand button closes the panel and undoes its clamp.
        if (_hintPanel == null || !_hintPanel.activeSelf) return;

        if (!PointerPress.TryGetPressPosition(out Vector2 pressPos)) return;
        var eventData = new PointerEventData(EventSystem.current) { position = pressPos };
        var results = new System.Collections.Generic.List<RaycastResult>();
        EventSystem.current.RaycastAll(eventData, results);

        bool clickedHintOrButton = false;
        foreach (var r in results)
        {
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
            _hintPanelRt.anchoredPosition = _hintPanelOriginalPos;
        }
    }

    private void OnToggleSpeed()
    {
        _speedIndex = (_speedIndex + 1) % SPEEDS.Length;
        _sharedSpeed = SPEEDS[_speedIndex];
        GameManager.Instance?.Tts?.SetSpeed(_sharedSpeed);
        OnSpeedChanged?.Invoke();
    }

    private void UpdateSpeedLabel()
    {
        if (_speedButtonLabel != null)
            _speedButtonLabel.text = _sharedSpeed == 1f ? "x1" : _sharedSpeed == 0.5f ? "x.5" : "x2";
    }

    public static void PlayLocalAudio(AudioClip clip)
    {
        // Every clip played here uses the current shared speed, so the speed button affects
        // recorded audio as well as Tts.
        LocalAudioPlayer.Play(clip, _sharedSpeed);
    }

    /// <summary>
    /// 设置是否已使用（用于句子构造器中标记已使用的候选字）
    /// </summary>
    public void SetUsed(bool used)
    {
        // A used card is tinted half-transparent grey and cannot be selected. The hint panel and
        // its buttons stay usable.
        _isUsed = used;
        _background.color = used ? _disabledColor : _normalColor;
        _selectButton.interactable = !used;
    }

    private void ClampHintPanelToScreen()
    {
        if (_hintPanelRt == null) return;

        // 获取提示框四个角的世界坐标
        var corners = new Vector3[4];
        _hintPanelRt.GetWorldCorners(corners);

        // 找到 Canvas 摄像机用于坐标转换
        var canvas = _hintPanelRt.GetComponentInParent<Canvas>();
        if (canvas == null) return;

        // Corners 0 and 2 are bottom-left and top-right, and only their x values are used.
        Vector2 leftScreen = RectTransformUtility.WorldToScreenPoint(canvas.worldCamera, corners[0]);
        Vector2 rightScreen = RectTransformUtility.WorldToScreenPoint(canvas.worldCamera, corners[2]);

        float overflowLeft = -leftScreen.x;
        float overflowRight = rightScreen.x - Screen.width;

        // 使用 Canvas 的缩放比例将屏幕像素偏移转换回 anchoredPosition 偏移
        float scale = canvas.scaleFactor;
        if (scale < 0.001f) scale = 1f;

        Vector2 offset = Vector2.zero;
        // Left overflow takes priority. Example: a right edge at 1120 px on a 1080 px screen with
        // scale factor 2 gives overflowRight 40 and a shift of -20 units.
        if (overflowLeft > 0)
            offset.x = overflowLeft / scale;
        else if (overflowRight > 0)
            offset.x = -overflowRight / scale;

         // Offset from the cached original rather than the current spot, so repeated opens do not
         // add up.
         _hintPanelRt.anchoredPosition = _hintPanelOriginalPos + offset;
    }
}
