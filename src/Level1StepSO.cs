/*
 * Asset describing one level-1 step: title, tooltip, illustration, the word blocks in correct
 * order, distractor blocks and feedback text, with two computed views over those arrays.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "Level1Step", menuName = "ChineseLearning/Level1 Step")]
public class Level1StepSO : ScriptableObject
{
    public int stepNumber;
    public string title;
    [TextArea(1, 3)]
    public string tooltip;
    public Sprite illustration;

    [Header("Correct Sequence")]
    public WordOption[] correctSequence;

    [Header("Distractor Options")]
    public WordOption[] distractors;

    [Header("Feedback")]
    [TextArea(1, 3)]
    public string feedbackText;

    // Convenience property to get all option blocks (correct + distractors)
    public WordOption[] AllOptions
    {
        get
        {
            // Correct blocks come first, then distractors, each in array order; 3 correct and 2
            // distractors give 5 elements whose first 3 are the answer. A null array throws here.
            var all = new WordOption[correctSequence.Length + distractors.Length];
            System.Array.Copy(correctSequence, 0, all, 0, correctSequence.Length);
            System.Array.Copy(distractors, 0, all, correctSequence.Length, distractors.Length);
            return all;
        }
    }

    // The correct order of characters
    public string[] CorrectCharacters
    {
        get
        {
            var chars = new string[correctSequence.Length];
            for (int i = 0; i < correctSequence.Length; i++)
                chars[i] = correctSequence[i].character;
            return chars;
        }
    }
}
