/*
 * A clickable map node for one level. LevelSelectionManager calls Setup with the id and the unlock
 * and completion flags, and UpdateVisual picks which markers show and whether clicks are accepted.
 * An accepted click reports LevelId back to the manager, and a locked one shows a floating
 * message. Until Setup runs, clicks are ignored.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class LevelNode : MonoBehaviour, IPointerClickHandler
{
    // ────────────────────────────────
    // Inspector references
    // ────────────────────────────────
    [SerializeField] private int _levelId;
    [SerializeField] private GameObject _completeObj;
    [SerializeField] private GameObject _arrowObj;
    [SerializeField] private GameObject _numberObj;

    // ────────────────────────────────
    // Runtime
    // ────────────────────────────────
    private LevelSelectionManager _manager;
    private bool _interactable;

    /// <summary>
    /// With a stored id outside 1..5, the id comes from the object name: "NodeTrophy" gives 5 and
    /// "Node3" gives 3. A name whose suffix fails to parse leaves fromName at 0, so the stored
    /// value is returned unchanged.
    /// </summary>
    public int LevelId
    {
        get
        {
            // If Inspector wasn't populated, fall back to name-based resolution.
            if (_levelId <= 0 || _levelId > 5)
            {
                string nodeName = gameObject.name;
                if (nodeName == "NodeTrophy") return 5;
                if (nodeName.StartsWith("Node"))
                {
                    int.TryParse(nodeName.Substring(4), out int fromName);
                    if (fromName >= 1 && fromName <= 5) return fromName;
                }
            }
            return _levelId;
        }
    }
    public bool IsUnlocked { get; private set; }
    public bool IsCompleted { get; private set; }

    // ────────────────────────────────
    // Setup called by LevelSelectionManager
    // ────────────────────────────────
    public void Setup(int levelId, bool unlocked, bool completed, LevelSelectionManager manager)
    {
        _levelId = levelId;
        _manager = manager;
        IsUnlocked = unlocked;
        IsCompleted = completed;
        UpdateVisual();
    }

    // ────────────────────────────────
    // Visual state
    // ────────────────────────────────
    private void UpdateVisual()
    {
        // Completed takes priority over unlocked: completed shows only the completion marker,
        // unlocked shows the arrow and number, and locked shows only the number.
        if (IsCompleted)
        {
            if (_completeObj != null) _completeObj.SetActive(true);
            if (_arrowObj != null) _arrowObj.SetActive(false);
            if (_numberObj != null) _numberObj.SetActive(false);
        }
        else if (IsUnlocked)
        {
            if (_completeObj != null) _completeObj.SetActive(false);
            if (_arrowObj != null) _arrowObj.SetActive(true);
            if (_numberObj != null) _numberObj.SetActive(true);
        }
        else
        {
            if (_completeObj != null) _completeObj.SetActive(false);
            if (_arrowObj != null) _arrowObj.SetActive(false);
            if (_numberObj != null) _numberObj.SetActive(true);
        }

        // Clickability follows only the unlock flag, not completion, so a completed node that is
        // also unlocked can still be opened.
        _interactable = IsUnlocked;
    }

    // ────────────────────────────────
    // Click handler
    // ────────────────────────────────
    public void OnPointerClick(PointerEventData eventData)
    {
        // _manager is only set by Setup, so clicks before setup do nothing.
        if (_manager == null) return;

        if (_interactable)
        {
            _manager.OnNodeClicked(LevelId);
        }
        else
        {
            FloatingText.Show("Locked. Complete the prerequisite level(s) first.",
                transform as RectTransform, Color.black, 28f);
        }
    }
}
