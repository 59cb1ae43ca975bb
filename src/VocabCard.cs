/*
 * Shows one vocabulary entry's word and first pinyin on a clickable card and passes that entry to
 * a callback when clicked. Setup needs the Button that Awake caches to wire the click.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class VocabCard : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI _wordText;
    [SerializeField] private TextMeshProUGUI _pinyinText;

    private VocabEntry _entry;
    private Action<VocabEntry> _onClick;
    private Button _button;

    private void Awake()
    {
        _button = GetComponent<Button>();
    }

    public void Setup(VocabEntry entry, Action<VocabEntry> onClick)
    {
        _entry = entry;
        _onClick = onClick;

        if (_wordText != null)
        {
            _wordText.text = entry.word;
        }

        // With no pinyins, the pinyin label keeps whatever text it had before.
        if (_pinyinText != null && entry.pinyins != null && entry.pinyins.Length > 0)
        {
            _pinyinText.text = entry.pinyins[0].text;
        }

        if (_button != null)
        {
            // Clearing first means a reused card fires only the latest callback, not one per Setup
            // call.
            _button.onClick.RemoveAllListeners();
            _button.onClick.AddListener(() =>
            {
                _onClick?.Invoke(_entry);
            });
        }
    }
}
