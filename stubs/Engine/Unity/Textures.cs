// Stand-in for Unity's textures and what draws into them: Texture, Texture2D, RenderTexture, Sprite, Material,
// ImageConversion (real PNG/JPEG through StbImageSharp and StbImageWriteSharp), Graphics.Blit (nearest-pixel scaling),
// GL.Clear and AsyncGPUReadback (answers on the next frame). Pixels are kept bottom row first, as Unity keeps them.
using System;
using System.IO;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum FilterMode { Bilinear }

    public abstract class Texture : Object
    {
        internal Color32[] pixels = new Color32[0];
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        internal void Resize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
            pixels = new Color32[newWidth * newHeight];
        }
    }

    public sealed class Texture2D : Texture
    {
        // RGB24 keeps no alpha: its pixels are opaque whatever alpha they are set with.
        private readonly bool opaque;

        public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = true)
        {
            Resize(width, height);
            opaque = textureFormat == TextureFormat.RGB24;
        }

        public bool Reinitialize(int width, int height)
        {
            Resize(width, height);
            return true;
        }

        public void SetPixels32(Color32[] colors) => SetPixels32(0, 0, width, height, colors);

        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            for (var row = 0; row < blockHeight; row++)
            {
                Array.Copy(colors, row * blockWidth, pixels, (y + row) * width + x, blockWidth);
                if (opaque)
                    for (var i = (y + row) * width + x; i < (y + row) * width + x + blockWidth; i++) pixels[i].a = 255;
            }
        }

        /// <summary>Pixels already live in the texture; nothing is uploaded.</summary>
        public void Apply(bool updateMipmaps = true) { }

        /// <summary>Copies from RenderTexture.active.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            for (var y = 0; y < (int)source.height; y++)
                for (var x = 0; x < (int)source.width; x++)
                    pixels[(destY + y) * width + destX + x] = from.pixels[((int)source.y + y) * from.width + (int)source.x + x];
        }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            Resize(width, height);
            this.depth = depth;
            this.format = format;
        }

        public static RenderTexture active { get; set; }
        public int depth { get; }
        public RenderTextureFormat format { get; }
        /// <summary>
        /// The body is empty, so the pixels stay allocated and readable, while Unity frees the
        /// texture's GPU memory.
        /// </summary>
        public void Release() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new() { texture = texture, rect = rect, pivot = pivot };
    }

    public class Material : Object
    {
        public Material(string name) => this.name = name;

        public Material(Material source)
        {
            name = source.name;
            mainTexture = source.mainTexture;
        }

        public Texture mainTexture { get; set; }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            try
            {
                var image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                tex.Reinitialize(image.Width, image.Height);
                for (var y = 0; y < image.Height; y++)
                    for (var x = 0; x < image.Width; x++)
                    {
                        var i = ((image.Height - 1 - y) * image.Width + x) * 4;
                        tex.pixels[y * image.Width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                    }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static byte[] EncodeToPNG(this Texture2D tex) => Encode(ToBytes(tex.pixels), tex.width, tex.height, null);

        /// <summary>RGBA bytes, bottom row first, into a real JPEG.</summary>
        public static byte[] EncodeArrayToJPG(Array array, GraphicsFormat format, uint width, uint height, uint rowBytes = 0, int quality = 75) =>
            Encode((byte[])array, (int)width, (int)height, quality);

        internal static byte[] ToBytes(Color32[] colors)
        {
            var bytes = new byte[colors.Length * 4];
            for (var i = 0; i < colors.Length; i++)
                (bytes[i * 4], bytes[i * 4 + 1], bytes[i * 4 + 2], bytes[i * 4 + 3]) = (colors[i].r, colors[i].g, colors[i].b, colors[i].a);
            return bytes;
        }

        private static byte[] Encode(byte[] rgba, int width, int height, int? quality)
        {
            // File formats start at the top row.
            var flipped = new byte[width * height * 4];
            for (var y = 0; y < height; y++) Array.Copy(rgba, y * width * 4, flipped, (height - 1 - y) * width * 4, width * 4);
            using var output = new MemoryStream();
            var writer = new StbImageWriteSharp.ImageWriter();
            if (quality is { } q) writer.WriteJpg(flipped, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, output, q);
            else writer.WritePng(flipped, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, output);
            return output.ToArray();
        }
    }

    public static class Graphics
    {
        /// <summary>Scales the source into the destination, nearest pixel.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // The source's filterMode is ignored, and each destination pixel takes the source
            // pixel at its scaled coordinate, while Unity samples with the source's filter mode,
            // so a bilinear source gets blended.
            for (var y = 0; y < dest.height; y++)
                for (var x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            if (clearColor && RenderTexture.active != null) Array.Fill(RenderTexture.active.pixels, (Color32)backgroundColor);
        }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { R8G8B8A8_UNorm = 8 }
}

namespace UnityEngine.Rendering
{
    public struct AsyncGPUReadbackRequest
    {
        internal byte[] data;
        public bool hasError => data == null;
        /// <summary>
        /// The byte buffer is cast straight to T[], so only T = byte works here, while Unity
        /// reinterprets the buffer for any struct type such as Color32.
        /// </summary>
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct => new((T[])(object)data);
    }

    public static class AsyncGPUReadback
    {
        /// <summary>The pixels are taken now and handed to the callback on the next frame.</summary>
        public static void Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        {
            // mipIndex and dstFormat are ignored, so the data is always four bytes per pixel in
            // RGBA order, bottom row first, while Unity converts to the requested format; the
            // callback runs in RunDue at the start of the next Frame.
            var request = new AsyncGPUReadbackRequest { data = src == null ? null : ImageConversion.ToBytes(src.pixels) };
            EngineLoop.Due.Add(() => callback(request));
        }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Temp }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        private readonly T[] items;
        public NativeArray(T[] array) => items = array;
        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public T[] ToArray() => (T[])items.Clone();
        /// <summary>
        /// The body is empty, and the array stays usable after Dispose, while Unity frees the
        /// memory and throws on later access.
        /// </summary>
        public void Dispose() { }
    }
}
