// Stand-in for the game engine's HD render pipeline (UnityEngine.Rendering.HighDefinition): light units and material checks.
namespace UnityEngine.Rendering.HighDefinition;

public enum LightUnit { Lumen }

public class HDAdditionalLightData : MonoBehaviour
{
    public float intensity { get; private set; } = 600f;
    public LightUnit lightUnit { get; set; } = LightUnit.Lumen;
    public void SetIntensity(float intensity, LightUnit unit) { this.intensity = intensity; lightUnit = unit; }
}

public static class HDMaterial
{
    // Nothing to derive for a renderer that does not draw; a material without a shader is invalid.
    public static bool ValidateMaterial(Material material) => material != null && material.shader != null;
}
