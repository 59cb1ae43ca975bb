/*
 * Editor-created asset holding an ordered dialogue and a free-text onComplete string. Each line
 * carries the speaker's name, sprite and flip flag, Chinese and English text with pinyin, and
 * optional choices. The asset only stores data.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "DialogueData", menuName = "ChineseLearning/Dialogue Data")]
public class DialogueSO : ScriptableObject
{
    [Header("Dialogue Sequence")]
    public DialogueLine[] lines;

    [Header("Events")]
    public string onComplete; // Optional post-dialogue action
}

[System.Serializable]
public class DialogueLine
{
    [Header("Speaker")]
    public string speakerName;
    public string speakerNameEn;
    public Sprite speakerSprite;
    public bool flipSpeaker;
    public string speaker;

    [Header("Dialogue Text")]
    [TextArea(2, 4)]
    public string dialogueText;
    [TextArea(2, 4)]
    public string dialogueTextEn;
    public string pinyin;

    [Header("Choice Buttons")]
    public DialogueChoice[] choices;
}

[System.Serializable]
public class DialogueChoice
{
    public string choiceText;
    public string choiceTextEn;
    public string choicePinyin;
    [TextArea(2, 4)]
    public string optionContent;
}
