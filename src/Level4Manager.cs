/*
 * Runs a two-view level: a fork-road choice screen and a square populated with NPCs. Start wires
 * the buttons, fills the banner and the two selection buttons from the config asset, then shows
 * the fork road. The hospital button shows a warning that hides itself after 2.5 seconds. The
 * square button switches views, and SetupSquare builds an id-to-data map and hands every active
 * Level3NPC child its sprite and click callback. Clicking an NPC runs its dialogue lines, and
 * finishing a correct NPC's dialogue opens the summary panel, whose go-next callback records level
 * 4 and moves to the result screen.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Level4Manager : MonoBehaviour
{
    /// <summary>
    /// The two screens this manager switches between; ShowView records the current one in _view.
    /// </summary>
    private enum View { ForkRoad, Square }

    [Header("Config")]
    [SerializeField] private Level4ConfigSO _config;
    [SerializeField] private LevelSummarySO _summaryConfig;

    [Header("Banner")]
    [SerializeField] private TextMeshProUGUI _bannerText;

    // ── Top Bar ───────────────────────────────────────
    [Header("Top Bar")]
    [SerializeField] private GameObject _topOrnament;
    [SerializeField] private Image      _bookIcon;
    [SerializeField] private TextMeshProUGUI _titleLabel;
    [SerializeField] private TextMeshProUGUI _bilingualTitleLabel;
    [SerializeField] private Button     _homeButton;
    [SerializeField] private Button     _squareBackBtn;
    [SerializeField] private Image      _squareBackIcon;

    // ── Fork Road ─────────────────────────────────────
    [Header("Fork Road View")]
    [SerializeField] private GameObject _forkRoadView;
    [SerializeField] private GameObject _mapSelections;
    [SerializeField] private Button     _hospitalBtn;
    [SerializeField] private Button     _squareBtn;
    [SerializeField] private TextMeshProUGUI _hospitalLabel;
    [SerializeField] private TextMeshProUGUI _hospitalSubLabel;
    [SerializeField] private TextMeshProUGUI _squareLabel;
    [SerializeField] private TextMeshProUGUI _squareSubLabel;
    [SerializeField] private GameObject _forkRoadWarning;
    [SerializeField] private TextMeshProUGUI _forkRoadWarningText;
    [SerializeField] private TextMeshProUGUI _forkRoadWarningPinyin;

    // ── Square ────────────────────────────────────────
    [Header("Square View")]
    [SerializeField] private GameObject _streetViewContainer;
    [SerializeField] private Transform  _npcContainer;
    [SerializeField] private DialoguePanel _dialoguePanel;
    [SerializeField] private SummaryPanelView _summaryPanel;

    // ── Dialogue Overlay ──────────────────────────────
    [Header("Square - Dialogue Overlay")]
    [SerializeField] private GameObject    _dialogueOverlay;
    [SerializeField] private Image         _dialoguePortrait;
    [SerializeField] private TextMeshProUGUI _dialoguePinyin;
    [SerializeField] private TextMeshProUGUI _dialogueText;
    [SerializeField] private TextMeshProUGUI _dialogueTextEn;
    [SerializeField] private Button        _translateBtn;
    [SerializeField] private TextMeshProUGUI _translateBtnLabel;
    [SerializeField] private Button        _speakBtn;
    [SerializeField] private Button        _askBtn;
    [SerializeField] private TextMeshProUGUI _askBtnLabel;
    [SerializeField] private Button        _dismissBtn;
    [SerializeField] private TextMeshProUGUI _dismissBtnLabel;
    [SerializeField] private Button        _actionBtn;
    [SerializeField] private TextMeshProUGUI _actionBtnLabel;

    // ── Success Animation ─────────────────────────────
    [Header("Square - Success Animation")]
    [SerializeField] private GameObject    _successAnim;
    [SerializeField] private TextMeshProUGUI _successTitle;
    [SerializeField] private TextMeshProUGUI _successSubtitle;
    [SerializeField] private TextMeshProUGUI _successBadge;

    private View _view;
    /// <summary>
    /// The NPC whose dialogue is running, read by HandleNpcDialogueComplete to decide whether the
    /// summary opens; SetupSquare clears it on every entry to the square.
    /// </summary>
    private Level4NPCData _activeNpc;
    /// <summary>
    /// Stays null until the square is first shown, which is why OnNPCClicked checks it before the
    /// lookup.
    /// </summary>
    private Dictionary<string, Level4NPCData> _npcDataMap;

    /// <summary>
    /// Order matters: listeners first, then config text, then the street view is hidden and
    /// ShowView hides everything else and enables only the fork road.
    /// </summary>
    private void Start()
    {
        if (_homeButton != null)
            _homeButton.onClick.AddListener(OnBackToMap);
        if (_squareBackBtn != null)
            _squareBackBtn.onClick.AddListener(OnSquareBack);
        if (_hospitalBtn != null)
            _hospitalBtn.onClick.AddListener(OnHospitalClicked);
        if (_squareBtn != null)
            _squareBtn.onClick.AddListener(OnSquareClicked);

        ApplyConfig();

        if (_streetViewContainer != null) _streetViewContainer.SetActive(false);
        ShowView(View.ForkRoad);
    }

    private void ApplyConfig()
    {
        // A missing GameManager or Progress falls back to the Chinese text instead of throwing.
        bool isBilingual = GameManager.Instance?.Progress?.IsBilingual ?? false;

        if (_bannerText != null)
            _bannerText.text = isBilingual ? _config.bannerTextEn : _config.bannerText;

        // Needs at least two entries: index 0 fills the hospital button and index 1 the square
        // button. With fewer than two, both buttons keep their prefab text, and any extra entries
        // are ignored.
        if (_config.selectionBtns != null && _config.selectionBtns.Length >= 2)
        {
            ApplyBtnData(_hospitalBtn, _config.selectionBtns[0]);
            ApplyBtnData(_squareBtn, _config.selectionBtns[1]);
        }
    }

    private void ApplyBtnData(Button btn, MapSelectionBtnData data)
    {
        // Child objects are looked up by the fixed names Pinyin, Char, Eng and Icon. Any missing
        // child is skipped, and the icon is replaced only when the data has a sprite, so the
        // prefab's default stays otherwise.
        if (btn == null || data == null) return;

        var pinyinTxt = btn.transform.Find("Pinyin")?.GetComponent<TextMeshProUGUI>();
        var charTxt   = btn.transform.Find("Char")?.GetComponent<TextMeshProUGUI>();
        var engTxt    = btn.transform.Find("Eng")?.GetComponent<TextMeshProUGUI>();
        var iconImg   = btn.transform.Find("Icon")?.GetComponent<Image>();

        if (pinyinTxt != null) pinyinTxt.text = data.pinyin;
        if (charTxt   != null) charTxt.text   = data.chinese;
        if (engTxt    != null) engTxt.text    = data.english;
        if (iconImg   != null && data.icon != null) iconImg.sprite = data.icon;
    }

    // ══ Navigation ════════════════════════════════════

    private void ShowView(View view)
    {
        // Everything is hidden first and then only the chosen view's pieces are enabled, so a
        // switch never leaves both views up. The summary panel is closed here too, so going back
        // to the fork road also dismisses it.
        if (_forkRoadView != null) _forkRoadView.SetActive(false);
        if (_streetViewContainer != null) _streetViewContainer.SetActive(false);
        if (_topOrnament != null) _topOrnament.SetActive(false);
        if (_forkRoadWarning != null) _forkRoadWarning.SetActive(false);
        if (_summaryPanel != null) _summaryPanel.gameObject.SetActive(false);

        _view = view;

        switch (view)
        {
            case View.ForkRoad:
                if (_forkRoadView != null) _forkRoadView.SetActive(true);
                // The banner is toggled through its parent object so its container shows and hides
                // with it.
                if (_bannerText != null)
                    _bannerText.transform.parent.gameObject.SetActive(true);
                break;

            case View.Square:
                if (_streetViewContainer != null) _streetViewContainer.SetActive(true);
                if (_topOrnament != null) _topOrnament.SetActive(true);
                if (_bannerText != null)
                    _bannerText.transform.parent.gameObject.SetActive(false);
                if (_forkRoadWarning != null) _forkRoadWarning.SetActive(false);
                // Runs on every entry to the square, so the NPC map and the NPC setup are rebuilt
                // each time.
                SetupSquare();
                break;
        }
    }

    // ══ Fork Road ════════════════════════════════════

    private void OnHospitalClicked()
    {
        EnsureTimerStarted();
        _forkRoadWarning.SetActive(true);
        if (_forkRoadWarningText  != null) _forkRoadWarningText.text  = _config.floatingPanelText;
        if (_forkRoadWarningPinyin != null) _forkRoadWarningPinyin.text = _config.floatingPanelPinyin;
        // Each click starts its own hide coroutine, and the warning is hidden as soon as any
        // running one finishes.
        StartCoroutine(AutoHideWarning());
    }

    private System.Collections.IEnumerator AutoHideWarning()
    {
        // WaitForSeconds uses scaled time, so the delay stretches if Time.timeScale is lowered.
        yield return new WaitForSeconds(2.5f);
        if (_forkRoadWarning != null) _forkRoadWarning.SetActive(false);
    }

    private void OnSquareClicked()
    {
        EnsureTimerStarted();
        _forkRoadWarning.SetActive(false);
        ShowView(View.Square);
    }

    // ══ Square setup ═════════════════════════════════

    private void SetupSquare()
    {
        if (_bookIcon != null) _bookIcon.sprite = _config.bookIcon;
        bool isBilingual = GameManager.Instance?.Progress?.IsBilingual ?? false;
        if (_titleLabel != null)
            _titleLabel.text = _config.titleText;
        if (_bilingualTitleLabel != null)
            _bilingualTitleLabel.text = isBilingual ? _config.titleTextEn : "";

        _activeNpc = null;

        // A new map is built on each setup; when two config entries share an npcId, the later one
        // wins because the indexer overwrites.
        _npcDataMap = new Dictionary<string, Level4NPCData>();
        if (_config.npcs != null)
            foreach (var d in _config.npcs) _npcDataMap[d.npcId] = d;

        if (_npcContainer != null)
        {
            // The false argument skips inactive NPC objects, so those get no sprite, bubble or
            // callback.
            foreach (var npc in _npcContainer.GetComponentsInChildren<Level3NPC>(false))
            {
                string id = npc.NpcId;
                // An NPC with an empty id or no matching entry still gets the bubble and callback
                // but a null sprite. Its click then reaches the warning branch of OnNPCClicked.
                if (!string.IsNullOrEmpty(id) && _npcDataMap.TryGetValue(id, out var data))
                    npc.Setup(_config.ellipsisBubble, _config.bubbleClickSprite, data.npcSprite, OnNPCClicked);
                else
                    npc.Setup(_config.ellipsisBubble, _config.bubbleClickSprite, null, OnNPCClicked);
                npc.ShowBubbleClick();
            }
        }
    }

    private void OnNPCClicked(string npcId)
    {
        EnsureTimerStarted();
        if (_npcDataMap == null || !_npcDataMap.TryGetValue(npcId, out var npc))
        {
            Debug.LogWarning($"[Level4Manager] OnNPCClicked: no data for npcId='{npcId}'");
            return;
        }
        // This is set before the dialogue checks, so an NPC without lines still becomes the active
        // one.
        _activeNpc = npc;

        if (_dialoguePanel != null && npc.dialogueLines != null && npc.dialogueLines.Length > 0)
        {
            _dialoguePanel.gameObject.SetActive(true);
            // Unsubscribing before subscribing keeps exactly one subscription per handler, even
            // after repeated clicks or a dialogue that never completed.
            _dialoguePanel.OnChoice   -= HandleDialogueChoice;
            _dialoguePanel.OnComplete -= HandleNpcDialogueComplete;
            _dialoguePanel.OnChoice   += HandleDialogueChoice;
            _dialoguePanel.OnComplete += HandleNpcDialogueComplete;
            _dialoguePanel.StartDialogue(npc.dialogueLines);
        }
        else
        {
            Debug.LogWarning($"[Level4Manager] OnNPCClicked: dialoguePanel={_dialoguePanel != null}, dialogueLines={npc.dialogueLines != null}, linesLength={npc.dialogueLines?.Length ?? 0}");
        }
    }

    /// <summary>
    /// Every choice simply moves the dialogue on; the choice and step values are not used.
    /// </summary>
    private void HandleDialogueChoice(DialogueChoice choice, int step)
    {
        _dialoguePanel.Advance();
    }

    private void HandleNpcDialogueComplete()
    {
        if (_dialoguePanel != null)
        {
            // The handlers are detached so later panel events do not reach this manager until
            // another NPC is clicked.
            _dialoguePanel.OnChoice   -= HandleDialogueChoice;
            _dialoguePanel.OnComplete -= HandleNpcDialogueComplete;
            _dialoguePanel.Hide();
        }

        // Only an NPC flagged correct leads to the summary; any other NPC's dialogue just closes.
        if (_activeNpc != null && _activeNpc.isCorrect)
            ShowSummary();
    }

    private void ShowSummary()
    {
        if (_summaryPanel != null && _summaryConfig != null)
        {
            _summaryPanel.Setup(_summaryConfig);
            // Assignment rather than += means repeated ShowSummary calls replace the callback
            // instead of stacking it.
            _summaryPanel.OnGoNext = OnSummaryGoNext;
            _summaryPanel.gameObject.SetActive(true);
        }
        else
        {
            Debug.LogWarning("[Level4Manager] ShowSummary: _summaryPanel or _summaryConfig is null!");
        }
    }

    private void OnSummaryGoNext()
    {
        // The level is recorded as complete before the scene changes to the result screen.
        GameManager.Instance.Progress.CompleteLevel(4);
        GameManager.Instance.GoToResult();
    }

    private void OnSquareBack()
    {
        // The dialogue is closed explicitly because ShowView hides the summary panel but not the
        // dialogue panel.
        if (_dialoguePanel != null) _dialoguePanel.Hide();
        ShowView(View.ForkRoad);
    }

    // ══ TTS ═══════════════════════════════════════════

    private void SpeakLine(string text)
    {
        // Does nothing when GameManager or its Tts is missing.
        GameManager.Instance?.Tts?.Speak(text, null);
    }

    // ══ Navigation ════════════════════════════════════

    private void OnBackToMap()
    {
        GameManager.Instance.BackToMap();
    }

    // ══ Timer ═════════════════════════════════════════

    private void EnsureTimerStarted()
    {
    }
}
