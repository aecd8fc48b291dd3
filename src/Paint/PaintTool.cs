using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using KSP.UI.Screens;
using VesselPainter.UI;

namespace VesselPainter.Paint
{
    /// <summary>
    /// Lives in the editor scene; Start wires it to game events, and OnDestroy unhooks them, saves
    /// pending paint and destroys every overlay it built.
    /// </summary>
    public class PaintTool : MonoBehaviour
    {
        /// <summary>
        /// Active tool; Update picks one input path per tool, and holding Shift also turns Brush
        /// and Eraser clicks into line clicks.
        /// </summary>
        public enum Tool
        {
            Brush,
            Line,
            Eraser,
            ClearPart,
            AreaFill,
            SelectRect,
            SelectLasso
        }

        /// <summary>
        /// Brush radius bounds in world units, since the radius scales world-space offsets from the
        /// hit point.
        /// </summary>
        public const float MinRadius = 0.01f;
        public const float MaxRadius = 1f;
        /// <summary>
        /// Lowest strength the Strength setter lets through; its upper bound is 1.
        /// </summary>
        public const float MinStrength = 0.02f;
        private const float DefaultStrength = 0.35f;
        private const float DefaultHardness = 0.8f;
        /// <summary>
        /// Screen-pixel spacings: a lasso point is added after the cursor moves 4 px, and a
        /// finished selection's outline is re-picked at least every 5 px along its edge.
        /// </summary>
        private const float LassoSpacing = 4f;
        private const float OutlineSpacing = 5f;
        /// <summary>
        /// Cap on outline picks: longer perimeters widen the spacing instead, e.g. an 8000 px
        /// perimeter gives 10 px spacing and about 800 picks.
        /// </summary>
        private const int MaxOutlineSamples = 800;
        /// <summary>
        /// Smallest selection area, in square pixels, that FinishSelection accepts; a 3 by 5 px
        /// rectangle (15) is ignored and any earlier selection stays.
        /// </summary>
        private const float MinSelectionArea = 16f;
        /// <summary>
        /// Largest world distance from a mirrored fill point to a mesh for NearestRendererOf to
        /// take that mesh.
        /// </summary>
        private const float FillCopyTolerance = 0.05f;
        /// <summary>
        /// Screen pixels between line samples; the sample count is held at 3000 so a very long
        /// segment can't multiply the number of picks.
        /// </summary>
        private const float LineSampleSpacing = 4f;
        private const int MaxLineSamples = 3000;
        /// <summary>
        /// Bridging steps as fractions of the radius: FillIn inserts points every 0.1 radius for
        /// Line and Dots shapes and every 0.25 radius otherwise.
        /// </summary>
        private const float ThinShapeStep = 0.1f;
        private const float ShapeStep = 0.25f;
        /// <summary>
        /// Bridge reach in radii: sample gaps up to three radii (or the surface-depth gap if that
        /// is larger) are filled in, wider ones stay broken.
        /// </summary>
        private const float LineMaxGap = 3f;
        /// <summary>
        /// Pixel spacing of the dots drawn between the line anchor and the cursor.
        /// </summary>
        private const float LinePreviewSpacing = 6f;
        /// <summary>
        /// Lock id and control set applied through InputLockManager while paint mode is on; the
        /// listed editor controls stay blocked until the lock with this id is removed.
        /// </summary>
        private const string PaintLockId = "VesselPainter.paintMode";
        private const ControlTypes PaintLocks = (ControlTypes)18279380811776UL;

        /// <summary>
        /// One colour per paint layer; indexes 0 to 3 match layer, the number keys 1 to 4 and
        /// LayerColor. The array is edited in place by the picker and handed to every overlay.
        /// </summary>
        private readonly Color[] palette = new Color[]
        {
            new Color(0.85f, 0.15f, 0.15f),
            new Color(0.15f, 0.65f, 0.25f),
            new Color(0.15f, 0.35f, 0.85f),
            new Color(0.95f, 0.85f, 0.15f)
        };

        /// <summary>
        /// One overlay per painted renderer, created on first paint, fill, adoption or restore;
        /// entries whose renderer or overlay was destroyed are removed by PruneDestroyed.
        /// </summary>
        private readonly Dictionary<MeshRenderer, PaintOverlay> overlays =
            new Dictionary<MeshRenderer, PaintOverlay>();
        private readonly ColorPickerWindow picker = new ColorPickerWindow();

        private PaintEditorWindow window;

        private const string ToolbarIcon = "VesselPainter/Icons/spraycan";
        private ApplicationLauncherButton toolbarButton;

        /// <summary>
        /// Gates keyboard shortcuts, painting and all on-screen drawing; changed only through
        /// SetPaintMode so the input lock and toolbar button follow it.
        /// </summary>
        private bool paintMode;
        private int layer;
        private Tool tool = Tool.Brush;
        private float radius = 0.05f;
        /// <summary>
        /// Strengths are kept per tool family so switching between brush, eraser and fill keeps
        /// each one's own setting; the Strength property routes to the right one.
        /// </summary>
        private float brushStrength = DefaultStrength;
        private float eraserStrength = 1f;
        private float fillStrength = 1f;
        private float hardness = DefaultHardness;
        /// <summary>
        /// Current selection restricting paint, or null; selecting is true only while the mouse
        /// drag that builds the next selection is held.
        /// </summary>
        private PaintSelection selection;
        private readonly List<Vector2> lassoPoints = new List<Vector2>();
        private bool selecting;
        private Vector2 selectStart;
        /// <summary>
        /// User shape rotation in degrees within [0,180); lineAngle is a temporary screen angle set
        /// only while a line is painted or the cursor outline drawn, and reset to 0 afterwards.
        /// </summary>
        private float angle;
        private float lineAngle;
        private const int FootprintSamples = 8;
        private const float FootprintRing = 0.7f;

        /// <summary>
        /// Cursor hit refreshed every LateUpdate; previewCenter also gives SampleGapOnSurface its
        /// depth.
        /// </summary>
        private bool previewValid;
        private Vector3 previewCenter;
        private Vector3 previewNormal;
        /// <summary>
        /// Each of these warnings is logged once per component lifetime.
        /// </summary>
        private bool warnedNotReadable;
        private bool warnedNoMesh;
        /// <summary>
        /// Freehand stroke state: strokeLastScreen is where the previous frame's segment ended, and
        /// strokeOverlays lists the overlays whose stroke cover must be cleared when the stroke
        /// ends.
        /// </summary>
        private bool strokeActive;
        private Vector2 strokeLastScreen;
        private readonly HashSet<PaintOverlay> strokeOverlays = new HashSet<PaintOverlay>();
        /// <summary>
        /// Texel snapshots taken before the first change to each overlay during the gesture under
        /// way; CommitUndoStep moves them into undoSteps as one entry.
        /// </summary>
        private readonly Dictionary<PaintOverlay, Color32[]> undoBefore =
            new Dictionary<PaintOverlay, Color32[]>();
        private readonly List<Dictionary<PaintOverlay, Color32[]>> undoSteps =
            new List<Dictionary<PaintOverlay, Color32[]>>();
        private const int MaxUndoSteps = 10;
        /// <summary>
        /// Per-frame cache of each part's paintable renderers, emptied whenever partRenderersFrame
        /// no longer equals Time.frameCount.
        /// </summary>
        private readonly Dictionary<Part, List<MeshRenderer>> partRenderers =
            new Dictionary<Part, List<MeshRenderer>>();
        private int partRenderersFrame = -1;
        /// <summary>
        /// Anchor of a pending two-click line, meaningful only while lineStartSet is true.
        /// </summary>
        private bool lineStartSet;
        private Vector3 lineStart;
        /// <summary>
        /// Craft ids from the last save-under-new-name split, so an editor undo or redo that
        /// restores the old id can be pointed at the new one; splitFromId 0 means no split.
        /// </summary>
        private uint splitFromId;
        private uint splitToId;

        /// <summary>
        /// Changing tool abandons a pending line, ends and commits any stroke and stops a selection
        /// drag; the finished selection is kept. Setting the same tool does nothing.
        /// </summary>
        public Tool CurrentTool
        {
            get { return tool; }
            set
            {
                if (tool != value)
                {
                    CancelLine();
                    EndStroke();
                    selecting = false;
                    tool = value;
                }
            }
        }

        public bool HasSelection
        {
            get { return selection != null; }
        }

        /// <summary>
        /// Drops both the finished selection and any drag in progress.
        /// </summary>
        public void ClearSelection()
        {
            selection = null;
            selecting = false;
        }

        /// <summary>
        /// Clamped to a palette index, so 7 becomes 3 and -1 becomes 0.
        /// </summary>
        public int Layer
        {
            get { return layer; }
            set { layer = Mathf.Clamp(value, 0, palette.Length - 1); }
        }

        public float Radius
        {
            get { return radius; }
            set { radius = Mathf.Clamp(value, MinRadius, MaxRadius); }
        }

        /// <summary>
        /// Reads and writes the strength of the active tool's family: eraser, area fill, or the
        /// brush value used by every other tool. Writes are clamped to 0.02..1.
        /// </summary>
        public float Strength
        {
            get
            {
                if (tool == Tool.Eraser)
                    return eraserStrength;
                return tool == Tool.AreaFill ? fillStrength : brushStrength;
            }
            set
            {
                float clamped = Mathf.Clamp(value, MinStrength, 1f);
                if (tool == Tool.Eraser)
                    eraserStrength = clamped;
                else if (tool == Tool.AreaFill)
                    fillStrength = clamped;
                else
                    brushStrength = clamped;
            }
        }

        public bool MirrorMode { get; set; }

        public PaintOverlay.BrushShape Shape { get; set; }

        /// <summary>
        /// Wrapped into [0,180) with Mathf.Repeat, e.g. 190 becomes 10 and -30 becomes 150.
        /// </summary>
        public float Angle
        {
            get { return angle; }
            set { angle = Mathf.Repeat(value, 180f); }
        }

        // Frame of the current screen orientation (lineAngle applied), used for
        // every generated shape and as the default shape orientation.
        private void ScreenFrame(out Vector3 right, out Vector3 up)
        {
            // Both axes stay zero without an editor camera, which DrawBrushOutline checks for;
            // otherwise the camera's right and up are turned about its forward axis by lineAngle
            // minus angle.
            right = Vector3.zero;
            up = Vector3.zero;
            if (EditorCamera.Instance == null || EditorCamera.Instance.cam == null)
                return;
            Transform cam = EditorCamera.Instance.cam.transform;
            Quaternion rotation = Quaternion.AngleAxis(lineAngle - angle, cam.forward);
            right = rotation * cam.right;
            up = rotation * cam.up;
        }

        // Angle of a screen direction, for aiming a stroke's shape along the drag.
        private static float ScreenAngle(Vector2 from, Vector2 to)
        {
            // Deltas under 0.01 px give 0 degrees rather than an unstable Atan2 result; a drag
            // from (0,0) to (10,10) gives 45.
            Vector2 delta = to - from;
            return delta.sqrMagnitude <= 1e-4f
                ? 0f
                : Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// When on, shapes lie in the surface's tangent plane with footprint-averaged normals
        /// instead of facing the camera.
        /// </summary>
        public bool SurfaceProjection { get; set; }

        /// <summary>
        /// Builds a tangent frame at a surface point: direction projected into the plane of normal
        /// becomes right, falling back to the camera's right and then its up when direction is zero
        /// or along the normal; up is right crossed with normal, and both are then spun by angle
        /// about the normal.
        /// </summary>
        private void SurfaceFrame(Vector3 normal, Vector3 direction,
            out Vector3 right, out Vector3 up)
        {
            right = Vector3.zero;
            up = Vector3.zero;
            if (EditorCamera.Instance == null || EditorCamera.Instance.cam == null)
                return;
            Transform cam = EditorCamera.Instance.cam.transform;
            // A zero normal is treated as facing the camera.
            if (normal.sqrMagnitude < 1e-8f)
                normal = -cam.forward;
            normal.Normalize();
            // Removes the normal component, e.g. normal (0,1,0) and direction (1,1,0) leave
            // (1,0,0).
            Vector3 projected = direction - normal * Vector3.Dot(direction, normal);
            if (projected.sqrMagnitude < 1e-10f)
                projected = cam.right - normal * Vector3.Dot(cam.right, normal);
            if (projected.sqrMagnitude < 1e-10f)
                projected = cam.up - normal * Vector3.Dot(cam.up, normal);
            right = projected.normalized;
            up = Vector3.Cross(right, normal);
            Quaternion spin = Quaternion.AngleAxis(angle, normal);
            right = spin * right;
            up = spin * up;
        }

        // Shape frames for a batch of surface points: along-line frames for
        // drags, or one per-point frame when the brush projects onto surfaces.
        private void Frames(Vector3[] points, Vector3[] normals, bool alongLine,
            out Vector3[] rights, out Vector3[] ups)
        {
            // rights and ups stay null when projection is off and Shape is None, so no frames are
            // passed on for those samples.
            rights = null;
            ups = null;
            int count = points.Length;
            if (SurfaceProjection)
            {
                rights = new Vector3[count];
                ups = new Vector3[count];
                for (int i = 0; i < count; i++)
                {
                    // A central difference of the neighbours gives each line sample its heading,
                    // with one-sided differences at the ends; strokes pass zero, so SurfaceFrame
                    // falls back to the camera's right.
                    Vector3 dir = alongLine && count > 1
                        ? points[Mathf.Min(i + 1, count - 1)]
                          - points[Mathf.Max(i - 1, 0)]
                        : Vector3.zero;
                    SurfaceFrame(normals[i], dir, out rights[i], out ups[i]);
                }
                return;
            }
            if (Shape == PaintOverlay.BrushShape.None)
                return;
            Vector3 right, up;
            // Without projection every sample shares one camera-facing frame.
            ScreenFrame(out right, out up);
            rights = new Vector3[count];
            ups = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                rights[i] = right;
                ups[i] = up;
            }
        }

        // Over-surface footprint: surface normal averaged from the patch the
        // brush circle sees, so a stripe rides ridges instead of cutting them.
        private Vector3 FootprintNormal(Vector3 center, Vector3 centerNormal)
        {
            // Returns the centre normal unchanged without a camera, when the point is behind the
            // camera, or when the brush spans under 2 px on screen, where the probes would all
            // land on about the same spot.
            if (EditorCamera.Instance == null || EditorCamera.Instance.cam == null)
                return centerNormal;
            Camera cam = EditorCamera.Instance.cam;
            Vector3 screen = cam.WorldToScreenPoint(center);
            if (screen.z <= 0f)
                return centerNormal;
            // ring is the brush radius in pixels, measured by projecting a point one radius along
            // the camera's right.
            float ring = Vector2.Distance(screen,
                cam.WorldToScreenPoint(center + cam.transform.right * radius));
            if (ring < 2f)
                return centerNormal;
            Vector3 sum = centerNormal;
            // Squared reach of two radii: a probe landing farther from the centre, such as on a
            // part behind an edge, is ignored. With radius 0.05 the limit is 0.01, i.e. 0.1 world
            // units.
            float limit = 2f * radius * 2f * radius;
            // Eight probes on a circle at 70% of the on-screen radius; the centre normal counts
            // once in the sum alongside each accepted probe normal.
            for (int i = 0; i < FootprintSamples; i++)
            {
                float a = i * 2f * Mathf.PI / FootprintSamples;
                Vector2 probe = (Vector2)screen
                    + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (ring * FootprintRing);
                MeshRenderer hitRenderer;
                Vector3 hitPoint;
                Vector3 hitNormal;
                if (!TryPickAtScreen(probe, out hitRenderer, out hitPoint,
                        out hitNormal))
                    continue;
                if ((hitPoint - center).sqrMagnitude > limit)
                    continue;
                sum += hitNormal;
            }
            // A sum that cancels to nearly zero falls back to the centre normal.
            return sum.sqrMagnitude > 1e-12f ? sum.normalized : centerNormal;
        }

        // Footprint normals for a stroke's sample path: probed once per spaced
        // sample and slerped between, so the per-frame cost stays at a few
        // probes instead of width times that.
        private Vector3[] FootprintNormals(Vector3[] points, Vector3[] normals)
        {
            // Starts from a copy of the raw normals; entries between probes are overwritten by
            // interpolation, and the input array is left untouched.
            Vector3[] result = (Vector3[])normals.Clone();
            if (points.Length == 0)
                return result;
            // Compared against squared distance, so probes fall about every half radius: radius
            // 0.1 gives 0.0025, meaning samples closer than 0.05 to the last probe are skipped.
            // The first and last samples are always probed.
            float probeSpacing = 0.25f * radius * radius;
            int last = -1;
            for (int i = 0; i < points.Length; i++)
            {
                if (last >= 0 && i < points.Length - 1
                    && (points[i] - points[last]).sqrMagnitude < probeSpacing)
                    continue;
                result[i] = FootprintNormal(points[i], normals[i]);
                // Samples skipped since the last probe are slerped between the two probed normals
                // by index, e.g. probes at 0 and 4 give sample 2 the halfway normal.
                if (last >= 0)
                    for (int j = last + 1; j < i; j++)
                    {
                        float t = (j - last) / (float)(i - last);
                        result[j] = Vector3.Slerp(result[last], result[i], t)
                            .normalized;
                    }
                last = i;
            }
            return result;
        }

        // Weighted neighbourhood average of surface normals: damps the residual
        // probe noise between sparse samples without washing out ridge tilt.
        private static Vector3[] SmoothNormals(Vector3[] normals)
        {
            // Each output is the normalised sum of up to seven normals (three on each side), fewer
            // near the ends; a zero sum keeps the input normal.
            Vector3[] result = new Vector3[normals.Length];
            for (int i = 0; i < normals.Length; i++)
            {
                Vector3 sum = Vector3.zero;
                for (int j = Mathf.Max(0, i - 3);
                    j <= Mathf.Min(normals.Length - 1, i + 3); j++)
                    sum += normals[j];
                result[i] = sum.sqrMagnitude > 1e-12f ? sum.normalized : normals[i];
            }
            return result;
        }

        /// <summary>
        /// Clamped to 0..1 and passed straight to PaintPath.
        /// </summary>
        public float Hardness
        {
            get { return hardness; }
            set { hardness = Mathf.Clamp01(value); }
        }

        public int UndoCount
        {
            get { return undoSteps.Count; }
        }

        /// <summary>
        /// No bounds check: index must be 0 to 3.
        /// </summary>
        public Color LayerColor(int index)
        {
            return palette[index];
        }

        public void EditLayerColor(int index)
        {
            OpenPickerForLayer(index);
        }

        /// <summary>
        /// Channel handed to the overlay: the current layer 0 to 3, or 4 for the eraser.
        /// </summary>
        private int PaintChannel
        {
            get { return tool == Tool.Eraser ? 4 : layer; }
        }

        /// <summary>
        /// Registers the editor and toolbar handlers that OnDestroy later removes, adds the toolbar
        /// button now if the launcher is already up, and restores cached paint for a craft already
        /// in the editor.
        /// </summary>
        private void Start()
        {
            window = new PaintEditorWindow(this);
            GameEvents.onEditorLoad.Add(OnEditorLoad);
            GameEvents.onEditorUndo.Add(OnEditorUndoRedo);
            GameEvents.onEditorRedo.Add(OnEditorUndoRedo);
            GameEvents.onEditorShipModified.Add(OnEditorShipModified);
            GameEvents.onEditorPartEvent.Add(OnEditorPartEvent);
            GameEvents.onEditorRestart.Add(OnEditorRestart);
            GameEvents.onAboutToSaveShip.Add(OnAboutToSaveShip);
            GameEvents.onEditorVariantApplied.Add(OnVariantApplied);
            GameEvents.onGUIApplicationLauncherReady.Add(AddToolbarButton);
            GameEvents.onGUIApplicationLauncherDestroyed.Add(OnToolbarDestroyed);
            if (ApplicationLauncher.Ready)
                AddToolbarButton();
            RestoreFromCache();
        }

        private void AddToolbarButton()
        {
            // Guarded so repeated launcher-ready events don't add a second button.
            if (toolbarButton != null || ApplicationLauncher.Instance == null)
                return;
            Texture2D icon = GameDatabase.Instance.GetTexture(ToolbarIcon, false);
            if (icon == null)
            {
                Log.UserWarning("toolbar icon " + ToolbarIcon + ".png not found");
                // A missing icon still yields a usable button with a plain white texture.
                icon = Texture2D.whiteTexture;
            }
            Callback noop = () => { };
            // Only the on and off toggles do anything; the button shows in the VAB and SPH.
            toolbarButton = ApplicationLauncher.Instance.AddModApplication(
                () => SetPaintMode(true), () => SetPaintMode(false),
                noop, noop, noop, noop,
                ApplicationLauncher.AppScenes.VAB | ApplicationLauncher.AppScenes.SPH, icon);
            // A button rebuilt while painting starts pressed; should it call back, SetPaintMode
            // returns early because the mode already matches.
            if (paintMode)
                toolbarButton.SetTrue(false);
        }

        private void OnToolbarDestroyed()
        {
            // The launcher is gone, so the reference is dropped and the next ready event builds a
            // new button.
            toolbarButton = null;
        }

        // Mode switch: the toolbar button, our own toggle, or leaving the
        // editor.
        public void SetPaintMode(bool on)
        {
            // Switching abandons a pending line, ends and commits any stroke, and sets or lifts
            // the input lock; leaving also closes the colour picker. The toolbar is then set to
            // match, which just echoes the state when the button itself started the change.
            if (paintMode == on)
                return;
            paintMode = on;
            CancelLine();
            EndStroke();
            SetPaintLock(on);
            if (!on)
                picker.Close();
            if (toolbarButton != null)
            {
                if (on)
                    toolbarButton.SetTrue(false);
                else
                    toolbarButton.SetFalse(false);
            }
        }

        /// <summary>
        /// Succeeds only with an editor ship whose persistent id is non-zero; that id names the
        /// craft's cache folder.
        /// </summary>
        private static bool TryCurrentCraft(out uint craftId)
        {
            craftId = 0;
            if (EditorLogic.fetch == null || EditorLogic.fetch.ship == null)
                return false;
            craftId = EditorLogic.fetch.ship.persistentId;
            return craftId != 0;
        }

        /// <summary>
        /// A newly loaded craft starts with no selection, no split and no paint undo history, then
        /// pulls its cached palette and masks.
        /// </summary>
        private void OnEditorLoad(ShipConstruct ship, CraftBrowserDialog.LoadType type)
        {
            ClearSelection();
            splitFromId = 0;
            undoSteps.Clear();
            undoBefore.Clear();
            RestoreFromCache();
        }

        private void OnEditorUndoRedo(ShipConstruct ship)
        {
            // The editor's own undo or redo can bring back the ship with the id it had before a
            // save split it off; that id is switched to the new one so the ship keeps reading the
            // new craft's cache. Paint undo history is dropped and masks are reloaded.
            if (splitFromId != 0 && ship != null && ship.persistentId == splitFromId)
                ship.persistentId = splitToId;
            undoSteps.Clear();
            undoBefore.Clear();
            RestoreFromCache();
        }

        private void OnAboutToSaveShip(ShipConstruct ship)
        {
            // Acts only for the editor's current ship with a non-zero id that already has a cache
            // folder and a non-empty sanitized name; nothing changes when the name matches the
            // cached one.
            if (!HighLogic.LoadedSceneIsEditor || EditorLogic.fetch == null
                || ship == null || ship != EditorLogic.fetch.ship
                || ship.persistentId == 0)
                return;
            uint oldId = ship.persistentId;
            if (!Directory.Exists(PaintCache.CraftFolder(oldId)))
                return;
            string safeName = KSPUtil.SanitizeString(ship.shipName, '_', false);
            if (string.IsNullOrEmpty(safeName))
                return;
            string cachedName = PaintCache.ReadCraftName(oldId);
            if (cachedName == safeName)
                return;
            // No cached name yet, or the craft file under the old name no longer exists: the cache
            // just takes the new name and keeps its id.
            if (cachedName == null || !File.Exists(ShipConstruction.GetSavePath(cachedName)))
            {
                PaintCache.WriteCraftName(oldId, safeName);
                return;
            }
            // Saved under a new name while the old craft file exists: give the
            // craft a new id, copy the current work to it and leave the old
            // id's cache files to the old craft.
            SaveDirty();
            // Pending masks are written before the copy so the new id receives the latest work.
            uint newId = FlightGlobals.GetUniquepersistentId();
            ship.persistentId = newId;
            int copied = PaintCache.CopyCraft(oldId, newId);
            PaintCache.WriteCraftName(newId, safeName);
            // Live overlays are retagged so later saves go to the new id, while the old id's files
            // stay with the old craft.
            foreach (PaintOverlay overlay in overlays.Values)
                if (overlay != null && overlay.CraftId == oldId)
                    overlay.CraftId = newId;
            splitFromId = oldId;
            splitToId = newId;
            Log.UserInfo("craft " + cachedName + " saved as " + safeName
                + ": new craft id " + newId + ", " + copied + " paint files copied");
        }

        private void OnVariantApplied(Part part, PartVariant variant)
        {
            // Each overlay whose renderer belongs to the changed part refreshes its surface.
            foreach (KeyValuePair<MeshRenderer, PaintOverlay> pair in overlays)
            {
                if (pair.Key == null || pair.Value == null)
                    continue;
                if (FlightGlobals.GetPartUpwardsCached(pair.Key.gameObject) == part)
                    pair.Value.RefreshSurface();
            }
        }

        private void OnEditorShipModified(ShipConstruct ship)
        {
            // Any ship change rescans for copied overlay meshes, starting from the root part.
            if (EditorLogic.RootPart != null)
                AdoptCopiedOverlays(EditorLogic.RootPart);
        }

        private void OnEditorRestart()
        {
            // A new craft drops selection, split and undo history; pruning waits until the end of
            // the frame because Unity destroys the old objects only then.
            ClearSelection();
            splitFromId = 0;
            undoSteps.Clear();
            undoBefore.Clear();
            StartCoroutine(PruneAfterFrame());
        }

        private void OnEditorPartEvent(ConstructionEventType type, Part part)
        {
            // Deleted parts' renderers compare equal to null only after Unity's deferred destroy,
            // so pruning runs at the end of the frame.
            if (type == ConstructionEventType.PartDeleted
                || type == ConstructionEventType.PartDestroyed)
            {
                StartCoroutine(PruneAfterFrame());
                return;
            }

            // Adopt overlay meshes KSP duplicated with a part: grabs, symmetric
            // attaches, plain attaches, and mirror toggles copy the mesh
            // children without our overlay script, so the copies go blank.
            if (part == null)
                return;
            // The event names one part; its symmetry counterparts are scanned as well.
            if (type == ConstructionEventType.PartGrabbed
                || type == ConstructionEventType.PartCreated
                || type == ConstructionEventType.PartCopied
                || type == ConstructionEventType.PartAttached)
            {
                AdoptCopiedOverlays(part);
                foreach (Part counterpart in part.symmetryCounterparts)
                    if (counterpart != null)
                        AdoptCopiedOverlays(counterpart);
            }
        }

        // Any overlay mesh under part that is not ours yet copies the texels
        // of the overlay on the renderer it is parented to and becomes ours,
        // so drag-duplicates and symmetric attaches carry their paint along.
        // Removed copies are renamed first so no later scan takes them for
        // live overlays.
        private void AdoptCopiedOverlays(Part part)
        {
            int adopted = 0;
            foreach (MeshRenderer renderer in part.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (renderer == null || renderer.gameObject.name != "VesselPainterOverlay")
                    continue;
                Transform parentTransform = renderer.transform.parent;
                MeshRenderer parentRenderer = parentTransform != null
                    ? parentTransform.GetComponent<MeshRenderer>()
                    : null;
                // An overlay mesh that is the registered overlay object of its parent renderer is
                // live and left alone.
                if (parentRenderer != null && overlays.TryGetValue(parentRenderer, out PaintOverlay known)
                    && known != null && known.OverlayObject == renderer.gameObject)
                    continue;
                // A copy keeps the source's shared material, which is how its source overlay is
                // found; the lookup runs before the copy is destroyed.
                PaintOverlay source = FindOverlayByMaterial(renderer.sharedMaterial);
                renderer.gameObject.name = "VesselPainterOverlayRemoved";
                // Every unregistered copy is removed; only one whose parent renderer and source
                // overlay are both known gets a fresh overlay carrying the source texels.
                Destroy(renderer.gameObject);
                if (parentRenderer == null || source == null)
                    continue;
                PaintOverlay created = GetOrCreateOverlay(parentRenderer);
                // created equals source only when the parent renderer already maps to that
                // overlay, and then there is nothing to copy.
                if (created != null && created != source)
                {
                    created.CopyTexelsFrom(source);
                    adopted++;
                }
            }
            // Saved at once when anything was adopted.
            if (adopted > 0)
                SaveDirty();
        }

        /// <summary>
        /// Linear search over live overlays; a null material matches nothing.
        /// </summary>
        private PaintOverlay FindOverlayByMaterial(Material material)
        {
            if (material == null)
                return null;
            foreach (PaintOverlay overlay in overlays.Values)
                if (overlay != null && overlay.Material == material)
                    return overlay;
            return null;
        }

        // True while a text field in any of our windows has keyboard focus, so
        // typing into it never also triggers shortcuts, strokes, or undo.
        private bool IsTyping()
        {
            // IMGUI keyboard focus counts only while the picker is open; for uGUI, the selected
            // object is checked for an input field component by type name.
            if (picker.IsOpen && GUIUtility.keyboardControl != 0)
                return true;
            EventSystem events = EventSystem.current;
            GameObject selected = events != null ? events.currentSelectedGameObject : null;
            return selected != null
                && (selected.GetComponent("TMP_InputField") != null
                    || selected.GetComponent("InputField") != null);
        }

        private void Update()
        {
            // Typing ends any stroke and skips every shortcut and paint action for the frame.
            if (IsTyping())
            {
                EndStroke();
                return;
            }
            if (paintMode)
            {
                // Keys 1 to 4 pick layers 0 to 3 (Alpha1 + i walks the consecutive key codes);
                // choosing a layer while erasing or clearing switches back to the brush.
                for (int i = 0; i < palette.Length; i++)
                {
                    if (Input.GetKeyDown(KeyCode.Alpha1 + i))
                    {
                        Layer = i;
                        if (tool == Tool.Eraser || tool == Tool.ClearPart)
                            CurrentTool = Tool.Brush;
                    }
                }
            }
            // Escape works outside paint mode too and cancels a pending line or selection drag,
            // not an existing selection.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                CancelLine();
                selecting = false;
            }
            // Ctrl+Z undoes the last paint step, and only in paint mode.
            if (paintMode && Input.GetKeyDown(KeyCode.Z)
                && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)))
                Undo();

            // A selection drag is serviced before the UI check, so releasing over a window still
            // finishes it.
            if (paintMode && selecting)
            {
                UpdateSelecting();
                return;
            }
            // Outside paint mode or over our windows, an ongoing stroke ends and is committed.
            if (!paintMode || IsOverUi())
            {
                EndStroke();
                return;
            }

            // Selection tools start a drag on press; UpdateSelecting takes over on later frames.
            if (tool == Tool.SelectRect || tool == Tool.SelectLasso)
            {
                EndStroke();
                if (Input.GetMouseButtonDown(0))
                {
                    selecting = true;
                    selectStart = Input.mousePosition;
                    lassoPoints.Clear();
                    lassoPoints.Add(selectStart);
                }
                return;
            }

            if (tool == Tool.ClearPart || tool == Tool.AreaFill)
            {
                EndStroke();
                if (Input.GetMouseButtonDown(0))
                {
                    if (tool == Tool.ClearPart)
                        ClearPartAtMouse();
                    else
                        FillAtMouse();
                }
                return;
            }

            // The Line tool, or Shift with Brush or Eraser, paints by two clicks instead of
            // dragging.
            if (tool == Tool.Line || IsShiftHeld())
            {
                EndStroke();
                if (Input.GetMouseButtonDown(0))
                    LineClick();
                return;
            }

            // Holding the button paints; the first frame without it ends the stroke and commits it
            // as one undo step.
            if (Input.GetMouseButton(0))
                PaintStroke();
            else
                EndStroke();
        }

        // Brush-cursor preview, drawn after transforms are final so it tracks
        // the surface even when the camera moves between paints.
        private void LateUpdate()
        {
            // The cursor is cleared first so it shows only for Brush, Line and Eraser over a
            // surface; with projection its normal gets the same footprint average as the paint.
            previewValid = false;
            if (!paintMode || selecting || IsOverUi() || (tool != Tool.Brush
                && tool != Tool.Line && tool != Tool.Eraser))
                return;
            MeshRenderer target;
            if (TryPickAtScreen(Input.mousePosition, out target, out previewCenter, out previewNormal))
            {
                previewValid = true;
                if (SurfaceProjection)
                    previewNormal = FootprintNormal(previewCenter, previewNormal);
            }
        }

        // Outline contours in the orientation's plane, centred on `centre`
        // along the first axis.
        private static List<Vector2> Box(float centre, float halfLength, float halfHeight)
        {
            // Corners in outline units (1 is one radius), counter-clockwise from lower left;
            // Box(0, 1, 1) is the square from -1 to 1.
            return new List<Vector2>
            {
                new Vector2(centre - halfLength, -halfHeight),
                new Vector2(centre + halfLength, -halfHeight),
                new Vector2(centre + halfLength,  halfHeight),
                new Vector2(centre - halfLength,  halfHeight)
            };
        }

        /// <summary>
        /// Swaps x and y, so a box long along the first axis stands along the second: Box(0, 1,
        /// 0.2) turned is 0.4 wide and 2 tall.
        /// </summary>
        private static List<Vector2> Upright(List<Vector2> points)
        {
            List<Vector2> turned = new List<Vector2>(points.Count);
            foreach (Vector2 point in points)
                turned.Add(new Vector2(point.y, point.x));
            return turned;
        }

        /// <summary>
        /// Projects the shape's outline from the brush frame at the hit point to screen dots,
        /// scaled by radius.
        /// </summary>
        private void DrawBrushOutline()
        {
            if (EditorCamera.Instance == null || EditorCamera.Instance.cam == null)
                return;
            Camera cam = EditorCamera.Instance.cam;
            Vector3 right;
            Vector3 up;
            // With a line anchor set, the frame aims from the anchor to the cursor as the painted
            // line will; lineAngle is set only for this ScreenFrame call and put back to 0.
            if (SurfaceProjection)
            {
                SurfaceFrame(previewNormal,
                    lineStartSet ? previewCenter - lineStart : Vector3.zero,
                    out right, out up);
            }
            else
            {
                lineAngle = lineStartSet
                    ? ScreenAngle(cam.WorldToScreenPoint(lineStart),
                        Input.mousePosition)
                    : 0f;
                ScreenFrame(out right, out up);
                lineAngle = 0f;
            }
            // A zero frame falls back to the camera's own axes.
            if (right == Vector3.zero)
            {
                right = cam.transform.right;
                up = cam.transform.up;
            }
            // Some shapes are several separate marks: each sub-list draws as
            // its own closed outline.
            List<List<Vector2>> marks = new List<List<Vector2>>();
            List<Vector2> local = new List<Vector2>();
            marks.Add(local);
            switch (Shape)
            {
                case PaintOverlay.BrushShape.Square:
                    local.AddRange(Box(0f, 1f, 1f));
                    break;
                case PaintOverlay.BrushShape.Diamond:
                    local.Add(new Vector2(1f, 0f));
                    local.Add(new Vector2(0f, 1f));
                    local.Add(new Vector2(-1f, 0f));
                    local.Add(new Vector2(0f, -1f));
                    break;
                case PaintOverlay.BrushShape.Star:
                    // Ten vertices 36 degrees apart starting straight up, alternating between
                    // radius 1 and radius 0.381966.
                    for (int i = 0; i < 10; i++)
                    {
                        float a = (90f + i * 36f) * Mathf.Deg2Rad;
                        float r = i % 2 == 0 ? 1f : 0.381966f;
                        local.Add(new Vector2(Mathf.Cos(a) * r,
                            Mathf.Sin(a) * r));
                    }
                    break;
                case PaintOverlay.BrushShape.Line:
                    local.AddRange(Upright(Box(0f, 1f, 0.2f)));
                    break;
                // One small square per PaintOverlay.DotCentres entry, each centred along the
                // shape's second axis after Upright.
                case PaintOverlay.BrushShape.Dots:
                    marks.Clear();
                    foreach (float centre in PaintOverlay.DotCentres)
                        marks.Add(Upright(Box(centre, 0.2f, 0.2f)));
                    break;
                default:
                    // Round brush and any other shape: a 32-segment circle of radius 1.
                    for (int i = 0; i < 32; i++)
                    {
                        float a = i * Mathf.PI * 2f / 32;
                        local.Add(new Vector2(Mathf.Cos(a), Mathf.Sin(a)));
                    }
                    break;
            }
            // The eraser previews in white, other tools in the active layer colour.
            Color tint = tool == Tool.Eraser ? Color.white : palette[layer];
            Color oldColor = GUI.color;
            foreach (List<Vector2> contour in marks)
            {
                for (int i = 0; i < contour.Count; i++)
                {
                    Vector2 from = contour[i];
                    Vector2 to = contour[(i + 1) % contour.Count];
                    // About 8 dots per outline unit and at least 2 per edge, e.g. a square's edge
                    // of length 2 gets 16.
                    int steps = Mathf.Max(2, Mathf.CeilToInt(
                        Vector2.Distance(from, to) * 8f));
                    for (int j = 0; j < steps; j++)
                    {
                        Vector2 offset = Vector2.Lerp(from, to, j / (float)steps);
                        Vector3 screen = cam.WorldToScreenPoint(
                            previewCenter + (right * offset.x + up * offset.y) * radius);
                        // Points behind the camera are skipped; GUI y runs downward from the top,
                        // hence the flip.
                        if (screen.z < 0f)
                            continue;
                        float x = screen.x;
                        float y = Screen.height - screen.y;
                        // Black backing plus colour dot keeps the preview visible
                        // against both bright hulls and dark terrain.
                        GUI.color = Color.black;
                        GUI.DrawTexture(new Rect(x - 2f, y - 2f, 4f, 4f), Texture2D.whiteTexture);
                        GUI.color = new Color(tint.r, tint.g, tint.b, 1f);
                        GUI.DrawTexture(new Rect(x - 1f, y - 1f, 2f, 2f), Texture2D.whiteTexture);
                    }
                }
            }
            GUI.color = oldColor;
        }

        private void OnGUI()
        {
            // Our windows use the game's skin when there is one, and the previous skin is restored
            // at the end. The picker draws even outside paint mode; selection, cursor, tool window
            // and line preview only inside it.
            GUISkin oldSkin = GUI.skin;
            if (HighLogic.Skin != null)
                GUI.skin = HighLogic.Skin;
            picker.OnGUI();
            if (paintMode)
            {
                if (selection != null)
                    DrawSelectionOutline();
                if (selecting)
                    DrawSelectingShape();
                // No cursor in the selection and fill modes (nothing is
                // previewed there), but line mode keeps the brush so exact
                // shapes can be aimed.
                if (previewValid)
                    DrawBrushOutline();
                window.OnGUI();
                if (lineStartSet)
                    DrawLinePreview();
            }
            GUI.skin = oldSkin;
        }

        private void UpdateSelecting()
        {
            // Lasso points are added once the cursor is 4 px from the last one; release ends the
            // drag and builds the selection from the final mouse position.
            Vector2 mouse = Input.mousePosition;
            if (tool == Tool.SelectLasso && (mouse - lassoPoints[lassoPoints.Count - 1]).magnitude >= LassoSpacing)
                lassoPoints.Add(mouse);
            if (!Input.GetMouseButton(0))
            {
                selecting = false;
                FinishSelection(mouse);
            }
        }

        // Polygon being drawn: live lasso points, or the four corners of the
        // live rectangle.
        private List<Vector2> SelectingPolygon(Vector2 mouse)
        {
            // Rectangle corners go start, same-row corner, mouse, same-column corner, so the
            // polygon does not cross itself whichever way the drag went.
            if (tool == Tool.SelectLasso)
                return new List<Vector2>(lassoPoints);
            List<Vector2> polygon = new List<Vector2>();
            polygon.Add(selectStart);
            polygon.Add(new Vector2(mouse.x, selectStart.y));
            polygon.Add(mouse);
            polygon.Add(new Vector2(selectStart.x, mouse.y));
            return polygon;
        }

        private void FinishSelection(Vector2 mouse)
        {
            // Nothing changes unless the polygon has three points, at least 16 px² of area, and
            // PaintSelection finds it non-empty; otherwise the previous selection stays.
            if (EditorCamera.Instance == null || EditorCamera.Instance.cam == null)
                return;
            List<Vector2> polygon = SelectingPolygon(mouse);
            if (polygon.Count < 3 || Mathf.Abs(PolygonArea(polygon)) < MinSelectionArea)
                return;

            PaintSelection candidate = new PaintSelection(EditorCamera.Instance.cam, polygon);
            if (candidate.IsEmpty)
                return;

            // World outline by re-picking along the screen edges, so it renders
            // on whichever parts the screen shape actually crosses.
            float perimeter = 0f;
            for (int i = 0; i < polygon.Count; i++)
                perimeter += Vector2.Distance(polygon[i], polygon[(i + 1) % polygon.Count]);
            // Spacing grows past 5 px on long perimeters: a 2000 px outline samples every 5 px
            // (about 400 picks), an 8000 px one every 10 px.
            float spacing = Mathf.Max(OutlineSpacing, perimeter / MaxOutlineSamples);
            for (int i = 0; i < polygon.Count; i++)
            {
                Vector2 a = polygon[i];
                Vector2 b = polygon[(i + 1) % polygon.Count];
                int steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b) / spacing));
                for (int j = 0; j < steps; j++)
                {
                    MeshRenderer hitRenderer;
                    Vector3 hitPoint;
                    Vector2 sample = Vector2.Lerp(a, b, j / (float)steps);
                    // Edge samples that miss every part add no outline point.
                    if (TryPickAtScreen(sample, out hitRenderer, out hitPoint))
                        candidate.Outline.Add(hitPoint);
                }
            }
            selection = candidate;
        }

        /// <summary>
        /// Shoelace formula, signed by winding direction, so callers take the absolute value; a 10
        /// by 10 square gives plus or minus 100.
        /// </summary>
        private static float PolygonArea(List<Vector2> polygon)
        {
            float sum = 0f;
            for (int i = 0; i < polygon.Count; i++)
            {
                Vector2 a = polygon[i];
                Vector2 b = polygon[(i + 1) % polygon.Count];
                sum += a.x * b.y - b.x * a.y;
            }
            return sum * 0.5f;
        }

        /// <summary>
        /// Outline points are world positions, so the drawn selection follows camera moves; points
        /// behind the camera are skipped.
        /// </summary>
        private void DrawSelectionOutline()
        {
            if (EditorCamera.Instance == null || EditorCamera.Instance.cam == null)
                return;
            Camera cam = EditorCamera.Instance.cam;
            Color oldColor = GUI.color;
            foreach (Vector3 world in selection.Outline)
            {
                Vector3 screen = cam.WorldToScreenPoint(world);
                if (screen.z < 0f)
                    continue;
                float x = screen.x;
                float y = Screen.height - screen.y;
                GUI.color = Color.black;
                GUI.DrawTexture(new Rect(x - 2.5f, y - 2.5f, 5f, 5f), Texture2D.whiteTexture);
                GUI.color = Color.white;
                GUI.DrawTexture(new Rect(x - 1.5f, y - 1.5f, 3f, 3f), Texture2D.whiteTexture);
            }
            GUI.color = oldColor;
        }

        /// <summary>
        /// Live outline in screen space, one dot every 6 px.
        /// </summary>
        private void DrawSelectingShape()
        {
            List<Vector2> polygon = SelectingPolygon(Input.mousePosition);
            Color oldColor = GUI.color;
            for (int i = 0; i < polygon.Count; i++)
            {
                Vector2 a = polygon[i];
                Vector2 b = polygon[(i + 1) % polygon.Count];
                int steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b) / 6f));
                for (int j = 0; j < steps; j++)
                {
                    Vector2 p = Vector2.Lerp(a, b, j / (float)steps);
                    float y = Screen.height - p.y;
                    GUI.color = Color.black;
                    GUI.DrawTexture(new Rect(p.x - 2f, y - 2f, 4f, 4f), Texture2D.whiteTexture);
                    GUI.color = Color.white;
                    GUI.DrawTexture(new Rect(p.x - 1f, y - 1f, 2f, 2f), Texture2D.whiteTexture);
                }
            }
            GUI.color = oldColor;
        }

        /// <summary>
        /// All black backing dots are drawn before all tinted ones so no black dot covers a
        /// neighbouring tinted one; the anchor gets a larger white and tinted dot. Nothing is drawn
        /// when the anchor is behind the camera.
        /// </summary>
        private void DrawLinePreview()
        {
            if (EditorCamera.Instance == null || EditorCamera.Instance.cam == null)
                return;
            Camera cam = EditorCamera.Instance.cam;
            Vector3 s = cam.WorldToScreenPoint(lineStart);
            if (s.z < 0f)
                return;
            Vector2 from = new Vector2(s.x, Screen.height - s.y);
            Vector2 to = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            int steps = Mathf.Clamp(Mathf.CeilToInt(Vector2.Distance(from, to)
                    / LinePreviewSpacing), 1, MaxLineSamples);
            Color oldColor = GUI.color;
            Color tint = tool == Tool.Eraser ? Color.white : palette[layer];
            Texture2D dot = Texture2D.whiteTexture;

            GUI.color = Color.black;
            for (int i = 0; i <= steps; i++)
            {
                Vector2 p = Vector2.Lerp(from, to, i / (float)steps);
                GUI.DrawTexture(new Rect(p.x - 3f, p.y - 3f, 6f, 6f), dot);
            }
            GUI.color = new Color(tint.r, tint.g, tint.b, 1f);
            for (int i = 0; i <= steps; i++)
            {
                Vector2 p = Vector2.Lerp(from, to, i / (float)steps);
                GUI.DrawTexture(new Rect(p.x - 2f, p.y - 2f, 4f, 4f), dot);
            }
            // start anchor: white ring, accent dot
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect(from.x - 6f, from.y - 6f, 12f, 12f), dot);
            GUI.color = new Color(tint.r, tint.g, tint.b, 1f);
            GUI.DrawTexture(new Rect(from.x - 4f, from.y - 4f, 8f, 8f), dot);
            GUI.color = oldColor;
        }

        private static bool IsShiftHeld()
        {
            return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        }

        /// <summary>
        /// The callback changes the shared palette in place, pushes it to every overlay and saves
        /// it for the current craft when there is one.
        /// </summary>
        private void OpenPickerForLayer(int index)
        {
            picker.Open(palette[index], color =>
            {
                palette[index] = color;
                ApplyPalette();
                uint craftId;
                if (TryCurrentCraft(out craftId))
                    PaintCache.SavePalette(PaintCache.CraftFolder(craftId), palette);
            });
        }

        private void ApplyPalette()
        {
            foreach (PaintOverlay overlay in overlays.Values)
            {
                if (overlay != null)
                    overlay.SetPalette(palette);
            }
        }

        /// <summary>
        /// Converts to GUI coordinates (y down) before testing the picker and the tool window.
        /// </summary>
        private bool IsOverUi()
        {
            Vector2 mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            return picker.Contains(mouse)
                || (window != null && window.Contains(mouse));
        }

        /// <summary>
        /// Clears only overlays that already exist on the picked part and, in mirror mode, its
        /// counterparts; each is snapshotted first so the clear undoes as one step.
        /// </summary>
        private void ClearPartAtMouse()
        {
            MeshRenderer renderer;
            Vector3 point;
            if (!TryPickAtScreen(Input.mousePosition, out renderer, out point))
                return;
            Part part = FlightGlobals.GetPartUpwardsCached(renderer.gameObject);
            if (part == null)
                return;

            HashSet<Part> parts = new HashSet<Part> { part };
            if (MirrorMode && part.symmetryCounterparts != null)
                foreach (Part counterpart in part.symmetryCounterparts)
                    if (counterpart != null)
                        parts.Add(counterpart);
            foreach (KeyValuePair<MeshRenderer, PaintOverlay> pair in overlays)
            {
                if (pair.Key == null || pair.Value == null)
                    continue;
                if (parts.Contains(FlightGlobals.GetPartUpwardsCached(pair.Key.gameObject)))
                {
                    RememberBeforePaint(pair.Value);
                    pair.Value.Clear();
                }
            }
            SaveDirty();
            CommitUndoStep();
        }

        /// <summary>
        /// Fills the region under the cursor, then repeats on counterparts or, without them, on
        /// symmetric positions of the same part; the filled map gives every call on one overlay the
        /// same index set.
        /// </summary>
        private void FillAtMouse()
        {
            MeshRenderer renderer;
            Vector3 point;
            if (!TryPickAtScreen(Input.mousePosition, out renderer, out point))
                return;

            Dictionary<PaintOverlay, HashSet<int>> filled =
                new Dictionary<PaintOverlay, HashSet<int>>();
            FillOn(renderer, point, filled, Matrix4x4.identity);

            Part part = FlightGlobals.GetPartUpwardsCached(renderer.gameObject);
            if (MirrorMode && part != null)
            {
                if (part.symmetryCounterparts != null && part.symmetryCounterparts.Count > 0)
                {
                    // Counterparts are matched by the hit renderer's path; the fill point is
                    // carried across by the counterpart map and its inverse is passed as the back
                    // map.
                    string path = RendererPath(renderer, part);
                    foreach (Part counterpart in part.symmetryCounterparts)
                    {
                        MeshRenderer match = counterpart != null
                            ? RendererAt(counterpart, path) : null;
                        if (match == null)
                            continue;
                        Matrix4x4 map = CounterpartMap(part, counterpart);
                        FillOn(match, map.MultiplyPoint3x4(point), filled, map.inverse);
                    }
                }
                else
                {
                    // Without counterparts, the point is moved by each symmetry-tool map and
                    // filled on whichever renderer of the part lies within 0.05 of it.
                    foreach (Matrix4x4 map in SymmetricMaps(part))
                    {
                        Vector3 target = map.MultiplyPoint3x4(point);
                        MeshRenderer match = NearestRendererOf(part, target);
                        if (match != null)
                            FillOn(match, target, filled, map.inverse);
                    }
                }
            }
            SaveDirty();
            CommitUndoStep();
        }

        private void FillOn(MeshRenderer renderer, Vector3 point,
            Dictionary<PaintOverlay, HashSet<int>> filled, Matrix4x4 back)
        {
            PaintOverlay overlay = GetOrCreateOverlay(renderer);
            if (overlay == null)
                return;
            HashSet<int> done;
            if (!filled.TryGetValue(overlay, out done))
            {
                done = new HashSet<int>();
                filled[overlay] = done;
            }
            // A snapshot is taken before every fill but kept only when FillRegion reports a change
            // and the overlay has none yet in this step.
            Color32[] before = overlay.SnapshotTexels();
            if (overlay.FillRegion(point, PaintChannel, Strength, done, selection,
                    back) && !undoBefore.ContainsKey(overlay))
                undoBefore[overlay] = before;
        }

        /// <summary>
        /// Considers the part's own paintable renderers whose bounds, grown by 0.1, contain the
        /// point, and returns the closest mesh under 0.05 away, or null.
        /// </summary>
        private static MeshRenderer NearestRendererOf(Part part, Vector3 point)
        {
            MeshRenderer best = null;
            float bestDistance = FillCopyTolerance;
            foreach (MeshRenderer renderer in part.GetComponentsInChildren<MeshRenderer>())
            {
                if (renderer == null || !renderer.enabled
                    || !renderer.gameObject.activeInHierarchy)
                    continue;
                if (renderer.gameObject.name == "VesselPainterOverlay" || !MeshPicker.IsReadable(renderer))
                    continue;
                if (FlightGlobals.GetPartUpwardsCached(renderer.gameObject) != part)
                    continue;
                Bounds bounds = renderer.bounds;
                bounds.Expand(0.1f);
                if (!bounds.Contains(point))
                    continue;
                float distance = PaintOverlay.DistanceToMesh(renderer, point);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = renderer;
                }
            }
            return best;
        }

        /// <summary>
        /// Clears every live overlay of the current craft as one undo step, after settling any
        /// pending line or stroke.
        /// </summary>
        public void ClearCraft()
        {
            uint craftId;
            if (!TryCurrentCraft(out craftId))
                return;
            CancelLine();
            EndStroke();
            foreach (PaintOverlay overlay in overlays.Values)
            {
                if (overlay != null && overlay.Source != null && overlay.CraftId == craftId)
                {
                    RememberBeforePaint(overlay);
                    overlay.Clear();
                }
            }
            SaveDirty();
            CommitUndoStep();
        }

        /// <summary>
        /// The first frame paints a single dab at the hit point; later frames paint the screen
        /// segment from the previous mouse position so fast drags stay continuous. A miss on the
        /// first frame leaves the stroke unstarted.
        /// </summary>
        private void PaintStroke()
        {
            Vector2 mouse = Input.mousePosition;
            if (strokeActive)
                PaintScreenLine(strokeLastScreen, mouse, Strength, true);
            else
            {
                MeshRenderer hitRenderer;
                Vector3 point;
                Vector3 normal;
                if (!TryPickAtScreen(mouse, out hitRenderer, out point, out normal))
                    return;
                PaintSamples(new List<Vector3> { point }, new List<Vector3> { normal },
                    new List<Part> { FlightGlobals.GetPartUpwardsCached(hitRenderer.gameObject) },
                    Strength, true);
            }
            strokeActive = true;
            strokeLastScreen = mouse;
        }

        /// <summary>
        /// Called on every frame without a stroke too: saving and the undo commit happen only for
        /// an active stroke, while stroke covers are always cleared.
        /// </summary>
        private void EndStroke()
        {
            if (strokeActive)
            {
                SaveDirty();
                CommitUndoStep();
            }
            strokeActive = false;
            foreach (PaintOverlay overlay in strokeOverlays)
                if (overlay != null)
                    overlay.ClearStrokeCover();
            strokeOverlays.Clear();
        }

        /// <summary>
        /// Only the first snapshot of an overlay per step is kept, which is its state before the
        /// gesture.
        /// </summary>
        private void RememberBeforePaint(PaintOverlay overlay)
        {
            if (!undoBefore.ContainsKey(overlay))
                undoBefore[overlay] = overlay.SnapshotTexels();
        }

        /// <summary>
        /// Steps without snapshots are not recorded. The list holds at most 10; an eleventh commit
        /// drops the oldest.
        /// </summary>
        private void CommitUndoStep()
        {
            if (undoBefore.Count == 0)
                return;
            undoSteps.Add(new Dictionary<PaintOverlay, Color32[]>(undoBefore));
            undoBefore.Clear();
            if (undoSteps.Count > MaxUndoSteps)
                undoSteps.RemoveAt(0);
        }

        /// <summary>
        /// Restores the newest step's snapshots and saves; there is no redo, and overlays destroyed
        /// since are skipped.
        /// </summary>
        public void Undo()
        {
            if (undoSteps.Count == 0)
                return;
            Dictionary<PaintOverlay, Color32[]> step = undoSteps[undoSteps.Count - 1];
            undoSteps.RemoveAt(undoSteps.Count - 1);
            foreach (KeyValuePair<PaintOverlay, Color32[]> entry in step)
                if (entry.Key != null)
                    entry.Key.RestoreTexels(entry.Value);
            SaveDirty();
        }

        /// <summary>
        /// The first successful pick sets the anchor; the second paints from the anchor's current
        /// screen position to the cursor as one undo step and clears it. A click that hits nothing
        /// does neither.
        /// </summary>
        private void LineClick()
        {
            MeshRenderer renderer;
            Vector3 point;
            if (!TryPickAtScreen(Input.mousePosition, out renderer, out point))
                return;
            if (!lineStartSet)
            {
                lineStartSet = true;
                lineStart = point;
                return;
            }
            PaintScreenLine(EditorCamera.Instance.cam.WorldToScreenPoint(lineStart),
                Input.mousePosition, Strength, false);
            SaveDirty();
            CommitUndoStep();
            CancelLine();
        }

        /// <summary>
        /// lineAngle is reset in finally because ScreenFrame reads it, and a leftover angle would
        /// tilt later strokes and the cursor.
        /// </summary>
        private void PaintScreenLine(Vector2 from, Vector2 to, float strength, bool stroke)
        {
            // Lines aim the shape along their own direction, so pens, ticks and
            // dot rows orient with the line; strokes keep the plain screen
            // orientation.
            lineAngle = stroke ? 0f : ScreenAngle(from, to);
            try { PaintScreenLineSamples(from, to, strength, stroke); }
            finally { lineAngle = 0f; }
        }

        private void PaintScreenLineSamples(Vector2 from, Vector2 to, float strength, bool stroke)
        {
            // One sample per 4 px plus the end point, e.g. a 100 px segment gives 25 steps and 26
            // picks.
            int steps = Mathf.Clamp(Mathf.CeilToInt(Vector2.Distance(from, to) / LineSampleSpacing),
                1, MaxLineSamples);
            // Largest gap fill-in may bridge, measured at the surface depth, so
            // fast strokes stop interpolating across the whole side of a ship.
            float sampleGap = SampleGapOnSurface(from);
            // The part under the segment's start, or else its end, serves as fallback for samples
            // whose ray misses every collider.
            Part startPart = null;
            if (EditorCamera.Instance != null && EditorCamera.Instance.cam != null)
            {
                startPart = PartAtRay(EditorCamera.Instance.cam.ScreenPointToRay(from));
                if (startPart == null)
                    startPart = PartAtRay(
                        EditorCamera.Instance.cam.ScreenPointToRay(to));
            }
            List<Vector3> pointList = new List<Vector3>();
            List<Vector3> normalList = new List<Vector3>();
            List<Part> partList = new List<Part>();
            for (int i = 0; i <= steps; i++)
            {
                MeshRenderer hitRenderer;
                Vector3 point;
                Vector3 normal;
                if (TryPickAtScreen(Vector2.Lerp(from, to, i / (float)steps),
                        out hitRenderer, out point, out normal, startPart))
                {
                    pointList.Add(point);
                    normalList.Add(normal);
                    partList.Add(FlightGlobals.GetPartUpwardsCached(hitRenderer.gameObject));
                }
            }
            // Samples that missed were never added, so a gap across empty space is bridged only if
            // its ends lie within reach.
            FillIn(pointList, normalList, partList, sampleGap);
            PaintSamples(pointList, normalList, partList, strength, stroke);
        }

        /// <summary>
        /// Bridging step as a fraction of the radius, chosen by shape.
        /// </summary>
        private float StepFraction
        {
            get
            {
                return Shape == PaintOverlay.BrushShape.Line
                        || Shape == PaintOverlay.BrushShape.Dots
                    ? ThinShapeStep : ShapeStep;
            }
        }

        // Surface depth under the brush, taken from the preview raycast when it
        // is current; a fixed distance stands in when there is no surface under
        // the cursor.
        private float SampleGapOnSurface(Vector2 screenPoint)
        {
            // Returns 0 without a camera. Otherwise it converts 12 screen pixels (sample spacing
            // times gap factor) to world size at that depth: depth 10 with a 60 degree field of
            // view over 1080 px gives about 0.0107 per pixel, so about 0.128.
            if (EditorCamera.Instance == null || EditorCamera.Instance.cam == null)
                return 0f;
            Camera cam = EditorCamera.Instance.cam;
            float depth = previewValid
                ? Vector3.Dot(previewCenter - cam.transform.position, cam.transform.forward)
                : 10f;
            // Clamped to the near plane so a point at or behind the camera still yields a positive
            // size.
            depth = Mathf.Max(depth, cam.nearClipPlane);
            float worldPerPixel = 2f * depth * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad)
                / Mathf.Max(1f, cam.pixelHeight);
            return worldPerPixel * LineSampleSpacing * LineMaxGap;
        }

        // Bridge gaps between spaced samples so drags, clicks, and pen strokes
        // leave no spaced-dot breaks in fine shapes. Only gaps no wider than
        // the reach are bridged.
        private void FillIn(List<Vector3> points, List<Vector3> normals,
            List<Part> parts, float sampleGap)
        {
            // Example: radius 0.05 with a round brush gives thin 0.0125 and reach 0.15 (or the
            // surface gap); a 0.05 gap gets 3 points at t 0.25, 0.5 and 0.75. Inserted points take
            // the earlier sample's part, and the lists are rewritten in place.
            float thin = Mathf.Max(radius * StepFraction, 0.0001f);
            float reach = Mathf.Max(radius * LineMaxGap, sampleGap);
            List<Vector3> outPoints = new List<Vector3>(points.Count);
            List<Vector3> outNormals = new List<Vector3>(points.Count);
            List<Part> outParts = new List<Part>(points.Count);
            for (int i = 0; i < points.Count; i++)
            {
                if (i > 0)
                {
                    float gap = Vector3.Distance(points[i - 1], points[i]);
                    if (gap > thin && gap <= reach)
                    {
                        // Capped at 3000 inserted points per gap.
                        int extra = Mathf.Min(Mathf.CeilToInt(gap / thin) - 1,
                            MaxLineSamples);
                        for (int j = 1; j <= extra; j++)
                        {
                            float t = j / (float)(extra + 1);
                            outPoints.Add(Vector3.Lerp(points[i - 1], points[i], t));
                            outNormals.Add(Vector3.Slerp(normals[i - 1], normals[i], t));
                            outParts.Add(parts[i - 1]);
                        }
                    }
                }
                outPoints.Add(points[i]);
                outNormals.Add(normals[i]);
                outParts.Add(parts[i]);
            }
            points.Clear();
            points.AddRange(outPoints);
            normals.Clear();
            normals.AddRange(outNormals);
            parts.Clear();
            parts.AddRange(outParts);
        }

        /// <summary>
        /// Samples go first to the hit parts and the rest of the ship; then, in mirror mode, each
        /// hit part's own samples are carried to its counterparts or symmetric positions. Frames
        /// follow the line direction for lines but not strokes.
        /// </summary>
        private void PaintSamples(List<Vector3> pointList, List<Vector3> normalList,
            List<Part> partList, float paintStrength, bool stroke)
        {
            if (pointList.Count == 0)
                return;
            Vector3[] points = pointList.ToArray();
            // With projection, normals are footprint-averaged and then smoothed along the path.
            Vector3[] normals = SurfaceProjection
                ? SmoothNormals(FootprintNormals(points, normalList.ToArray()))
                : normalList.ToArray();
            Vector3[] rights;
            Vector3[] ups;
            Frames(points, normals, !stroke, out rights, out ups);

            // The hit parts plus every other vessel part: the per-renderer
            // bounds test in PaintNear culls whatever the samples cannot reach.
            List<Part> hit = new List<Part>();
            foreach (Part part in partList)
            {
                if (part != null && !hit.Contains(part))
                    hit.Add(part);
            }
            PaintNear(points, rights, ups, normals, Neighbourhood(hit), paintStrength, stroke,
                Matrix4x4.identity);

            if (!MirrorMode)
                return;
            foreach (Part part in hit)
            {
                // Only samples that landed on this part are mirrored, so a stroke crossing two
                // parts is mirrored part by part.
                List<int> matching = new List<int>();
                for (int i = 0; i < partList.Count; i++)
                    if (partList[i] == part)
                        matching.Add(i);
                Vector3[] partPoints = Pick(points, matching);
                Vector3[] partRights = Pick(rights, matching);
                Vector3[] partUps = Pick(ups, matching);
                Vector3[] partNormals = Pick(normals, matching);

                // Stock counterpart pairing beats the symmetry-tool math when
                // the part has counterparts.
                if (part.symmetryCounterparts != null && part.symmetryCounterparts.Count > 0)
                {
                    foreach (Part counterpart in part.symmetryCounterparts)
                    {
                        if (counterpart == null)
                            continue;
                        Matrix4x4 map = CounterpartMap(part, counterpart);
                        PaintNear(Apply(map, partPoints), ApplyVectors(map, partRights),
                            ApplyVectors(map, partUps), ApplyVectors(map, partNormals),
                            Neighbourhood(new List<Part> { counterpart }),
                            paintStrength, stroke, map.inverse);
                    }
                    continue;
                }

                // Symmetry-tool maps paint back onto the same part only.
                foreach (Matrix4x4 map in SymmetricMaps(part))
                    PaintNear(Apply(map, partPoints), ApplyVectors(map, partRights), ApplyVectors(map, partUps),
                        ApplyVectors(map, partNormals), new List<Part> { part },
                        paintStrength, stroke, map.inverse);
            }
        }

        // The given parts first, then every other part of the ship; the
        // per-renderer bounds test in PaintNear does the culling.
        private static List<Part> Neighbourhood(List<Part> parts)
        {
            // Without an editor ship only the given parts are returned.
            List<Part> result = new List<Part>();
            foreach (Part part in parts)
            {
                if (part != null && !result.Contains(part))
                    result.Add(part);
            }
            EditorLogic logic = EditorLogic.fetch;
            if (logic != null && logic.ship != null && logic.ship.parts != null)
            {
                HashSet<Part> seen = new HashSet<Part>(result);
                foreach (Part part in logic.ship.parts)
                {
                    if (part != null && seen.Add(part))
                        result.Add(part);
                }
            }
            return result;
        }

        /// <summary>
        /// Keeps enabled, active, readable renderers that are not overlays and whose nearest part
        /// is this one, which leaves out meshes of parts attached beneath it.
        /// </summary>
        private List<MeshRenderer> OwnRenderers(Part part)
        {
            if (partRenderersFrame != Time.frameCount)
            {
                partRenderers.Clear();
                partRenderersFrame = Time.frameCount;
            }
            List<MeshRenderer> list;
            if (partRenderers.TryGetValue(part, out list))
                return list;
            list = new List<MeshRenderer>();
            foreach (MeshRenderer renderer in part.GetComponentsInChildren<MeshRenderer>())
            {
                if (renderer == null || !renderer.enabled
                    || !renderer.gameObject.activeInHierarchy)
                    continue;
                if (renderer.gameObject.name == "VesselPainterOverlay" || !MeshPicker.IsReadable(renderer))
                    continue;
                if (FlightGlobals.GetPartUpwardsCached(renderer.gameObject) != part)
                    continue;
                list.Add(renderer);
            }
            partRenderers[part] = list;
            return list;
        }

        // Apply one spaced batch of surface hits to the parts' own renderers:
        // keep only points near each renderer, then paint those points with
        // their frames.
        private void PaintNear(Vector3[] points, Vector3[] rights, Vector3[] ups,
            Vector3[] normals, List<Part> parts, float paintStrength, bool stroke,
            Matrix4x4 back)
        {
            if (points.Length == 0)
                return;
            // Bounding box of all samples, used to reject whole renderers before per-point tests.
            Bounds all = new Bounds(points[0], Vector3.zero);
            for (int i = 0; i < points.Length; i++)
                all.Encapsulate(points[i]);
            // Bounds.Expand grows the size, so slack times 2 pushes each face out by slack: radius
            // 0.05 without projection gives 0.075.
            float slack = radius * (SurfaceProjection ? 4f : 1.5f);
            foreach (Part part in parts)
            {
                foreach (MeshRenderer renderer in OwnRenderers(part))
                {
                    if (renderer == null)
                        continue;
                    Bounds bounds = renderer.bounds;
                    bounds.Expand(slack * 2f);
                    if (!bounds.Intersects(all))
                        continue;
                    List<int> near = new List<int>();
                    for (int i = 0; i < points.Length; i++)
                        if (bounds.Contains(points[i]))
                            near.Add(i);
                    // Each renderer receives only the points inside its grown bounds.
                    if (near.Count > 0)
                        PaintOne(renderer, Pick(points, near), Pick(rights, near),
                            Pick(ups, near), Pick(normals, near), paintStrength,
                            stroke, back);
                }
            }
        }

        // Reflection/radial transforms for the editor's current symmetry
        // setting around a part.
        private static List<Matrix4x4> SymmetricMaps(Part part)
        {
            // Empty without an editor or root part. Mirror mode (symmetryMode at least 1) gives
            // one reflection through the part's position, across root.right in the SPH and
            // root.forward in the VAB. Radial mode gives symmetryMode rotations about the part's
            // up axis: symmetryMode 3 gives 90, 180 and 270 degrees, 0 gives none.
            List<Matrix4x4> maps = new List<Matrix4x4>();
            EditorLogic logic = EditorLogic.fetch;
            Part root = EditorLogic.RootPart;
            if (logic == null || root == null)
                return maps;
            Vector3 point = part.transform.position;

            if (logic.symmetryMethod == SymmetryMethod.Mirror)
            {
                if (logic.symmetryMode >= 1)
                {
                    Vector3 normal = EditorDriver.editorFacility == EditorFacility.SPH
                        ? root.transform.right : root.transform.forward;
                    maps.Add(Reflection(point, normal));
                }
                return maps;
            }

            int duplicates = logic.symmetryMode + 1;
            Vector3 axis = part.transform.up;
            for (int i = 1; i < duplicates; i++)
            {
                Quaternion rotation = Quaternion.AngleAxis(360f * i / duplicates, axis);
                maps.Add(Matrix4x4.Translate(point) * Matrix4x4.Rotate(rotation) * Matrix4x4.Translate(-point));
            }
            return maps;
        }

        // Map from a part to one of its symmetry counterparts: a reflection
        // across the plane midway between a mirrored pair, otherwise the
        // counterpart's transform composed with the inverse of the part's.
        private static Matrix4x4 CounterpartMap(Part from, Part to)
        {
            // Coincident positions of a mirrored pair fall back to the transform composition.
            if (from.symMethod == SymmetryMethod.Mirror
                && from.symmetryCounterparts.Count == 1)
            {
                Vector3 a = from.transform.position;
                Vector3 b = to.transform.position;
                if ((b - a).sqrMagnitude > 1e-8f)
                    return Reflection((a + b) * 0.5f, (b - a).normalized);
            }
            return to.transform.localToWorldMatrix
                * from.transform.worldToLocalMatrix;
        }

        private static Matrix4x4 Reflection(Vector3 point, Vector3 normal)
        {
            Matrix4x4 flip = Matrix4x4.identity;
            flip.m00 = 1f - 2f * normal.x * normal.x;
            flip.m01 = -2f * normal.x * normal.y;
            flip.m02 = -2f * normal.x * normal.z;
            flip.m10 = -2f * normal.y * normal.x;
            flip.m11 = 1f - 2f * normal.y * normal.y;
            flip.m12 = -2f * normal.y * normal.z;
            flip.m20 = -2f * normal.z * normal.x;
            flip.m21 = -2f * normal.z * normal.y;
            flip.m22 = 1f - 2f * normal.z * normal.z;
            return Matrix4x4.Translate(point) * flip * Matrix4x4.Translate(-point);
        }

        // Frame directions travel with the map too, so mirrored and radial
        // copies get their shapes oriented like the original.
        private static Vector3[] ApplyVectors(Matrix4x4 map, Vector3[] vectors)
        {
            if (vectors == null)
                return null;
            Vector3[] result = new Vector3[vectors.Length];
            for (int i = 0; i < vectors.Length; i++)
                result[i] = map.MultiplyVector(vectors[i]);
            return result;
        }

        /// <summary>
        /// Null arrays pass through, matching the null frames Frames can return.
        /// </summary>
        private static Vector3[] Pick(Vector3[] values, List<int> indices)
        {
            if (values == null)
                return null;
            Vector3[] result = new Vector3[indices.Count];
            for (int i = 0; i < indices.Count; i++)
                result[i] = values[indices[i]];
            return result;
        }

        /// <summary>
        /// MultiplyPoint3x4 applies the translation as well, unlike ApplyVectors.
        /// </summary>
        private static Vector3[] Apply(Matrix4x4 map, Vector3[] points)
        {
            Vector3[] result = new Vector3[points.Length];
            for (int i = 0; i < points.Length; i++)
                result[i] = map.MultiplyPoint3x4(points[i]);
            return result;
        }

        private void PaintOne(MeshRenderer renderer, Vector3[] worldPoints,
            Vector3[] rights, Vector3[] ups, Vector3[] normals,
            float paintStrength, bool stroke, Matrix4x4 back)
        {
            PaintOverlay overlay = GetOrCreateOverlay(renderer);
            if (overlay == null)
                return;
            // Camera direction and position carried through the same map as
            // the points, so mirrored copies see the camera as the original does.
            Vector3 cameraForward = Vector3.zero;
            Vector3? cameraOrigin = null;
            if (EditorCamera.Instance != null && EditorCamera.Instance.cam != null)
            {
                Transform cam = EditorCamera.Instance.cam.transform;
                // back.inverse is the forward map, so with identity the camera is used as is.
                cameraForward = back.inverse.MultiplyVector(cam.forward);
                cameraOrigin = back.inverse.MultiplyPoint3x4(cam.position);
            }
            // The snapshot precedes the paint so undo sees the state before the gesture.
            RememberBeforePaint(overlay);
            overlay.PaintPath(worldPoints, PaintChannel, radius, paintStrength,
                stroke, hardness, selection, back, Shape, rights, ups, normals,
                cameraForward, SurfaceProjection, cameraOrigin);
            // Stroke overlays are remembered so EndStroke can clear their covers.
            if (stroke)
                strokeOverlays.Add(overlay);
        }

        // The counterpart renderer at the same mesh-path as the edited one.
        private static MeshRenderer RendererAt(Part part, string path)
        {
            foreach (MeshRenderer renderer in part.GetComponentsInChildren<MeshRenderer>())
            {
                if (renderer != null
                    && renderer.gameObject.name != "VesselPainterOverlay"
                    && FlightGlobals.GetPartUpwardsCached(renderer.gameObject) == part
                    && RendererPath(renderer, part) == path)
                    return renderer;
            }
            return null;
        }

        private void CancelLine()
        {
            lineStartSet = false;
        }

        /// <summary>
        /// Overload for callers that don't need the normal.
        /// </summary>
        private bool TryPickAtScreen(Vector2 screenPoint, out MeshRenderer bestRenderer,
            out Vector3 bestPoint, Part fallbackPart = null)
        {
            Vector3 ignored;
            return TryPickAtScreen(screenPoint, out bestRenderer, out bestPoint,
                out ignored, fallbackPart);
        }

        /// <summary>
        /// Two stages: a physics ray picks the part by collider, then every renderer under that
        /// part is mesh-picked against the same ray and the nearest hit wins. Fails without a
        /// camera, without a part even after the fallback, or when no mesh is hit.
        /// </summary>
        private bool TryPickAtScreen(Vector2 screenPoint, out MeshRenderer bestRenderer,
            out Vector3 bestPoint, out Vector3 bestNormal, Part fallbackPart = null)
        {
            bestRenderer = null;
            bestPoint = Vector3.zero;
            bestNormal = Vector3.zero;
            if (EditorCamera.Instance == null || EditorCamera.Instance.cam == null)
                return false;

            Ray ray = EditorCamera.Instance.cam.ScreenPointToRay(screenPoint);
            Part hitPart = PartAtRay(ray);
            // Thin parts can slip between colliders along the ray; fall back
            // to the part that found the drag's start point.
            if (hitPart == null)
                hitPart = fallbackPart;
            if (hitPart == null)
                return false;

            float bestDistance = float.MaxValue;
            foreach (MeshRenderer renderer in hitPart.GetComponentsInChildren<MeshRenderer>())
            {
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                    continue;
                if (renderer.gameObject.name == "VesselPainterOverlay")
                    continue;
                // Unreadable meshes can't be picked; the first one met is logged.
                if (!MeshPicker.IsReadable(renderer))
                {
                    if (!warnedNotReadable)
                    {
                        warnedNotReadable = true;
                        Log.UserWarning("mesh " + renderer.name + " of part " + hitPart.name
                            + " is not readable; enable Read/Write to paint it");
                    }
                    continue;
                }
                Vector3 point;
                Vector3 normal;
                float distance;
                if (MeshPicker.TryPick(ray, renderer, out point, out distance, out normal) && distance < bestDistance)
                {
                    bestDistance = distance;
                    bestPoint = point;
                    bestNormal = normal;
                    bestRenderer = renderer;
                }
            }
            if (bestRenderer == null)
            {
                if (!warnedNoMesh)
                {
                    warnedNoMesh = true;
                    Log.UserWarning("no visible mesh under the cursor on part " + hitPart.name);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only colliders within 1000 units count; returns the hit collider's nearest part, which
        /// may be null.
        /// </summary>
        private static Part PartAtRay(Ray ray)
        {
            RaycastHit hit;
            if (!Physics.Raycast(ray, out hit, 1000f))
                return null;
            return FlightGlobals.GetPartUpwardsCached(hit.collider.gameObject);
        }

        /// <summary>
        /// Reuses a live entry and replaces a destroyed one; returns null when the overlay shader
        /// is unavailable. Craft id, part key, path and cached mask are set only when the renderer
        /// belongs to a part and a craft id exists, and without a path the overlay is never saved.
        /// </summary>
        private PaintOverlay GetOrCreateOverlay(MeshRenderer target)
        {
            PaintOverlay overlay;
            if (overlays.TryGetValue(target, out overlay) && overlay != null)
                return overlay;

            Shader shader = OverlayShader.Get();
            if (shader == null)
                return null;
            overlay = new PaintOverlay(target, shader, palette);

            Part part = FlightGlobals.GetPartUpwardsCached(target.gameObject);
            uint craftId;
            if (part != null && TryCurrentCraft(out craftId))
            {
                overlay.CraftId = craftId;
                overlay.PartKey = PartKey(part);
                overlay.RendererPath = RendererPath(target, part);
                PaintCache.TryLoadMask(overlay);
            }
            overlays[target] = overlay;
            return overlay;
        }

        /// <summary>
        /// The part's craftID and name joined by @, e.g. 4123@tank; together with the renderer path
        /// it addresses a stored mask.
        /// </summary>
        internal static string PartKey(Part part)
        {
            return part.craftID + "@" + part.partName;
        }

        // Hierarchy path from the part transform down to the renderer's
        // transform, with sibling index on any duplicate names.
        internal static string RendererPath(MeshRenderer renderer, Part part)
        {
            // Walks from the renderer up to the part transform and reverses: e.g. the second of
            // two children named mesh under model/body gives model/body/mesh#1. If the part is not
            // an ancestor the walk runs to the hierarchy root.
            List<string> parts = new List<string>();
            Transform t = renderer.transform;
            while (t != null && t != part.transform)
            {
                parts.Add(t.name + SiblingSuffix(t));
                t = t.parent;
            }
            parts.Reverse();
            return string.Join("/", parts.ToArray());
        }

        /// <summary>
        /// The index counts only siblings of the same name, so three children named panel get #0,
        /// #1 and #2; a unique name or a root transform gets no suffix.
        /// </summary>
        private static string SiblingSuffix(Transform t)
        {
            Transform parent = t.parent;
            if (parent == null)
                return "";
            int count = 0;
            int index = 0;
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child.name != t.name)
                    continue;
                if (child == t)
                    index = count;
                count++;
            }
            return count > 1 ? "#" + index : "";
        }

        /// <summary>
        /// Writes each dirty overlay that has a cache path, then, if anything was written, the
        /// palette and a trim of the cache to the configured number of crafts.
        /// </summary>
        private void SaveDirty()
        {
            bool any = false;
            foreach (PaintOverlay overlay in overlays.Values)
            {
                if (overlay != null && overlay.Dirty && overlay.RendererPath != null)
                {
                    PaintCache.SaveMask(overlay);
                    overlay.ClearDirty();
                    any = true;
                }
            }
            uint craftId;
            if (any && TryCurrentCraft(out craftId))
            {
                PaintCache.SavePalette(PaintCache.CraftFolder(craftId), palette);
                PaintCache.Trim(craftId, VesselPainterSettings.MaxCachedCrafts);
            }
        }

        /// <summary>
        /// Loads the palette, touches the craft's cache entry, and, when the craft has masks,
        /// creates overlays for each renderer with a stored mask; their refresh waits until the end
        /// of the frame.
        /// </summary>
        private void RestoreFromCache()
        {
            uint craftId;
            if (!TryCurrentCraft(out craftId))
                return;
            string folder = PaintCache.CraftFolder(craftId);
            if (PaintCache.TryLoadPalette(folder, palette))
                ApplyPalette();
            PaintCache.Touch(craftId);
            if (!PaintCache.HasAnyMask(craftId))
                return;

            List<PaintOverlay> restored = new List<PaintOverlay>();
            // Overlay creation loads each mask through GetOrCreateOverlay.
            foreach (Part part in EditorLogic.fetch.ship.Parts)
            {
                if (part == null)
                    continue;
                string key = PartKey(part);
                foreach (MeshRenderer renderer in part.GetComponentsInChildren<MeshRenderer>())
                {
                    if (renderer == null || renderer.gameObject.name == "VesselPainterOverlay" || !MeshPicker.IsReadable(renderer))
                        continue;
                    if (!PaintCache.HasMask(craftId, key, RendererPath(renderer, part)))
                        continue;
                    PaintOverlay overlay = GetOrCreateOverlay(renderer);
                    if (overlay != null)
                        restored.Add(overlay);
                }
            }
            StartCoroutine(RefreshRestored(restored));
        }

        /// <summary>
        /// Prunes destroyed entries first, then refreshes the restored overlays with the current
        /// palette.
        /// </summary>
        private IEnumerator RefreshRestored(List<PaintOverlay> restored)
        {
            yield return new WaitForEndOfFrame();
            PruneDestroyed();
            foreach (PaintOverlay overlay in restored)
                if (overlay != null)
                    overlay.Refresh(palette);
        }

        private IEnumerator PruneAfterFrame()
        {
            yield return new WaitForEndOfFrame();
            PruneDestroyed();
        }

        // Renderers Unity destroyed take their overlay with them; prune them
        // before mask lookups.
        private void PruneDestroyed()
        {
            // An overlay whose Source is gone also counts as dead. Pending paint is saved before
            // removal, and each dead overlay is purged from the stroke set and every undo step;
            // steps left empty are dropped.
            List<KeyValuePair<MeshRenderer, PaintOverlay>> dead =
                new List<KeyValuePair<MeshRenderer, PaintOverlay>>();
            foreach (KeyValuePair<MeshRenderer, PaintOverlay> pair in overlays)
            {
                if (pair.Key == null || pair.Value == null || pair.Value.Source == null)
                    dead.Add(pair);
            }
            if (dead.Count == 0)
                return;
            SaveDirty();
            foreach (KeyValuePair<MeshRenderer, PaintOverlay> pair in dead)
            {
                overlays.Remove(pair.Key);
                if (pair.Value != null)
                {
                    undoBefore.Remove(pair.Value);
                    strokeOverlays.Remove(pair.Value);
                    foreach (Dictionary<PaintOverlay, Color32[]> step in undoSteps)
                        step.Remove(pair.Value);
                    pair.Value.Destroy();
                }
            }
            undoSteps.RemoveAll(step => step.Count == 0);
        }

        /// <summary>
        /// Removal by the same id lifts the lock.
        /// </summary>
        private static void SetPaintLock(bool locked)
        {
            if (locked)
                InputLockManager.SetControlLock(PaintLocks, PaintLockId);
            else
                InputLockManager.RemoveControlLock(PaintLockId);
        }

        /// <summary>
        /// Unhooks the handlers Start added, removes the toolbar button, saves pending paint, lifts
        /// the input lock and destroys every overlay.
        /// </summary>
        private void OnDestroy()
        {
            GameEvents.onEditorLoad.Remove(OnEditorLoad);
            GameEvents.onEditorUndo.Remove(OnEditorUndoRedo);
            GameEvents.onEditorRedo.Remove(OnEditorUndoRedo);
            GameEvents.onEditorShipModified.Remove(OnEditorShipModified);
            GameEvents.onEditorPartEvent.Remove(OnEditorPartEvent);
            GameEvents.onEditorRestart.Remove(OnEditorRestart);
            GameEvents.onAboutToSaveShip.Remove(OnAboutToSaveShip);
            GameEvents.onEditorVariantApplied.Remove(OnVariantApplied);
            GameEvents.onGUIApplicationLauncherReady.Remove(AddToolbarButton);
            GameEvents.onGUIApplicationLauncherDestroyed.Remove(OnToolbarDestroyed);
            if (toolbarButton != null && ApplicationLauncher.Instance != null)
                ApplicationLauncher.Instance.RemoveModApplication(toolbarButton);
            toolbarButton = null;
            SaveDirty();
            SetPaintLock(false);
            foreach (PaintOverlay overlay in overlays.Values)
            {
                if (overlay != null)
                    overlay.Destroy();
            }
            overlays.Clear();
        }
    }
}
