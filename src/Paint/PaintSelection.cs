/*
 * Turns a screen-space outline into a boolean coverage grid and answers whether a world point
 * falls inside it. The constructor sizes the grid to the outline's bounding box in pixels, and
 * Fill rasterizes the polygon into it once. Contains then culls back faces, projects the point and
 * reads one cell. The camera matrices and position are captured at construction, so later camera
 * movement does not change the answers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VesselPainter.Paint
{
    // The patch outline selection: every covered point of the mesh that faces the camera.
    // The coverage lives in a screen grid instead of one test per vertex: the outline is
    // projected to the screen once and rasterized, and a point is then a few array reads.
    public class PaintSelection
    {
        /// <summary>
        /// Caps the longer grid side: larger outlines get cells several pixels wide instead of more
        /// cells.
        /// </summary>
        private const int MaxBitmapSide = 1024;

        private readonly Matrix4x4 worldToClip;
        private readonly Rect pixelRect;
        private readonly Vector3 cameraPosition;
        private readonly int left;
        private readonly int bottom;
        private readonly int width;
        private readonly int height;
        private readonly int cell;
        private readonly bool[] inside;

        public PaintSelection(Camera camera, List<Vector2> polygon)
            : this(camera.projectionMatrix * camera.worldToCameraMatrix, camera.pixelRect, camera.transform.position, polygon)
        {
        }

        // Takes the camera matrices directly instead of a live camera.
        internal PaintSelection(Matrix4x4 worldToClip, Rect pixelRect, Vector3 cameraPosition, List<Vector2> polygon)
        {
            this.worldToClip = worldToClip;
            this.pixelRect = pixelRect;
            this.cameraPosition = cameraPosition;
            // The bounding box starts from the first point, so an empty polygon throws here.
            Vector2 min = polygon[0], max = polygon[0];
            foreach (var p in polygon) {
                min = Vector2.Min(min, p);
                max = Vector2.Max(max, p);
            }
            left = Mathf.FloorToInt(min.x);
            bottom = Mathf.FloorToInt(min.y);
            // The +1 makes the span inclusive: an outline from x 0 to x 100 covers 101 pixels.
            int spanX = Mathf.CeilToInt(max.x) - left + 1, spanY = Mathf.CeilToInt(max.y) - bottom + 1;
            // For example, a span of 3000 by 800 pixels gives cell 3, width 1000 and height 267.
            cell = Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(spanX, spanY) / (float)MaxBitmapSide));
            width = Mathf.Max(1, Mathf.CeilToInt(spanX / (float)cell));
            height = Mathf.Max(1, Mathf.CeilToInt(spanY / (float)cell));
            inside = new bool[width * height];
            Fill(polygon);
        }

        public readonly List<Vector3> Outline = new List<Vector3>();

        public bool IsEmpty
        {
            get
            {
                // Scans the whole grid on every call.
                foreach (var value in inside) {
                    if (value) {
                        return false;
                    }
                }
                return true;
            }
        }

        // Points whose normal faces away from the camera are never selected; the others are
        // projected to the screen and looked up in the coverage grid.
        public bool Contains(Vector3 world, Vector3 normal)
        {
            // A zero or negative dot product between the normal and the direction to the camera
            // means the point faces away or is edge-on.
            if (Vector3.Dot(normal, cameraPosition - world) <= 0.0f) {
                return false;
            }
            var clip = worldToClip * new Vector4(world.x, world.y, world.z, 1.0f);
            // Points at or behind the camera plane have w near zero or negative and would project
            // wrongly.
            if (clip.w <= 1e-6f) {
                return false;
            }
            // Maps clip space through normalized coordinates (-1 to 1) into the camera's pixel
            // rectangle; x 0 in a rect 1920 wide at x 0 gives pixel 960.
            float px = pixelRect.x + (clip.x / clip.w * 0.5f + 0.5f) * pixelRect.width;
            float py = pixelRect.y + (clip.y / clip.w * 0.5f + 0.5f) * pixelRect.height;
            int cx = Mathf.FloorToInt((px - left) / cell);
            int cy = Mathf.FloorToInt((py - bottom) / cell);
            // A point outside the grid's bounds is outside the selection.
            return cx >= 0 && cy >= 0 && cx < width && cy < height && inside[cy * width + cx];
        }

        // Coverage by scanlines against the cell centers: every cell whose center lies between
        // an even and the following odd crossing belongs to the selection.
        private void Fill(List<Vector2> polygon)
        {
            var crossings = new List<float>();
            for (int row = 0; row < height; row++) {
                // Each row is sampled once, at its centre line.
                float y = bottom + (row + 0.5f) * cell;
                crossings.Clear();
                for (int i = 0; i < polygon.Count; i++) {
                    Vector2 a = polygon[i], b = polygon[(i + 1) % polygon.Count];
                    // The half-open test counts a vertex lying exactly on the scanline once and
                    // skips horizontal edges, so the division below never has a zero divisor.
                    if ((a.y <= y && b.y > y) || (b.y <= y && a.y > y)) {
                        crossings.Add(a.x + (y - a.y) / (b.y - a.y) * (b.x - a.x));
                    }
                }
                crossings.Sort();
                for (int i = 0; i + 1 < crossings.Count; i += 2) {
                    // The first column is the one whose centre lies at or right of the left
                    // crossing; a crossing 10 pixels right of left with cell 4 gives column 2,
                    // whose centre is at 10.
                    int first = Mathf.Max(0, Mathf.CeilToInt((crossings[i] - left) / cell - 0.5f));
                    // Both ends are clamped to the grid, since crossings can lie outside it.
                    int last = Mathf.Min(width - 1, Mathf.FloorToInt((crossings[i + 1] - left) / cell - 0.5f));
                    for (int col = first; col <= last; col++) {
                        inside[row * width + col] = true;
                    }
                }
            }
        }
    }
}
