/*
 * Runs a multi-step sentence-building level. Start wires the back button and the SentenceBuilder
 * callbacks, then calls SetupStep(0). SetupStep loads the step's data from _config into the
 * builder and toggles each progress marker. The builder's OnNext callback advances through
 * OnNextStep. Running past the last step goes to OnLevelComplete, which either opens the summary
 * panel or records level 1 and returns to the map. A coroutine started alongside waits one frame,
 * then shows a one-time highlight on the first active word's expand button, and clicking that
 * button dismisses it.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class Level1Manager : MonoBehaviour
{
    [Header("Config")]
    [SerializeField] private Level1ConfigSO _config;

    [Header("Summary")]
    [SerializeField] private SummaryPanelView _summaryPanel;
    [SerializeField] private LevelSummarySO _summaryConfig;

    [Header("Sentence Builder")]
    [SerializeField] private SentenceBuilder _sentenceBuilder;

    [Header("Progress")]
    [SerializeField] private GameObject[] _stepParents;

    [Header("Navigation")]
    [SerializeField] private Button _backButton;

    private int _currentStep;
    private bool _isCorrect;
    private bool _isComplete;
    /// <summary>
    /// Set only while the beginner highlight is showing; OnGuideExpandClicked clears it, so later
    /// clicks on the same button do nothing.
    /// </summary>
    private HighlightGuide _guide;

    private void Start()
    {
        _backButton.onClick.AddListener(OnBack);

        if (_sentenceBuilder != null)
        {
            _sentenceBuilder.OnCorrect = OnSentenceCorrect;
            _sentenceBuilder.OnNext = OnNextStep;
            // OnFirstInteraction removes itself on the first verify result, so this subscription
            // lasts for one verification only.
            _sentenceBuilder.OnVerifyResult += OnFirstInteraction;
        }

        SetupStep(0);
        StartCoroutine(ShowBeginnerGuide());
    }

    private IEnumerator ShowBeginnerGuide()
    {
        // 等一帧确保 UI 已初始化
        yield return null;

        // The search for the guide happens after the one-frame wait; the GetComponentInChildren
        // call with true also finds a guide on an inactive object under the named canvas.
        _guide = FindObjectOfType<HighlightGuide>();
        if (_guide == null)
        {
            // 尝试通过名字找
            var canvas = GameObject.Find("GuideCanvas");
            if (canvas != null)
                _guide = canvas.GetComponentInChildren<HighlightGuide>(true);
        }

        if (_guide == null) yield break;

        // Each lookup that comes back null ends the coroutine quietly, so a scene without the
        // guide or the word bank simply shows no highlight.
        var wordBank = _sentenceBuilder?.transform.Find("WordBankContainer");
        if (wordBank == null) yield break;

        // 找到第一个激活的字块容器
        Transform firstWord = null;
        for (int i = 0; i < wordBank.childCount; i++)
        {
            var child = wordBank.GetChild(i);
            // activeSelf checks only the child's own flag, so the first child switched on counts
            // even if a parent is off.
            if (child.gameObject.activeSelf)
            {
                firstWord = child;
                break;
            }
        }

        if (firstWord == null) yield break;

        var expandBtn = firstWord.Find("TopExpandButton");
        if (expandBtn == null) yield break;

        // 只高亮 Image 底图（排除文本）
        var btnImage = expandBtn.Find("Image");
        // The `as` cast gives null if the found Transform is not a RectTransform.
        var target = btnImage != null ? btnImage as RectTransform : expandBtn as RectTransform;
        _guide.SetTarget(target, 8f, 8f);
        _guide.AlignTextBelowTarget(expandBtn as RectTransform, 8f);
        // An empty callback is set, so dismissing does nothing beyond hiding the guide.
        _guide.SetDismissCallback(() => { });
        _guide.Show(0.3f);

        var btn = expandBtn.GetComponent<Button>();
        if (btn != null)
            btn.onClick.AddListener(OnGuideExpandClicked);
    }

    private void OnGuideExpandClicked()
    {
        if (_guide != null)
        {
            _guide.Dismiss();
            _guide = null;
        }
    }

    private void OnFirstInteraction(bool correct, string[] selected, string[] expected)
    {
        _sentenceBuilder.OnVerifyResult -= OnFirstInteraction;
    }

    private void SetupStep(int stepIndex)
    {
        // An index past the last step finishes the level instead of loading data, so OnNextStep
        // and SetupStep both reach completion the same way.
        if (stepIndex >= _config.steps.Length)
        {
            OnLevelComplete();
            return;
        }

        _currentStep = stepIndex;
        _isCorrect = false;

        var step = _config.steps[stepIndex];

        for (int i = 0; i < _stepParents.Length; i++)
        {
            var subSeq = _stepParents[i].transform.Find("SubSequence");
            var current = _stepParents[i].transform.Find("Current");

            // Markers before and after the current step get the same state (SubSequence on,
            // Current off); only the current one differs. With three markers and stepIndex 1, just
            // marker 1 shows Current.
            if (i < stepIndex)
            {
                subSeq?.gameObject.SetActive(true);
                current?.gameObject.SetActive(false);
            }
            else if (i == stepIndex)
            {
                subSeq?.gameObject.SetActive(false);
                current?.gameObject.SetActive(true);
            }
            else
            {
                subSeq?.gameObject.SetActive(true);
                current?.gameObject.SetActive(false);
            }
        }

        if (_sentenceBuilder != null)
        {
            _sentenceBuilder.Setup(
                step.title,
                step.illustration,
                step.correctSequence,
                step.AllOptions,
                step.feedbackText
            );
        }
    }

    private void OnSentenceCorrect()
    {
        // The first correct result sets the flag; repeats, or results after completion, are
        // ignored.
        if (_isCorrect || _isComplete) return;
        _isCorrect = true;
    }

    private void OnNextStep()
    {
        int next = _currentStep + 1;
        if (next < _config.steps.Length)
        {
            SetupStep(next);
        }
        else
        {
            OnLevelComplete();
        }
    }

    private void OnBack()
    {
        if (GameManager.Instance != null)
            GameManager.Instance.BackToMap();
    }

    private void OnLevelComplete()
    {
        _isComplete = true;

        // The summary path defers CompleteLevel until the player presses go-next. Without a panel
        // or config, the level is recorded and the player returns to the map at once.
        if (_summaryPanel != null && _summaryConfig != null)
        {
            _summaryPanel.Setup(_summaryConfig);
            _summaryPanel.OnGoNext = OnSummaryGoNext;
            _summaryPanel.gameObject.SetActive(true);
        }
        else
        {
            if (GameManager.Instance != null)
            {
                GameManager.Instance.Progress.CompleteLevel(1);
                GameManager.Instance.BackToMap();
            }
        }
    }

    private void OnSummaryGoNext()
    {
        // Records level 1 as done before loading level 2, so progress is saved before the scene
        // changes.
        if (GameManager.Instance != null)
        {
            GameManager.Instance.Progress.CompleteLevel(1);
            GameManager.Instance.GoToLevel(2);
        }
        else
        {
            Debug.LogError("[Level1Manager] GameManager.Instance is null!");
        }
    }
}
