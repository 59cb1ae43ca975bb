/*
 * Builds a grid of vocabulary cards with one prefab instance per entry, each wired to open the
 * detail panel with its entry. The detail panel starts hidden and hides itself again through its
 * OnClose event. The back button returns to the map.
 */
using UnityEngine;
using UnityEngine.UI;

public class VocabReviewScene : MonoBehaviour
{
    [Header("Config")]
    [SerializeField] private VocabularySO _vocabulary;

    [Header("Grid")]
    [SerializeField] private Transform _cardContainer;
    [SerializeField] private GameObject _cardPrefab;

    [Header("Detail")]
    [SerializeField] private VocabCardDetail _detailPanel;

    [Header("Top Bar")]
    [SerializeField] private Button _backBtn;

    private void Start()
    {
        if (_backBtn != null)
            _backBtn.onClick.AddListener(OnBack);

        if (_detailPanel != null)
        {
            _detailPanel.gameObject.SetActive(false);
            _detailPanel.OnClose += () => _detailPanel.gameObject.SetActive(false);
        }

        if (_vocabulary != null && _vocabulary.entries != null)
        {
            foreach (var entry in _vocabulary.entries)
            {
                var go = Instantiate(_cardPrefab, _cardContainer);
                // Activated explicitly so the cards show even when the prefab template is kept
                // inactive.
                go.SetActive(true);
                var card = go.GetComponent<VocabCard>();
                // An instance without a VocabCard component stays visible but has no data and does
                // nothing when clicked.
                if (card != null)
                    card.Setup(entry, OnCardClicked);
            }
        }
    }

    private void OnCardClicked(VocabEntry entry)
    {
        if (_detailPanel != null)
            _detailPanel.Show(entry);
    }

    private void OnBack()
    {
        GameManager.Instance?.BackToMap();
    }
}
