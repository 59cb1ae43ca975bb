/*
 * Shows text in an assigned TextMeshPro label; Setup and ReplaceContent both overwrite it, and do
 * nothing when no label is assigned.
 */
using UnityEngine;
using TMPro;

public class ChatBubble : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI _dialogueText;

    public void Setup(string text)
    {
        if (_dialogueText != null)
        {
            _dialogueText.text = text;
        }
    }

    public void ReplaceContent(string newContent)
    {
        if (_dialogueText != null)
        {
            _dialogueText.text = newContent;
        }
    }
}
