// Stand-in for the Unity engine's assets: textures (PNG decoding handed on to StbImageSharp),
// sprites, render textures and blits, materials, JsonUtility, and audio, which prints what it plays.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using StbImageSharp;
using UnityEngine.Audio;

namespace UnityEngine {
public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
public enum RenderTextureFormat { ARGB32 = 0 }
public enum FilterMode { Point, Bilinear, Trilinear }
public enum TextureWrapMode { Repeat, Clamp }
public enum SpriteMeshType { FullRect, Tight }
public enum SpritePackingRotation { None = 0, FlipHorizontal = 1, FlipVertical = 2, Rotate180 = 3, Rotate90 = 4 }

public class Texture : Object {
  public int width { get; protected set; }
  public int height { get; protected set; }
  public FilterMode filterMode { get; set; }
  public TextureWrapMode wrapMode { get; set; }
  /// <summary>Rows from the bottom, as the engine keeps them.</summary>
  internal Color32[] pixels = new Color32[0];
  protected void Resize(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; }
}

public sealed class Texture2D : Texture {
  bool readable = true;
  public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
  /// <summary>
  /// The format and mipChain arguments are ignored here: pixels are always held as Color32 and no
  /// mipmaps exist, unlike Unity, which keeps the requested format.
  /// </summary>
  public Texture2D(int width, int height, TextureFormat format, bool mipChain) => Resize(width, height);
  /// <summary>Decodes a PNG or JPG into this texture and takes its size; false when the data is no image.</summary>
  public bool LoadImage(byte[] data) {
    ImageResult image;
    try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); } catch (Exception) { return false; }
    Resize(image.Width, image.Height);
    for (int y = 0; y < height; y++)
      for (int x = 0; x < width; x++) {
        int from = ((height - 1 - y) * width + x) * 4;
        pixels[y * width + x] = new Color32(image.Data[from], image.Data[from + 1], image.Data[from + 2], image.Data[from + 3]);
      }
    return true;
  }
  public Color32[] GetPixels32() { if (!readable) throw new InvalidOperationException("Texture '" + name + "' is not readable"); return (Color32[])pixels.Clone(); }
  public void SetPixels32(Color32[] colors) { if (colors.Length != pixels.Length) throw new ArgumentException("Wrong pixel count"); pixels = (Color32[])colors.Clone(); }
  /// <summary>
  /// This only records makeNoLongerReadable, because pixel writes already show at once. In Unity,
  /// changes from SetPixels32 reach the GPU only after Apply.
  /// </summary>
  public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) readable = false; }
  /// <summary>Copies a rect of the active render texture into this texture at (x, y).</summary>
  public void ReadPixels(Rect source, int x, int y, bool recalculateMipMaps) {
    var from = RenderTexture.active;
    for (int row = 0; row < (int)source.height; row++)
      for (int col = 0; col < (int)source.width; col++)
        pixels[(y + row) * width + x + col] = from.pixels[((int)source.y + row) * from.width + (int)source.x + col];
  }
}

public sealed class RenderTexture : Texture {
  public static RenderTexture active { get; set; }
  RenderTexture(int w, int h) => Resize(w, h);
  /// <summary>
  /// Each call builds a new texture and ignores depthBuffer and format, unlike Unity, which hands
  /// out pooled textures that may be reused.
  /// </summary>
  public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height);
  public static void ReleaseTemporary(RenderTexture texture) => Destroy(texture);
}

/// <summary>
/// Blit copies raw pixels by index without scaling, so textures of different sizes come out
/// misaligned. Unity stretches the source over the whole target.
/// </summary>
public static class Graphics {
  /// <summary>Copies the source into the target; both have the same size here.</summary>
  public static void Blit(Texture source, RenderTexture target) => Array.Copy(source.pixels, target.pixels, Math.Min(source.pixels.Length, target.pixels.Length));
}

public sealed class Sprite : Object {
  public Texture2D texture { get; private set; }
  public Rect rect { get; private set; }
  public Rect textureRect => rect;
  public Vector4 border { get; private set; }
  public bool packed => false;
  public SpritePackingRotation packingRotation => SpritePackingRotation.None;
  public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight);
  public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) {
    // Only texture and rect are kept; pivot, pixelsPerUnit, extrude and meshType are dropped, and
    // border stays zero.
    if (rect.xMin < 0 || rect.yMin < 0 || rect.xMax > texture.width || rect.yMax > texture.height) throw new ArgumentException("Sprite rect lies outside the texture");
    return new Sprite { texture = texture, rect = rect };
  }
}

public class Material : Object { }

/// <summary>
/// Values are written unquoted and lower-cased, unlike Unity, which quotes strings and keeps their
/// case.
/// </summary>
public static class JsonUtility {
  /// <summary>The public fields of the value, as one JSON object.</summary>
  public static string ToJson(object value) =>
    "{" + string.Join(",", value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public)
      .Select(f => "\"" + f.Name + "\":" + Convert.ToString(f.GetValue(value), CultureInfo.InvariantCulture).ToLowerInvariant())) + "}";
}

public sealed class AudioClip : Object { }

public sealed class AudioSource : Behaviour {
  public AudioClip clip;
  public float volume = 1f, pitch = 1f, spatialBlend = 1f, dopplerLevel = 1f, reverbZoneMix = 1f;
  public bool playOnAwake = true, loop;
  public AudioMixerGroup outputAudioMixerGroup;
  /// <summary>Prints what would be heard.</summary>
  public void PlayOneShot(AudioClip sound) =>
    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "Audio: {0} at volume {1:0.###}, pitch {2:0.##}, on {3}", sound.name, volume, pitch, outputAudioMixerGroup ? outputAudioMixerGroup.name : "master"));
}
}

namespace UnityEngine.Audio {
public sealed class AudioMixerGroup : Object { }
}
