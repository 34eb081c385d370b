/*
 * Runs every camera image through pixelateMaterial with Graphics.Blit, and copies it unchanged
 * when no material is set.
 */
using UnityEngine;

[ExecuteInEditMode]
[RequireComponent(typeof(Camera))]
public class PixelateEffect : MonoBehaviour
{
    public Material pixelateMaterial;

    void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        if (pixelateMaterial != null)
        {
            Graphics.Blit(source, destination, pixelateMaterial);
        }
        else
        {
            Graphics.Blit(source, destination);
        }
    }
}
