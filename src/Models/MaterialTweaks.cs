using UnityEngine;

namespace BuriedTreasures.Models;

/// <summary>
/// Tones down shading on item materials: switching to an unlit shader, removing the normal map,
/// specularity and reflections, or removing emission.
/// </summary>
internal static class MaterialTweaks
{
    private static readonly int NormalStrengthId = Shader.PropertyToID("_Normal_Strength");
    private static readonly int NormalScaleId = Shader.PropertyToID("_Normal_Scale");
    private static readonly int EmissionId = Shader.PropertyToID("_Emission");
    private static readonly int SmoothnessId = Shader.PropertyToID("_Smoothness");
    private static readonly int MetallicId = Shader.PropertyToID("_Metallic");
    private static readonly int ShininessId = Shader.PropertyToID("_Shininess");
    private static readonly int SpecularHighlightsId = Shader.PropertyToID("_SpecularHighlights");
    private static readonly int EnvReflectionsId = Shader.PropertyToID("_EnvironmentReflections");
    private static readonly int GlossyReflectionsId = Shader.PropertyToID("_GlossyReflections");
    // Specular and reflection colors, blacked out along with the specular and reflection settings above.
    private static readonly int SpecColorId = Shader.PropertyToID("_SpecColor");
    private static readonly int SpecularColorId = Shader.PropertyToID("_SpecularColor");
    private static readonly int ReflectColorId = Shader.PropertyToID("_ReflectColor");

    private static Shader? _unlit;
    private static readonly int ColorsId = Shader.PropertyToID("_Colors");
    private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");

    /// <summary>
    /// Points the material at the universal Unlit shader (looked up once and shared) and carries its
    /// color texture over as the base map. Materials without a color texture are left as they are.
    /// </summary>
    public static void MakeMatte(Renderer renderer)
    {
        // Reading renderer.material gives the renderer its own material instance, so shared
        // materials of other renderers stay unchanged.
        var material = renderer.material;
        var colors = material.HasProperty(ColorsId) ? material.GetTexture(ColorsId) : null;
        // Looked up once; a failed lookup is retried on each call because the stored value stays
        // null.
        _unlit ??= Shader.Find("Universal Render Pipeline/Unlit");
        if (_unlit == null || colors == null)
        {
            return;
        }
        material.shader = _unlit;
        // The unlit shader samples its base map, so without this the color atlas would be lost.
        material.SetTexture(BaseMapId, colors);
    }

    /// <summary>
    /// Zeroes the normal map strength and the material's smoothness, metallic, specular and
    /// reflection inputs.
    /// </summary>
    public static void DisableNormalMap(Renderer renderer)
    {
        var material = renderer.material;
        // Both spellings are set because shaders name the normal strength property differently; a
        // material without a property ignores the call.
        material.SetFloat(NormalStrengthId, 0f);
        material.SetFloat(NormalScaleId, 0f);
        material.SetFloat(SmoothnessId, 0f);
        material.SetFloat(MetallicId, 0f);
        material.SetFloat(ShininessId, 0f);
        material.SetFloat(SpecularHighlightsId, 0f);
        material.SetFloat(EnvReflectionsId, 0f);
        material.SetFloat(GlossyReflectionsId, 0f);
        // Black removes any tint the specular and reflection terms could still add.
        material.SetColor(SpecColorId, Color.black);
        material.SetColor(SpecularColorId, Color.black);
        material.SetColor(ReflectColorId, Color.black);
    }

    public static void DisableEmission(Renderer renderer)
    {
        renderer.material.SetFloat(EmissionId, 0f);
    }
}
