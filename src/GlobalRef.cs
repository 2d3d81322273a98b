/*
 * Publishes the scene's password input field through a static Instance that is set on Awake.
 */
using TMPro;
using UnityEngine;

public class GlobalRef : MonoBehaviour
{
    public static GlobalRef Instance;

    //密码输入框
    public TMP_InputField PWInputField;

    private void Awake()
    {
        Instance = this;
    }
}
