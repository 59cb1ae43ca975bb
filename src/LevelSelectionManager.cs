/*
 * Drives the level map. Start hides the preview, reads the level array from config, shows the
 * saved nickname and total time, sets up every node from saved progress, and wires the sound and
 * language buttons found by name. A node click stores _levels[levelId - 1] in _selectedLevel and
 * fills the preview. The start button then loads that level, or the result screen for level 5.
 * Update closes the preview and clears the selection when a press lands outside it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

public class LevelSelectionManager : MonoBehaviour
{
    [Header("Config")]
    [SerializeField] private LevelSelectionConfigSO _levelConfig;

    [Header("UI References")]
    [SerializeField] private GameObject _previewPanel;
    [SerializeField] private TextMeshProUGUI _previewTitle;
    [SerializeField] private TextMeshProUGUI _previewPinyin;
    [SerializeField] private TextMeshProUGUI _previewDescription;
    [SerializeField] private TextMeshProUGUI _previewDescriptionEn;
    [SerializeField] private TextMeshProUGUI _previewLevelNumber;
    [SerializeField] private Button _startButton;
    [SerializeField] private TextMeshProUGUI _nameText;
    [SerializeField] private TextMeshProUGUI _timeCostText;

    [Header("Node References")]
    [SerializeField] private LevelNode[] _levelNodes;

    /// <summary>
    /// Set by a node click and cleared by a press outside the preview; OnStartLevel does nothing
    /// while it is null.
    /// </summary>
    private LevelData _selectedLevel;
    private void Start()
    {
        _previewPanel.SetActive(false);
        _startButton.onClick.AddListener(OnStartLevel);

        // Levels are indexed by id minus one, so the config array must hold level n at index n-1.
        _levels = _levelConfig != null ? _levelConfig.levels : null;

        if (_nameText != null)
        {
            // An empty nickname leaves the label's existing text in place.
            string nickname = GameManager.Instance?.CurrentNickname ?? "";
            if (!string.IsNullOrEmpty(nickname))
                _nameText.text = nickname;
        }

        RefreshTimeCost();
        RefreshNodes();
        WireFuncButtons();
        UpdateSoundBtnVisual();
    }

    private void WireFuncButtons()
    {
        // The function buttons are found by path under this object; if the container or a button
        // is missing, that wiring is skipped.
        var funcBtns = transform.Find("FuncBtns");
        if (funcBtns == null) return;

        var soundBtn = funcBtns.Find("SoundBtn")?.GetComponent<Button>();
        if (soundBtn != null)
        {
            // The image is cached so UpdateSoundBtnVisual can tint it: white when sound is on,
            // gray when off.
            _soundBtnImage = soundBtn.GetComponent<Image>();
            soundBtn.onClick.AddListener(OnSoundToggle);
        }

        var languageBtn = funcBtns.Find("LanguageBtn")?.GetComponent<Button>();
        if (languageBtn != null)
            languageBtn.onClick.AddListener(OnLanguageClick);
    }

    private void UpdateSoundBtnVisual()
    {
        if (_soundBtnImage == null) return;
        var sm = GameManager.Instance?.Sound;
        if (sm == null) return;
        _soundBtnImage.color = sm.SoundEnabled ? Color.white : Color.gray;
    }

    private void OnSoundToggle()
    {
        var sm = GameManager.Instance?.Sound;
        if (sm == null) return;
        sm.Toggle();
        UpdateSoundBtnVisual();
        var soundBtnRect = transform.Find("FuncBtns/SoundBtn") as RectTransform;
        FloatingText.Show(sm.SoundEnabled ? "Sound On" : "Sound Off", soundBtnRect, Color.black, 28f);
    }

    private void OnLanguageClick()
    {
        var languageBtnRect = transform.Find("FuncBtns/LanguageBtn") as RectTransform;
        FloatingText.Show("Language feature not available", languageBtnRect, Color.black, 28f);
    }

    /// <summary>
    /// Also runs on every re-enable, so the time label refreshes when the map is shown again.
    /// </summary>
    private void OnEnable()
    {
        RefreshTimeCost();
    }

    private LevelData[] _levels;
    private Image _soundBtnImage;

    private void Update()
    {
        if (_previewPanel == null || !_previewPanel.activeSelf) return;
        // Acts only on a frame with a press; otherwise the preview stays as it is.
        if (!PointerPress.TryGetPressPosition(out var screenPos)) return;

        var data = new PointerEventData(EventSystem.current) { position = screenPos };
        var results = new List<RaycastResult>();
        EventSystem.current.RaycastAll(data, results);

        bool hitPreview = false;
        foreach (var r in results)
        {
            // A press counts as inside when any UI hit is the panel itself or one of its
            // descendants.
            if (r.gameObject == _previewPanel || r.gameObject.transform.IsChildOf(_previewPanel.transform))
            {
                hitPreview = true;
                break;
            }
        }

        if (!hitPreview)
        {
            _previewPanel.SetActive(false);
            _selectedLevel = null;
        }
    }

    // ────────────────────────────────
    // Time Cost
    // ────────────────────────────────
    private void RefreshTimeCost()
    {
        if (_timeCostText == null || GameManager.Instance == null) return;
        // Once every level is complete the total timer is stopped before reading, so the displayed
        // time stays fixed from then on.
        if (GameManager.Instance.AllLevelsCompleted)
            GameManager.Instance.StopTotalTime();
        float t = GameManager.Instance.TotalUsageTime;
        _timeCostText.text = $"<color=#CAC9C9>Time Cost:</color> {GameManager.FormatTimeMMSSFF(t)}";
    }

    // ────────────────────────────────
    // Refresh nodes (called on start)
    // ────────────────────────────────
    private void RefreshNodes()
    {
        // Fallback for an empty inspector array or a null first slot: the five nodes are found
        // under LevelNodes by fixed names. Any name not found leaves a null slot, which the loop
        // below skips.
        if (_levelNodes == null || _levelNodes.Length == 0 || _levelNodes[0] == null)
        {
            var levelNodesRoot = transform.Find("LevelNodes");
            if (levelNodesRoot != null)
            {
                string[] nodeNames = { "Node1", "Node2", "Node3", "Node4", "NodeTrophy" };
                _levelNodes = new LevelNode[nodeNames.Length];
                for (int j = 0; j < nodeNames.Length; j++)
                {
                    var t = levelNodesRoot.Find(nodeNames[j]);
                    if (t != null)
                        _levelNodes[j] = t.GetComponent<LevelNode>();
                }
            }
        }

        if (_levelNodes == null || _levelNodes.Length == 0)
        {
            Debug.LogError("[LevelSelection] No level nodes found!");
            return;
        }

        var progress = GameManager.Instance.Progress;

        foreach (var node in _levelNodes)
        {
            if (node == null) continue;
            // A node's LevelId maps to index LevelId-1; for example NodeTrophy resolves to 5 and
            // reads _levels[4].
            var level = _levels[node.LevelId - 1];

            node.Setup(
                node.LevelId,
                progress.IsLevelUnlocked(node.LevelId),
                progress.IsLevelCompleted(node.LevelId),
                this
            );
        }
    }

    // ────────────────────────────────
    // Called by LevelNode click
    // ────────────────────────────────
    public void OnNodeClicked(int levelId)
    {
        // Uses the same id-to-index mapping as RefreshNodes.
        _selectedLevel = _levels[levelId - 1];
        ShowPreview(_selectedLevel);
    }

    // ────────────────────────────────
    // Preview panel
    // ────────────────────────────────
    private void ShowPreview(LevelData level)
    {
        _previewPanel.SetActive(true);
        if (_previewLevelNumber != null)
            _previewLevelNumber.text = level.id.ToString();
        _previewPinyin.text = level.pinyin;
        _previewTitle.text = level.name;
        _previewDescription.text = level.description;
        if (_previewDescriptionEn != null)
            _previewDescriptionEn.text = level.descriptionEn;
    }

    private void OnStartLevel()
    {
        if (_selectedLevel == null) return;

        // Level 5 is the trophy node, which opens the result screen instead of loading a level
        // scene.
        if (_selectedLevel.id == 5)
            GameManager.Instance.GoToResult();
        else
            GameManager.Instance.GoToLevel(_selectedLevel.id);
    }
}
