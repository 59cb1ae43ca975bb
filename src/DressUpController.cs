/*
 * Runs one dress-up round. StartDressUp resets all state and opens the panel on the first tab.
 * SwitchTab rebuilds that tab's colour rows and option cards from the config asset. Every style or
 * colour pick records the choice per category, clears old results, repaints the layered character
 * preview, rechecks the verify button and rebuilds the current tab. Verify compares each layer
 * category against the config's answers and stores per-card results that survive tab rebuilds;
 * then it either shakes the preview or marks the round complete. A clue panel lists pinyin and
 * characters and can be read aloud at a cycling speed.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// 幸运服饰挑战 — 更衣室游戏控制器
/// 支持分层图像显示，使用 Inspector 配置的 Tab/分类/选项结构
/// </summary>
public class DressUpController : MonoBehaviour
{
    [Header("Config")]
    [SerializeField] private DressUpConfigSO _dressUp;

    [Header("Dress-Up Panel")]
    [SerializeField] private GameObject _dressUpPanel;

    [Header("Preview Label")]
    [SerializeField] private TextMeshProUGUI _previewPinyin;
    [SerializeField] private TextMeshProUGUI _previewHanzi;

    [Header("Clue")]
    [SerializeField] private GameObject _clue;
    [SerializeField] private Button _viewDetailBtn;
    [SerializeField] private TextMeshProUGUI _clueText;
    [SerializeField] private TextMeshProUGUI _cluePinyin;
    [SerializeField] private Button _clueSpeakBtn;
    [SerializeField] private Button _clueSpeedBtn;
    [SerializeField] private GameObject _detailInfoContainer;
    [SerializeField] private GameObject _detailInfoTemplate;
    [SerializeField] private Button _collapseBtn;
    [SerializeField] private GameObject _collapseButtonImage;

    [Header("Character Preview")]
    [SerializeField] private Image _auntLinBase;

    [Header("Category Layer Images")]
    [SerializeField] private LayerImageEntry[] _layerImages;

    [Header("Tabs")]
    [SerializeField] private TabButtonEntry[] _tabButtons;
    [SerializeField] private Sprite _tabNormalSprite;
    [SerializeField] private Sprite _tabSelectedSprite;

    [Header("Options Panel")]
    [SerializeField] private Transform _optionsPanelContainer;
    [SerializeField] private GameObject _categoryPanelPrefab;      // 分类区块
    [SerializeField] private GameObject _dressOptionPrefab;
    /// <summary>
    /// One instance is made per config colour inside every category block, so each category gets
    /// its own full colour row.
    /// </summary>
    [SerializeField] private GameObject _colorOptionPrefab;

    [Header("Action Buttons")]
    [SerializeField] private Button _verifyBtn;
    [SerializeField] private Button _resetBtn;
    [SerializeField] private TextMeshProUGUI _feedbackText;

    // 当前 Tab 状态
    private int _currentTabIndex;

    // 选中状态 - 每个分类：styleKey + colorKey
    private Dictionary<string, string> _selectedStyles = new Dictionary<string, string>();
    /// <summary>
    /// Keyed by category key. A category counts as filled only when both this and _selectedStyles
    /// hold a non-empty value for it.
    /// </summary>
    private Dictionary<string, string> _selectedColors = new Dictionary<string, string>();

    // 检验结果
    private Dictionary<string, (bool selected, bool correct)> _cardResults = new Dictionary<string, (bool, bool)>();

    /// <summary>
    /// Set only by a fully correct Verify. While true, Reset, Verify and verify-button updates
    /// return early, until StartDressUp clears it.
    /// </summary>
    public bool IsComplete { get; private set; }

    // Verify 按钮标签原始颜色（用于恢复）
    private Color _verifyLabelOriginalColor;
    /// <summary>
    /// Guards a one-time capture of the label's starting colour, so later gray and restore calls
    /// never cache the gray as the original.
    /// </summary>
    private bool _verifyLabelCached;

    // Category → Image 映射
    private Dictionary<string, Image> _layerImageDict = new Dictionary<string, Image>();

    private void Awake()
    {
        // Listeners are added once here. The verify and reset buttons, panel and feedback text are
        // used without null checks, unlike the optional clue and tab buttons.
        _verifyBtn.onClick.AddListener(OnVerify);
        _resetBtn.onClick.AddListener(OnReset);

        // 初始化图层映射
        if (_layerImages != null)
        {
            foreach (var entry in _layerImages)
            {
                if (!string.IsNullOrEmpty(entry.categoryKey) && entry.image != null)
                {
                    // If two entries share a category key, the last one's image is kept.
                    _layerImageDict[entry.categoryKey] = entry.image;
                }
            }
        }

        // Tab 按钮
        if (_tabButtons != null)
        {
            for (int i = 0; i < _tabButtons.Length; i++)
            {
                // The index is copied each iteration so every lambda calls SwitchTab with its own
                // index, not the shared loop variable's final value.
                int tabIndex = i;
                if (_tabButtons[i].button != null)
                    _tabButtons[i].button.onClick.AddListener(() => SwitchTab(tabIndex));
            }
        }

        // Clue 按钮
        if (_clueSpeakBtn != null)
            _clueSpeakBtn.onClick.AddListener(OnClueSpeak);
        if (_clueSpeedBtn != null)
            _clueSpeedBtn.onClick.AddListener(OnClueSpeed);
        if (_viewDetailBtn != null)
            _viewDetailBtn.onClick.AddListener(ToggleDetailInfo);
        if (_collapseBtn != null)
            _collapseBtn.onClick.AddListener(CollapseDetailInfo);

        _dressUpPanel.SetActive(false);
        _feedbackText.gameObject.SetActive(false);
    }

    /// <summary>
    /// Can be called again to restart. It clears results, completion, both selection maps and the
    /// layer sprites, rebuilds the clue list, disables Verify and opens tab 0.
    /// </summary>
    public void StartDressUp()
    {
        _cardResults.Clear();
        IsComplete = false;
        _dressUpPanel.SetActive(true);

        _clueText.text = "View Details";
        _cluePinyin.text = "";
        _detailInfoVisible = false;
        _viewDetailBtn.gameObject.SetActive(true);
        _detailInfoContainer.SetActive(false);
        _collapseButtonImage.SetActive(false);

        BuildDetailInfoList();

        // 底图
        _auntLinBase.sprite = _dressUp.auntLinBase;
        _auntLinBase.preserveAspect = true;

        // 清空选择
        _selectedStyles.Clear();
        _selectedColors.Clear();

        // 隐藏所有图层
        foreach (var kvp in _layerImageDict)
        {
            kvp.Value.sprite = null;
            // Alpha 0 hides the layer while leaving its Image active.
            kvp.Value.color = new Color(1f, 1f, 1f, 0f);
        }

        _feedbackText.gameObject.SetActive(false);
        _verifyBtn.interactable = false;
        SetVerifyLabelGray(true);
        // Builds tab 0 and also calls UpdatePreview, which keeps every layer hidden while nothing
        // is selected.
        SwitchTab(0);
    }

    // ==================== Tab 管理 ====================

    private void SwitchTab(int tabIndex)
    {
        // Larger indices, or missing tabs, leave the panel exactly as it was.
        if (_dressUp == null || _dressUp.tabs == null || tabIndex >= _dressUp.tabs.Length)
            return;

        _currentTabIndex = tabIndex;
        var tab = _dressUp.tabs[tabIndex];

        // Tab 按钮选中状态
        if (_tabButtons != null)
        {
            for (int i = 0; i < _tabButtons.Length; i++)
            {
                // Button i is highlighted for tab i, and all other buttons get the normal sprite.
                var btnImg = _tabButtons[i].button?.GetComponent<Image>();
                if (btnImg != null)
                    btnImg.sprite = i == tabIndex ? _tabSelectedSprite : _tabNormalSprite;
            }
        }

        // 更新标签 — 同时更新 TabButtonEntry 的文字
        if (_dressUp.tabs != null && _tabButtons != null)
        {
            foreach (var tabBtn in _tabButtons)
            {
                // A button whose tabKey matches no tab keeps its current text.
                var tabData = System.Array.Find(_dressUp.tabs, t => t.tabKey == tabBtn.tabKey);
                if (tabData != null)
                {
                    if (tabBtn.pinyinText != null)
                        tabBtn.pinyinText.text = tabData.pinyin ?? "";
                    if (tabBtn.labelText != null)
                        tabBtn.labelText.text = tabData.tabName ?? "";
                }
            }
        }

        if (_previewPinyin != null)
            _previewPinyin.text = _dressUp.previewPinyin ?? "";
        if (_previewHanzi != null)
            _previewHanzi.text = _dressUp.previewHanzi ?? "";

        // 清除当前区块
        foreach (Transform child in _optionsPanelContainer)
        {
            // Destroy takes effect at the end of the frame, so the old blocks are still children
            // while the new ones are added.
            Destroy(child.gameObject);
        }

        // 为每个 category 创建一个区块
        if (tab.categories != null)
        {
            foreach (var cat in tab.categories)
            {
                // A category with no option list gets no block at all, not even a colour row.
                if (cat.options == null) continue;

                // 用单个 Prefab 实例化分类区块
                var categoryBlockGO = Instantiate(_categoryPanelPrefab, _optionsPanelContainer);
                categoryBlockGO.SetActive(true);

                // 获取该分类当前选中的值
                _selectedStyles.TryGetValue(cat.categoryKey, out string currentStyle);
                _selectedColors.TryGetValue(cat.categoryKey, out string currentColor);

                // 在区块内找子容器：COLOR 用 ColorOptionContainer，STYLE 用 DressOptionContainer
                var dressCatContainer = categoryBlockGO.transform.Find("DressOptionContainer");
                var colorCatContainer = categoryBlockGO.transform.Find("ColorOptionContainer");

                // 清空容器旧内容
                if (dressCatContainer != null)
                    foreach (Transform child in dressCatContainer) Destroy(child.gameObject);
                if (colorCatContainer != null)
                    foreach (Transform child in colorCatContainer) Destroy(child.gameObject);

                // 先构建颜色选择器
                if (colorCatContainer != null)
                {
                    BuildColorPickerRow(colorCatContainer, cat.categoryKey, currentColor);
                }

                // 创建当前分类的 dress option 卡片
                if (dressCatContainer != null)
                {
                    foreach (var option in cat.options)
                    {

                        // 通过 Prefab 实例化卡片
                        var go = Instantiate(_dressOptionPrefab, dressCatContainer);
                        go.SetActive(true);

                        var card = go.GetComponent<DressOptionCard>();
                        if (card != null)
                        {
                            // The highlight comes from the stored selection, so a rebuilt tab
                            // shows the picks made earlier, including those made on other tabs.
                            bool selected = currentStyle == option.key;
                            card.Setup(option, selected, cat.categoryKey, OnStyleSelected);

                            // The category|style format must match what OnVerify writes, so
                            // results reappear on cards rebuilt after a check.
                            string resultKey = cat.categoryKey + "|" + option.key;
                            if (_cardResults.TryGetValue(resultKey, out var result) && result.selected)
                            {
                                card.SetResultSprite(result.correct);
                            }
                        }
                    }
                }
            }
        }

        // Runs after every rebuild, although the preview depends only on the selection maps.
        UpdatePreview();
    }

    // ==================== 选项卡片 ====================

    /// <summary>构建颜色选择器行</summary>
    private void BuildColorPickerRow(Transform parent, string categoryKey, string selectedColor)
    {
        // With no prefab, config or colour list, the category gets an empty colour row.
        if (_colorOptionPrefab == null || _dressUp == null || _dressUp.colorOptions == null) return;

        foreach (var colorOpt in _dressUp.colorOptions)
        {
            var go = Instantiate(_colorOptionPrefab, parent);
            go.SetActive(true);
            var card = go.GetComponent<ColorOptionCard>();
            if (card != null)
            {
                bool sel = selectedColor == colorOpt.key;
                // The key is copied for the closure. The callback's own argument is ignored and
                // this key is stored instead.
                string capturedColKey = colorOpt.key;
                card.Setup(colorOpt, sel, (_) =>
                {
                    // A new pick drops all earlier results. The tab is then rebuilt so highlights
                    // update and cards lose their correct or wrong sprites.
                    _cardResults.Clear();
                    _selectedColors[categoryKey] = capturedColKey;
                    UpdatePreview();
                    UpdateVerifyButton();
                    SwitchTab(_currentTabIndex);
                });
            }
        }
    }

    /// <summary>
    /// Called by a card after it has spoken its option. It runs the same sequence as a colour pick:
    /// drop results, record the pick, repaint the preview, recheck Verify and rebuild the tab.
    /// </summary>
    private void OnStyleSelected(string categoryKey, string styleKey)
    {
        _cardResults.Clear();
        _selectedStyles[categoryKey] = styleKey;
        UpdatePreview();
        UpdateVerifyButton();
        SwitchTab(_currentTabIndex);
    }

    // ==================== 预览 - 分层图像模式 ====================

    private void UpdatePreview()
    {
        // Only categories with a layer image are drawn. Selections for other categories are kept
        // but never shown.
        foreach (var kvp in _layerImageDict)
        {
            string catKey = kvp.Key;
            Image layerImg = kvp.Value;

            if (_selectedStyles.TryGetValue(catKey, out string styleKey) && !string.IsNullOrEmpty(styleKey))
            {
                var option = FindOptionInAllCategories(catKey, styleKey);
                if (option != null)
                {
                    // A dedicated previewSprite is preferred for the layer, and the card's sprite
                    // is the fallback.
                    layerImg.sprite = option.previewSprite != null ? option.previewSprite : option.sprite;
                    layerImg.preserveAspect = true;

                    // 应用颜色
                    _selectedColors.TryGetValue(catKey, out string colorKey);
                    // A style picked before any colour is tinted white at full alpha. For example,
                    // hair with a style but no colour shows untinted.
                    layerImg.color = FindColor(colorKey);
                    continue;
                }
            }

            // 未选中则隐藏
            layerImg.sprite = null;
            layerImg.color = new Color(1f, 1f, 1f, 0f);
        }
    }

    /// <summary>在所有 Tab 中查找指定分类和选项的 DressUpOption</summary>
    private DressUpOption FindOptionInAllCategories(string catKey, string styleKey)
    {
        if (_dressUp == null || _dressUp.tabs == null) return null;
        foreach (var tab in _dressUp.tabs)
        {
            if (tab.categories != null)
            {
                foreach (var cat in tab.categories)
                {
                    if (cat.categoryKey == catKey && cat.options != null)
                    {
                        foreach (var opt in cat.options)
                        {
                            if (opt.key == styleKey) return opt;
                        }
                    }
                }
            }
        }
        return null;
    }

    /// <summary>根据颜色 key 查找对应的颜色值</summary>
    private Color FindColor(string key)
    {
        // A null or empty key and an unknown key both give white, meaning no tint.
        if (string.IsNullOrEmpty(key)) return Color.white;
        for (int i = 0; i < _dressUp.colorOptions.Length; i++)
        {
            if (_dressUp.colorOptions[i].key == key)
                return _dressUp.colorOptions[i].color;
        }
        return Color.white;
    }

    // ==================== 操作按钮 ====================

    private void OnReset()
    {
        // Once a check has passed, the outfit is frozen and Reset does nothing.
        if (IsComplete) return;

        _cardResults.Clear();

        _selectedStyles.Clear();
        _selectedColors.Clear();

        // 隐藏所有图层
        foreach (var kvp in _layerImageDict)
        {
            kvp.Value.sprite = null;
            kvp.Value.color = new Color(1f, 1f, 1f, 0f);
        }

        _feedbackText.gameObject.SetActive(false);
        _verifyBtn.interactable = false;
        SetVerifyLabelGray(true);
        // Rebuilds the current tab rather than returning to tab 0.
        SwitchTab(_currentTabIndex);
    }

    /// <summary>
    /// Enables Verify only when every layer category has a non-empty style and a non-empty colour.
    /// The first gap found disables it and returns. With no layer categories, the loop is empty and
    /// Verify is enabled.
    /// </summary>
    private void UpdateVerifyButton()
    {
        if (IsComplete) return;

        // 检查所有有图层的分类是否都已选中
        foreach (var kvp in _layerImageDict)
        {
            string catKey = kvp.Key;

            if (!_selectedStyles.TryGetValue(catKey, out var s) || string.IsNullOrEmpty(s))
            {
                _verifyBtn.interactable = false;
                SetVerifyLabelGray(true);
                return;
            }
            if (!_selectedColors.TryGetValue(catKey, out var c) || string.IsNullOrEmpty(c))
            {
                _verifyBtn.interactable = false;
                SetVerifyLabelGray(true);
                return;
            }
        }

        _verifyBtn.interactable = true;
        SetVerifyLabelGray(false);
    }

    /// <summary>切换 Verify 按钮标签的灰度状态（可 interactable=false 时设为灰色）</summary>
    private void SetVerifyLabelGray(bool gray)
    {
        // Expects a child named Label with a TextMeshProUGUI. Without it, only interactable
        // changes and the label keeps its colour.
        var labelRT = _verifyBtn.transform.Find("Label");
        if (labelRT == null) return;
        var tmp = labelRT.GetComponent<TextMeshProUGUI>();
        if (tmp == null) return;

        if (!_verifyLabelCached)
        {
            _verifyLabelOriginalColor = tmp.color;
            _verifyLabelCached = true;
        }
        // Gray is a mid-gray at full alpha, and ungraying restores the colour captured on the
        // first call.
        tmp.color = gray ? new Color(0.5f, 0.5f, 0.5f, 1f) : _verifyLabelOriginalColor;
    }

    private void OnVerify()
    {
        if (IsComplete) return;

        bool hasWrong = false;
        // Results are rebuilt from nothing on every check.
        _cardResults.Clear();

        foreach (var kvp in _layerImageDict)
        {
            string catKey = kvp.Key;

            _selectedStyles.TryGetValue(catKey, out string selStyle);
            _selectedColors.TryGetValue(catKey, out string selColor);

            // A layer category without a style produces no result and does not count as wrong.
            if (!string.IsNullOrEmpty(selStyle))
            {
                bool correct = true;

                // 直接指定正确的 style 和 color
                if (catKey == "hair" && (selStyle != _dressUp.correctHair || selColor != _dressUp.correctHairColor))
                    correct = false;
                if (catKey == "upper" && (selStyle != _dressUp.correctUpper || selColor != _dressUp.correctUpperColor))
                    correct = false;
                if (catKey == "lower" && (selStyle != _dressUp.correctLower || selColor != _dressUp.correctLowerColor))
                    correct = false;

                if (!correct) hasWrong = true;

                // Only the selected card of each category gets a result, so unselected cards keep
                // their normal sprite.
                _cardResults[catKey + "|" + selStyle] = (selected: true, correct: correct);
            }
        }

        // Paints cards already on screen. Cards built later by SwitchTab read _cardResults
        // themselves.
        ApplyCardResultsToVisible();

        _feedbackText.text = hasWrong ? _dressUp.wrongText : _dressUp.correctText;
        _feedbackText.gameObject.SetActive(true);

        if (hasWrong)
        {
            // After a wrong answer Verify stays enabled, so the player can change a pick, and any
            // change clears the results.
            StartCoroutine(ShakeCard());
        }
        else
        {
            _verifyBtn.interactable = false;
            IsComplete = true;
        }
    }

    private void ApplyCardResultsToVisible()
    {
        foreach (Transform child in _optionsPanelContainer)
        {
            var cards = child.GetComponentsInChildren<DressOptionCard>();
            foreach (var card in cards)
            {
                string key = card.CategoryKey + "|" + card.StyleKey;
                if (_cardResults.TryGetValue(key, out var result) && result.selected)
                {
                    card.SetResultSprite(result.correct);
                }
            }
        }
    }

    private Vector3? _shakeOrigin;

    /// <summary>
    /// Moves the parent of the base image, which is the whole character preview, sideways for about
    /// 0.4 seconds. The offset is sin(t·40)·6, swinging ±6 units with a period of about 0.157 s.
    /// For example, at t = 0.04 it is sin(1.6)·6 ≈ 6.
    /// </summary>
    private IEnumerator ShakeCard()
    {
        var card = _auntLinBase.transform.parent as RectTransform;
        if (card == null) yield break;

        float elapsed = 0f;
        float duration = 0.4f;
        // A shake that starts during another keeps the first one's resting position.
        var orig = _shakeOrigin ??= card.localPosition;

        while (elapsed < duration)
        {
            float offset = Mathf.Sin(elapsed * 40) * 6f;
            card.localPosition = orig + new Vector3(offset, 0, 0);
            // Time advances by frame time, so the total length stays near 0.4 s whatever the frame
            // rate.
            elapsed += Time.deltaTime;
            yield return null;
        }
        card.localPosition = orig;
        // Cleared after the position is restored, so the next shake starts from a freshly captured
        // position.
        _shakeOrigin = null;
    }

    // ==================== Clue ====================

    private bool _detailInfoVisible;

    /// <summary>
    /// The view-details button and the open panel are never visible together, and the collapse
    /// image shows only while the panel is open.
    /// </summary>
    private void ToggleDetailInfo()
    {
        _detailInfoVisible = !_detailInfoVisible;
        _viewDetailBtn.gameObject.SetActive(!_detailInfoVisible);
        _detailInfoContainer.SetActive(_detailInfoVisible);
        _collapseButtonImage.SetActive(_detailInfoVisible);
        if (_detailInfoVisible)
        {
            // Clamped each time the panel opens, after it is activated, so its laid-out size is
            // known.
            ClampDetailInfoPanelToScreen();
        }
    }

    private void CollapseDetailInfo()
    {
        _detailInfoVisible = false;
        _viewDetailBtn.gameObject.SetActive(true);
        _detailInfoContainer.SetActive(false);
        _collapseButtonImage.SetActive(false);
    }

    /// <summary>把 DetailInfoPanel 横向偏移到完全落在屏幕内。</summary>
    private void ClampDetailInfoPanelToScreen()
    {
        if (_detailInfoContainer == null) return;
        // The container's parent is the rect that gets measured and moved.
        var rt = _detailInfoContainer.transform.parent as RectTransform;
        if (rt == null) return;

        // Forces layout so the corners reflect a panel activated this same frame.
        Canvas.ForceUpdateCanvases();

        Vector3[] corners = new Vector3[4];
        // corners[0] is the bottom-left and corners[2] the top-right corner in world space, so
        // their x values give the left and right edges.
        rt.GetWorldCorners(corners);
        var canvas = rt.GetComponentInParent<Canvas>();
        if (canvas == null) return;

        // For a Screen Space Overlay canvas, worldCamera is normally null, and WorldToScreenPoint
        // then treats world positions as screen positions.
        var leftPx  = RectTransformUtility.WorldToScreenPoint(canvas.worldCamera, corners[0]);
        var rightPx = RectTransformUtility.WorldToScreenPoint(canvas.worldCamera, corners[2]);

        float leftOver  = -leftPx.x;
        float rightOver = rightPx.x - Screen.width;

        // Screen pixels are divided by the canvas scale to get anchored units. For example, a
        // panel 30 px past the left edge on a canvas scaled 1.5 moves 20 units right. A near-zero
        // scale is treated as 1.
        float scale = canvas.scaleFactor;
        if (scale < 0.001f) scale = 1f;

        Vector2 shift = Vector2.zero;
        if (leftOver > 0)  shift.x = leftOver  / scale;
        else if (rightOver > 0) shift.x = -rightOver / scale;

        if (shift != Vector2.zero)
        {
            var pos = rt.anchoredPosition;
            pos.x += shift.x;
            rt.anchoredPosition = pos;
        }
    }

    /// <summary>构建 Detail Info 列表项（拼音在上 + 汉字在下）</summary>
    private void BuildDetailInfoList()
    {
        // Walks backwards and spares the template, which lives in the same container and is cloned
        // for each item.
        for (int i = _detailInfoContainer.transform.childCount - 1; i >= 0; i--)
        {
            var child = _detailInfoContainer.transform.GetChild(i);
            if (child.gameObject != _detailInfoTemplate)
                Destroy(child.gameObject);
        }

        // Checked after clearing, so an empty clue config leaves an empty list.
        if (_dressUp == null || _dressUp.clueDetails == null || _dressUp.clueDetails.Length == 0) return;

        foreach (var item in _dressUp.clueDetails)
        {
            var go = Instantiate(_detailInfoTemplate, _detailInfoContainer.transform);
            go.SetActive(true);

            // Each clone shows pinyin above the character, found by child name. A missing child
            // leaves that text unset.
            var pinyinTransform = go.transform.Find("DetailInfoPinyinText");
            if (pinyinTransform != null)
                pinyinTransform.GetComponent<TextMeshProUGUI>().text = item.pinyin;

            var cTransform = go.transform.Find("DetailInfoCText");
            if (cTransform != null)
                cTransform.GetComponent<TextMeshProUGUI>().text = item.character;
        }
    }

    private void OnClueSpeak()
    {
        if (_dressUp == null || _dressUp.clueDetails == null || _dressUp.clueDetails.Length == 0) return;
        var sb = new System.Text.StringBuilder();
        // Characters are joined with no separator and spoken with the config's clue speaker.
        foreach (var item in _dressUp.clueDetails) sb.Append(item.character);
        string clueText = sb.ToString();
        if (!string.IsNullOrEmpty(clueText) && GameManager.Instance != null && GameManager.Instance.Tts != null)
        {
            GameManager.Instance.Tts.Speak(clueText, _dressUp.clueSpeaker);
        }
    }

    /// <summary>
    /// The speeds cycle in this order. Starting at index 1, the first click gives 2x, the next
    /// 0.5x, then back to 1x.
    /// </summary>
    private static readonly float[] SPEEDS = { 0.5f, 1.0f, 2.0f };
    private int _speedIndex = 1; // 默认 1.0x
    private float _clueSpeed = 1.0f;

    private void OnClueSpeed()
    {
        _speedIndex = (_speedIndex + 1) % SPEEDS.Length;
        _clueSpeed = SPEEDS[_speedIndex];
        // The local speed and the button label change even when no TTS service is available.
        if (GameManager.Instance != null && GameManager.Instance.Tts != null)
            GameManager.Instance.Tts.SetSpeed(_clueSpeed);

        // 更新速度按钮文字
        var speedText = _clueSpeedBtn?.GetComponentInChildren<TextMeshProUGUI>();
        if (speedText != null)
        {
            // Any value other than 1 or 0.5 is labelled x2, which covers the third entry of
            // SPEEDS.
            speedText.text = _clueSpeed == 1.0f ? "x1" : _clueSpeed == 0.5f ? "x.5" : "x2";
        }
    }
}

/// <summary>分类 → 图片映射条目</summary>
[System.Serializable]
public class LayerImageEntry
{
    public string categoryKey;     // 分类 key，如 "hair", "upper", "lower"
    public Image image;            // 对应的 Image 组件
}

/// <summary>Tab 按钮数据</summary>
[System.Serializable]
public class TabButtonEntry
{
    public string tabKey;
    /// <summary>
    /// Clicking calls SwitchTab with this entry's array index, and its Image is swapped between the
    /// normal and selected tab sprites.
    /// </summary>
    public Button button;
    public TextMeshProUGUI pinyinText;  // 拼音标签（按钮上显示）
    public TextMeshProUGUI labelText;   // 中文文字标签（按钮下显示）
}
