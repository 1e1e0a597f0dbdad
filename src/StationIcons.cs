/*
 * Loads embedded PNGs into textures on first request, cuts sprites from them and caches the
 * results until Release destroys them. Indexes 0 to 8 come from a 3×3 icon atlas, each trimmed to
 * its visible pixels, and index 9 is a separate trimmed image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace CraftingTabs {
  internal static class StationIcons {
    private static readonly List<Sprite> icons = new List<Sprite>();
    private static Texture2D forkTexture;
    private static Sprite fork;
    private static Texture2D atlas;
    internal static Sprite Get(int index) {
      // Any index outside 0 to 9 throws from the list indexer.
      if (index == 9) return GetFork();
      if (!atlas) {
        using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream("CraftingTabs.StationIcons.png"))
        using (var memory = new MemoryStream()) {
          stream.CopyTo(memory);
          atlas = new Texture2D(2, 2, TextureFormat.RGBA32, false);
          if (!atlas.LoadImage(memory.ToArray())) throw new InvalidOperationException("Invalid station icon atlas");
        }
        atlas.filterMode = FilterMode.Bilinear;
        atlas.wrapMode = TextureWrapMode.Clamp;
        Color32[] pixels = atlas.GetPixels32();
        int width = atlas.width, height = atlas.height;
        // Cells sit on a grid 1024 units high. Rows end at 365, then at 692 in the right column or
        // 704 elsewhere, then at 1024, and the columns split the width into thirds.
        for (int i = 0; i < 9; i++) {
          int x = i % 3, row = i / 3;
          int split = x == 2 ? 692 : 704;
          int top = row == 0 ? 0 : row == 1 ? 365 : split;
          int bottom = row == 0 ? 365 : row == 1 ? split : 1024;
          int left = x * width / 3, right = (x + 1) * width / 3;
          // Grid rows count from the top but Unity pixel rows count from the bottom, so the span
          // is flipped. For example, a 1536-square atlas gives cell 4 the columns 512–1023 and the
          // pixel rows 480–988.
          int y0 = height - bottom * height / 1024, y1 = height - top * height / 1024;
          int minX = right, maxX = left, minY = y1, maxY = y0;
          for (int y = y0; y < y1; y++) {
            for (int px = left; px < right; px++) {
              // Pixels with alpha 8 or less count as empty when the icon's bounds are found.
              if (pixels[y * width + px].a <= 8) continue;
              minX = Math.Min(minX, px); maxX = Math.Max(maxX, px);
              minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
            }
          }
          if (minX > maxX || minY > maxY) throw new InvalidOperationException("Empty station icon " + i);
          // The found bounds grow by one pixel on each side, clamped to the cell.
          minX = Math.Max(left, minX - 1); maxX = Math.Min(right - 1, maxX + 1);
          minY = Math.Max(y0, minY - 1); maxY = Math.Min(y1 - 1, maxY + 1);
          Sprite icon = Sprite.Create(atlas, new Rect(minX, minY, maxX - minX + 1, maxY - minY + 1), new Vector2(.5f, .5f), 100);
          icon.name = "PerfectCraftStationIcon" + i;
          icons.Add(icon);
        }
      }
      return icons[index];
    }
    private static Sprite GetFork() {
      if (fork) return fork;
      using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream("CraftingTabs.NeutralFork.png"))
      using (var memory = new MemoryStream()) {
        stream.CopyTo(memory);
        forkTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!forkTexture.LoadImage(memory.ToArray())) throw new InvalidOperationException("Invalid fork image");
      }
      forkTexture.filterMode = FilterMode.Bilinear;
      forkTexture.wrapMode = TextureWrapMode.Clamp;
      int width = forkTexture.width, height = forkTexture.height, minX = width, maxX = 0, minY = height, maxY = 0;
      Color32[] pixels = forkTexture.GetPixels32();
      for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
          if (pixels[y * width + x].a > 8) {
            minX = Math.Min(x, minX); maxX = Math.Max(x, maxX);
            minY = Math.Min(y, minY); maxY = Math.Max(y, maxY);
          }
      if (minX > maxX || minY > maxY) throw new InvalidOperationException("Empty fork image");
      fork = Sprite.Create(forkTexture, new Rect(minX, minY, maxX - minX + 1, maxY - minY + 1), new Vector2(.5f, .5f), 100);
      fork.name = "PerfectCraftNeutralFork";
      return fork;
    }
    internal static void Release() {
      // Destroys the sprites and textures and nulls the references, so the next Get reloads them
      // from the embedded resources.
      if (fork) UnityEngine.Object.Destroy(fork);
      if (forkTexture) UnityEngine.Object.Destroy(forkTexture);
      fork = null;
      forkTexture = null;
      foreach (Sprite icon in icons) if (icon) UnityEngine.Object.Destroy(icon);
      icons.Clear();
      if (atlas) UnityEngine.Object.Destroy(atlas);
      atlas = null;
    }
  }
}
