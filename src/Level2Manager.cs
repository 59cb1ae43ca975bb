/*
 * Runs level 2 as a fixed sequence: a dialogue, then a dress-up puzzle, then completion. Start
 * wires the back button, hides the legacy prefab object and opens the dialogue. The dialogue
 * panel's choice event only advances lines, and its completion event unsubscribes both handlers
 * and starts the dress-up. A coroutine then polls the dress-up controller each frame. Once the
 * controller reports completion, the level waits 2.5 seconds, then shows the summary or, without
 * one, records the level and returns to the map.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class Level2Manager : MonoBehaviour
{
    // ===== Config =====
    [Header("Config")]
    [SerializeField] private DialogueSO _dialogue;

    // ===== Dialogue Panel =====
    [Header("Dialogue Panel")]
    [SerializeField] private DialoguePanel _dialoguePanel;

    // ===== Dress-Up =====
    [Header("Dress-Up")]
    [SerializeField] private DressUpController _dressUpController;

    // ===== Top Bar =====
    [Header("Top Bar")]
    [SerializeField] private TextMeshProUGUI _titleLabel;
    [SerializeField] private TextMeshProUGUI _bilingualTitleLabel;

    // ===== Info Panel =====
    [Header("Info Panel")]
    [SerializeField] private InfoPanel _infoPanel;

    // legacy prefab field, hidden on start
    [SerializeField] private GameObject _dialogueChoiceBtnPrefab;

    // ===== Back =====
    [Header("Back")]
    [SerializeField] private Button _backBtn;

    // ===== Summary =====
    [Header("Summary")]
    [SerializeField] private SummaryPanelView _summaryPanel;
    [SerializeField] private LevelSummarySO _summaryConfig;

    private enum Phase { Dialogue, DressUp, Complete }

    private Phase _phase;
    private int _dialogueStep;

    void Start()
    {
        _backBtn.onClick.AddListener(OnBack);

        // Hide legacy prefab if referenced
        if (_dialogueChoiceBtnPrefab != null)
            _dialogueChoiceBtnPrefab.SetActive(false);

        StartDialogue();
    }

    private void EnsureTimerStarted()
    {
    }

    // ========== Phase 1: Dialogue ==========
    private void StartDialogue()
    {
        _phase = Phase.Dialogue;
        _dialogueStep = 0;

        _dialoguePanel.gameObject.SetActive(true);

        // Handlers are attached only when the dialogue asset has at least one line. They are added
        // before StartDialogue so that events raised while it runs are caught.
        if (_dialogue != null && _dialogue.lines != null && _dialogue.lines.Length > 0)
        {
            // Listen for dialogue completion to transition to dress-up
            _dialoguePanel.OnChoice += HandleDialogueChoice;
            _dialoguePanel.OnComplete += HandleDialogueComplete;
            _dialoguePanel.StartDialogue(_dialogue.lines);
        }
    }

    private void HandleDialogueChoice(DialogueChoice choice, int step)
    {
        // No scoring in Level 2 — just advance
        EnsureTimerStarted();
        // Choice and step are ignored; every choice just moves the panel to its next line.
        _dialoguePanel.Advance();
    }

    private void HandleDialogueComplete()
    {
        // Unsubscribe
        _dialoguePanel.OnChoice -= HandleDialogueChoice;
        // Removing both handlers keeps them from firing again if the same panel runs another
        // dialogue later.
        _dialoguePanel.OnComplete -= HandleDialogueComplete;

        // Transition to dress-up phase
        StartDressUp();
    }

    // ========== Phase 2: Dress-Up ==========
    private void StartDressUp()
    {
        _phase = Phase.DressUp;

        // Hide dialogue
        _dialoguePanel.Hide();

        // Start the drag-and-dress-up puzzle
        _dressUpController.StartDressUp();

        // Wait for dress-up completion via monitoring DressUpController
        StartCoroutine(WaitForDressUpComplete());
    }

    private IEnumerator WaitForDressUpComplete()
    {
        // Checks IsComplete once per frame; the level stays in the dress-up phase until the
        // controller sets it.
        while (!_dressUpController.IsComplete)
        {
            yield return null;
        }

        CompleteLevel();
    }

    // ========== Complete ==========
    private void CompleteLevel()
    {
        _phase = Phase.Complete;

        StartCoroutine(CompleteLevelCoroutine());
    }

    private IEnumerator CompleteLevelCoroutine()
    {
        yield return new WaitForSeconds(2.5f);

        // The summary needs both its view and its config. If either is missing, level 2 is marked
        // complete here and the player goes straight to the map instead of level 3.
        if (_summaryPanel != null && _summaryConfig != null)
        {
            _summaryPanel.Setup(_summaryConfig);
            _summaryPanel.OnGoNext = OnSummaryGoNext;
            _summaryPanel.gameObject.SetActive(true);
        }
        else if (GameManager.Instance != null)
        {
            GameManager.Instance.Progress.CompleteLevel(2);
            GameManager.Instance.BackToMap();
        }
    }

    private void OnSummaryGoNext()
    {
        // Reached from the summary's go-next callback: records level 2 as done, then loads level
        // 3; does nothing without a GameManager.
        if (GameManager.Instance != null)
        {
            GameManager.Instance.Progress.CompleteLevel(2);
            GameManager.Instance.GoToLevel(3);
        }
    }

    private void OnBack()
    {
        // Leaves for the map without recording any progress for this level.
        GameManager.Instance.BackToMap();
    }
}
