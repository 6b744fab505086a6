// Stand-in for Unity's assets (headless): no renderer, so textures, sprites, meshes and clips are blank placeholders
// that carry a name and their sizes.
using System;

namespace UnityEngine
{
    public class Texture : Object
    {
        public virtual int width { get; set; }

        public virtual int height { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4) { name = "white" };
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public Rect rect { get; private set; }

        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture, rect = rect, pivot = pivot, name = texture?.name ?? "" };
        }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Color[] colors { get; set; } = new Color[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];

        public void Clear()
        {
            vertices = new Vector3[0];
            colors = new Color[0];
            uv = new Vector2[0];
            triangles = new int[0];
        }

        /// <summary>
        /// Both methods are empty, so no normals or bounds are computed; Unity derives them from
        /// the vertices and triangles.
        /// </summary>
        public void RecalculateNormals() { }

        public void RecalculateBounds() { }
    }

    public sealed class AudioClip : Object
    {
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;

        public bool isPlaying { get; private set; }

        public void Play()
        {
            // Nothing is heard, and isPlaying stays true until Pause or Stop; in Unity it turns
            // false once a non-looping clip ends.
            isPlaying = clip != null;
            Debug.Log("AudioSource " + name + " plays " + clip?.name + " at volume " + volume);
        }

        public void Pause() { isPlaying = false; }

        public void Stop() { isPlaying = false; }

        public void PlayOneShot(AudioClip clip) { Debug.Log("AudioSource " + name + " plays once " + clip?.name + " at volume " + volume); }
    }

    public sealed class Animation : Behaviour
    {
        public bool Play() { return Play(name); }

        /// <summary>
        /// This always returns true, even for a name with no clip; Unity returns false in that
        /// case.
        /// </summary>
        public bool Play(string animation)
        {
            Debug.Log("Animation " + name + " plays " + animation);
            return true;
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true, blocksRaycasts = true;
    }
}
