// Stand-in for Unity's rendering types (engine not available here): Shader and Material hold their data only.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        /// <summary>
        /// An unknown name still yields a new Shader, cached per name, where Unity returns null for
        /// a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!found.TryGetValue(name, out Shader s)) found[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader;

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            properties = new Dictionary<string, object>(source.properties);
            keywords = new HashSet<string>(source.keywords);
        }

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        // A material made from a shader has that shader's properties; without one, only those set.
        public bool HasProperty(string name) => shader != null || properties.ContainsKey(name);

        T Get<T>(string name) => properties.TryGetValue(name, out object v) && v is T t ? t : default;

        public void SetColor(string name, Color value) { properties[name] = value; }
        public Color GetColor(string name) => Get<Color>(name);
        public void SetFloat(string name, float value) { properties[name] = value; }
        public float GetFloat(string name) => Get<float>(name);
        public void SetTexture(string name, Texture value) { properties[name] = value; }
        public Texture GetTexture(string name) => Get<Texture>(name);
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
    }
}
