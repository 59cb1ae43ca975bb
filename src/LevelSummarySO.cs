/*
 * A per-level asset listing the word and sentence cards and the side-speaker lines for the summary
 * panel.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "LevelSummary", menuName = "ChineseLearning/Level Summary")]
public class LevelSummarySO : ScriptableObject
{
    [Header("Word Cards")]
    public WordCardData[] wordCards;

    [Header("Sentence Cards")]
    public SentenceCardData[] sentenceCards;

    [Header("Side Speaker")]
    [TextArea(2, 4)]
    public string sideSpeakerText = "恭喜你学会了这些单词和句子！";
    [TextArea(2, 4)]
    public string sideSpeakerTextEn = "Congratulations! You've learned these words and sentences!";
}
