/*
 * Serializable word record holding Chinese text, pinyin and English.
 */
using System;

[Serializable]
public class WordCardData
{
    public string text;
    public string pinyin;
    public string english;
}
