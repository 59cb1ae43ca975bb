/*
 * Fills one colour-choice card from a ColorOption and wires its two buttons. Setup must run before
 * either button works, because it stores the option and clip that SpeakOption reads. A select
 * press speaks first and then passes the option's key to the caller's callback.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;

/// <summary>
/// 颜色选项卡片UI — 显示颜色色块、名称，点击后选中并朗读。
/// Card for one colour choice. Selecting it speaks the colour and reports its key, and the speak
/// button only speaks.
/// </summary>
public class ColorOptionCard : MonoBehaviour
{
    [SerializeField] private Image _colorSwatch;
    [SerializeField] private TextMeshProUGUI _nameText;
    [SerializeField] private TextMeshProUGUI _pinyinText;
    [SerializeField] private Button _selectBtn;
    [SerializeField] private Button _speakBtn;
    [SerializeField] private GameObject _selectedIndicator;

    private ColorOption _option;
    private AudioClip _audio;
    private Action<string> _onSelected;

    public void Setup(ColorOption option, bool isSelected, Action<string> onSelected)
    {
        _option = option;
        _onSelected = onSelected;
        _audio = option.audio;

        if (_colorSwatch != null)
            _colorSwatch.color = option.color;

        if (_nameText != null)
            _nameText.text = option.chineseName;

        if (_pinyinText != null)
            _pinyinText.text = option.pinyin;

        if (_selectedIndicator != null)
            _selectedIndicator.SetActive(isSelected);

        if (_selectBtn != null)
        {
            // Clearing before adding lets a reused card be set up again without stacking handlers,
            // so one press fires one callback.
            _selectBtn.onClick.RemoveAllListeners();
            _selectBtn.onClick.AddListener(() =>
            {
                SpeakOption();
                _onSelected?.Invoke(option.key);
            });
        }

        if (_speakBtn != null)
        {
            _speakBtn.onClick.RemoveAllListeners();
            _speakBtn.onClick.AddListener(SpeakOption);
        }
    }

    private void SpeakOption()
    {
        if (_audio != null)
        {
            // A clip plays at a fixed speed of 1, not the shared speed that word cards use.
            // Without a clip the Chinese name is spoken, and nothing happens if GameManager or its
            // Tts is null.
            LocalAudioPlayer.Play(_audio, 1f);
            return;
        }

        GameManager.Instance?.Tts?.Speak(_option.chineseName);
    }
}
