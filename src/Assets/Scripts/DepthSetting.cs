/*
 * Sets the render queue of the renderers under each direct child of a named root that carries
 * DepthSetting, using Unity's transparent queue 3000 plus that child's offset.
 */
using UnityEngine;
using App.Effects;

public class DepthSetting : MonoBehaviour
{
    public int depthOffSet;

    public static void handleDepthSetting(string rootObjName)
    {
        //There should be no recursive between root and child
        Transform parent = GameObject.Find(rootObjName).transform;
        // Only direct children are checked, not deeper descendants.
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);
            DepthSetting dp = child.GetComponent<DepthSetting>();
            if (dp != null)
            {
                Renderer[] renderers = new Renderer[100];
                GameUtil.GetRenderers(child.gameObject, renderers);
                // For example, a depthOffSet of 5 gives render queue 3005.
                GameUtil.SetRenderQueue(renderers, dp.depthOffSet + 3000);
            }
        }
    }
}
