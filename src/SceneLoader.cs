/*
 * Runs scene changes behind a full-screen fade. A coroutine raises a black overlay's alpha to 1,
 * loads the scene asynchronously, then lowers the alpha back to 0. If no overlay is assigned,
 * Awake builds one as a child of this object.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class SceneLoader : MonoBehaviour
{
    [SerializeField] private CanvasGroup fadeCanvas;
    [SerializeField] private float fadeDuration = 0.3f;

    void Awake()
    {
        if (fadeCanvas == null)
        {
            GameObject canvasObj = new GameObject("FadeCanvas", typeof(Canvas), typeof(CanvasGroup), typeof(Image));
            canvasObj.transform.SetParent(transform);
            Canvas c = canvasObj.GetComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // Screen-space overlay with sort order 999 draws above overlay canvases that use lower
            // orders.
            c.sortingOrder = 999;
            // The canvas's own full-screen image is what the fade shows.
            canvasObj.GetComponent<Image>().color = Color.black;
            fadeCanvas = canvasObj.GetComponent<CanvasGroup>();
            fadeCanvas.alpha = 0f;
            fadeCanvas.blocksRaycasts = false;
        }
    }

    public void LoadScene(string sceneName)
    {
        StartCoroutine(LoadSceneRoutine(sceneName));
    }

    private IEnumerator LoadSceneRoutine(string sceneName)
    {
        // 1. Fade out (black in)
        float t = 0f;
        while (t < fadeDuration)
        {
            t += Time.deltaTime;
            // Alpha follows elapsed time over fadeDuration, which at 60 fps and 0.3 s is about 18
            // frames; a zero duration skips the loop and the next line sets the final value.
            fadeCanvas.alpha = Mathf.Clamp01(t / fadeDuration);
            yield return null;
        }
        fadeCanvas.alpha = 1f;

        // 2. Load scene
        AsyncOperation asyncOp = SceneManager.LoadSceneAsync(sceneName);
        while (!asyncOp.isDone)
        {
            yield return null;
        }

        // 3. Fade in (black out)
        t = 0f;
        while (t < fadeDuration)
        {
            t += Time.deltaTime;
            fadeCanvas.alpha = Mathf.Clamp01(1f - (t / fadeDuration));
            yield return null;
        }
        fadeCanvas.alpha = 0f;
    }
}
