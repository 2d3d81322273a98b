/*
 * Holds the point-cloud model's render mode, published through Instance on Awake.
 */
using UnityEngine;

public class VisualEnhancement : MonoBehaviour
{
    public static VisualEnhancement Instance;

    //点云建模的渲染方式：1 线框，2 填充
    public int BBOXRenderMode = 2;

    private void Awake()
    {
        Instance = this;
    }
}
