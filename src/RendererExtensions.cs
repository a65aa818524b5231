using UnityEngine;

namespace Netcode.Extensions;

public static class RendererExtensions
{
    /// <summary>The renderer's own material instance.</summary>
    public static Material GetMaterial(this Renderer renderer) => renderer.material;

    public static void SetMaterial(this Renderer renderer, Material material) => renderer.material = material;
}
