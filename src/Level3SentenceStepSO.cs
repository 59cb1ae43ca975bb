/*
 * Asset for one level-3 fill-in step: a sentence template with ___ blanks, the answers in blank
 * order, a distractor pool, and an optional TTS speaker id. Two properties turn these into the
 * answer strings and the option pool.
 */
using UnityEngine;
using System.Collections.Generic;

[CreateAssetMenu(fileName = "Level3SentenceStep", menuName = "ChineseLearning/Level3 Sentence Step")]
public class Level3SentenceStepSO : ScriptableObject
{
    public int stepNumber;
    public string title;
    [TextArea(1, 3)]
    public string tooltip;
    public Sprite illustration;

    [Header("TTS Voice")]
    [Tooltip("火山引擎 TTS speaker id，朗读整句时使用；留空则用默认音色")]
    public string speaker;

    [Header("Sentence Template")]
    [Tooltip("Use ___ as placeholder for blanks. Example: I ___ Xiao Ming, he ___ tall.")]
    public string sentenceTemplate;

    [Header("Correct Answers (in order of appearance)")]
    public WordOption[] correctAnswers;

    [Header("Distractors (shared pool)")]
    public WordOption[] distractors;

    [Header("Feedback")]
    [TextArea(1, 3)]
    public string feedbackText;

    // The correct words in order
    public string[] CorrectAnswers
    {
        get
        {
            // Indexes follow blank order, so the i-th string fills the i-th ___.
            var answers = new string[correctAnswers.Length];
            for (int i = 0; i < correctAnswers.Length; i++)
                answers[i] = correctAnswers[i].character;
            return answers;
        }
    }

    // Pool: correct answers + distractors, deduplicated
    public WordOption[] AllOptions
    {
        get
        {
            // Deduplicates by character and keeps the first entry seen, so answers win over
            // distractors; null entries are skipped. Answers 是,高 with distractors 高,矮 give 是,高,矮.
            var seen = new HashSet<string>();
            var list = new List<WordOption>();
            foreach (var a in correctAnswers)
            {
                if (a != null && seen.Add(a.character)) list.Add(a);
            }
            foreach (var d in distractors)
            {
                if (d != null && seen.Add(d.character)) list.Add(d);
            }
            return list.ToArray();
        }
    }
}
