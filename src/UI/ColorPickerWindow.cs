/*
 * Edits one colour held as hue, saturation and value (each 0-1), plus a separate alpha and a 1-8
 * intensity multiplier, in an IMGUI window. Open splits the starting colour into that state and
 * prepares the textures. Every edit path (wheel, bar drag, typed field, hex field, original
 * swatch, Cancel) then changes the state, calls Refresh to rebuild the textures and field texts,
 * and calls Notify to pass Current to the callback. The caller must call OnGUI each GUI pass while
 * IsOpen. Between events, grab remembers which control a press began on, so a drag keeps acting on
 * it.
 */
using System.Globalization;
using UnityEngine;

namespace VesselPainter.UI
{
    // Hue/saturation wheel beside the eight channel bars, each with an editable
    // field beside it, plus a hex field. Alpha and fluorescence (up to 8, HDR)
    // are full channels of their own so either can be set without moving the
    // colour.
    public class ColorPickerWindow
    {
        /// <summary>
        /// GUI.Window identifies a window by this id, so it must differ from the ids of other
        /// windows drawn in the same pass.
        /// </summary>
        private const int WindowId = 0x5650;

        // Fluorescence is a multiplier on top of the picked colour, 1 (none)
        // through 8.
        private const float MaxIntensity = 8f;

        /// <summary>
        /// The order here is the index used by BarLabels, barTextures, fieldText and grab - 1, so
        /// all of them must change together.
        /// </summary>
        private enum Bar
        {
            R, G, B, H, S, V, A, I
        }

        private static readonly string[] BarLabels =
            { "R", "G", "B", "H", "S", "V", "A", "I" };
        /// <summary>
        /// Each bar texture is 256 by 1 pixels, stretched over the 180-pixel bar.
        /// </summary>
        private const int BarTextureWidth = 256;

        private const float WheelX = 10f;
        private const float WheelY = 26f;
        /// <summary>
        /// DrawWindow's wheel rect, ApplyWheel, WheelPoint and the texture all use this size, so the
        /// texture is drawn 1:1 and clicks line up with the marker.
        /// </summary>
        private const int WheelSize = 180;

        /// <summary>
        /// HandleInput also uses this to turn mouse x into a bar position, so it must match the x
        /// of BarRect.
        /// </summary>
        private const float BarX = 34f;
        private const float BarWidth = 180f;
        private const float BarHeight = 16f;

        private const float FieldX = 222f;
        private const float FieldWidth = 60f;

        private const float FirstRowY = 200f;
        private const float RowHeight = 22f;

        private const float NewSwatchX = 200f;
        private const float NewSwatchY = 26f;
        private const float OriginalSwatchY = 72f;
        private const float SwatchWidth = 80f;
        private const float SwatchHeight = 40f;
        private const int BarCount = 8;

        /// <summary>
        /// GUI.Window hands back the moved rect each pass, and OnGUI stores it here so a drag
        /// persists.
        /// </summary>
        private Rect windowRect = new Rect(80f, 80f, 300f, 460f);

        private float hue;
        private float saturation;
        private float value = 1f;
        private float alpha = 1f;
        /// <summary>
        /// The multiplier applied to the RGB channels in Current: 1 means none, up to MaxIntensity.
        /// </summary>
        private float intensity = 1f;

        /// <summary>
        /// The colour passed to Open, restored by Cancel and by clicking the original swatch.
        /// </summary>
        private Color original = Color.white;
        private System.Action<Color> onChange;

        private Texture2D wheelTexture;
        private readonly Texture2D[] barTextures = new Texture2D[BarCount];

        private readonly string[] fieldText = new string[BarCount];
        private string hexText = "";
        private int grab = -1;   // 0 = wheel, 1-8 = bars, -1 = nothing
        
        public bool IsOpen { get; private set; }

        // ---- state --------------------------------------------------------

        public Color Current
        {
            get
            {
                // Example: hue 0, saturation 1, value 1, intensity 2 and alpha 1 give (2, 0, 0,
                // 1). Channels above 1 carry the fluorescence.
                Color rgb = Rgb;
                return new Color(rgb.r * intensity, rgb.g * intensity,
                                 rgb.b * intensity, alpha);
            }
        }

        private Color Rgb
        {
            // This result is always in 0-1, because intensity is applied only in Current.
            get { return Color.HSVToRGB(hue, saturation, value); }
        }

        // changed is told the new colour whenever the picker is moved; Cancel
        // tells it the original as well, so subscribers end where they began.
        public void Open(Color start, System.Action<Color> changed)
        {
            original = start;
            onChange = changed;
            // The state must be set and the textures must exist before Refresh, which reads the
            // first and writes into the second. Opening does not call the callback.
            SetFromColor(start);
            EnsureTextures();
            Refresh(skipField: -1, updateHex: true);
            IsOpen = true;
        }

        public void Close()
        {
            // The textures and colour state are kept; the next Open overwrites the state anyway.
            IsOpen = false;
            grab = -1;
        }

        public bool Contains(Vector2 guiPoint)
        {
            // Returns false whenever the window is closed, wherever the point lies.
            return IsOpen && windowRect.Contains(guiPoint);
        }

        // ---- GUI ----------------------------------------------------------

        public void OnGUI()
        {
            if (!IsOpen)
                return;
            windowRect = GUI.Window(WindowId, windowRect, DrawWindow, "Color");
        }

        private void DrawWindow(int id)
        {
            // The textures may have been destroyed with a scene while the
            // window stays open, so rebuild them here.
            if (wheelTexture == null || barTextures[0] == null)
            {
                EnsureTextures();
                Refresh(skipField: -1, updateHex: true);
            }

            // The wheel occupies a 180-pixel square, with the swatches to its right.
            Rect wheelRect = new Rect(WheelX, WheelY, WheelSize, WheelSize);
            Rect newRect = new Rect(NewSwatchX, NewSwatchY, SwatchWidth, SwatchHeight);
            Rect origRect = new Rect(NewSwatchX, OriginalSwatchY,
                SwatchWidth, SwatchHeight);
            
            // Input is handled before drawing, so the markers drawn in this pass already show the
            // effect of the current mouse event.
            HandleInput(Event.current, wheelRect, origRect);

            GUI.DrawTexture(wheelRect, wheelTexture);

            // WheelPoint returns an offset from the wheel's top-left corner, hence the added rect
            // origin.
            Vector2 dot = WheelPoint(hue, saturation);
            DrawMarker(new Vector2(wheelRect.x + dot.x, wheelRect.y + dot.y));

            DrawSwatch(newRect, Current);
            DrawSwatch(origRect, original);
            // Each label sits just below its swatch: the new swatch ends at 66 and the original at
            // 112.
            GUI.Label(new Rect(NewSwatchX, 68f, SwatchWidth, 18f), "New");
            GUI.Label(new Rect(NewSwatchX, 114f, SwatchWidth, 18f), "Original (click)");

            for (int i = 0; i < BarCount; i++)
            {
                // Rows are 22 pixels apart from 200, so the last bar (I, index 7) sits at 354.
                float rowY = FirstRowY + i * RowHeight;
                GUI.Label(new Rect(WheelX, rowY, 22f, 18f), BarLabels[i]);

                Rect bar = BarRect(i);
                GUI.DrawTexture(bar, barTextures[i]);
                DrawBarMarker(bar, BarPosition((Bar)i));

                string typed = GUI.TextField(
                    new Rect(FieldX, rowY, FieldWidth, 18f), fieldText[i]);
                // The raw text is stored before parsing, so partly typed or unparsable input stays
                // visible. SetBar gets skipField i so Refresh does not reformat the field being
                // typed. Example: typing 128 in R gives 128/255, about 0.502.
                if (typed != fieldText[i])
                {
                    fieldText[i] = typed;
                    float number;
                    // The invariant culture means the decimal separator is always a point,
                    // whatever the player's locale.
                    if (float.TryParse(typed, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out number))
                        SetBar((Bar)i, FieldToPosition((Bar)i, number), skipField: i);
                }
            }

            // The hex row sits 6 pixels below the last bar row, at 382.
            float hexRowY = FirstRowY + BarCount * RowHeight + 6f;
            GUI.Label(new Rect(WheelX, hexRowY, 22f, 18f), "#");
            string hex = GUI.TextField(new Rect(BarX, hexRowY, 100f, 18f), hexText);
            if (hex != hexText)
            {
                hexText = hex;
                Color parsed;
                // Only six-digit entries are applied, and a # is added because the field holds the
                // digits alone. SetRgb leaves alpha and intensity as they are. updateHex is false
                // so the player's text is not rewritten.
                if (hex.Length == 6 && ColorUtility.TryParseHtmlString("#" + hex, out parsed))
                {
                    SetRgb(parsed);
                    Refresh(skipField: -1, updateHex: false);
                    Notify();
                }
            }

            // OK only closes, because the callback has already received every change.
            if (GUI.Button(new Rect(110f, 420f, 80f, 24f), "OK"))
                Close();
            if (GUI.Button(new Rect(200f, 420f, 80f, 24f), "Cancel"))
            {
                SetFromColor(original);
                Refresh(skipField: -1, updateHex: true);
                Notify();
                Close();
            }

            // Only the 20-pixel title strip drags the window. The call comes last so the controls
            // above get their events first.
            GUI.DragWindow(new Rect(0f, 0f, 300f, 20f));
        }

        // The wheel, an original-colour swatch and every bar take a press on
        // their own pixels so clicking the window's dead space never moves them.
        private void HandleInput(Event e, Rect wheelRect, Rect originalRect)
        {
            // A left press picks its target in order: wheel, then original swatch, then bars. A
            // press elsewhere leaves grab as it was.
            if (e.type == EventType.MouseDown && e.button == 0)
            {
                if (wheelRect.Contains(e.mousePosition))
                    grab = 0;
                else if (originalRect.Contains(e.mousePosition))
                {
                    // Restoring the original takes effect in a single click; the event is used and
                    // the method returns, so no drag follows.
                    SetFromColor(original);
                    Refresh(skipField: -1, updateHex: true);
                    Notify();
                    e.Use();
                    return;
                }
                else
                    for (int i = 0; i < BarCount; i++)
                    {
                        if (BarRect(i).Contains(e.mousePosition))
                        {
                            grab = i + 1;
                            break;
                        }
                    }
            }

            // The press itself applies the value, so a click without a drag works. Later drags
            // keep acting on the grabbed control even when the mouse leaves it. Using the event
            // stops other controls from handling it.
            if ((e.type == EventType.MouseDown || e.type == EventType.MouseDrag)
                && grab >= 0)
            {
                if (grab == 0)
                    ApplyWheel(e.mousePosition, wheelRect);
                else
                {
                    Bar bar = (Bar)(grab - 1);
                    // Example: mouse x 124 gives (124 - 34) / 180 = 0.5. Positions past either end
                    // clamp to 0 or 1.
                    float position = Mathf.Clamp01(
                        (e.mousePosition.x - BarX) / BarWidth);
                    SetBar(bar, position, skipField: -1);
                }
                e.Use();
            }

            if (e.type == EventType.MouseUp)
                grab = -1;
        }

        private void ApplyWheel(Vector2 mouse, Rect wheelRect)
        {
            float radius = WheelSize / 2f;
            float dx = mouse.x - wheelRect.x - radius;
            // dy is flipped because GUI y grows downward, so dy is positive above the centre.
            float dy = radius - (mouse.y - wheelRect.y);

            // Example: the top centre (dx 0, dy 90) gives atan2 = pi/2 and hue 0.25, and the
            // bottom centre gives -0.25, which Repeat turns into 0.75. Corners of the square
            // outside the circle clamp saturation to 1.
            hue = Mathf.Repeat(Mathf.Atan2(dy, dx) / (2f * Mathf.PI), 1f);
            saturation = Mathf.Clamp01(Mathf.Sqrt(dx * dx + dy * dy) / radius);

            Refresh(skipField: -1, updateHex: true);
            Notify();
        }

        // Sets one bar from a 0-1 position and rebuilds everything it drives.
        private void SetBar(Bar bar, float position, int skipField)
        {
            // Typed values can be out of range; for example, 300 in R gives about 1.18, which
            // clamps to 1.
            position = Mathf.Clamp01(position);

            switch (bar)
            {
                // RGB bars go through SetRgb, so hue, saturation and value stay the stored state.
                // Example: setting R to 1 on pure green (0, 1, 0) gives yellow (1, 1, 0), hue 1/6.
                case Bar.R: case Bar.G: case Bar.B:
                    {
                        Color rgb = Rgb;
                        if (bar == Bar.R) rgb.r = position;
                        else if (bar == Bar.G) rgb.g = position;
                        else rgb.b = position;
                        SetRgb(rgb);
                        break;
                    }
                case Bar.H: hue = position; break;
                case Bar.S: saturation = position; break;
                case Bar.V: value = position; break;
                case Bar.A: alpha = position; break;
                // Example: position 0.5 gives 1 + 7 * 0.5 = 4.5.
                case Bar.I: intensity = Mathf.Lerp(1f, MaxIntensity, position); break;
            }

            Refresh(skipField, updateHex: true);
            Notify();
        }

        // Sets the colour from RGB, keeping the current hue when the colour is
        // grey so the wheel does not snap back. Intensity and alpha survive.
        private void SetRgb(Color rgb)
        {
            float h, s, v;
            // The clamp matters for colours passed in by SetFromColor; hex and bar input are
            // already within 0-1.
            Color.RGBToHSV(new Color(Mathf.Clamp01(rgb.r),
                Mathf.Clamp01(rgb.g), Mathf.Clamp01(rgb.b)), out h, out s, out v);
            // Saturation 0 (white, greys) carries no hue, so the old hue is kept.
            if (s > 0f)
                hue = h;
            saturation = s;
            value = v;
        }

        private void SetFromColor(Color color)
        {
            // Intensity is the brightest RGB channel, limited to 1-8, and dividing by it brings
            // that channel to 1. Example: (2, 1, 0, 0.5) gives intensity 2, rgb (1, 0.5, 0), hue
            // 1/12 and alpha 0.5. Colours within 0-1 keep intensity 1 and their RGB unchanged. A
            // channel of 16 caps intensity at 8, and the remaining 2 is clamped to 1 in SetRgb.
            intensity = Mathf.Clamp(
                Mathf.Max(1f, Mathf.Max(color.r, Mathf.Max(color.g, color.b))),
                1f, MaxIntensity);
            SetRgb(new Color(color.r / intensity, color.g / intensity,
                             color.b / intensity));
            alpha = Mathf.Clamp01(color.a);
        }

        private void Notify()
        {
            // A null callback is allowed; changes then only update the window.
            if (onChange != null)
                onChange(Current);
        }

        // ---- bars ---------------------------------------------------------

        private float BarPosition(Bar bar)
        {
            Color rgb = Rgb;
            switch (bar)
            {
                case Bar.R: return rgb.r;
                case Bar.G: return rgb.g;
                case Bar.B: return rgb.b;
                case Bar.H: return hue;
                case Bar.S: return saturation;
                case Bar.V: return value;
                case Bar.A: return alpha;
                // Inverse of the Lerp in SetBar: intensity 4.5 gives 3.5 / 7 = 0.5.
                default: return (intensity - 1f) / (MaxIntensity - 1f);
            }
        }

        /// <summary>
        /// Converts field units to a 0-1 bar position: hue in degrees, saturation and value in
        /// percent, intensity as its 1-8 multiplier, and RGB and alpha in 0-255. Example: H 90
        /// gives 0.25. Out-of-range results are clamped later by SetBar.
        /// </summary>
        private static float FieldToPosition(Bar bar, float number)
        {
            switch (bar)
            {
                case Bar.H: return number / 360f;
                case Bar.S: case Bar.V: return number / 100f;
                case Bar.I: return (number - 1f) / (MaxIntensity - 1f);
                default: return number / 255f;
            }
        }

        /// <summary>
        /// Inverse of FieldToPosition, rounded to whole numbers except intensity, which shows two
        /// decimals. Example: hue 0.25 shows as 90.
        /// </summary>
        private string FormatField(int index)
        {
            Bar bar = (Bar)index;
            Color rgb = Rgb;
            switch (bar)
            {
                case Bar.R: return Mathf.RoundToInt(rgb.r * 255f).ToString(CultureInfo.InvariantCulture);
                case Bar.G: return Mathf.RoundToInt(rgb.g * 255f).ToString(CultureInfo.InvariantCulture);
                case Bar.B: return Mathf.RoundToInt(rgb.b * 255f).ToString(CultureInfo.InvariantCulture);
                case Bar.H: return Mathf.RoundToInt(hue * 360f).ToString(CultureInfo.InvariantCulture);
                case Bar.S: return Mathf.RoundToInt(saturation * 100f).ToString(CultureInfo.InvariantCulture);
                case Bar.V: return Mathf.RoundToInt(value * 100f).ToString(CultureInfo.InvariantCulture);
                case Bar.A: return Mathf.RoundToInt(alpha * 255f).ToString(CultureInfo.InvariantCulture);
                default: return intensity.ToString("0.00", CultureInfo.InvariantCulture);
            }
        }

        // ---- textures -----------------------------------------------------

        private void Refresh(int skipField, bool updateHex)
        {
            // Each bar's gradient depends on the current colour, and the wheel depends on value,
            // so all of them are rebuilt on every change.
            UpdateWheelTexture();
            for (int i = 0; i < BarCount; i++)
            {
                UpdateBarTexture((Bar)i);
                if (i != skipField)
                    fieldText[i] = FormatField(i);
            }
            if (updateHex)
                hexText = ColorUtility.ToHtmlStringRGB(Rgb);
        }

        private void EnsureTextures()
        {
            // Only missing textures are created, so this can run again after a scene change
            // destroys them. The last argument marks the data as linear, and there are no mipmaps.
            if (wheelTexture == null)
            {
                wheelTexture = new Texture2D(WheelSize, WheelSize,
                    TextureFormat.ARGB32, false, true);
                wheelTexture.name = "VesselPainterColorWheel";
                wheelTexture.wrapMode = TextureWrapMode.Clamp;
                wheelTexture.filterMode = FilterMode.Bilinear;
            }
            for (int i = 0; i < BarCount; i++)
                if (barTextures[i] == null)
                {
                    barTextures[i] = new Texture2D(BarTextureWidth, 1,
                        TextureFormat.ARGB32, false, true);
                    barTextures[i].name = "VesselPainterColorBar";
                    barTextures[i].wrapMode = TextureWrapMode.Clamp;
                    barTextures[i].filterMode = FilterMode.Bilinear;
                }
        }

        private void UpdateWheelTexture()
        {
            float radius = WheelSize / 2f;
            Color[] pixels = new Color[WheelSize * WheelSize];
            for (int y = 0; y < WheelSize; y++)
                for (int x = 0; x < WheelSize; x++)
                {
                    // Each pixel is sampled at its centre. Texture rows count up from the bottom
                    // when drawn, so dy points up, as in ApplyWheel.
                    float dx = x + 0.5f - radius;
                    float dy = y + 0.5f - radius;
                    float distance = Mathf.Sqrt(dx * dx + dy * dy);

                    // Pixels outside the circle stay fully transparent.
                    Color c = new Color(0f, 0f, 0f, 0f);
                    if (distance <= radius)
                    {
                        float angle = Mathf.Repeat(
                            Mathf.Atan2(dy, dx) / (2f * Mathf.PI), 1f);
                        float sat = Mathf.Min(distance / radius, 1f);
                        // The wheel uses the current value, so it darkens as the V bar drops.
                        c = Color.HSVToRGB(angle, sat, value);
                        c.a = 1f;
                    }
                    pixels[y * WheelSize + x] = c;
                }
            wheelTexture.SetPixels(pixels);
            wheelTexture.Apply(false);
        }

        private void UpdateBarTexture(Bar bar)
        {
            Texture2D texture = barTextures[(int)bar];
            Color[] pixels = new Color[BarTextureWidth];
            for (int x = 0; x < BarTextureWidth; x++)
                pixels[x] = BarColor(bar, x / (float)(BarTextureWidth - 1));
            texture.SetPixels(pixels);
            texture.Apply(false);
        }

        /// <summary>
        /// Each RGB, saturation and value bar shows what the colour would become if only that
        /// channel moved. The hue bar shows a full-brightness rainbow, alpha blends from grey to
        /// the colour, and intensity is a grey ramp.
        /// </summary>
        private Color BarColor(Bar bar, float t)
        {
            Color rgb = Rgb;
            switch (bar)
            {
                case Bar.R: return new Color(t, rgb.g, rgb.b);
                case Bar.G: return new Color(rgb.r, t, rgb.b);
                case Bar.B: return new Color(rgb.r, rgb.g, t);
                case Bar.H: return Color.HSVToRGB(t, 1f, 1f);
                case Bar.S: return Color.HSVToRGB(hue, t, value);
                case Bar.V: return Color.HSVToRGB(hue, saturation, t);
                case Bar.A: return Color.Lerp(new Color(0.6f, 0.6f, 0.6f), rgb, t);
                default:
                    // Fluorescence is dim grey at 1 (none) and white at 8.
                    float i = Mathf.Lerp(1f, MaxIntensity, t) / MaxIntensity;
                    return new Color(i, i, i);
            }
        }

        /// <summary>
        /// Inverse of ApplyWheel, with y flipped the same way. Example: hue 0.25 and saturation 1
        /// give (90, 0), the top centre.
        /// </summary>
        private Vector2 WheelPoint(float h, float s)
        {
            float radius = WheelSize / 2f;
            float angle = h * 2f * Mathf.PI;
            float r = s * radius;
            return new Vector2(radius + Mathf.Cos(angle) * r,
                               radius - Mathf.Sin(angle) * r);
        }

        /// <summary>
        /// Both drawing and hit testing use this rect. Each 16-pixel bar sits 2 pixels below the
        /// top of its row.
        /// </summary>
        private static Rect BarRect(int index)
        {
            return new Rect(BarX, FirstRowY + index * RowHeight + 2f,
                BarWidth, BarHeight);
        }

        /// <summary>
        /// A 4-pixel white strip with a 2-pixel black core, overhanging the bar by 2 pixels above
        /// and below so it stays visible on any gradient.
        /// </summary>
        private void DrawBarMarker(Rect bar, float position)
        {
            float x = bar.x + Mathf.Clamp01(position) * bar.width;
            GUI.DrawTexture(new Rect(x - 2f, bar.y - 2f, 4f, bar.height + 4f),
                Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(x - 1f, bar.y - 1f, 2f, bar.height + 2f),
                Texture2D.blackTexture);
        }

        /// <summary>
        /// A 10-pixel black square with a 6-pixel white centre, visible on both light and dark
        /// parts of the wheel.
        /// </summary>
        private static void DrawMarker(Vector2 center)
        {
            GUI.DrawTexture(new Rect(center.x - 5f, center.y - 5f, 10f, 10f),
                Texture2D.blackTexture);
            GUI.DrawTexture(new Rect(center.x - 3f, center.y - 3f, 6f, 6f),
                Texture2D.whiteTexture);
        }

        // Normalized for display only; the swatches show the colour's hue, the
        // brightness being what the fluorescence bar already reports.
        private static void DrawSwatch(Rect rect, Color color)
        {
            float max = Mathf.Max(1f, Mathf.Max(color.r, Mathf.Max(color.g, color.b)));
            // Example: (2, 1, 0) displays as (1, 0.5, 0). Alpha passes through, so a transparent
            // colour draws faintly.
            Color display = new Color(color.r / max, color.g / max,
                                      color.b / max, color.a);
            // GUI.color is restored afterwards so later controls are not tinted.
            Color previous = GUI.color;
            GUI.color = display;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = previous;
        }
    }
}
