/*
 * A ScriptableObject asset holding level 4 content: fork-road selection buttons, NPCs for the
 * square scene, word and sentence cards for the summary, sprites, and paired Chinese and English
 * texts. Two small serializable records define the button and NPC entries.
 */
using System;
using UnityEngine;

[CreateAssetMenu(fileName = "Level4Config", menuName = "ChineseLearning/Level4 Config")]
public class Level4ConfigSO : ScriptableObject
{
    [Header("Fork Road - Selection Buttons")]
    public MapSelectionBtnData[] selectionBtns;

    [Header("Square - NPCs")]
    public Level4NPCData[] npcs;

    public WordCardData[] wordCards;
    public SentenceCardData[] sentenceCards;

    [Header("Sprites")]
    public Sprite bookIcon;
    public Sprite ellipsisBubble;
    public Sprite bubbleClickSprite;

    [Header("Banner")]
    [TextArea(2, 4)]
    public string bannerText = "第四关：找到林阿姨";
    [TextArea(2, 4)]
    public string bannerTextEn = "Level4: Find Aunt Lin";

    [Header("Fork Road - Floating Panel")]
    [TextArea(2, 4)]
    public string floatingPanelText = "林阿姨不在医院，去广场看看吧！";
    [TextArea(2, 4)]
    public string floatingPanelPinyin = "Lín āyí bú zài yīyuàn, qù guǎngchǎng kànkan ba!";

    [Header("Square - UI")]
    [TextArea(2, 4)]
    public string titleText = "找到林阿姨";
    [TextArea(2, 4)]
    public string titleTextEn = "Find Aunt Lin";

    [Header("Summary Panel")]
    [TextArea(2, 4)]
    public string sideSpeakerText = "恭喜你学会了这些单词和句子！";
    [TextArea(2, 4)]
    public string sideSpeakerTextEn = "Congratulations! You've learned these words and sentences!";
}

[Serializable]
public class MapSelectionBtnData
{
    public string pinyin;
    public string chinese;
    public string english;
    public Sprite icon;
}

[Serializable]
public class Level4NPCData
{
    public string npcId;
    public string npcName;
    public Sprite npcSprite;
    /// <summary>
    /// Per-NPC flag that the asset author sets by hand; nothing here requires exactly one NPC to
    /// have it.
    /// </summary>
    public bool isCorrect;
    [Header("Dialogue")]
    public DialogueLine[] dialogueLines;
}
