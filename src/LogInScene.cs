using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

public class LogInScene : MonoBehaviour
{
    [SerializeField] private TMP_InputField _nicknameInput;

    private const string LAST_NICKNAME_KEY = "last_nickname";

    private void Start()
    {
        // Prefills the field with the last nickname that was submitted successfully.
        string savedNickname = PlayerPrefs.GetString(LAST_NICKNAME_KEY, "");
        // This script must sit on the same object as the login Button.
        gameObject.GetComponent<Button>().onClick.AddListener(OnLogInClick);

        if (_nicknameInput != null)
        {

            _nicknameInput.text = savedNickname;
        }

        RequestMicrophonePermission();
    }

    private void RequestMicrophonePermission()
    {
#if UNITY_ANDROID && !UNITY_EDITOR
        if (!UnityEngine.Android.Permission.HasUserAuthorizedPermission(UnityEngine.Android.Permission.Microphone))
            UnityEngine.Android.Permission.RequestUserPermission(UnityEngine.Android.Permission.Microphone);
#endif
    }

    public void OnLogInClick()
    {
        if (_nicknameInput == null) return;

        string nickname = _nicknameInput.text.Trim();
        // Input that is empty or only whitespace is ignored, and the trimmed value is what gets
        // saved.
        if (string.IsNullOrEmpty(nickname)) return;

        PlayerPrefs.SetString(LAST_NICKNAME_KEY, nickname);
        // Saved right away so the nickname persists even if the app quits after the scene changes.
        PlayerPrefs.Save();

        SceneManager.LoadScene("LevelSelectionScene");
    }
}
