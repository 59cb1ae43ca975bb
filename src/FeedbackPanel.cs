/*
 * Shows a single-message feedback panel with a confirm button. Start wires the button and hides
 * the panel; Show activates it with fresh text and colour, an enabled button and a hidden
 * indicator. Confirming shows the indicator, locks the button, waits _indicatorDelay seconds,
 * hides the panel and then raises OnConfirm.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class FeedbackPanel : MonoBehaviour
{
    [Header("UI References")]
    [SerializeField] private GameObject _panel;
    [SerializeField] private TextMeshProUGUI _feedbackText;
    [SerializeField] private Button _confirmButton;
    [SerializeField] private GameObject _choiceIndicator;

    [Header("Settings")]
    [SerializeField] private float _indicatorDelay = 0.5f;

    public event Action OnConfirm;

    public bool IsActive => _panel != null && _panel.activeSelf;

    private void Start()
    {
        if (_confirmButton != null)
        {
            _confirmButton.onClick.AddListener(HandleConfirm);
        }
        // The panel starts hidden; Show activates it again.
        Hide();
    }

    public void Show(string message, Color? textColor = null)
    {
        if (_panel == null) return;

        _panel.SetActive(true);

        if (_confirmButton != null)
        {
            _confirmButton.interactable = true;
        }

        if (_choiceIndicator != null)
        {
            _choiceIndicator.SetActive(false);
        }

        if (_feedbackText != null)
        {
            _feedbackText.text = message;
            // Without a colour argument, the text is red.
            _feedbackText.color = textColor ?? Color.red;
        }
    }

    public void Hide()
    {
        if (_panel != null)
        {
            _panel.SetActive(false);
        }
    }

    private void HandleConfirm()
    {
        StartCoroutine(HandleConfirmCoroutine());
    }

    private IEnumerator HandleConfirmCoroutine()
    {
        if (_choiceIndicator != null)
        {
            _choiceIndicator.SetActive(true);
        }

        if (_confirmButton != null)
        {
            // Disabled so that repeated clicks during the delay cannot queue more coroutines or
            // events.
            _confirmButton.interactable = false;
        }

        yield return new WaitForSeconds(_indicatorDelay);
        // Hiding before raising OnConfirm lets a handler call Show again and leave the panel
        // visible.
        Hide();
        OnConfirm?.Invoke();
    }
}
