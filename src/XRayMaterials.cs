using UnityEngine;

namespace LethalDirector
{
    /// <summary>
    /// Transparent single-colour materials drawn on top of walls, shared by the vent overlays and
    /// the monster and survivor highlights.
    /// </summary>
    public static class XRayMaterials
    {
        /// <summary>
        /// Returns null when the shader is missing, so callers leave their highlights off.
        /// </summary>
        public static Material Create(Color color)
        {
            Shader shader = Shader.Find("Hidden/Internal-Colored");
            if (shader == null)
                return null;

            var mat = new Material(shader) { name = "LethalDirector_XRay" };
            // Alpha blending, no depth write and an always-passing depth test draw the colour
            // through any geometry; the overlay queue draws it after everything else.
            mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            mat.SetInt("_ZWrite", 0);
            mat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            mat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            mat.renderQueue = 4000;
            SetColor(mat, color);
            return mat;
        }

        public static void SetColor(Material mat, Color color)
        {
            if (mat != null)
                mat.SetColor("_Color", color);
        }
    }
}
