// Stand-in for the Android resource table: the app's Resource ids by kind and name, and the values of Resources/values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml.Linq;

namespace Android
{
    public static class ResourceTable
    {
        static readonly Dictionary<int, string> names = new Dictionary<int, string>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public static Assembly App { get; private set; }
        public static string Dir { get; private set; }
        public static Dictionary<string, string> Overlay { get; } = new Dictionary<string, string>();

        public static void Load(Assembly app, string resourcesDir)
        {
            App = app;
            Dir = resourcesDir;
            names.Clear();
            ids.Clear();
            values.Clear();
            var resource = app.GetType("iChat.Resource");
            foreach (var kind in resource?.GetNestedTypes() ?? new Type[0])
            {
                foreach (var field in kind.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    if (field.FieldType != typeof(int))
                        continue;
                    int id = (int)field.GetValue(null);
                    names[id] = field.Name;
                    ids[KindName(kind.Name) + "/" + field.Name] = id;
                }
            }
            var dir = Path.Combine(resourcesDir, "values");
            if (!Directory.Exists(dir))
                return;
            foreach (var file in Directory.GetFiles(dir, "*.xml"))
            {
                foreach (var e in XDocument.Load(file).Root.Elements())
                {
                    var name = (string)e.Attribute("name");
                    if (name != null)
                        values[e.Name.LocalName + "/" + name] = e.Value;
                }
            }
        }

        static string KindName(string nested)
        {
            switch (nested)
            {
                case "Animation": return "anim";
                case "Attribute": return "attr";
                case "Dimension": return "dimen";
                default: return nested.ToLowerInvariant();
            }
        }

        public static string Name(int id)
        {
            return names.TryGetValue(id, out var name) ? name : null;
        }

        public static int Id(string kind, string name)
        {
            return ids.TryGetValue(kind + "/" + name.Replace('.', '_'), out var id) ? id : 0;
        }

        // "@kind/name" -> the id, 0 when it names nothing.
        public static int Ref(string value)
        {
            if (value == null || !value.StartsWith("@"))
                return 0;
            var parts = value.TrimStart('@', '+').Split('/');
            return parts.Length == 2 ? Id(parts[0], parts[1]) : 0;
        }

        /// <summary>
        /// An unknown id gives an empty string here, and GetColor and GetDimension give 0, while
        /// Android's Resources throws NotFoundException.
        /// </summary>
        public static string GetString(int id)
        {
            var name = Name(id);
            if (name == null)
                return "";
            if (Overlay.TryGetValue(name, out var over))
                return over;
            return values.TryGetValue("string/" + name, out var value) ? Text(value) : "";
        }

        // A literal or "@string/name".
        public static string Text(string value)
        {
            if (value == null)
                return null;
            if (value.StartsWith("@string/"))
                return GetString(Ref(value));
            return value.Replace("\\n", "\n").Replace("\\'", "'").Replace("\\\"", "\"");
        }

        public static int GetColor(int id)
        {
            var name = Name(id);
            return name != null && values.TryGetValue("color/" + name, out var value) ? ParseColor(value) : 0;
        }

        // "#RGB", "#ARGB", "#RRGGBB", "#AARRGGBB" or "@color/name".
        public static int ParseColor(string value)
        {
            value = value.Trim();
            if (value.StartsWith("@"))
                return GetColor(Ref(value));
            var hex = value.TrimStart('#');
            if (hex.Length <= 4)
            {
                var wide = "";
                foreach (var c in hex)
                    wide += new string(c, 2);
                hex = wide;
            }
            uint argb = uint.Parse(hex, NumberStyles.HexNumber);
            if (hex.Length == 6)
                argb |= 0xFF000000;
            return unchecked((int)argb);
        }

        public static float GetDimension(int id, float density)
        {
            var name = Name(id);
            return name != null && values.TryGetValue("dimen/" + name, out var value) ? ParseDimension(value, density) : 0;
        }

        // "16dp", "14sp", "3px" or "@dimen/name" in pixels.
        public static float ParseDimension(string value, float density)
        {
            value = value.Trim();
            if (value.StartsWith("@"))
                return GetDimension(Ref(value), density);
            int i = 0;
            while (i < value.Length && (char.IsDigit(value[i]) || value[i] == '.' || value[i] == '-'))
                i++;
            float number = float.Parse(value.Substring(0, i), CultureInfo.InvariantCulture);
            var unit = value.Substring(i);
            // sp scales by density alone, without the font scale Android applies, and any other
            // unit, such as pt, in or mm, is taken as pixels where Android converts it.
            return unit == "dp" || unit == "dip" || unit == "sp" ? number * density : number;
        }
    }
}
