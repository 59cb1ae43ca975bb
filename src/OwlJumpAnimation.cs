/*
 * Animates the result of a sentence check: an owl sprite hops across the builder's slots. As it
 * lands on each slot, it marks that slot right or wrong and bounces or shakes to match. Play
 * builds one DOTween sequence. When the sequence ends, the owl is destroyed and
 * _sentenceBuilder.CompleteVerify is called, which hands control back to the builder.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class OwlJumpAnimation : VerifyAnimator
{
    [Header("References")]
    [SerializeField] private GameObject _owlPrefab;

    [Header("Jump Settings")]
    [SerializeField] private float _jumpHeight = 60f;
    [SerializeField] private float _jumpDuration = 0.4f;
    [SerializeField] private float _landInterval = 0.15f;
    [SerializeField] private float _correctBounceScale = 0.2f;
    [SerializeField] private float _bounceDuration = 0.2f;
    [SerializeField] private float _incorrectShakeDuration = 0.35f;
    [SerializeField] private float _incorrectShakeStrength = 8f;
    /// <summary>
    /// Per slot, a correct landing takes 0.4 + 0.2 + 0.2 + 0.15 = 0.95 s with these defaults, and a
    /// wrong one takes 0.4 + 0.2 + 0.35 + 0.15 = 1.1 s.
    /// </summary>
    [SerializeField] private float _landDelay = 0.2f;

    [Header("Frame Animation")]
    [SerializeField] private Sprite[] _jumpFrames;

    private Image _owlImage;
    private RectTransform _owlRect;
    private RectTransform _canvasRect;

    private void Start()
    {
        _canvasRect = transform.root.GetComponent<Canvas>() != null
            ? (RectTransform)transform.root : null;
    }

    protected override void Play(bool isCorrect, string[] selected, string[] correctChars)
    {
        SpawnOwl();

        var seq = DOTween.Sequence();
        var slots = _sentenceBuilder.Slots;
        // Half the owl's scaled height, so the owl's bottom edge rests on the slot. For example, a
        // height of 100 at scale 1 lifts it by 50.
        float owlHalfH = _owlRect.rect.height * _owlRect.localScale.y * 0.5f;

        // This needs at least one slot. The owl starts on the first slot, so its first jump lands
        // in place.
        var firstSlotRect = slots[0].GetComponent<RectTransform>();
        Vector2 initialPos = GetOwlTargetPos(firstSlotRect, owlHalfH);
        _owlRect.anchoredPosition = initialPos;

        for (int i = 0; i < slots.Count; i++)
        {
            var slotRect = slots[i].GetComponent<RectTransform>();
            Vector2 targetPos = GetOwlTargetPos(slotRect, owlHalfH);
            // selected and correctChars are read at each slot index, so both must be at least as
            // long as the slot list.
            bool slotCorrect = (selected[i] == correctChars[i]);
            // A per-iteration copy, so each delayed callback marks its own slot rather than the
            // final value of i.
            int index = i;

            // The frame flip runs as a coroutine alongside the jump tween and lasts the same
            // length of time.
            seq.AppendCallback(() => { StartCoroutine(PlayFramesOnce(_jumpDuration)); });

            seq.Append(
                _owlRect.DOJumpAnchorPos(targetPos, _jumpHeight, 1, _jumpDuration)
                    .SetEase(Ease.OutQuad)
            );

            seq.AppendInterval(_landDelay);

            seq.AppendCallback(() =>
            {
                if (slotCorrect)
                    slots[index].SetCorrect();
                else
                    slots[index].SetIncorrect();
            });

            if (slotCorrect)
            {
                seq.Append(_owlRect.DOPunchScale(Vector3.one * _correctBounceScale, _bounceDuration, 10, 1f));
            }
            else
            {
                seq.Append(_owlRect.DOShakeAnchorPos(_incorrectShakeDuration, _incorrectShakeStrength,
                    vibrato: 20, randomness: 90f, fadeOut: true));
            }

            seq.AppendInterval(_landInterval);
        }

        seq.OnComplete(() =>
        {
            DestroyOwl();
            _sentenceBuilder.CompleteVerify(isCorrect);
        });
    }

    private IEnumerator PlayFramesOnce(float totalDuration)
    {
        if (_jumpFrames == null || _jumpFrames.Length == 0)
            yield break;

        // The jump time is split evenly across the frames. With four frames and 0.4 s, each frame
        // shows for 0.1 s.
        float frameTime = totalDuration / _jumpFrames.Length;
        for (int i = 0; i < _jumpFrames.Length; i++)
        {
            _owlImage.sprite = _jumpFrames[i];
            yield return new WaitForSeconds(frameTime);
        }
    }

    private Vector2 GetOwlTargetPos(RectTransform slotRect, float owlHalfH)
    {
        var corners = new Vector3[4];
        slotRect.GetWorldCorners(corners);
        // World corners 1 and 2 are the top-left and top-right corners, so their midpoint is the
        // slot's top centre.
        Vector2 topCenter = (corners[1] + corners[2]) * 0.5f;
        Vector2 localPos;
        // With a null camera, the point is read as a screen position and converted into this
        // object's local space, where the owl is parented.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            (RectTransform)transform, topCenter, null, out localPos);
        localPos.y += owlHalfH;
        return localPos;
    }

    private void SpawnOwl()
    {
        // Removes a leftover owl first, so repeated Play calls keep only one.
        if (_owlImage != null)
            DestroyOwl();
        var go = Instantiate(_owlPrefab, transform);
        go.SetActive(true);
        _owlImage = go.GetComponent<Image>();
        _owlRect = go.GetComponent<RectTransform>();
    }

    private void DestroyOwl()
    {
        if (_owlImage != null)
        {
            Destroy(_owlImage.gameObject);
            _owlImage = null;
            _owlRect = null;
        }
    }
}
