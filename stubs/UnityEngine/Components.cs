// Stand-in for the Unity engine's render, audio and UI components. They hold the values set on them and draw
// or play nothing; AudioSource only records whether it is playing.
namespace UnityEngine
{
    public class Shader : Object
    {
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Color color = Color.white;
        public Shader shader;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { color = source.color; shader = source.shader; name = source.name; }
        internal Material() { }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        Material ownMaterial;
        object materialOwner;

        // Like Unity, the first read on a copied renderer gives it its own copy of the material.
        public Material material
        {
            get
            {
                if (ownMaterial == null || !ReferenceEquals(materialOwner, this))
                {
                    ownMaterial = ownMaterial == null ? new Material() : new Material(ownMaterial);
                    materialOwner = this;
                }
                return ownMaterial;
            }
            set { ownMaterial = value; materialOwner = this; }
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public bool updateWhenOffscreen; }
    public class LineRenderer : Renderer { }
    public class SpriteRenderer : Renderer { public Sprite sprite; }
    public class ParticleSystem : Component { }
    public class Light : Behaviour { }
    public class Canvas : Behaviour { }

    public class Animator : Behaviour
    {
        public float speed = 1f;
        public void Update(float deltaTime) { }
    }

    public class AudioSource : Behaviour
    {
        public bool playOnAwake = true;
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }

    public class Texture2D : Object
    {
        public int width, height;
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, name = texture.name };
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Sprite sprite;
        public Color color = Color.white;
    }
}

namespace UnityEngine.Audio
{
    // The plug-in only names this namespace in a using line.
    internal static class AudioNamespace { }
}
