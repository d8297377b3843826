// Stand-in for the game engine's UI (UnityEngine.UI): a raw image holding its texture and tint.
namespace UnityEngine.UI;

[RequireComponent(typeof(RectTransform))]
public class RawImage : MonoBehaviour
{
    public Texture texture { get; set; }
    public Color color { get; set; } = Color.white;
    public bool raycastTarget { get; set; } = true;
    public RectTransform rectTransform => transform as RectTransform;
}
