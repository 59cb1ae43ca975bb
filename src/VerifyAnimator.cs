/*
 * Base class for components on the same GameObject as a SentenceBuilder. Because it subscribes to
 * OnVerifyResult, the builder stops completing checks itself, and its flow waits until
 * CompleteVerify is called.
 */
using UnityEngine;

public abstract class VerifyAnimator : MonoBehaviour
{
    protected SentenceBuilder _sentenceBuilder;

    protected virtual void Awake()
    {
        _sentenceBuilder = GetComponent<SentenceBuilder>();
        if (_sentenceBuilder != null)
        {
            _sentenceBuilder.OnVerifyResult += OnVerifyResult;
        }
    }

    protected virtual void OnDestroy()
    {
        if (_sentenceBuilder != null)
        {
            _sentenceBuilder.OnVerifyResult -= OnVerifyResult;
        }
    }

    private void OnVerifyResult(bool isCorrect, string[] selected, string[] correctChars)
    {
        Play(isCorrect, selected, correctChars);
    }

    protected abstract void Play(bool isCorrect, string[] selected, string[] correctChars);
}
