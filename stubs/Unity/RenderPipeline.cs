// Stand-in for the game engine (UnityEngine.Rendering): shadow settings of renderers.
namespace UnityEngine.Rendering;

public enum ShadowCastingMode { Off, On }
