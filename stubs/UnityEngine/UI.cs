// Stand-in for Unity's UI (headless): components hold their state (text, sprite, colour, interactable); nothing is
// drawn. A Graphic builds its mesh when enabled or marked dirty.
using System;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class UIBehaviour : MonoBehaviour
    {
        public bool IsActive() { return isActiveAndEnabled; }

        protected virtual void OnDestroy() { }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;

    public abstract class Graphic : UIBehaviour
    {
        protected static Texture2D s_WhiteTexture = Texture2D.whiteTexture;
        [SerializeField] Color m_Color = Color.white;
        Mesh workerMesh;

        public virtual Color color
        {
            get { return m_Color; }
            set
            {
                if (m_Color == value) return;
                m_Color = value;
                SetVerticesDirty();
            }
        }

        public RectTransform rectTransform { get { return (RectTransform)transform; } }

        public virtual Texture mainTexture { get { return s_WhiteTexture; } }

        protected virtual void OnEnable() { SetVerticesDirty(); }

        public virtual void SetVerticesDirty()
        {
            if (!IsActive()) return;
            if (workerMesh == null) workerMesh = new Mesh();
#pragma warning disable 618
            OnPopulateMesh(workerMesh);
#pragma warning restore 618
        }

        [Obsolete("Use OnPopulateMesh(VertexHelper vh) instead.", false)]
        protected virtual void OnPopulateMesh(Mesh m) { m.Clear(); }
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable = true;
    }

    public class Image : MaskableGraphic
    {
        [SerializeField] Sprite m_Sprite;
        /// <summary>
        /// A plain field here, so values outside 0 to 1 are kept, unlike Unity's fillAmount, which
        /// clamps them and redraws.
        /// </summary>
        public float fillAmount = 1f;

        /// <summary>
        /// Setting the sprite doesn't mark the graphic dirty here, unlike Unity's Image, so no mesh
        /// is rebuilt.
        /// </summary>
        public Sprite sprite { get { return m_Sprite; } set { m_Sprite = value; } }

        public override Texture mainTexture { get { return m_Sprite == null ? s_WhiteTexture : m_Sprite.texture; } }
    }

    public class RawImage : MaskableGraphic
    {
        [SerializeField] Texture m_Texture;

        public Texture texture { get { return m_Texture; } set { m_Texture = value; } }

        public override Texture mainTexture { get { return m_Texture ?? s_WhiteTexture; } }
    }

    public class Text : MaskableGraphic
    {
        [SerializeField] string m_Text = "";

        public virtual string text { get { return m_Text; } set { m_Text = value ?? ""; } }
    }

    public class Selectable : UIBehaviour
    {
        [SerializeField] bool m_Interactable = true;

        public virtual bool IsInteractable()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g && !g.interactable) return false;
            }
            return m_Interactable;
        }
    }

    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick { get { return m_OnClick; } set { m_OnClick = value; } }
    }

    public class InputField : Selectable
    {
        [SerializeField] string m_Text = "";

        public string text { get { return m_Text; } set { m_Text = value ?? ""; } }
    }

    public class ScrollRect : UIBehaviour
    {
        public RectTransform content;
        public bool horizontal = true, vertical = true;
        Vector2 normalized;

        public Vector2 velocity { get; set; }

        /// <summary>
        /// Only stored: unlike Unity's ScrollRect, setting it doesn't move content.
        /// </summary>
        public Vector2 normalizedPosition { get { return normalized; } set { normalized = value; } }

        public float verticalNormalizedPosition { get { return normalized.y; } set { normalizedPosition = new Vector2(normalized.x, value); } }
    }
}
