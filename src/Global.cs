using UnityEngine;

public class Global : MonoBehaviour
{
    public static Global Instance;

    //界面语言：zh, en, ko, ja
    public string language = "en";

    /// <summary>
    /// 用户输入的密码
    /// </summary>
    public string UserPW
    {
        get { return GlobalRef.Instance.PWInputField.text; }
    }

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Shows the title and text of the user's language.
    /// </summary>
    public void Notifications(string zhTitle, string zhText, string enTitle, string enText, string koTitle, string koText, string jaTitle, string jaText, bool show)
    {
        switch (language)
        {
            case "zh": Debug.Log(zhTitle + ": " + zhText); break;
            case "ko": Debug.Log(koTitle + ": " + koText); break;
            case "ja": Debug.Log(jaTitle + ": " + jaText); break;
            default: Debug.Log(enTitle + ": " + enText); break;
        }
    }
}
