/*
 * Looks up fixed paper, print and ribbon colours for a present kind and colourway from one flat
 * array, with a single index calculation and no allocation.
 */
using UnityEngine;
using Presents.Rules;

namespace Presents;

/* Wash palette: paper, print and ribbon colour for each present kind,
   Count ways per kind, three entries per way, kinds in enum order. */
internal static class FxColourways
{
	/// <summary>
	/// Number of colourways per kind, and so the stride of each kind's block; changing it without
	/// reshaping Table shifts every later kind's colours.
	/// </summary>
	internal const int Count = 5;

	/// <summary>
	/// The flat index is (kind * Count + way) * 3. For kind 2, way 3 that is (10 + 3) * 3 = 39,
	/// giving entries 39, 40 and 41. Neither argument is range-checked. The way must stay in
	/// 0..Count-1, because a way of 5 reads the next kind's first triple. A kind beyond the last
	/// block throws IndexOutOfRangeException.
	/// </summary>
	internal static void Get(PresentKind kind, int way, out Color paper, out Color print, out Color ribbon)
	{
		int at = ((int)kind * Count + way) * 3;
		paper = Table[at];
		print = Table[at + 1];
		ribbon = Table[at + 2];
	}

	/// <summary>
	/// Holds six blocks of fifteen colours, so only kinds 0 to 5 have entries; kind 6 way 0 would
	/// index 90, one past the end. As a static field initializer it is filled before the first Get
	/// runs, even though it is declared below it.
	/// </summary>
	private static readonly Color[] Table =
	{
		// kind 0
		new Color(0.220f, 0.522f, 0.380f), new Color(0.486f, 0.588f, 0.447f), new Color(0.745f, 0.141f, 0.294f),
		new Color(0.992f, 0.667f, 0.569f), new Color(0.886f, 0.502f, 0.306f), new Color(0.157f, 0.349f, 0.714f),
		new Color(0.784f, 0.710f, 0.918f), new Color(0.475f, 0.557f, 0.710f), new Color(0.067f, 0.490f, 0.392f),
		new Color(0.992f, 0.855f, 0.275f), new Color(0.867f, 0.518f, 0.463f), new Color(0.608f, 0.220f, 0.682f),
		new Color(0.584f, 0.867f, 0.737f), new Color(0.843f, 0.729f, 0.651f), new Color(0.600f, 0.141f, 0.251f),
		// kind 1
		new Color(0.949f, 0.910f, 0.843f), new Color(0.706f, 0.573f, 0.467f), new Color(0.808f, 0.204f, 0.278f),
		new Color(0.325f, 0.424f, 0.749f), new Color(0.973f, 0.827f, 0.584f), new Color(1.000f, 0.678f, 0.251f),
		new Color(0.471f, 0.871f, 0.804f), new Color(0.918f, 0.333f, 0.369f), new Color(0.827f, 0.196f, 0.380f),
		new Color(0.957f, 0.510f, 0.675f), new Color(0.141f, 0.569f, 0.525f), new Color(0.216f, 0.835f, 0.867f),
		new Color(0.992f, 0.933f, 0.600f), new Color(0.522f, 0.302f, 0.502f), new Color(0.455f, 0.212f, 0.431f),
		// kind 2
		new Color(0.329f, 0.580f, 0.706f), new Color(0.949f, 0.502f, 0.424f), new Color(0.863f, 0.945f, 0.933f),
		new Color(0.808f, 0.271f, 0.396f), new Color(1.000f, 0.922f, 0.800f), new Color(0.643f, 0.937f, 0.839f),
		new Color(0.808f, 0.894f, 0.447f), new Color(0.180f, 0.506f, 0.443f), new Color(0.576f, 0.329f, 0.576f),
		new Color(0.541f, 0.396f, 0.686f), new Color(1.000f, 0.686f, 0.345f), new Color(0.361f, 0.902f, 0.808f),
		new Color(0.322f, 0.565f, 0.624f), new Color(0.804f, 0.929f, 0.886f), new Color(0.902f, 0.467f, 0.329f),
		// kind 3
		new Color(0.706f, 0.314f, 0.314f), new Color(0.945f, 0.729f, 0.529f), new Color(1.000f, 0.894f, 0.702f),
		new Color(0.431f, 0.463f, 0.714f), new Color(0.976f, 0.922f, 0.824f), new Color(0.965f, 0.741f, 0.365f),
		new Color(0.894f, 0.659f, 0.435f), new Color(0.592f, 0.318f, 0.231f), new Color(0.651f, 0.200f, 0.314f),
		new Color(0.278f, 0.733f, 0.682f), new Color(0.949f, 0.412f, 0.431f), new Color(0.973f, 0.859f, 0.345f),
		new Color(0.922f, 0.580f, 0.702f), new Color(0.667f, 0.294f, 0.502f), new Color(0.396f, 0.318f, 0.545f),
		// kind 4
		new Color(0.184f, 0.173f, 0.200f), new Color(0.363f, 0.282f, 0.258f), new Color(0.694f, 0.486f, 0.365f),
		new Color(0.278f, 0.157f, 0.243f), new Color(0.149f, 0.086f, 0.145f), new Color(0.643f, 0.549f, 0.741f),
		new Color(0.325f, 0.145f, 0.161f), new Color(0.157f, 0.110f, 0.141f), new Color(0.671f, 0.698f, 0.714f),
		new Color(0.145f, 0.247f, 0.349f), new Color(0.090f, 0.145f, 0.196f), new Color(0.725f, 0.584f, 0.443f),
		new Color(0.173f, 0.255f, 0.216f), new Color(0.098f, 0.145f, 0.122f), new Color(0.612f, 0.667f, 0.506f),
		// kind 5
		new Color(0.898f, 0.698f, 0.302f), new Color(0.845f, 0.503f, 0.299f), new Color(0.745f, 0.141f, 0.294f),
		new Color(0.906f, 0.624f, 0.576f), new Color(0.644f, 0.527f, 0.625f), new Color(0.157f, 0.349f, 0.714f),
		new Color(0.863f, 0.871f, 0.875f), new Color(0.584f, 0.737f, 0.706f), new Color(0.067f, 0.490f, 0.392f),
		new Color(0.847f, 0.529f, 0.345f), new Color(0.763f, 0.421f, 0.463f), new Color(0.608f, 0.220f, 0.682f),
		new Color(0.910f, 0.831f, 0.651f), new Color(0.801f, 0.590f, 0.511f), new Color(0.600f, 0.141f, 0.251f)
	};
}
