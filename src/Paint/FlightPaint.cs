/*
 * Keeps one handler alive for the whole session and drives paint in flight through game events. A
 * scene change into flight records which craft is being launched. The next vessel created in
 * flight then gets that craft's masks and palette copied into per-part flight folders. Every
 * vessel created or loaded in flight has its parts' flight masks loaded into overlays. Overlays
 * live in one dictionary keyed by renderer: they are reused across restores, refreshed on variant
 * changes, and destroyed when a scene change is requested from flight or their renderer is gone.
 * On reaching the Space Center, the loaded save's unused flight paint is pruned once.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace VesselPainter.Paint
{
    // Starts once at load and stays for the whole session.
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class FlightPaint : MonoBehaviour
    {
        private void Awake()
        {
            // Keeps this object across scene loads; the static guard in Initialize stops event
            // handlers being added twice.
            DontDestroyOnLoad(gameObject);
            FlightPaintHandler.Initialize();
        }
    }

    // Copies a craft's paint from the builder cache to the launched vessel once, when the
    // craft is launched, and restores the paint of every part when a vessel is created
    // (launch) or comes back loaded (switching back).
    internal class FlightPaintHandler
    {
        private static FlightPaintHandler instance;

        /// <summary>
        /// Set when flight is requested from the editor or the Space Center. Cleared by any other
        /// scene request, or by the first vessel created in flight.
        /// </summary>
        private bool launchPending;
        private uint launchCraftId;
        /// <summary>
        /// Name of the last save pruned, so each save is pruned once per session while it stays
        /// loaded.
        /// </summary>
        private string cleanedSave;
        /// <summary>
        /// Keys are compared with Unity's overloaded null test, so entries whose renderer was
        /// destroyed read as null keys.
        /// </summary>
        private readonly Dictionary<MeshRenderer, PaintOverlay> flightOverlays = new Dictionary<MeshRenderer, PaintOverlay>();

        private FlightPaintHandler() { }

        public static void Initialize()
        {
            if (instance != null) {
                return;
            }
            instance = new FlightPaintHandler();
            GameEvents.onGameSceneLoadRequested.Add(instance.OnSceneLoadRequested);
            GameEvents.onLevelWasLoadedGUIReady.Add(instance.OnSceneLoaded);
            GameEvents.onVesselCreate.Add(instance.OnVesselCreated);
            GameEvents.onVesselLoaded.Add(instance.OnVesselLoaded);
            GameEvents.onVariantApplied.Add(instance.OnVariantApplied);
        }

        private void OnSceneLoadRequested(GameScenes scene)
        {
            // From the editor, the craft id is the ship's persistentId, the same id
            // CopyLaunchPaint uses to find the builder cache folder.
            if (HighLogic.LoadedSceneIsEditor && scene == GameScenes.FLIGHT
                && EditorLogic.fetch != null && EditorLogic.fetch.ship != null) {
                launchPending = true;
                launchCraftId = EditorLogic.fetch.ship.persistentId;
                Log.UserInfo("flight: launch of craft " + launchCraftId + " requested");
            } else if (HighLogic.LoadedScene == GameScenes.SPACECENTER && scene == GameScenes.FLIGHT
                && TryLaunchCraftFromFile(out launchCraftId)) {
                // A launch straight from the Space Center reads the craft from its ship file.
                launchPending = true;
                Log.UserInfo("flight: launch of craft " + launchCraftId + " from the Space Center requested");
            } else {
                // Any other transition drops a pending launch, so a later vessel creation cannot
                // copy stale paint.
                launchPending = false;
            }
            // Any scene request made from flight, including flight to flight, destroys every
            // overlay and empties the dictionary.
            if (HighLogic.LoadedSceneIsFlight) {
                DestroyAll();
            }
        }

        private void OnSceneLoaded(GameScenes scene)
        {
            // Prunes the flight paint of the loaded save once, on reaching the Space Center.
            if (scene != GameScenes.SPACECENTER) {
                return;
            }
            // Returning to the Space Center in the same save skips pruning; loading another save
            // prunes that one on its first visit.
            if (string.IsNullOrEmpty(HighLogic.SaveFolder) || HighLogic.SaveFolder == cleanedSave) {
                return;
            }
            cleanedSave = HighLogic.SaveFolder;
            int removed = PaintCache.CleanFlight();
            if (removed > 0) {
                Log.UserInfo("flight: removed the paint of " + removed + " parts that no save file of " + cleanedSave + " uses");
            }
        }

        // The craft id of a launch from a ship file, read from the file's persistentId.
        private static bool TryLaunchCraftFromFile(out uint craftId)
        {
            craftId = 0;
            var path = FlightDriver.newShipToLoadPath;
            // Only a new launch from a ship file qualifies; any missing path, unparsable id or id
            // of 0 reports false.
            if (FlightDriver.StartupBehaviour != FlightDriver.StartupBehaviours.NEW_FROM_FILE
                || string.IsNullOrEmpty(path) || !File.Exists(path)) {
                return false;
            }
            var node = ConfigNode.Load(path);
            var value = node != null ? node.GetValue("persistentId") : null;
            return value != null && uint.TryParse(value, out craftId) && craftId != 0;
        }

        // A part that switched its variant gets the surfaces of its overlays refreshed.
        private void OnVariantApplied(Part part, PartVariant variant)
        {
            if (!HighLogic.LoadedSceneIsFlight || part == null) {
                return;
            }
            // Every stored overlay is checked, matching the part that owns the renderer; entries
            // with destroyed renderers are skipped.
            foreach (var entry in flightOverlays) {
                if (entry.Key != null && entry.Value != null
                    && FlightGlobals.GetPartUpwardsCached(entry.Key.gameObject) == part) {
                    entry.Value.RefreshSurface();
                }
            }
        }

        private void OnVesselCreated(Vessel vessel)
        {
            Handle(vessel, "created");
        }

        private void OnVesselLoaded(Vessel vessel)
        {
            Handle(vessel, "loaded");
        }

        private void Handle(Vessel vessel, string how)
        {
            if (vessel == null || !HighLogic.LoadedSceneIsFlight || vessel.parts == null || vessel.parts.Count == 0) {
                return;
            }
            Log.UserInfo("flight: vessel " + vessel.vesselName + " " + vessel.persistentId + " " + how + ", " + vessel.parts.Count + " parts");
            // Copying happens before the restore, so the restore below finds the freshly copied
            // masks.
            if (launchPending && how == "created") {
                launchPending = false;
                CopyLaunchPaint(vessel, launchCraftId);
            }
            RestoreVessel(vessel);
        }

        private void CopyLaunchPaint(Vessel vessel, uint craftId)
        {
            var palettePath = PaintCache.ExistingPalettePath(PaintCache.CraftFolder(craftId));
            int copiedMasks = 0, partsWithPaint = 0;
            foreach (var part in vessel.parts) {
                if (part == null) {
                    continue;
                }
                // Masks left under the same flight id are cleared before copying.
                var flightFolder = PaintCache.FlightPartFolder(part.persistentId);
                // This runs for every part of the vessel, painted or not.
                if (Directory.Exists(flightFolder)) {
                    Directory.Delete(flightFolder, true);
                }
                string key = PaintTool.PartKey(part);
                bool painted = false;
                foreach (var renderer in part.GetComponentsInChildren<MeshRenderer>()) {
                    // The overlay's own object is skipped, so an overlay is never treated as a
                    // surface of the craft.
                    if (renderer == null || renderer.gameObject.name == "VesselPainterOverlay") {
                        continue;
                    }
                    // The same renderer path names the mask in both the builder cache and the
                    // flight folder, so the files line up.
                    string path = PaintTool.RendererPath(renderer, part);
                    string source = PaintCache.MaskPath(craftId, key, path);
                    if (!File.Exists(source)) {
                        continue;
                    }
                    string destination = PaintCache.FlightMaskPath(part.persistentId, path);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    File.Copy(source, destination, true);
                    copiedMasks++;
                    painted = true;
                }
                if (painted) {
                    partsWithPaint++;
                    if (palettePath != null) {
                        // Each painted part gets its own copy of the palette. The folder exists
                        // here because a mask was just copied into it.
                        File.Copy(palettePath, PaintCache.PalettePath(flightFolder), true);
                    }
                }
            }
            Log.UserInfo("flight: launch of craft " + craftId + " as " + vessel.vesselName + ": copied " + copiedMasks
                + " paint masks on " + partsWithPaint + " parts (cache folder exists " + Directory.Exists(PaintCache.CraftFolder(craftId)) + ")");
        }

        private void RestoreVessel(Vessel vessel)
        {
            // Destroyed entries are cleared first, so dead keys do not pile up across restores.
            PruneDestroyed();
            int restored = 0;
            foreach (var part in vessel.parts) {
                if (part == null) {
                    continue;
                }
                // Moves any folder in the older layout into this save's folder before checking
                // whether the part has paint.
                PaintCache.MoveOldFlightFolder(part.persistentId);
                if (!Directory.Exists(PaintCache.FlightPartFolder(part.persistentId))) {
                    continue;
                }
                // Each part gets a fresh palette array. It keeps the defaults unless the part
                // folder or the cache root has a file that loads.
                var palette = DefaultPalette();
                PaintCache.TryLoadPalette(PaintCache.FlightPartFolder(part.persistentId), palette);
                foreach (var renderer in part.GetComponentsInChildren<MeshRenderer>()) {
                    if (renderer == null || renderer.gameObject.name == "VesselPainterOverlay" || !MeshPicker.IsReadable(renderer)) {
                        continue;
                    }
                    var maskPath = PaintCache.FlightMaskPath(part.persistentId, PaintTool.RendererPath(renderer, part));
                    if (!File.Exists(maskPath)) {
                        continue;
                    }
                    PaintOverlay overlay;
                    // An existing overlay is reused with the part's palette, so loading a vessel
                    // again does not stack a second overlay on the same renderer.
                    if (!flightOverlays.TryGetValue(renderer, out overlay)) {
                        var shader = OverlayShader.Get();
                        if (shader == null) {
                            // Without a shader no entry is created, so the renderer is tried again
                            // at the next restore.
                            continue;
                        }
                        overlay = new PaintOverlay(renderer, shader, palette);
                        flightOverlays[renderer] = overlay;
                    } else {
                        overlay.SetPalette(palette);
                    }
                    overlay.LoadMask(File.ReadAllBytes(maskPath));
                    restored++;
                }
            }
            Log.UserInfo("flight: restored paint on " + restored + " renderers of " + vessel.vesselName);
        }

        private static Color[] DefaultPalette()
        {
            // Used where no palette file can be loaded.
            return new Color[] {
                new Color(0.85f, 0.15f, 0.15f), new Color(0.15f, 0.65f, 0.25f),
                new Color(0.15f, 0.35f, 0.85f), new Color(0.95f, 0.85f, 0.15f),
            };
        }

        // Drops and destroys the overlays whose renderer is gone.
        private void PruneDestroyed()
        {
            var dead = new List<KeyValuePair<MeshRenderer, PaintOverlay>>();
            foreach (var entry in flightOverlays) {
                // Destroyed Unity objects compare equal to null, which is how gone renderers are
                // found.
                if (entry.Key == null) {
                    dead.Add(entry);
                }
            }
            // Removal happens in a second pass, because a Dictionary cannot be changed while it is
            // being enumerated.
            foreach (var entry in dead) {
                flightOverlays.Remove(entry.Key);
                if (entry.Value != null) {
                    entry.Value.Destroy();
                }
            }
        }

        private void DestroyAll()
        {
            foreach (var overlay in flightOverlays.Values) {
                if (overlay != null) {
                    overlay.Destroy();
                }
            }
            flightOverlays.Clear();
        }
    }
}
