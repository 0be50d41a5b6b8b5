// Stand-in for the Vintage Story API (Vintagestory.API.Datastructures), written for this mod: attribute trees
// that keep values, serialise to bytes and back, and JSON objects read from asset files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Vintagestory.API.Datastructures
{
    public interface IAttribute
    {
        object GetValue();
        IAttribute Clone();
    }

    public class ScalarAttribute<T> : IAttribute
    {
        public T value;
        public object GetValue() => value;
        public virtual IAttribute Clone() => (IAttribute)MemberwiseClone();
        public override bool Equals(object obj) => obj is ScalarAttribute<T> o && Equals(o.value, value);
        public override int GetHashCode() => value?.GetHashCode() ?? 0;
    }

    public class IntAttribute : ScalarAttribute<int> { public IntAttribute(int v = 0) { value = v; } }
    public class LongAttribute : ScalarAttribute<long> { public LongAttribute(long v = 0) { value = v; } }
    public class DoubleAttribute : ScalarAttribute<double> { public DoubleAttribute(double v = 0) { value = v; } }
    public class BoolAttribute : ScalarAttribute<bool> { public BoolAttribute(bool v = false) { value = v; } }
    public class StringAttribute : ScalarAttribute<string> { public StringAttribute(string v = "") { value = v; } }

    public class StringArrayAttribute : IAttribute
    {
        public string[] value;
        public StringArrayAttribute(string[] value) { this.value = value ?? Array.Empty<string>(); }
        public object GetValue() => value;
        public IAttribute Clone() => new StringArrayAttribute((string[])value.Clone());
        public override bool Equals(object obj) => obj is StringArrayAttribute o && o.value.SequenceEqual(value);
        public override int GetHashCode() => value.Length;
    }

    public interface ITreeAttribute : IAttribute, IEnumerable<KeyValuePair<string, IAttribute>>
    {
        IAttribute this[string key] { get; set; }
        int Count { get; }
        void RemoveAttribute(string key);
        string GetString(string key, string defaultValue = null);
        void SetString(string key, string value);
        int GetInt(string key, int defaultValue = 0);
        void SetInt(string key, int value);
        bool GetBool(string key, bool defaultValue = false);
        void SetBool(string key, bool value);
        ITreeAttribute GetTreeAttribute(string key);
        ITreeAttribute GetOrAddTreeAttribute(string key);
    }

    public class TreeAttribute : ITreeAttribute
    {
        protected readonly Dictionary<string, IAttribute> attributes = new();

        public IAttribute this[string key]
        {
            get => attributes.TryGetValue(key, out var a) ? a : null;
            set { if (value == null) attributes.Remove(key); else attributes[key] = value; }
        }
        public int Count => attributes.Count;
        public void RemoveAttribute(string key) => attributes.Remove(key);

        T Scalar<T>(string key, T def) => attributes.TryGetValue(key, out var a) && a.GetValue() is T v ? v : def;

        public string GetString(string key, string defaultValue = null) => Scalar(key, defaultValue);
        public void SetString(string key, string value) => attributes[key] = new StringAttribute(value);
        public int GetInt(string key, int defaultValue = 0) => Scalar(key, defaultValue);
        public void SetInt(string key, int value) => attributes[key] = new IntAttribute(value);
        public bool GetBool(string key, bool defaultValue = false) => Scalar(key, defaultValue);
        public void SetBool(string key, bool value) => attributes[key] = new BoolAttribute(value);
        public ITreeAttribute GetTreeAttribute(string key) => this[key] as ITreeAttribute;
        public ITreeAttribute GetOrAddTreeAttribute(string key)
        {
            if (GetTreeAttribute(key) is { } t) return t;
            var tree = new TreeAttribute();
            attributes[key] = tree;
            return tree;
        }

        public object GetValue() => this;
        public IAttribute Clone() => CreateFromBytes(ToBytes());
        public IEnumerator<KeyValuePair<string, IAttribute>> GetEnumerator() => attributes.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        public override bool Equals(object obj) => obj is TreeAttribute o && o.Count == Count
            && attributes.All(kv => o.attributes.TryGetValue(kv.Key, out var v) && v.Equals(kv.Value));
        public override int GetHashCode() => Count;

        public byte[] ToBytes()
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms)) Write(w);
            return ms.ToArray();
        }

        void Write(BinaryWriter w)
        {
            w.Write(attributes.Count);
            foreach (var (key, a) in attributes)
            {
                w.Write(key);
                switch (a)
                {
                    case IntAttribute i: w.Write((byte)1); w.Write(i.value); break;
                    case LongAttribute l: w.Write((byte)2); w.Write(l.value); break;
                    case DoubleAttribute d: w.Write((byte)3); w.Write(d.value); break;
                    case BoolAttribute b: w.Write((byte)4); w.Write(b.value); break;
                    case StringAttribute s: w.Write((byte)5); w.Write(s.value ?? ""); break;
                    case StringArrayAttribute sa: w.Write((byte)6); w.Write(sa.value.Length); foreach (var s in sa.value) w.Write(s ?? ""); break;
                    case TreeAttribute t: w.Write((byte)7); t.Write(w); break;
                    // Only the seven classes above can be written: any other IAttribute, even
                    // another ScalarAttribute<T>, throws here, and ToBytes and Clone throw with it
                    // because both go through Write. The game's own trees also serialise other
                    // kinds, such as float and item stack attributes.
                    default: throw new InvalidOperationException("Unknown attribute " + a.GetType().Name);
                }
            }
        }

        void Read(BinaryReader r)
        {
            int n = r.ReadInt32();
            for (int k = 0; k < n; k++)
            {
                string key = r.ReadString();
                attributes[key] = r.ReadByte() switch
                {
                    1 => new IntAttribute(r.ReadInt32()),
                    2 => new LongAttribute(r.ReadInt64()),
                    3 => new DoubleAttribute(r.ReadDouble()),
                    4 => new BoolAttribute(r.ReadBoolean()),
                    5 => new StringAttribute(r.ReadString()),
                    6 => new StringArrayAttribute(Enumerable.Range(0, r.ReadInt32()).Select(_ => r.ReadString()).ToArray()),
                    7 => ReadTree(r),
                    var t => throw new InvalidDataException("Unknown attribute type " + t),
                };
            }
        }

        static TreeAttribute ReadTree(BinaryReader r) { var t = new TreeAttribute(); t.Read(r); return t; }

        public static TreeAttribute CreateFromBytes(byte[] data)
        {
            using var r = new BinaryReader(new MemoryStream(data));
            return ReadTree(r);
        }
    }

    /// <summary>A tree whose changes the game would send to the clients; here every side shares the object.</summary>
    public class SyncedTreeAttribute : TreeAttribute
    {
        public readonly List<string> DirtyPaths = new();
        /// <summary>
        /// Only appends to DirtyPaths: nothing is sent, the list is never cleared, and a path
        /// marked twice is listed twice.
        /// </summary>
        public void MarkPathDirty(string path) => DirtyPaths.Add(path);
    }

    /// <summary>A read-only view of a JSON token from an asset file.</summary>
    public class JsonObject
    {
        readonly JToken token;
        public JsonObject(JToken token) { this.token = token; }
        public JsonObject this[string key] => new JsonObject((token as JObject)?[key]);
        public bool Exists => token != null && token.Type != JTokenType.Null;
        public JToken Token => token;
        public bool IsTrue(string key) => (token as JObject)?[key] is JValue v && (v.Type == JTokenType.Boolean ? (bool)v : string.Equals(v.ToString(), "true", StringComparison.OrdinalIgnoreCase));
        public string AsString(string def = null) => token is JValue v ? v.ToString() : def;
    }
}
