// Stand-in for TextMesh Pro's input field (a UI package that no registry here serves): its text only.
using UnityEngine;

namespace TMPro
{
    public class TMP_InputField : MonoBehaviour
    {
        public string text;
    }
}
