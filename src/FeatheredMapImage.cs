/*
 * Draws a raw image as a 4 by 4 vertex grid whose outer ring of vertices is fully transparent, so
 * the texture fades out over a border of the feather width; with a feather of zero or less it
 * falls back to RawImage's normal mesh. SetFeather stores the width and marks the vertices dirty,
 * which makes OnPopulateMesh rebuild the grid.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PlayerMapLayers
{
    /// <summary>Raw image whose exact map bounds get a transparent border.</summary>
    internal sealed class FeatheredMapImage : RawImage
    {
        private float _feather;

        internal void SetFeather(float value)
        {
            // Skips the mesh rebuild when the width has not meaningfully changed.
            if (Mathf.Approximately(_feather, value)) return;
            _feather = value;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper v)
        {
            if (_feather <= 0f)
            {
                base.OnPopulateMesh(v);
                return;
            }
            v.Clear();
            Rect r = rectTransform.rect;
            if (r.width <= 0f || r.height <= 0f) return;
            // Caps the feather at 45% of the shorter side so the inner columns and rows never
            // cross; for a 100 by 40 rect and a feather of 30, min(30, 18) gives 18.
            float feather = Mathf.Min(_feather, Mathf.Min(r.width, r.height) * 0.45f);
            float[] xs = { 0f, feather, r.width - feather, r.width };
            float[] ys = { 0f, feather, r.height - feather, r.height };
            for (int row = 0; row < 4; row++)
                for (int column = 0; column < 4; column++)
                {
                    Color colour = color;
                    // Every vertex on the outer row or column gets alpha 0, so only the four inner
                    // vertices keep the full colour.
                    if (column == 0 || column == 3 || row == 0 || row == 3) colour.a = 0f;
                    // UVs are placed proportionally inside uvRect, so the feathered border shows
                    // the texture's edge rather than squeezing it.
                    v.AddVert(new Vector2(r.xMin + xs[column], r.yMin + ys[row]),
                        colour,
                        new Vector2(uvRect.x + xs[column] / r.width * uvRect.width,
                                    uvRect.y + ys[row] / r.height * uvRect.height));
                    if (column == 0 || row == 0) continue;
                    // For vertex (row, column), index-5 is (row-1, column-1), index-1 is (row,
                    // column-1) and index-4 is (row-1, column), so each pass closes the cell below
                    // and to the left; row 0 and column 0 skip because that cell's corners do not
                    // exist yet.
                    int index = row * 4 + column;
                    v.AddTriangle(index - 5, index - 1, index);
                    v.AddTriangle(index - 5, index, index - 4);
                }
        }
    }
}
