// Stand-in for the Shift UI kit's modal window (a UI package that no registry here serves):
// open or closed, no drawing.
using UnityEngine;

namespace Michsky.UI.Shift
{
    public class ModalWindowManager : MonoBehaviour
    {
        public bool isOn = true;

        public void ModalWindowOut()
        {
            isOn = false;
        }
    }
}
