/*
 * Fills a vocabulary detail card from a VocabEntry and raises a close event when a click lands
 * outside the card. Show rebuilds two lists each time. One is a row of pinyin panels separated by
 * slash labels, each panel with a speak button. The other has one panel per part-of-speech entry,
 * showing its word, pinyin and example sentence, with a button that speaks the sentence. Speech
 * uses a stored clip when there is one and otherwise the TTS router on GameManager; the card does
 * not deactivate itself on close.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class VocabCardDetail : MonoBehaviour, IPointerClickHandler
{
    [Header("Header")]
    [SerializeField] private TextMeshProUGUI _wordText;

    [Header("Pinyin")]
    [SerializeField] private Transform _wordPinyinContainer;
    [SerializeField] private GameObject _pinyinPanelPrefab;
    /// <summary>
    /// Extra width added to each pinyin panel beyond its button and text.
    /// </summary>
    [SerializeField] private float _pinyinPanelPadding = 8f;

    [Header("POS Entries")]
    [SerializeField] private Transform _posContainer;
    [SerializeField] private GameObject _posPanelPrefab;

    [Header("Card")]
    [SerializeField] private RectTransform _cardRect;

    /// <summary>
    /// Raised when a click lands outside _cardRect.
    /// </summary>
    public event Action OnClose;

    public void Show(VocabEntry entry)
    {
        gameObject.SetActive(true);

        if (_wordText != null)
            _wordText.text = entry.word;

        // Clear existing pinyin panels (Destroy is deferred to end of frame)
        foreach (Transform child in _wordPinyinContainer)
            Destroy(child.gameObject);

        // Instantiate pinyin panels (slashes separate readings only)
        if (entry.pinyins != null)
        {
            for (int i = 0; i < entry.pinyins.Length; i++)
            {
                // Three readings produce panel, slash, panel, slash, panel; each slash is a bare
                // TMP label 30 wide.
                if (i > 0)
                {
                    GameObject slashObj = new GameObject("Slash",
                        typeof(TextMeshProUGUI));
                    slashObj.transform.SetParent(_wordPinyinContainer, false);
                    var tmpSlash = slashObj.GetComponent<TextMeshProUGUI>();
                    tmpSlash.text = "/";
                    tmpSlash.fontSize = 36;
                    tmpSlash.color = new Color(0.2f, 0.2f, 0.2f, 1f);
                    tmpSlash.alignment = TextAlignmentOptions.Center;
                    tmpSlash.ForceMeshUpdate();
                    tmpSlash.rectTransform.sizeDelta = new Vector2(30f, tmpSlash.rectTransform.sizeDelta.y);
                }

                var pinyinEntry = entry.pinyins[i];
                GameObject go = Instantiate(_pinyinPanelPrefab, _wordPinyinContainer);
                go.SetActive(true);

                // Pinyin text — size panel to content width
                Transform textTf = go.transform.Find("PinyinText");
                if (textTf != null)
                {
                    var tmp = textTf.GetComponent<TextMeshProUGUI>();
                    tmp.text = pinyinEntry.text;
                    // Forces a mesh update so preferredWidth reflects the text just set.
                    tmp.ForceMeshUpdate();
                    RectTransform btnRt = go.transform.Find("PinyinSpeakBtn")?.GetComponent<RectTransform>();
                    float btnW = btnRt != null ? btnRt.sizeDelta.x : 0;
                    textTf.GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, tmp.preferredWidth);
                    // Panel width is button plus text plus padding; a 40-wide button, 60-wide text
                    // and padding 8 give 108.
                    go.GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, btnW + tmp.preferredWidth + _pinyinPanelPadding);
                }

                // Speak — prefer stored audio, fall back to TTS at runtime
                Transform speakTf = go.transform.Find("PinyinSpeakBtn");
                if (speakTf != null)
                {
                    var btn = speakTf.GetComponent<Button>();
                    // Clears runtime listeners so the button ends up with a single handler.
                    btn.onClick.RemoveAllListeners();

                    if (pinyinEntry.audio != null)
                    {
                        // The lambda captures this per-iteration local, so each button plays its
                        // own reading's clip.
                        var clip = pinyinEntry.audio;
                        btn.onClick.AddListener(() => PlayClip(clip));
                    }
                    else
                    {
                        // With no clip, the reading's pinyin text is sent to TTS at click time.
                        string readingText = pinyinEntry.text;
                        btn.onClick.AddListener(() => SpeakText(readingText));
                    }
                }
            }
        }

        // Clear existing POS panels
        foreach (Transform child in _posContainer)
            Destroy(child.gameObject);

        // Instantiate POS panels
        if (entry.posEntries != null)
        {
            for (int i = 0; i < entry.posEntries.Length; i++)
            {
                var posEntry = entry.posEntries[i];
                GameObject go = Instantiate(_posPanelPrefab, _posContainer);
                go.SetActive(true);

                // Find text components by name
                var texts = go.GetComponentsInChildren<TextMeshProUGUI>();
                // Children are looked up by GameObject name; if two share a name, the last one
                // found wins.
                var textMap = new System.Collections.Generic.Dictionary<string, TextMeshProUGUI>();
                foreach (var t in texts)
                    textMap[t.name] = t;

                // Numbering is 1-based, so the first entry shows 1.
                if (textMap.TryGetValue("NumberText", out var numTmp))
                    numTmp.text = $"{i + 1}.";
                if (textMap.TryGetValue("WordText", out var wordTmp))
                {
                    wordTmp.text = posEntry.word;
                    // Only the word and pinyin labels are resized to their text; the others keep
                    // the prefab's width.
                    FitTextWidth(wordTmp);
                }
                if (textMap.TryGetValue("PinyinText", out var pinyinTmp))
                {
                    pinyinTmp.text = posEntry.wordPinyin;
                    FitTextWidth(pinyinTmp);
                }
                if (textMap.TryGetValue("PosText", out var posTmp))
                    posTmp.text = posEntry.partOfSpeech;
                if (textMap.TryGetValue("SentenceExamPinyin", out var exPinyin))
                    exPinyin.text = posEntry.sentencePinyin;
                if (textMap.TryGetValue("SentenceExamText", out var exText))
                    exText.text = posEntry.sentenceCn;
                if (textMap.TryGetValue("SentenceExamEng", out var exEng))
                    exEng.text = posEntry.sentenceEn;

                // Example sentence TTS button
                Transform sentBtnTf = go.transform.Find("SentenceSpeakBtn");
                if (sentBtnTf != null)
                {
                    var sentBtn = sentBtnTf.GetComponent<Button>();
                    sentBtn.onClick.RemoveAllListeners();
                    // Only the Chinese sentence is spoken, not its pinyin or English lines.
                    string sentenceText = posEntry.sentenceCn;
                    sentBtn.onClick.AddListener(() => SpeakText(sentenceText));
                }
            }
        }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // Uses the press camera, which is null for overlay canvases; with no _cardRect set, clicks
        // never raise OnClose.
        if (_cardRect != null && !RectTransformUtility.RectangleContainsScreenPoint(
            _cardRect, eventData.position, eventData.pressEventCamera))
        {
            OnClose?.Invoke();
        }
    }

    private void SpeakText(string text)
    {
        // Does nothing for empty text or when GameManager or its Tts is not available.
        if (!string.IsNullOrEmpty(text) && GameManager.Instance != null
            && GameManager.Instance.Tts != null)
        {
            GameManager.Instance.Tts.Speak(text, null);
        }
    }

    private void FitTextWidth(TextMeshProUGUI tmp)
    {
        // Refreshes the mesh so preferredWidth measures the new text before the width is set.
        tmp.ForceMeshUpdate();
        tmp.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, tmp.preferredWidth);
    }

    private void PlayClip(AudioClip clip)
    {
        // Null clips are skipped; otherwise the clip goes to LocalAudioPlayer.Play with 1f.
        if (clip != null)
            LocalAudioPlayer.Play(clip, 1f);
    }
}
