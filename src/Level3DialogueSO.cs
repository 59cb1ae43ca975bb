/*
 * Asset holding level-3 dialogue: greeting lines, a sequence for a passed challenge, and a single
 * line for a failed one.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "Level3Dialogue", menuName = "ChineseLearning/Level3 Dialogue")]
public class Level3DialogueSO : ScriptableObject
{
    [Header("Greeting Phase (3 steps)")]
    public DialogueLine[] greetingLines;

    [Header("Resolution - Challenge Passed")]
    public DialogueLine[] successLines;

    [Header("Resolution - Challenge Failed")]
    public DialogueLine failLine;
}
