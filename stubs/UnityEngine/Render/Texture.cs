// Stand-in for Unity (not Unity's code): textures, materials, shaders and Graphics.Blit. See README.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        [SerializeField] private TextureWrapMode m_WrapMode;
        [SerializeField] private FilterMode m_FilterMode = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get => m_WrapMode; set => m_WrapMode = value; }
        public FilterMode filterMode { get => m_FilterMode; set => m_FilterMode = value; }
    }

    public class Texture2D : Texture
    {
        [SerializeField] private Color[] m_Pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// textureFormat and mipChain are ignored, and width and height only size the pixel array;
        /// Unity's Texture2D keeps them as its format, mip count and size.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_Pixels = new Color[width * height];
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != m_Pixels.Length) throw new ArgumentException("SetPixels: array size must be width * height");
            Array.Copy(colors, m_Pixels, colors.Length);
        }
        /// <summary>
        /// Does nothing in this stub; Unity uploads the pixels to the GPU here.
        /// </summary>
        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_Found = new Dictionary<string, Shader>();
        private Shader(string name) { this.name = name; }
        public static Shader Find(string name)
        {
            if (!s_Found.TryGetValue(name, out Shader s)) s_Found[name] = s = new Shader(name);
            return s;
        }
    }

    public class Material : Object
    {
        [SerializeField] private Texture m_MainTexture;
        [SerializeField] private Vector2 m_MainTextureScale = Vector2.one;

        public Material(Shader shader) { name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            name = source.name; m_MainTexture = source.m_MainTexture;
            m_MainTextureScale = source.m_MainTextureScale;
        }

        public Texture mainTexture { get => m_MainTexture; set => m_MainTexture = value; }
        public Vector2 mainTextureScale { get => m_MainTextureScale; set => m_MainTextureScale = value; }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, null);
        public static void Blit(Texture source, RenderTexture dest, Material mat) { } // nothing is drawn
    }
}
