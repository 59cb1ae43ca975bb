/*
 * Fills a level summary screen from a LevelSummarySO: first the side speaker text, then one card
 * per word entry and one per sentence entry, each sized to fit its text. The Go Next button only
 * forwards its click to OnGoNext, so the owner decides what comes next.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;

public class SummaryPanelView : MonoBehaviour
{
    [Header("Side Speaker")]
    [SerializeField] private TextMeshProUGUI _sideSpeakerText;

    [Header("Word Cards")]
    [SerializeField] private Transform _wordCardContainer;
    [SerializeField] private GameObject _wordCardPrefab;
    [Header("Card Width")]
    [SerializeField] private float _cardPadding = 32f;

    [Header("Sentence Cards")]
    [SerializeField] private Transform _sentenceCardContainer;
    [SerializeField] private GameObject _sentenceCardPrefab;

    [Header("Go Next")]
    [SerializeField] private Button _goNextBtn;

    public Action OnGoNext { get; set; }

    private void Awake()
    {
        if (_goNextBtn != null)
            _goNextBtn.onClick.AddListener(OnGoNextClicked);
    }

    private void OnGoNextClicked()
    {
        OnGoNext?.Invoke();
    }

    public void Setup(LevelSummarySO config)
    {
        if (_sideSpeakerText != null)
            _sideSpeakerText.text = config.sideSpeakerTextEn;

        PopulateWordCards(config.wordCards);
        PopulateSentenceCards(config.sentenceCards);
    }

    private void PopulateWordCards(WordCardData[] cards)
    {
        // A missing container, prefab or array leaves the existing cards in place.
        if (_wordCardContainer == null || _wordCardPrefab == null || cards == null) return;

        // Destroy is deferred to the end of the frame, so the old cards stay in the container for
        // now while the new ones are added after them.
        foreach (Transform child in _wordCardContainer)
            Destroy(child.gameObject);

        foreach (WordCardData data in cards)
        {
            GameObject obj = Instantiate(_wordCardPrefab, _wordCardContainer);
            obj.SetActive(true);
            SetCardText(obj, data.text);
        }
    }

    private void PopulateSentenceCards(SentenceCardData[] cards)
    {
        if (_sentenceCardContainer == null || _sentenceCardPrefab == null || cards == null) return;

        foreach (Transform child in _sentenceCardContainer)
            Destroy(child.gameObject);

        foreach (SentenceCardData data in cards)
        {
            GameObject obj = Instantiate(_sentenceCardPrefab, _sentenceCardContainer);
            obj.SetActive(true);
            SetCardText(obj, data.text);
        }
    }

    private void SetCardText(GameObject obj, string text)
    {
        TextMeshProUGUI tmp = obj.GetComponentInChildren<TextMeshProUGUI>();
        if (tmp == null)
        {
            Debug.LogWarning("[SummaryPanelView] SetCardText: no TextMeshProUGUI found on " + obj.name);
            return;
        }
        tmp.text = text;
        // Forces the mesh to rebuild now, so preferredWidth reflects the new text rather than the
        // text from before the change.
        tmp.ForceMeshUpdate();

        RectTransform rect = obj.GetComponent<RectTransform>();
        if (rect != null)
        {
            // Example: text 100 wide plus the default padding of 32 makes the card 132 wide.
            float preferredWidth = tmp.preferredWidth + _cardPadding;
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, preferredWidth);
        }
    }
}
