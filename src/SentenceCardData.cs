/*
 * Serializable sentence record holding Chinese text, pinyin and English.
 */
using System;

[Serializable]
public class SentenceCardData
{
    public string text;
    public string pinyin;
    public string english;
}
