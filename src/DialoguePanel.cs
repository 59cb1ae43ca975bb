using System;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Runs a sequence of dialogue lines through its DialogueLineView: a line with choices waits for
/// the learner's choice, keeps the chosen reply on screen and raises OnChoice (to which the level
/// answers Advance) when the learner clicks the panel; a line without choices moves on at that
/// click, and advancing past the last line raises OnComplete.
/// </summary>
public class DialoguePanel : MonoBehaviour, IPointerClickHandler
{
    [SerializeField] private DialogueLineView _lineView;

    /// <summary>The chosen choice and the index of the line it belongs to.</summary>
    public event Action<DialogueChoice, int> OnChoice;
    public event Action OnComplete;

    private DialogueLine[] _lines;
    private int _index;
    private DialogueChoice _chosen;

    private void Awake()
    {
        if (_lineView != null)
            _lineView.OnChoiceSelected += choice => _chosen = choice;
    }

    public void StartDialogue(DialogueLine[] lines)
    {
        gameObject.SetActive(true);
        _lines = lines;
        _index = -1;
        _chosen = null;
        Advance();
    }

    public void Advance()
    {
        if (_lines == null) return;
        _index++;
        if (_index >= _lines.Length)
        {
            // Cleared first, so a click or Advance after the end does nothing and OnComplete fires once.
            _lines = null;
            OnComplete?.Invoke();
            return;
        }
        _lineView.Setup(_lines[_index]);
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (_lines == null) return;
        var choices = _lines[_index].choices;
        if (_chosen != null)
        {
            var chosen = _chosen;
            _chosen = null;
            OnChoice?.Invoke(chosen, _index);
        }
        else if (choices == null || choices.Length == 0)
            Advance();
    }
}
