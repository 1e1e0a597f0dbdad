/*
 * Draws one of two flat shapes in the graphic's color, scaled by the smaller side of its rect
 * around the rect's local origin; Heart picks a sampled heart outline, otherwise a fixed six-point
 * shape.
 */
namespace CraftingTabs {
using UnityEngine;
using UnityEngine.UI;

public class FoodSymbol : MaskableGraphic {
  public bool Heart;

  protected override void OnPopulateMesh(VertexHelper mesh) {
    mesh.Clear();
    var r = rectTransform.rect; float s = Mathf.Min(r.width, r.height);
    if (Heart) {
      mesh.AddVert(new Vector3(0, -s * .06f), color, Vector2.zero);
      // Vertex 0 sits just below center; the curve's x spans ±16, so dividing by 36 keeps the
      // width within about ±0.44 of s.
      for (int i = 0; i < 128; i++) {
        float a = Mathf.PI * 2f * i / 128f;
        float x = 16f * Mathf.Pow(Mathf.Sin(a), 3f), y = 13f * Mathf.Cos(a) - 5f * Mathf.Cos(2f * a) - 2f * Mathf.Cos(3f * a) - Mathf.Cos(4f * a);
        mesh.AddVert(new Vector3(x / 36f * s, (y + 2f) / 40f * s), color, Vector2.zero);
      }
      // The modulo wraps the last triangle back to vertex 1, closing the fan.
      for (int i = 0; i < 128; i++) mesh.AddTriangle(0, i + 1, (i + 1) % 128 + 1);
    } else {
      var pts = new[] { new Vector2(.12f, .48f), new Vector2(-.34f, -.05f), new Vector2(-.06f, -.05f), new Vector2(-.16f, -.48f), new Vector2(.34f, .12f), new Vector2(.05f, .12f) };
      foreach (var p in pts) mesh.AddVert(new Vector3(p.x * s, p.y * s), color, Vector2.zero);
      // Four triangles share vertex 2 to fill the six points.
      mesh.AddTriangle(0, 1, 2); mesh.AddTriangle(0, 2, 5); mesh.AddTriangle(2, 3, 4); mesh.AddTriangle(2, 4, 5);
    }
  }
}
}
