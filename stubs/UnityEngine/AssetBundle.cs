// Stand-in for the Unity engine's AssetBundle. A bundle here is a plain text file, one asset or child per line:
//   # comment
//   texture NAME WIDTH HEIGHT
//   sprite NAME WIDTH HEIGHT                 (a Sprite over its own Texture2D)
//   prefab NAME [parts...]                   (a GameObject asset)
//     CHILD [parts...]                       (two more spaces of indent per level below its parent)
// Parts: MeshRenderer, SkinnedMeshRenderer, LineRenderer, AudioSource, Light, Animator, ParticleSystem, Canvas,
// SpriteRenderer=SPRITE, SphereCollider=R[,trigger], BoxCollider=X,Y,Z[,trigger], pos=X,Y,Z, scale=F, layer=N, inactive.
// LoadFromFile returns null when the file is missing or a line can't be read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        internal static readonly List<GameObject> loadedAssets = new List<GameObject>();
        readonly List<Object> assets = new List<Object>();

        public T[] LoadAllAssets<T>() where T : Object => assets.OfType<T>().ToArray();
        public T LoadAsset<T>(string assetName) where T : Object => assets.OfType<T>().FirstOrDefault(a => a.name == assetName);

        /// <summary>
        /// Every call parses the file anew and returns a new bundle, whereas Unity refuses to load
        /// a bundle that is already loaded and returns null.
        /// </summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            var sprites = new Dictionary<string, Sprite>();
            var spriteUsers = new List<(SpriteRenderer, string)>();
            var parents = new List<GameObject>();
            try
            {
                foreach (string raw in File.ReadAllLines(path))
                {
                    if (raw.Trim().Length == 0 || raw.TrimStart().StartsWith("#")) continue;
                    int depth = (raw.Length - raw.TrimStart(' ').Length) / 2;
                    string[] words = raw.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (depth == 0 && (words[0] == "texture" || words[0] == "sprite"))
                    {
                        var texture = new Texture2D(int.Parse(words[2]), int.Parse(words[3])) { name = words[1] };
                        if (words[0] == "texture") bundle.assets.Add(texture);
                        else bundle.assets.Add(sprites[words[1]] = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f)));
                        continue;
                    }
                    if (depth == 0 && words[0] != "prefab") throw new FormatException(raw);
                    if (depth == 0) words = words.Skip(1).ToArray();
                    if (depth > parents.Count) throw new FormatException(raw);
                    var go = new GameObject(words[0], true);
                    loadedAssets.Add(go);
                    parents.RemoveRange(depth, parents.Count - depth);
                    if (depth == 0) bundle.assets.Add(go);
                    else go.transform.Attach(parents[depth - 1].transform);
                    parents.Add(go);
                    foreach (string part in words.Skip(1)) AddPart(go, part, spriteUsers);
                }
                foreach (var (renderer, sprite) in spriteUsers) renderer.sprite = sprites[sprite];
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is KeyNotFoundException || e is ArgumentException)
            {
                // A malformed line gives null silently here; Unity logs an error when it cannot
                // read a bundle.
                return null;
            }
            return bundle;
        }

        static void AddPart(GameObject go, string part, List<(SpriteRenderer, string)> spriteUsers)
        {
            string[] kv = part.Split('=');
            string[] args = kv.Length > 1 ? kv[1].Split(',') : new string[0];
            float F(int i) => float.Parse(args[i], CultureInfo.InvariantCulture);
            switch (kv[0])
            {
                case "inactive": go.activeFlag = false; break;
                case "layer": go.layer = int.Parse(args[0]); break;
                case "pos": go.transform.localPosition = new Vector3(F(0), F(1), F(2)); break;
                case "scale": go.transform.localScale = Vector3.one * F(0); break;
                case "SphereCollider":
                    go.AddComponent<SphereCollider>().radius = F(0);
                    go.GetComponent<SphereCollider>().isTrigger = args.Contains("trigger");
                    break;
                case "BoxCollider":
                    go.AddComponent<BoxCollider>().size = new Vector3(F(0), F(1), F(2));
                    go.GetComponent<BoxCollider>().isTrigger = args.Contains("trigger");
                    break;
                case "SpriteRenderer": spriteUsers.Add((go.AddComponent<SpriteRenderer>(), args[0])); break;
                default:
                    Type type = typeof(AssetBundle).Assembly.GetType("UnityEngine." + kv[0]);
                    if (type == null || !typeof(Component).IsAssignableFrom(type)) throw new FormatException(part);
                    go.AddComponent(type);
                    break;
            }
        }
    }
}
