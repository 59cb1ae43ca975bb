/*
 * Data for the level-3 challenge: selectable character blocks with pinyin, the block sequences a
 * player may build, and sprites for the scene's characters and interface. It also holds the
 * described appearance in Chinese, English and pinyin, plus the feedback and status strings shown
 * during the sentence and recording phases.
 */
using UnityEngine;

[System.Serializable]
public class WordBlockOption
{
    public string character;
    public string pinyin;
}

[CreateAssetMenu(fileName = "Level3Config", menuName = "ChineseLearning/Level3 Config")]
public class Level3ConfigSO : ScriptableObject
{
    [Header("Word Blocks for Challenge")]
    public WordBlockOption[] wordBlocks;

    [Header("Accepted Word Block Sequences (pipe-separated)")]
    [TextArea(2, 6)]
    public string[] acceptedSequences;

    [Header("Sprites")]
    public Sprite backgroundSprite;
    public Sprite npc1Sprite;
    public Sprite npc2Sprite;
    public Sprite npc3Sprite;
    public Sprite npc4Sprite;
    public Sprite grandpaXuSprite;
    public Sprite littleBoySprite;
    public Sprite auntLinPortrait;
    public Sprite topOrnament;
    public Sprite bottomOrnament;
    public Sprite bookIcon;
    public Sprite homeIcon;
    public Sprite ellipsisBubble;
    public Sprite exclamationBubble;
    public Sprite bubbleClickSprite;
    public Sprite returnIcon;
    public Sprite messageIcon;

    [Header("Recorder Challenge")]
    [TextArea(2, 4)]
    public string grandpaDescription = "她今天穿蓝色的衬衫和红色的短裙。对了，她的头发又长又黑。";
    [TextArea(2, 4)]
    public string grandpaDescriptionEn = "She is wearing a blue shirt and a red short skirt today. Oh, and her hair is long and black.";
    public string grandpaDescriptionPinyin = "tā jīn tiān chuān lán sè de chèn shān hé hóng sè de duǎn qún. duì le, tā de tóu fa yòu cháng yòu hēi.";

    [Header("Feedback")]
    public string correctSentenceText = "太棒了！";
    public string wrongSentenceText = "再想想！";
    public string challengePassText = "通过并提交";
    public string challengeFailText = "普通提交";
    public string recordingHintText = "点击录音按钮，描述林阿姨的样子";
    public string evaluatingText = "老师正在评估中...";
}
