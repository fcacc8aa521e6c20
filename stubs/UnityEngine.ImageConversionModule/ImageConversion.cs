// Stand-in for the Unity engine's image conversion module (PNG/JPG decoding with StbImageSharp), not the real engine.
using StbImageSharp;

namespace UnityEngine {
 public static class ImageConversion {
  public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
  public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) {
   ImageResult image;
   try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); } catch { return false; }
   if (image == null) return false;
   int w = image.Width, h = image.Height;
   var pixels = new Color[w * h];
   for (int y = 0; y < h; y++)
    for (int x = 0; x < w; x++) {
     int i = ((h - 1 - y) * w + x) * 4; // Unity's row 0 is the bottom of the image
     pixels[y * w + x] = new Color(image.Data[i] / 255f, image.Data[i + 1] / 255f, image.Data[i + 2] / 255f, image.Data[i + 3] / 255f);
    }
   tex.Reinitialize(w, h); tex.SetPixels(pixels); tex.Apply();
   return true;
  }
 }
}
