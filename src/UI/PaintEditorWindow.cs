/*
 * Draws the paint-mode window with Unity's immediate-mode GUI and writes every choice straight
 * back to the PaintTool it was given, so the window keeps no paint settings of its own. The owner
 * calls OnGUI each frame, and GUILayout.Window then calls DrawWindow. DrawWindow lays out, in this
 * order, the tools, the layers (hidden for the eraser), the brush sliders, the actions and a hint
 * box. Icons are loaded by name on first use and cached per window, while the checker texture and
 * the hint style are built when first needed. Besides the window rect, the only other state is the
 * clear-craft confirmation deadline.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VesselPainter.Paint;

namespace VesselPainter.UI
{
    // The little window shown while paint mode is on: tool, layer, brush settings, undo.
    public class PaintEditorWindow
    {
        /// <summary>
        /// Fixed id for GUILayout.Window; IMGUI tells windows apart by this id, so it must not
        /// clash with another window drawn in the same frame.
        /// </summary>
        private const int WindowId = 22097;
        private const float Width = 300f;
        private const float ToolButtonSize = 38f;
        private const float ActionButtonHeight = 30f;
        private const float LayerRowHeight = 24f;
        private const float SliderRowHeight = 22f;
        private const float ShapeButtonSize = 28f;
        private const float HintHeight = 52f;
        /// <summary>
        /// How long, in real seconds, the Clear craft button stays armed after the first click.
        /// </summary>
        private const float ConfirmSeconds = 3f;
        private const string IconFolder = "VesselPainter/Icons/";

        private static readonly string[] LayerNames = { "Layer 1", "Layer 2", "Layer 3", "Layer 4" };

        private readonly PaintTool tool;
        private readonly Dictionary<string, Texture2D> icons = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Starts 60 px left of a right-aligned spot and 120 px down; the height of 10 is only a
        /// seed, because GUILayout.Window grows the rect to fit its content each frame.
        /// </summary>
        private Rect windowRect = new Rect(Screen.width - Width - 60f, 120f, Width, 10f);
        /// <summary>
        /// Real-time deadline for the second Clear craft click; -1 means not armed, since
        /// realtimeSinceStartup is never negative.
        /// </summary>
        private float clearCraftArmedUntil = -1f;

        public PaintEditorWindow(PaintTool tool)
        {
            this.tool = tool;
        }

        /// <summary>
        /// Tests a point in GUI coordinates, where y grows downward, against the rect the window
        /// had after its last layout.
        /// </summary>
        public bool Contains(Vector2 guiPoint)
        {
            return windowRect.Contains(guiPoint);
        }

        public void OnGUI()
        {
            // The returned rect carries both the user's drag and the height fitted to the content,
            // so it must be stored back for the next frame.
            windowRect = GUILayout.Window(WindowId, windowRect, DrawWindow, "Vessel Painter",
                GUILayout.Width(Width));
        }

        private void DrawWindow(int id)
        {
            // Close button placed with absolute coordinates in the title bar; leaving paint mode
            // returns at once, so the rest of the window is not drawn this frame.
            if (GUI.Button(new Rect(windowRect.width - 26f, 4f, 20f, 18f), "x"))
            {
                tool.SetPaintMode(false);
                return;
            }

            DrawTools();
            // The eraser removes paint regardless of layer, so the layer list is hidden while it
            // is active.
            if (tool.CurrentTool != PaintTool.Tool.Eraser)
            {
                GUILayout.Space(6f);
                DrawLayers();
            }
            GUILayout.Space(6f);
            DrawBrush();

            GUILayout.Space(6f);
            DrawActions();

            GUILayout.Space(4f);
            // Drawn after every control, so GUI.tooltip already holds the tooltip of the control
            // under the mouse.
            GUILayout.Label(Hint(), HintStyle(), GUILayout.ExpandWidth(true), GUILayout.Height(HintHeight));

            // Only the 22 px title strip drags the window; its rightmost 30 px are left out, which
            // covers the close button so clicks there are not taken as drags.
            GUI.DragWindow(new Rect(0f, 0f, windowRect.width - 30f, 22f));
        }

        private void DrawTools()
        {
            GUILayout.Label("Tool: " + ToolName(tool.CurrentTool));
            GUILayout.BeginHorizontal();
            ToolButton(PaintTool.Tool.Brush, "brush", "Brush: drag to paint, Shift+click for a line");
            ToolButton(PaintTool.Tool.Line, "line", "Line: click the start, then the end");
            ToolButton(PaintTool.Tool.Eraser, "eraser", "Eraser: drag to remove paint");
            ToolButton(PaintTool.Tool.AreaFill, "areafill", "Area fill: click a surface to fill it with the selected layer");
            ToolButton(PaintTool.Tool.ClearPart, "clearpart", "Clear part: click a part to remove all its paint");
            ToolButton(PaintTool.Tool.SelectRect, "selectarea", "Rectangle selection: drag a rectangle; painting then stays inside it");
            ToolButton(PaintTool.Tool.SelectLasso, "lasso", "Lasso selection: hold the mouse and draw around an area; painting then stays inside it");
            GUILayout.EndHorizontal();

            // The selection note and its clear button appear only while a selection exists.
            if (tool.HasSelection)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Painting stays inside the selection.");
                if (GUILayout.Button(new GUIContent("Clear selection",
                        "Remove the selection, so the whole craft can be painted again"), GUILayout.Width(110f)))
                {
                    tool.ClearSelection();
                }
                GUILayout.EndHorizontal();
            }

            // Toggles drawn in button style; the label flips with the state and carries a leading
            // space that separates it from the icon.
            tool.MirrorMode = GUILayout.Toggle(tool.MirrorMode,
                ContentWithText("mirror", tool.MirrorMode ? " Mirror mode: on" : " Mirror mode: off",
                    "Mirror mode: symmetry counterparts get the same paint; a part without counterparts is painted symmetrically onto itself, by the editor's symmetry setting"),
                GUI.skin.button, GUILayout.Height(ActionButtonHeight));

            tool.SurfaceProjection = GUILayout.Toggle(tool.SurfaceProjection,
                new GUIContent(tool.SurfaceProjection ? "Projection: surface" : "Projection: screen",
                    tool.SurfaceProjection
                        ? "Surface: the brush lies on the surface you aim at and is projected from the camera onto neighbouring parts"
                        : "Screen: the brush is aligned with the screen; click for surface projection"),
                GUI.skin.button, GUILayout.Height(ActionButtonHeight));
        }

        /// <summary>
        /// Tool buttons act as a radio group: a toggle sets the tool only when it turns on, so
        /// clicking the active tool leaves it selected instead of clearing it.
        /// </summary>
        private void ToolButton(PaintTool.Tool which, string icon, string tooltip)
        {
            bool active = tool.CurrentTool == which;
            bool clicked = GUILayout.Toggle(active, Content(icon, ToolName(which), tooltip),
                GUI.skin.button, ToolSize());
            if (clicked && !active)
            {
                tool.CurrentTool = which;
            }
        }

        /// <summary>
        /// Each tool button needs at least 32 px and otherwise stretches to share the row with the
        /// others.
        /// </summary>
        private static GUILayoutOption[] ToolSize()
        {
            return new[]
            {
                GUILayout.MinWidth(32f), GUILayout.ExpandWidth(true), GUILayout.Height(ToolButtonSize)
            };
        }

        /// <summary>
        /// One row per layer index 0 to 3: a radio toggle, a colour swatch that also opens the
        /// colour editor, and the name drawn as a flat button; any of the three selects the layer.
        /// </summary>
        private void DrawLayers()
        {
            GUILayout.Label("Layers (1 to 4)");
            for (int i = 0; i < LayerNames.Length; i++)
            {
                GUILayout.BeginHorizontal(GUILayout.Height(LayerRowHeight));
                bool selected = tool.Layer == i;
                bool picked = GUILayout.Toggle(selected, "",
                    GUILayout.Width(26f), GUILayout.Height(LayerRowHeight));
                if (picked && !selected)
                {
                    SelectLayer(i);
                }
                GUILayout.Space(6f);
                // The swatch rect is reserved in the layout so an invisible button can take the
                // click while DrawSwatch paints the colour over the same rect.
                Rect swatchRect = GUILayoutUtility.GetRect(64f, LayerRowHeight,
                    GUILayout.Width(64f), GUILayout.Height(LayerRowHeight));
                if (GUI.Button(swatchRect, new GUIContent("", "Click to change the colour of " + LayerNames[i])))
                {
                    SelectLayer(i);
                    // Selecting first makes the layer being recoloured the active one.
                    tool.EditLayerColor(i);
                }
                DrawSwatch(swatchRect, tool.LayerColor(i));
                GUILayout.Space(6f);
                if (GUILayout.Button(LayerNames[i], GUI.skin.label, GUILayout.Height(LayerRowHeight)))
                {
                    SelectLayer(i);
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Choosing a layer means the user wants to paint, so the clear-part tool, which has no use
        /// for a layer, is replaced by the brush; other tools are kept.
        /// </summary>
        private void SelectLayer(int index)
        {
            tool.Layer = index;
            if (tool.CurrentTool == PaintTool.Tool.ClearPart)
            {
                tool.CurrentTool = PaintTool.Tool.Brush;
            }
        }

        private void DrawBrush()
        {
            // Area fill uses only strength, so the shape and size rows are skipped and the method
            // returns early.
            if (tool.CurrentTool == PaintTool.Tool.AreaFill)
            {
                GUILayout.Label("Fill");
                tool.Strength = SliderRow("Strength", tool.Strength, PaintTool.MinStrength, 1f,
                    Mathf.RoundToInt(tool.Strength * 100f) + " %");
                return;
            }

            GUILayout.Label(tool.CurrentTool == PaintTool.Tool.Eraser ? "Eraser" : "Brush");
            GUILayout.BeginHorizontal();
            GUILayout.Label("Shape", GUILayout.Width(64f), GUILayout.Height(ShapeButtonSize));
            ShapeButton(PaintOverlay.BrushShape.Round, "shape_round", "Round brush");
            ShapeButton(PaintOverlay.BrushShape.Square, "shape_square", "Square brush, square on the screen; turn it with Angle");
            ShapeButton(PaintOverlay.BrushShape.Diamond, "shape_diamond", "Diamond brush; turn it with Angle");
            ShapeButton(PaintOverlay.BrushShape.Star, "shape_star", "Five-pointed star, one point up; turn it with Angle");
            ShapeButton(PaintOverlay.BrushShape.Line, "shape_line", "Line: an upright bar, one fifth as thick as long; on a line it paints a wide stripe");
            ShapeButton(PaintOverlay.BrushShape.Dots, "shape_dots", "Three dots: the upright bar cut in five, second and fourth piece left out; on a line, three parallel stripes");
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            // A round brush looks the same at any angle, so the angle row is shown only for other
            // shapes.
            if (tool.Shape != PaintOverlay.BrushShape.Round)
            {
                tool.Angle = SliderRow("Angle", tool.Angle, 0f, 179f, Mathf.RoundToInt(tool.Angle) + " °");
            }

            // Size uses a log scale from 1 cm to 1 m of radius, so the slider runs from -2 to 0
            // and small sizes get as much travel as large ones. For radius 0.1 the slider sits at
            // -1, the middle, and the label shows the diameter, 20 cm.
            float minLog = Mathf.Log10(PaintTool.MinRadius);
            float maxLog = Mathf.Log10(PaintTool.MaxRadius);
            float logSize = SliderRow("Size", Mathf.Log10(tool.Radius), minLog, maxLog,
                FormatSize(tool.Radius * 2f));
            // Converts back from the slider: -1.5 gives a radius of about 0.032 m. Radius,
            // strength and hardness are written every frame, even when no slider moved.
            tool.Radius = Mathf.Pow(10f, logSize);
            tool.Strength = SliderRow("Strength", tool.Strength, PaintTool.MinStrength, 1f,
                Mathf.RoundToInt(tool.Strength * 100f) + " %");
            tool.Hardness = SliderRow("Hardness", tool.Hardness, 0f, 1f,
                Mathf.RoundToInt(tool.Hardness * 100f) + " %");
        }

        /// <summary>
        /// Same radio behaviour as ToolButton; the enum name is the fallback text when the icon is
        /// missing.
        /// </summary>
        private void ShapeButton(PaintOverlay.BrushShape shape, string icon, string tooltip)
        {
            bool active = tool.Shape == shape;
            bool picked = GUILayout.Toggle(active, Content(icon, shape.ToString(), tooltip),
                GUI.skin.button, GUILayout.Width(ShapeButtonSize), GUILayout.Height(ShapeButtonSize));
            if (picked && !active)
            {
                tool.Shape = shape;
            }
        }

        /// <summary>
        /// Puts a label, a slider and a value text in one row; the 8 px space in the vertical group
        /// pushes the slider down to line up with the labels. Callers build valueText from the
        /// value before the slider moves, so a change shows in the text on the next frame.
        /// </summary>
        private static float SliderRow(string label, float value, float min, float max, string valueText)
        {
            GUILayout.BeginHorizontal(GUILayout.Height(SliderRowHeight));
            GUILayout.Label(label, GUILayout.Width(64f), GUILayout.Height(SliderRowHeight));
            GUILayout.BeginVertical();
            GUILayout.Space(8f);
            value = GUILayout.HorizontalSlider(value, min, max);
            GUILayout.EndVertical();
            GUILayout.Space(6f);
            GUILayout.Label(valueText, GUILayout.Width(52f), GUILayout.Height(SliderRowHeight));
            GUILayout.EndHorizontal();
            return value;
        }

        private void DrawActions()
        {
            // The incoming GUI.enabled is saved so that disabling Undo does not carry over to the
            // controls after it, and a window that was already disabled stays disabled.
            bool enabled = GUI.enabled;
            GUILayout.BeginHorizontal();
            GUI.enabled = enabled && tool.UndoCount > 0;
            if (GUILayout.Button(ContentWithText("undo", " Undo (" + tool.UndoCount + ")",
                    "Undo the last step (Ctrl+Z)"), GUILayout.Height(ActionButtonHeight)))
            {
                tool.Undo();
            }
            GUI.enabled = enabled;

            // Two-click confirmation on real time, which keeps running even when the game's time
            // scale is zero. A click at 100 s arms it until 103 s. A click at 102 s then clears
            // the craft and disarms. After 103 s the label reverts, and the next click only arms
            // it again.
            bool armed = Time.realtimeSinceStartup < clearCraftArmedUntil;
            string label = armed ? " Confirm" : " Clear craft";
            if (GUILayout.Button(ContentWithText("clearcraft", label,
                    "Remove all paint of the craft (click twice)"), GUILayout.Height(ActionButtonHeight)))
            {
                if (armed)
                {
                    clearCraftArmedUntil = -1f;
                    tool.ClearCraft();
                }
                else
                {
                    clearCraftArmedUntil = Time.realtimeSinceStartup + ConfirmSeconds;
                }
            }
            GUILayout.EndHorizontal();
            GUI.enabled = enabled;
        }

        private GUIStyle hintStyle;
        private GUISkin hintSkin;

        /// <summary>
        /// Caches a word-wrapped, top-left box style and rebuilds it when GUI.skin is swapped,
        /// because the copy would otherwise keep the old skin's look.
        /// </summary>
        private GUIStyle HintStyle()
        {
            if (hintStyle == null || hintSkin != GUI.skin)
            {
                hintSkin = GUI.skin;
                hintStyle = new GUIStyle(GUI.skin.box) { wordWrap = true, alignment = TextAnchor.UpperLeft };
            }
            return hintStyle;
        }

        /// <summary>
        /// Shows the hovered control's tooltip first and falls back to fixed help for the current
        /// tool; the brush and any unlisted tool get the brush text.
        /// </summary>
        private string Hint()
        {
            if (!string.IsNullOrEmpty(GUI.tooltip))
            {
                return GUI.tooltip;
            }
            switch (tool.CurrentTool)
            {
                case PaintTool.Tool.Line:
                    return "Click the start, then the end of the line. Escape cancels.";
                case PaintTool.Tool.Eraser:
                    return "Drag over the paint to remove it. Shift+click erases a line.";
                case PaintTool.Tool.ClearPart:
                    return "Click a part to remove all its paint.";
                case PaintTool.Tool.AreaFill:
                    return "Click a surface to fill it with the selected layer. The fill covers the connected surface of that mesh.";
                case PaintTool.Tool.SelectRect:
                    return "Drag a rectangle over the craft. Brush, line, eraser and fill then paint only inside it, from any view, until you clear it.";
                case PaintTool.Tool.SelectLasso:
                    return "Hold the mouse and draw around an area. Brush, line, eraser and fill then paint only inside it, until you clear it.";
                default:
                    return "Drag to paint. Shift+click draws a line.";
            }
        }

        /// <summary>
        /// Display name for a tool; any value not listed falls through to Brush.
        /// </summary>
        private static string ToolName(PaintTool.Tool which)
        {
            switch (which)
            {
                case PaintTool.Tool.Line:
                    return "Line";
                case PaintTool.Tool.Eraser:
                    return "Eraser";
                case PaintTool.Tool.ClearPart:
                    return "Clear part";
                case PaintTool.Tool.AreaFill:
                    return "Area fill";
                case PaintTool.Tool.SelectRect:
                    return "Rectangle selection";
                case PaintTool.Tool.SelectLasso:
                    return "Lasso selection";
                default:
                    return "Brush";
            }
        }

        // Icons from VesselPainter/Icons/NAME.png, with the text button as fallback.
        private GUIContent Content(string icon, string fallbackText, string tooltip)
        {
            // Icon-only content when the texture exists, so the text appears only as a fallback.
            Texture2D texture = Icon(icon);
            return texture != null
                ? new GUIContent(texture, tooltip)
                : new GUIContent(fallbackText, tooltip);
        }

        /// <summary>
        /// Keeps the text beside the icon; without an icon, the leading space that separated them
        /// is trimmed.
        /// </summary>
        private GUIContent ContentWithText(string icon, string text, string tooltip)
        {
            Texture2D texture = Icon(icon);
            return texture != null
                ? new GUIContent(text, texture, tooltip)
                : new GUIContent(text.Trim(), tooltip);
        }

        /// <summary>
        /// On first request, looks the name up in the game's texture database by path without
        /// extension, treating a missing database as a missing icon. The warning is therefore
        /// logged once per name.
        /// </summary>
        private Texture2D Icon(string name)
        {
            if (!icons.TryGetValue(name, out Texture2D texture))
            {
                texture = GameDatabase.Instance != null
                    ? GameDatabase.Instance.GetTexture(IconFolder + name, false)
                    : null;
                if (texture == null)
                {
                    Log.UserWarning("icon " + IconFolder + name + ".png not found");
                }
                // A missing icon is cached too, so it is looked up once rather than every frame.
                icons[name] = texture;
            }
            return texture;
        }

        /// <summary>
        /// Takes a diameter in metres: below 1 m it shows whole centimetres (0.034 becomes 3 cm),
        /// otherwise two decimals (1.5 becomes 1.50 m).
        /// </summary>
        private static string FormatSize(float metres)
        {
            return metres < 1f
                ? Mathf.RoundToInt(metres * 100f) + " cm"
                : metres.ToString("0.00") + " m";
        }

        /// <summary>
        /// Width in pixels of one repeat of the 2×2 checker texture, so each square is 6 px.
        /// </summary>
        private const float CheckerCell = 12f;
        private static Texture2D checker;

        // The layer colour on checkered ground, so a colour with no alpha still shows itself
        // in the window instead of blending into it, and a colour with alpha shows it too.
        private static void DrawSwatch(Rect rect, Color color)
        {
            // Colours brighter than 1 are divided by their largest channel so the hue survives
            // instead of clipping: (2, 1, 0.5) becomes (1, 0.5, 0.25), while colours within 0 to 1
            // keep scale 1.
            float scale = Mathf.Max(1f, Mathf.Max(color.r, Mathf.Max(color.g, color.b)));
            Rect inner = new Rect(rect.x + 3f, rect.y + 3f, rect.width - 6f, rect.height - 6f);
            Color restore = GUI.color;
            GUI.color = Color.black;
            // A black rect inset 2 px, under contents inset 3 px, leaves a 1 px frame around the
            // swatch.
            GUI.DrawTexture(new Rect(rect.x + 2f, rect.y + 2f, rect.width - 4f, rect.height - 4f), Texture2D.whiteTexture);
            GUI.color = Color.white;
            // Texture coordinates above 1 repeat the checker; a 58 px wide inner rect gets about
            // 4.8 repeats.
            GUI.DrawTextureWithTexCoords(inner, Checker(), new Rect(0f, 0f, inner.width / CheckerCell, inner.height / CheckerCell));
            GUI.color = new Color(color.r / scale, color.g / scale, color.b / scale, Mathf.Clamp01(color.a));
            GUI.DrawTexture(inner, Texture2D.whiteTexture);
            // GUI.color tints every later control, so it is put back.
            GUI.color = restore;
        }

        /// <summary>
        /// Built once and kept for the session in a static field; point filtering keeps the squares
        /// sharp, and repeat wrap lets the swatch tile it.
        /// </summary>
        private static Texture2D Checker()
        {
            if (checker == null)
            {
                checker = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                checker.name = "VesselPainterChecker";
                checker.filterMode = FilterMode.Point;
                checker.wrapMode = TextureWrapMode.Repeat;
                var light = new Color(0.8f, 0.8f, 0.8f, 1f);
                var dark = new Color(0.45f, 0.45f, 0.45f, 1f);
                // SetPixels fills rows from the bottom, so light and dark alternate in both
                // directions.
                checker.SetPixels(new[] { light, dark, dark, light });
                checker.Apply(false);
            }
            return checker;
        }
    }
}
