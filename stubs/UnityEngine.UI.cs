// Stand-in for Unity's UI module (UnityEngine.UI): widgets hold their settings, and a Button's
// onClick really calls its listeners when Press is called (the stand-in for a player's click).
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public Material material { get; set; }
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public sealed class Shadow : Behaviour
    {
        public Color effectColor { get; set; }
        public Vector2 effectDistance { get; set; }
    }

    public struct ColorBlock { public Color normalColor; }
    public struct SpriteState { public Sprite highlightedSprite; }
    public struct Navigation { public int mode; }

    public class Selectable : Behaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; }
        public SpriteState spriteState { get; set; }
        public Navigation navigation { get; set; }
        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable
    {
        public UnityEvent onClick { get; } = new UnityEvent();

        /// <summary>A player's click: only an interactable button in an active hierarchy reacts.</summary>
        public void Press()
        {
            if (interactable && gameObject.activeInHierarchy) onClick.Invoke();
        }
    }
}
