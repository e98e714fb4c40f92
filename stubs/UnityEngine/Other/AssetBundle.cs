// Stand-in for UnityEngine.AssetBundle (engine not available here): reads a placeholder bundle written in
// a plain text format of its own (below) and hands out the textures, materials and object hierarchies in it.
//
// One entry a line; blank lines and lines starting with # are skipped. Words are split at spaces; a word in
// double quotes may hold spaces ("Gesture, Override"). Names hold no spaces.
//   texture <name> <width> <height> [color=r,g,b,a]     a Texture2D of one colour; LoadAsset<Sprite>(name)
//                                                         gives a sprite over all of it
//   material <name> [shader=<name>] [<property>=<value>]  four numbers set a colour, one a float, a word
//                                                         names a texture of the bundle
//   object <name> [position=x,y,z] [rotation=x,y,z] [scale=x,y,z] [layer=n] [active=false]
//       at no indent a GameObject asset; indented by two spaces per level, a child of the last object one
//       level up (rotation in euler degrees, all local)
//   component <Type> [<member>=<value> ...]
//       indented one level below its object; Type is a class name (RoR2.ChildLocator or ChildLocator);
//       a member is a field or property, public or not, set from the value by its type: numbers, true/false,
//       enum names, words; x,y[,z] for vectors and r,g,b[,a] for colours; a|b|c for arrays; a:b for a struct's
//       fields in order (name:/path for a ChildLocator pair); an asset of
//       the bundle by name; /path/below/the/root for a GameObject, Transform or component under the asset
//       (a lone / is the root itself). Members are set once the whole file is read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            bundle.Read(File.ReadAllLines(path));
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object => (T)Get(name, typeof(T));

        private Object Get(string name, Type type)
        {
            if (!assets.TryGetValue(name, out Object found)) return null;
            if (type == typeof(Sprite) && found is Texture2D tex && !assets.TryGetValue("sprite:" + name, out found))
            {
                found = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                found.name = name;
                assets["sprite:" + name] = found;
            }
            return type.IsInstanceOfType(found) ? found : null;
        }

        private void Read(string[] lines)
        {
            var objects = new List<GameObject>();
            var later = new List<Action>();
            foreach (string raw in lines)
            {
                string line = raw.TrimEnd();
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                int depth = (line.Length - line.TrimStart().Length) / 2;
                List<string> words = Split(line);
                Dictionary<string, string> named = Named(words);
                switch (words[0])
                {
                    case "texture":
                        var tex = new Texture2D(int.Parse(words[2]), int.Parse(words[3]), TextureFormat.RGBA32, false) { name = words[1] };
                        Color fill = named.TryGetValue("color", out string c) ? (Color)Value(typeof(Color), c, null) : Color.white;
                        var pixels = new Color[tex.width * tex.height];
                        for (int i = 0; i < pixels.Length; i++) pixels[i] = fill;
                        tex.SetPixels(pixels);
                        assets[tex.name] = tex;
                        break;
                    case "material":
                        var mat = new Material(Shader.Find(named.TryGetValue("shader", out string sh) ? sh : "Standard")) { name = words[1] };
                        assets[mat.name] = mat;
                        foreach (var pair in named)
                        {
                            if (pair.Key == "shader") continue;
                            later.Add(() =>
                            {
                                string[] parts = pair.Value.Split(',');
                                if (parts.Length >= 3) mat.SetColor(pair.Key, (Color)Value(typeof(Color), pair.Value, null));
                                else if (float.TryParse(pair.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) mat.SetFloat(pair.Key, f);
                                else mat.SetTexture(pair.Key, (Texture)Get(pair.Value, typeof(Texture)));
                            });
                        }
                        break;
                    case "object":
                        var go = new GameObject(words[1]);
                        if (depth == 0) { go.isAsset = true; assets[go.name] = go; }
                        else go.transform.SetParent(objects[depth - 1].transform, false);
                        if (objects.Count > depth) objects.RemoveRange(depth, objects.Count - depth);
                        objects.Add(go);
                        Transform t = go.transform;
                        if (named.TryGetValue("position", out string p)) t.localPosition = (Vector3)Value(typeof(Vector3), p, null);
                        if (named.TryGetValue("rotation", out string r)) t.localEulerAngles = (Vector3)Value(typeof(Vector3), r, null);
                        if (named.TryGetValue("scale", out string s)) t.localScale = (Vector3)Value(typeof(Vector3), s, null);
                        if (named.TryGetValue("layer", out string l)) go.layer = int.Parse(l);
                        if (named.TryGetValue("active", out string a)) go.SetActive(bool.Parse(a));
                        break;
                    case "component":
                        GameObject owner = objects[depth - 1];
                        Type type = Find(words[1]) ?? throw new InvalidDataException("unknown component type " + words[1]);
                        Component comp = owner.GetComponent(type) ?? owner.AddComponent(type);
                        GameObject root = objects[0];
                        foreach (var pair in named) later.Add(() => Set(comp, pair.Key, pair.Value, root));
                        break;
                    default:
                        throw new InvalidDataException("unknown bundle entry: " + line.Trim());
                }
            }
            foreach (Action act in later) act();
        }

        private static List<string> Split(string line)
        {
            var words = new List<string>();
            var word = new System.Text.StringBuilder();
            bool quoted = false, any = false;
            foreach (char ch in line.Trim() + " ")
            {
                if (ch == '"') { quoted = !quoted; any = true; }
                else if (ch == ' ' && !quoted)
                {
                    if (any) words.Add(word.ToString());
                    word.Clear();
                    any = false;
                }
                else { word.Append(ch); any = true; }
            }
            return words;
        }

        private static Dictionary<string, string> Named(List<string> words)
        {
            var named = new Dictionary<string, string>();
            foreach (string w in words)
            {
                int eq = w.IndexOf('=');
                if (eq > 0) named[w.Substring(0, eq)] = w.Substring(eq + 1);
            }
            return named;
        }

        private static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();
        private static Type Find(string name)
        {
            if (types.TryGetValue(name, out Type found)) return found;
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] all;
                try { all = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { all = Array.FindAll(e.Types, x => x != null); }
                found = Array.Find(all, x => typeof(Component).IsAssignableFrom(x) && (x.FullName == name || x.Name == name));
                if (found != null) break;
            }
            return types[name] = found;
        }

        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private void Set(Component comp, string member, string text, GameObject root)
        {
            for (Type t = comp.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(member, Members | BindingFlags.DeclaredOnly);
                if (f != null) { f.SetValue(comp, Value(f.FieldType, text, root)); return; }
                PropertyInfo p = t.GetProperty(member, Members | BindingFlags.DeclaredOnly);
                if (p != null && p.CanWrite) { p.SetValue(comp, Value(p.PropertyType, text, root)); return; }
            }
            throw new InvalidDataException(comp.GetType().Name + " has no member " + member);
        }

        private object Value(Type type, string text, GameObject root)
        {
            if (type.IsArray)
            {
                string[] parts = text.Length == 0 ? new string[0] : text.Split('|');
                Array array = Array.CreateInstance(type.GetElementType(), parts.Length);
                for (int i = 0; i < parts.Length; i++) array.SetValue(Value(type.GetElementType(), parts[i], root), i);
                return array;
            }
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            if (typeof(Object).IsAssignableFrom(type))
            {
                if (!text.StartsWith("/")) return Get(text, type);
                Transform t = text == "/" ? root.transform : root.transform.Find(text.Substring(1));
                if (!t || type == typeof(Transform)) return t;
                return type == typeof(GameObject) ? (object)t.gameObject : t.GetComponent(type);
            }
            if (text.Contains(":"))
            {
                object fields = Activator.CreateInstance(type);
                string[] parts = text.Split(':');
                for (int i = 0; i < parts.Length; i++) type.GetFields()[i].SetValue(fields, Value(type.GetFields()[i].FieldType, parts[i], root));
                return fields;
            }
            float[] n = Array.ConvertAll(text.Split(','), x => float.Parse(x, CultureInfo.InvariantCulture));
            if (type == typeof(Vector2)) return new Vector2(n[0], n[1]);
            if (type == typeof(Vector3)) return new Vector3(n[0], n[1], n[2]);
            if (type == typeof(Color)) return new Color(n[0], n[1], n[2], n.Length > 3 ? n[3] : 1f);
            return Convert.ChangeType(n[0], type, CultureInfo.InvariantCulture);
        }
    }
}
