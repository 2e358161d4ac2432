// Stand-in for Unity's graphics assets: Texture/Texture2D/RenderTexture, Sprite, Material, Shader, Mesh, PNG conversion (Airmen build without Unity).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { ARGB32 = 5 }
    public enum RenderTextureFormat { Depth = 1, Default = 7 }

    public class Texture : Object
    {
        protected int w, h;
        public int width => w;
        public int height => h;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
    }

    public sealed class Texture2D : Texture
    {
        Color[] px; int pxOwner;
        Texture2D() : this(1, 1) { }
        public Texture2D(int width, int height) { Resize(width, height); }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        internal void Resize(int width, int height) { w = Math.Max(width, 1); h = Math.Max(height, 1); px = new Color[w * h]; pxOwner = GetInstanceID(); }
        // Pixel data is copied on first write after a shallow clone (Instantiate) so copies never share pixels.
        Color[] Own() { if (pxOwner != GetInstanceID()) { px = (Color[])px.Clone(); pxOwner = GetInstanceID(); } return px; }
        int Wrap(int v, int n) => wrapMode == TextureWrapMode.Clamp ? Math.Clamp(v, 0, n - 1) : ((v % n) + n) % n;
        public Color GetPixel(int x, int y) => px[Wrap(y, h) * w + Wrap(x, w)];
        public Color[] GetPixels() => (Color[])px.Clone();
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < w && y < h) Own()[y * w + x] = c; }
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length < w * h) throw new ArgumentException("SetPixels: array size does not match the texture");
            Array.Copy(colors, Own(), w * h);
        }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        // Nothing is ever drawn, so the pixels read from the active render target are empty.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var o = Own();
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    if (destX + x < w && destY + y < h) o[(destY + y) * w + destX + x] = new Color(0, 0, 0, 0);
        }
    }

    public struct RenderBuffer { internal RenderTexture rt; }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public int depth;
        public RenderTextureFormat format;
        public bool autoGenerateMips = true, useMipMap;
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { w = width; h = height; this.depth = depth; this.format = format; }
        public RenderBuffer colorBuffer => new RenderBuffer { rt = this };
        public RenderBuffer depthBuffer => new RenderBuffer { rt = this };
        public void GenerateMips() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        // pivot is given normalized (0..1 of the rect) and reported in pixels, as Unity does.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture ? texture.name : "" };
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> idNames = new List<string>();
        static readonly Dictionary<string, object> globals = new Dictionary<string, object>();
        static readonly HashSet<string> keywords = new HashSet<string>();
        public static int globalMaximumLOD = int.MaxValue;
        public int maximumLOD = int.MaxValue;
        public static Shader Find(string name)
        {
            if (!found.TryGetValue(name, out var s) || !s) found[name] = s = new Shader { name = name };
            return s;
        }
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) { ids[name] = id = idNames.Count; idNames.Add(name); }
            return id;
        }
        internal static string NameOf(int id) => id >= 0 && id < idNames.Count ? idNames[id] : "#" + id;
        public static void SetGlobalFloat(string name, float value) => globals[name] = value;
        public static void SetGlobalTexture(string name, Texture value) => globals[name] = value;
        public static void EnableKeyword(string keyword) => keywords.Add(keyword);
        public static void DisableKeyword(string keyword) => keywords.Remove(keyword);
        internal static void ResetGlobals() { globals.Clear(); keywords.Clear(); found.Clear(); globalMaximumLOD = int.MaxValue; }
    }

    public class Material : Object
    {
        Dictionary<string, object> props = new Dictionary<string, object>(); int propsOwner;
        public Shader shader;
        Material() { }
        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; propsOwner = GetInstanceID(); }
        public Material(Material source) { shader = source.shader; name = source.name; props = new Dictionary<string, object>(source.props); propsOwner = GetInstanceID(); }
        Dictionary<string, object> Own() { if (propsOwner != GetInstanceID()) { props = new Dictionary<string, object>(props); propsOwner = GetInstanceID(); } return props; }
        T Get<T>(string n, T d) => props.TryGetValue(n, out var v) && v is T t ? t : d;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => Get("_MainTex_Offset", Vector2.zero); set => Own()["_MainTex_Offset"] = value; }
        public void SetColor(string name, Color value) => Own()[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
        public Color GetColor(string name) => Get(name, new Color(0, 0, 0, 0));
        public Color GetColor(int nameID) => GetColor(Shader.NameOf(nameID));
        public void SetFloat(string name, float value) => Own()[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOf(nameID), value);
        public void SetTexture(string name, Texture value) => Own()[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name, null);
    }

    public sealed class MaterialPropertyBlock { }

    public struct BoneWeight { public int boneIndex0; public float weight0; }

    public struct CombineInstance { public Mesh mesh; public int subMeshIndex; public Matrix4x4 transform; }

    public sealed class Mesh : Object
    {
        Vector3[] v = new Vector3[0], n = new Vector3[0];
        Vector2[] uv0 = new Vector2[0], uv1 = new Vector2[0];
        BoneWeight[] bw = new BoneWeight[0];
        Matrix4x4[] bind = new Matrix4x4[0];
        int[][] subs = { new int[0] };
        public Bounds bounds;
        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();
        public Vector3[] vertices { get => Copy(v); set { v = Copy(value); RecalculateBounds(); } }
        public Vector3[] normals { get => Copy(n); set => n = Copy(value); }
        public Vector2[] uv { get => Copy(uv0); set => uv0 = Copy(value); }
        public Vector2[] uv2 { get => Copy(uv1); set => uv1 = Copy(value); }
        public BoneWeight[] boneWeights { get => Copy(bw); set => bw = Copy(value); }
        public Matrix4x4[] bindposes { get => Copy(bind); set => bind = Copy(value); }
        public int subMeshCount => subs.Length;
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (var s in subs) all.AddRange(s); return all.ToArray(); }
            set { subs = new[] { Copy(value) }; RecalculateBounds(); }
        }
        public int[] GetTriangles(int submesh) => Copy(subs[submesh]);
        public void MarkDynamic() { }
        public void RecalculateBounds()
        {
            if (v.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(v[0], Vector3.zero);
            foreach (var p in v) b.Encapsulate(p);
            bounds = b;
        }
        // Area-weighted face normals summed per vertex.
        public void RecalculateNormals()
        {
            var acc = new Vector3[v.Length];
            foreach (var s in subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    var f = Vector3.Cross(v[s[i + 1]] - v[s[i]], v[s[i + 2]] - v[s[i]]);
                    acc[s[i]] += f; acc[s[i + 1]] += f; acc[s[i + 2]] += f;
                }
            for (int i = 0; i < acc.Length; i++) acc[i] = acc[i].normalized;
            n = acc;
        }
        // Concatenates the instances' vertices (moved by their matrices) and the chosen submesh's triangles.
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            var V = new List<Vector3>(); var N = new List<Vector3>(); var U0 = new List<Vector2>(); var U1 = new List<Vector2>();
            var S = new List<List<int>>();
            bool hasN = false, hasU0 = false, hasU1 = false;
            foreach (var ci in combine) if (ci.mesh) { hasN |= ci.mesh.n.Length > 0; hasU0 |= ci.mesh.uv0.Length > 0; hasU1 |= ci.mesh.uv1.Length > 0; }
            foreach (var ci in combine)
            {
                var m = ci.mesh; if (!m) continue;
                var mat = useMatrices ? ci.transform : Matrix4x4.identity;
                int baseV = V.Count, cnt = m.v.Length;
                for (int i = 0; i < cnt; i++)
                {
                    V.Add(mat.MultiplyPoint3x4(m.v[i]));
                    if (hasN) N.Add(i < m.n.Length ? mat.MultiplyVector(m.n[i]).normalized : Vector3.zero);
                    if (hasU0) U0.Add(i < m.uv0.Length ? m.uv0[i] : Vector2.zero);
                    if (hasU1) U1.Add(i < m.uv1.Length ? m.uv1[i] : Vector2.zero);
                }
                if (!mergeSubMeshes || S.Count == 0) S.Add(new List<int>());
                if (ci.subMeshIndex < m.subs.Length) foreach (int t in m.subs[ci.subMeshIndex]) S[S.Count - 1].Add(baseV + t);
            }
            v = V.ToArray(); n = N.ToArray(); uv0 = U0.ToArray(); uv1 = U1.ToArray();
            bw = new BoneWeight[0]; bind = new Matrix4x4[0];
            subs = S.Count == 0 ? new[] { new int[0] } : S.ConvertAll(l => l.ToArray()).ToArray();
            RecalculateBounds();
        }
    }

    // PNG encode/decode (8-bit RGBA out; 8-bit gray/RGB/palette/alpha in), rows bottom-up as Unity stores them.
    public static class ImageConversion
    {
        static readonly byte[] Sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
        static uint[] crcTable;
        static uint Crc(byte[] type, byte[] data)
        {
            if (crcTable == null)
            {
                crcTable = new uint[256];
                for (uint i = 0; i < 256; i++) { uint c = i; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; crcTable[i] = c; }
            }
            uint r = 0xFFFFFFFFu;
            foreach (var b in type) r = crcTable[(r ^ b) & 0xFF] ^ (r >> 8);
            foreach (var b in data) r = crcTable[(r ^ b) & 0xFF] ^ (r >> 8);
            return r ^ 0xFFFFFFFFu;
        }
        static void BE(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
        static void Chunk(Stream s, string type, byte[] data)
        {
            var t = System.Text.Encoding.ASCII.GetBytes(type);
            BE(s, (uint)data.Length); s.Write(t); s.Write(data); BE(s, Crc(t, data));
        }
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            var raw = new MemoryStream();
            for (int y = h - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < w; x++) { Color32 c = tex.GetPixel(x, y); raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a); }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) raw.WriteTo(zs);
            var o = new MemoryStream();
            o.Write(Sig);
            var hdr = new MemoryStream(); BE(hdr, (uint)w); BE(hdr, (uint)h); hdr.Write(new byte[] { 8, 6, 0, 0, 0 });
            Chunk(o, "IHDR", hdr.ToArray()); Chunk(o, "IDAT", z.ToArray()); Chunk(o, "IEND", new byte[0]);
            return o.ToArray();
        }
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            try
            {
                if (data == null || data.Length < 33) return false;
                for (int i = 0; i < 8; i++) if (data[i] != Sig[i]) return false;
                int w = 0, h = 0, depth = 0, type = 0, p = 8; byte[] pal = null, trns = null; var idat = new MemoryStream();
                while (p + 8 <= data.Length)
                {
                    int len = (data[p] << 24) | (data[p + 1] << 16) | (data[p + 2] << 8) | data[p + 3];
                    string t = System.Text.Encoding.ASCII.GetString(data, p + 4, 4); int d = p + 8;
                    if (t == "IHDR")
                    {
                        w = (data[d] << 24) | (data[d + 1] << 16) | (data[d + 2] << 8) | data[d + 3];
                        h = (data[d + 4] << 24) | (data[d + 5] << 16) | (data[d + 6] << 8) | data[d + 7];
                        depth = data[d + 8]; type = data[d + 9];
                        if (depth != 8 || data[d + 12] != 0) return false;
                    }
                    else if (t == "PLTE") pal = data[d..(d + len)];
                    else if (t == "tRNS") trns = data[d..(d + len)];
                    else if (t == "IDAT") idat.Write(data, d, len);
                    else if (t == "IEND") break;
                    p = d + len + 4;
                }
                int bpp = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
                if (w <= 0 || h <= 0 || bpp == 0) return false;
                idat.Position = 0;
                var raw = new MemoryStream();
                using (var zs = new ZLibStream(idat, CompressionMode.Decompress)) zs.CopyTo(raw);
                var b = raw.ToArray(); int stride = w * bpp;
                var prev = new byte[stride]; var cur = new byte[stride];
                tex.Resize(w, h);
                for (int y = 0; y < h; y++)
                {
                    int f = b[y * (stride + 1)]; Array.Copy(b, y * (stride + 1) + 1, cur, 0, stride);
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= bpp ? cur[i - bpp] : 0, up = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                        int pr = f switch
                        {
                            1 => a, 2 => up, 3 => (a + up) / 2,
                            4 => Math.Abs(up - c) <= Math.Abs(a - c) && Math.Abs(up - c) <= Math.Abs(a + up - 2 * c) ? a : Math.Abs(a - c) <= Math.Abs(a + up - 2 * c) ? up : c,
                            _ => 0
                        };
                        cur[i] = (byte)(cur[i] + pr);
                    }
                    for (int x = 0; x < w; x++)
                    {
                        int o = x * bpp; Color32 px;
                        switch (type)
                        {
                            case 0: px = new Color32(cur[o], cur[o], cur[o], 255); break;
                            case 2: px = new Color32(cur[o], cur[o + 1], cur[o + 2], 255); break;
                            case 3: int k = cur[o]; px = new Color32(pal[k * 3], pal[k * 3 + 1], pal[k * 3 + 2], trns != null && k < trns.Length ? trns[k] : (byte)255); break;
                            case 4: px = new Color32(cur[o], cur[o], cur[o], cur[o + 1]); break;
                            default: px = new Color32(cur[o], cur[o + 1], cur[o + 2], cur[o + 3]); break;
                        }
                        tex.SetPixel(x, h - 1 - y, px);
                    }
                    (prev, cur) = (cur, prev);
                }
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}
