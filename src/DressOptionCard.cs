/*
 * Shows one clothing choice as a card and reports the player's pick back to its owner. Setup
 * copies the option's picture, name and pinyin into the UI and wires two buttons: the select
 * button plays the option's sound and then passes the category and style keys to the owner's
 * callback, and the speak button only plays the sound. The background shows the selected or
 * unselected sprite until SetResultSprite paints it correct or wrong and locks it.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// 更衣室服装选项卡片
/// </summary>
public class DressOptionCard : MonoBehaviour
{
    [SerializeField] private Image _previewImage;
    [SerializeField] private Sprite _normalSprite;      // 未选中底图
    [SerializeField] private Sprite _selectedSprite;    // 选中后底图
    [SerializeField] private Sprite _correctSprite;     // 检验结果对
    [SerializeField] private Sprite _wrongSprite;       // 检验结果错
    [SerializeField] private TextMeshProUGUI _nameText;
    [SerializeField] private TextMeshProUGUI _pinyinText;
    [SerializeField] private Button _selectBtn;
    [SerializeField] private Button _speakBtn;

    /// <summary>
    /// Read by the controller to build the category|style key that matches this card against
    /// verification results.
    /// </summary>
    public string CategoryKey => _categoryKey;
    public string StyleKey => _styleKey;

    private string _categoryKey;
    private string _styleKey;
    private string _chineseName;
    private bool _isSelected;
    private bool _resultLocked; // 检验后锁定，不再响应选中状态
    private AudioClip _audio;
    private System.Action<string, string> _onSelected;

    public void Setup(DressUpOption option, bool isSelected,
        string categoryKey, System.Action<string, string> onSelected)
    {
        // Every field is overwritten on each call, so a card can be set up again for a different
        // option.
        _categoryKey = categoryKey;
        _styleKey = option.key;
        _chineseName = option.chineseName;
        _isSelected = isSelected;
        _onSelected = onSelected;
        _audio = option.audio;

        // Preview image
        if (_previewImage != null && option.sprite != null)
        {
            // The preview image keeps its previous sprite when the option has none.
            _previewImage.sprite = option.sprite;
            _previewImage.preserveAspect = true;
        }

        // Name & Pinyin
        if (_nameText != null) _nameText.text = option.chineseName;
        if (_pinyinText != null) _pinyinText.text = option.pinyin;

        UpdateSelectionVisual();

        if (_selectBtn != null)
        {
            // Listeners are cleared first so that calling Setup again does not leave an earlier
            // callback firing alongside the new one.
            _selectBtn.onClick.RemoveAllListeners();
            _selectBtn.onClick.AddListener(() =>
            {
                SpeakOption();
                // The lambda uses the categoryKey and option captured by this Setup call, and
                // these hold the same keys as the fields.
                _onSelected?.Invoke(categoryKey, option.key);
            });
        }

        if (_speakBtn != null)
        {
            _speakBtn.onClick.RemoveAllListeners();
            _speakBtn.onClick.AddListener(SpeakOption);
        }
    }

    /// <summary>
    /// A recorded clip takes priority. If there is none, the Chinese name goes to text-to-speech,
    /// and nothing plays if the game manager or its TTS is absent.
    /// </summary>
    private void SpeakOption()
    {
        if (_audio != null)
        {
            LocalAudioPlayer.Play(_audio, 1f);
        }
        else
        {
            GameManager.Instance?.Tts?.Speak(_chineseName, null);
        }
    }

    /// <summary>检验后切换为正确/错误底图并上锁</summary>
    public void SetResultSprite(bool correct)
    {
        // The lock is set before the sprite swap, so any later Setup call's UpdateSelectionVisual
        // leaves the correct or wrong sprite in place.
        _resultLocked = true;
        if (_selectBtn != null)
        {
            var bg = _selectBtn.GetComponent<Image>();
            if (bg != null)
            {
                bg.sprite = correct ? _correctSprite : _wrongSprite;
            }
        }
    }

    private void UpdateSelectionVisual()
    {
        if (_resultLocked) return;
        if (_selectBtn != null)
        {
            var bg = _selectBtn.GetComponent<Image>();
            if (bg != null)
            {
                // This is skipped while the result is locked, so a locked card ignores the
                // isSelected value passed in by Setup.
                bg.sprite = _isSelected ? _selectedSprite : _normalSprite;
            }
        }
    }
}
