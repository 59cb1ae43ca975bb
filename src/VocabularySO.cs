/*
 * Vocabulary data assets. Each entry has a word, one or more pinyin readings with audio, and
 * example sentences grouped by part of speech. WordOption is a separate selectable character with
 * hint-panel text and audio.
 */
using System;
using UnityEngine;

[CreateAssetMenu(fileName = "Vocabulary", menuName = "ChineseLearning/Vocabulary")]
public class VocabularySO : ScriptableObject
{
    public VocabEntry[] entries;
}

[Serializable]
public class VocabEntry
{
    public string word;

    [Header("Pinyin")]
    public PinyinEntry[] pinyins;

    [Header("Parts of Speech")]
    public VocabPosEntry[] posEntries;
}

[Serializable]
public class PinyinEntry
{
    public string text;
    public AudioClip audio;
}

[Serializable]
public class VocabPosEntry
{
    public string word;
    public string wordPinyin;
    public string partOfSpeech;
    public string sentencePinyin;
    public string sentenceCn;
    public string sentenceEn;
}

[Serializable]
public class WordOption
{
    public string character;
    public string pinyin;

    [Header("Hint Panel")]
    public string title;
    public string engWord;
    public string engSentence;
    public string chiSentence;

    [Header("Audio")]
    public AudioClip audio;

    /// <summary>
    /// Only the character and pinyin are set here; the hint fields and audio stay null until
    /// assigned.
    /// </summary>
    public WordOption(string character, string pinyin)
    {
        this.character = character;
        this.pinyin = pinyin;
    }
}
