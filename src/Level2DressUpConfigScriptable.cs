/*
 * Serializable data for the level-2 dress-up screen. Tabs group categories of options, each
 * category with its own preview label, and a list of color options is shared. The asset also names
 * the voice for clue audio and holds clue pinyin and character pairs, a base sprite, the expected
 * key for each slot, and the feedback texts for right and wrong outfits.
 */
using UnityEngine;

[System.Serializable]
public class ClueDetailItem
{
    public string pinyin;
    public string character;
}

[System.Serializable]
public class DressUpCategory
{
    public string categoryKey; // e.g., "hair", "upper", "lower"
    public string previewPinyin;
    public string previewHanzi;
    public DressUpOption[] options;
}

[System.Serializable]
public class DressUpTab
{
    public string tabKey; // e.g., "hairstyle", "color"
    public string tabName; // e.g., "发型", "衣着颜色"
    public string pinyin;
    public DressUpCategory[] categories;
}

[CreateAssetMenu(fileName = "Level2DressUp", menuName = "ChineseLearning/Level2 DressUp Config")]
public class DressUpConfigSO : ScriptableObject
{
    [Header("Clue Speaker (TTS voice)")]
    public string clueSpeaker;

    [Header("Clue Detail Items")]
    public ClueDetailItem[] clueDetails;

    [Header("Aunt Lin Base")]
    public Sprite auntLinBase;

    [Header("Tabs")]
    public DressUpTab[] tabs;

    [Header("Preview Label")]
    public string previewPinyin;
    public string previewHanzi;

    [Header("Color Options (shared)")]
    public ColorOption[] colorOptions;

    [Header("Correct Answer")]
    public string correctHair = "long";
    public string correctHairColor = "black";
    public string correctUpper = "shirt";
    public string correctUpperColor = "blue";
    public string correctLower = "short-skirt";
    public string correctLowerColor = "red";

    [Header("Feedback Text")]
    public string correctText = "恭喜成功核对！完美的搭配！";
    public string wrongText = "衣物搭配不对哦，按照提示再想想！";
}
