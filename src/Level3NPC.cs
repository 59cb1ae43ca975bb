/*
 * Drives one clickable NPC in a Unity UI. A Setup overload wires Buttons on the NPC root and on an
 * optional BubbleClick child so that any click reports the NPC id through the caller's callback.
 * It also starts the speech bubble hidden and shows or hides the click prompt. No click reports
 * anything until a Setup overload has run. ShowBubble hides other NPC bubbles under the same
 * parent, fills in the text, brings this NPC to the front, shifts the bubble sideways onto the
 * screen and schedules HideBubble, which restores the prompt.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using System;

public class Level3NPC : MonoBehaviour
{
    [Header("Inspector Config")]
    [SerializeField] private string _npcId;
    /// <summary>
    /// Keeps the BubbleClick prompt visible even when there is no Chinese bubble text.
    /// </summary>
    [SerializeField] private bool _isKeyNpc;
    /// <summary>
    /// Only an empty or null value here counts as "no bubble text", both at setup and in
    /// HideBubble.
    /// </summary>
    [SerializeField] private string _bubbleTextZh;
    [SerializeField] private string _bubbleTextPinyin;
    [SerializeField] private string _bubbleTextEn;

    [Header("Child References")]
    [SerializeField] private Sprite _npcImage;
    [SerializeField] private Sprite _bubbleClickSpecialSprite;
    [SerializeField] private Image _bubbleImage;
    [SerializeField] private TextMeshProUGUI _bubbleTextChar;
    [SerializeField] private TextMeshProUGUI _bubbleTextEngRef;
    [SerializeField] private GameObject _bubbleClick;

    private Action<string> _onClick;
    private Level3ConfigSO _config;

    public string NpcId => _npcId;
    public bool IsKeyNpc => _isKeyNpc;

    private void OnEnable()
    {
        // Ensure ray casting is enabled on the Image component for UI interaction
        var img = GetComponent<Image>();
        if (img != null)
        {
            img.raycastTarget = true;
        }
    }

    // Config-based setup
    public void Setup(Level3ConfigSO config, Action<string> onClick)
    {
        _onClick = onClick;
        _config = config;
        // Must run before SetupCommon, which reads the root Button without a null check;
        // EnsureReferences adds that Button when it is missing.
        EnsureReferences();
        SetupCommon(config?.ellipsisBubble, config?.bubbleClickSprite, onClick);
    }

    // Sprite-based setup
    public void Setup(Sprite ellipsisBubble, Sprite bubbleClickSprite, Sprite npcSprite, Action<string> onClick)
    {
        _onClick = onClick;
        _config = null;
        EnsureReferences();

        // Cannot be null here, because EnsureReferences adds an Image when the root has none.
        var img = GetComponent<Image>();
        if (npcSprite != null)
        {
            img.sprite = npcSprite;
        }

        SetupCommon(ellipsisBubble, bubbleClickSprite, onClick);
    }

    /// <summary>
    /// Fills in references the Inspector left empty by child names. The text children are only
    /// searched when the bubble Image was unassigned, so an assigned Image with unassigned texts
    /// leaves the texts null.
    /// </summary>
    private void EnsureReferences()
    {
        if (_bubbleImage == null)
        {
            Transform bubbleTransform = transform.Find("Bubble");
            if (bubbleTransform != null)
            {
                _bubbleImage = bubbleTransform.GetComponent<Image>();
                Transform tChar = bubbleTransform.Find("BubbleTextChar");
                if (tChar != null) _bubbleTextChar = tChar.GetComponent<TextMeshProUGUI>();
                Transform tEng = bubbleTransform.Find("BubbleTextEng");
                if (tEng != null) _bubbleTextEngRef = tEng.GetComponent<TextMeshProUGUI>();
            }
        }

        if (_bubbleClick == null)
        {
            Transform bubbleClickTransform = transform.Find("BubbleClick");
            if (bubbleClickTransform != null)
            {
                _bubbleClick = bubbleClickTransform.gameObject;
            }
        }

        var img = GetComponent<Image>();
        if (img == null) img = gameObject.AddComponent<Image>();
        // The Button only receives pointer clicks if its Image is a raycast target.
        img.raycastTarget = true;
        img.preserveAspect = true;

        if (GetComponent<Button>() == null)
        {
            gameObject.AddComponent<Button>();
        }
    }

    private void SetupCommon(Sprite ellipsisBubble, Sprite bubbleClickSprite, Action<string> onClick)
    {
        bool hasBubbleText = !string.IsNullOrEmpty(_bubbleTextZh);

        if (_bubbleImage != null)
        {
            // The bubble always starts hidden. The ellipsis sprite replaces the current one only
            // when there is text and a sprite was given.
            _bubbleImage.gameObject.SetActive(false);
            if (hasBubbleText && ellipsisBubble != null)
            {
                _bubbleImage.sprite = ellipsisBubble;
            }
        }

        if (_bubbleClick != null)
        {
            // For example, a key NPC with empty text still shows the prompt, while a plain NPC
            // with empty text hides it.
            _bubbleClick.SetActive(hasBubbleText || _isKeyNpc);
            var clickImg = _bubbleClick.GetComponent<Image>();
            if (clickImg != null)
            {
                // A per-NPC special sprite overrides the shared one. SetNativeSize then resizes
                // the prompt to that sprite's pixel size.
                var clickSprite = _bubbleClickSpecialSprite != null ? _bubbleClickSpecialSprite : bubbleClickSprite;
                clickImg.sprite = clickSprite;
                clickImg.SetNativeSize();
            }
        }

        // Setup root button to report the click
        var btn = GetComponent<Button>();
        // Clearing first keeps repeated Setup calls from stacking listeners and reporting one
        // click several times.
        btn.onClick.RemoveAllListeners();
        // The id is copied at setup time, so a later change to _npcId does not change what the
        // listeners report.
        string capturedId = _npcId;
        btn.onClick.AddListener(() => 
        {
            onClick?.Invoke(capturedId);
        });

        // Also bind the separate BubbleClick button if it exists
        if (_bubbleClick != null)
        {
            var bubbleClickBtn = _bubbleClick.GetComponent<Button>();
            if (bubbleClickBtn != null)
            {
                bubbleClickBtn.onClick.RemoveAllListeners();
                bubbleClickBtn.onClick.AddListener(() => 
                {
                    onClick?.Invoke(capturedId);
                });
            }
        }
    }

    public void ShowBubbleClick()
    {
        if (_bubbleClick != null)
        {
            _bubbleClick.SetActive(true);
        }
    }

    public void ShowBubble()
    {
        if (_bubbleImage == null)
        {
            return;
        }

        // Force this NPC's bubble to top by sorting it to the last sibling and hiding older bubbles
        if (transform.parent != null)
        {
            // Hide all siblings that are also Level3NPCs first
            foreach (var npcSibling in transform.parent.GetComponentsInChildren<Level3NPC>())
            {
                // Skips itself, so only the other NPCs under the same parent lose their bubbles.
                if (npcSibling != this)
                {
                    npcSibling.HideBubble();
                }
            }
            
            // Sort this NPC to last sibling so its bubble is rendered on top
            transform.SetAsLastSibling();
        }

        if (_bubbleClick != null)
        {
            _bubbleClick.SetActive(false); // Hide button overlay when real bubble is shown
        }
        
        _bubbleImage.gameObject.SetActive(true);
        
        if (_bubbleTextChar != null)
        {
            _bubbleTextChar.text = _bubbleTextZh;
        }
        
        if (_bubbleTextEngRef != null)
        {
            _bubbleTextEngRef.text = _bubbleTextEn;
        }
        
        // Marks the bubble graphic for rebuild so the new text and sprite state are redrawn.
        _bubbleImage.SetAllDirty();

        // Dynamically clamp the bubble within screen boundaries by lateral shifting
        ClampBubbleToScreen();

        // Cancelling first restarts the five-second countdown on each call, so an earlier call
        // cannot hide a bubble that was just shown again.
        CancelInvoke("HideBubble");
        Invoke("HideBubble", 5f);
    }

    private void ClampBubbleToScreen()
    {
        if (_bubbleImage == null) return;
        RectTransform bubbleRect = _bubbleImage.rectTransform;
        if (bubbleRect == null) return;

        // Force canvas rebuild so corners are current
        Canvas.ForceUpdateCanvases();

        Vector3[] corners = new Vector3[4];
        // GetWorldCorners fills the corners in order bottom-left, bottom-right, top-right,
        // top-left, so index 0 and index 2 give the horizontal extent.
        bubbleRect.GetWorldCorners(corners);

        Canvas rootCanvas = bubbleRect.GetComponentInParent<Canvas>();
        if (rootCanvas == null) return;

        // For a Screen Space Overlay canvas, worldCamera is null and the world position is used as
        // the screen position.
        Vector2 bottomLeftScreen = RectTransformUtility.WorldToScreenPoint(rootCanvas.worldCamera, corners[0]);
        Vector2 topRightScreen = RectTransformUtility.WorldToScreenPoint(rootCanvas.worldCamera, corners[2]);
 
        // Positive values are the pixels beyond each screen edge. Example: a left edge at x = -40
        // gives overflowLeft 40, and with scaleFactor 2 the bubble moves 20 canvas units right.
        float overflowLeft = -bottomLeftScreen.x;
        float overflowRight = topRightScreen.x - Screen.width;

        // The canvas's scale factor turns screen pixels into canvas units, whatever camera renders
        // it.
        float uiScale = rootCanvas.scaleFactor;
        // Guards the divisions below against a zero or near-zero scale factor.
        if (uiScale < 0.001f) uiScale = 1f;

        Vector2 shift = Vector2.zero;

        // Only one side is corrected. If the bubble is wider than the screen, the left edge wins
        // and the right side stays clipped.
        if (overflowLeft > 0f)
        {
            // Shift bubble rightward into view
            shift.x = overflowLeft / uiScale;
        }
        else if (overflowRight > 0f)
        {
            // Shift bubble leftward into view
            shift.x = -overflowRight / uiScale;
        }

        if (shift != Vector2.zero)
        {
            Vector2 pos = bubbleRect.anchoredPosition;
            pos.x += shift.x;
            bubbleRect.anchoredPosition = pos;
        }
    }

    public void HideBubble()
    {
        if (_bubbleImage != null)
        {
            _bubbleImage.gameObject.SetActive(false);
        }
        if (_bubbleClick != null)
        {
            // Restores the prompt with the same visibility rule SetupCommon uses.
            _bubbleClick.SetActive(!string.IsNullOrEmpty(_bubbleTextZh) || _isKeyNpc);
        }
    }
}
