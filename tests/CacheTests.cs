/*
 * Checks how paint is kept on disk and brought back: a stroke on the pod writes a mask PNG for
 * each part and model plus a palette for the craft, and later tests reload, re-save, trim or
 * corrupt those files and check what the editor then shows. Files are found by the ship's
 * persistentId, so Reload gives the freshly built ship the old id before firing onEditorLoad. The
 * tests share static state (EditorLogic.fetch, HighLogic.CurrentGame and OverlayShader's static
 * fields), so the shader test resets those fields in its finally block.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HostStandIn;
using UnityEngine;
using VesselPainter.Paint;
using Xunit;

namespace VesselPainter.Tests
{
    public class CacheTests
    {
        /// <summary>
        /// Read fresh on each use because a save under a new name changes the ship's id, as the
        /// save-as test shows.
        /// </summary>
        private static uint Craft { get { return EditorLogic.fetch.ship.persistentId; } }

        /// <summary>
        /// One horizontal drag across the front of the pod with the tool's current settings; the
        /// tests expect it to write the mask for part key "1@pod" and model "model".
        /// </summary>
        private static void Paint()
        {
            Editor.PaintMode();
            Editor.Stroke(Editor.Front(-0.5f, 0f), Editor.Front(0.5f, 0f));
        }

        // The editor entered anew, and the craft loaded into it.
        private static void Reload(uint craft, bool frame = true)
        {
            // Loading a new scene replaces the editor, so the pod is added again and given the old
            // id before the load event, or the restore would look in a new, empty craft folder.
            KspHost.LoadScene(GameScenes.EDITOR, typeof(PaintTool).Assembly);
            Editor.AddPod();
            EditorLogic.fetch.ship.persistentId = craft;
            GameEvents.onEditorLoad.Fire(EditorLogic.fetch.ship, CraftBrowserDialog.LoadType.Normal);
            // With frame false the restore is only queued, which lets a test act in the same frame
            // before it runs.
            if (frame)
                Player.Frame();
        }

        [Fact]
        public void PaintIsSavedWithPaletteAndAnEmptiedOverlayDeletesItsMask()
        {
            Editor.Open();
            Paint();
            string mask = PaintCache.MaskPath(Craft, "1@pod", "model");
            Assert.True(File.Exists(mask));
            Assert.True(File.Exists(PaintCache.PalettePath(PaintCache.CraftFolder(Craft))));
            // Clearing empties the overlay, and an emptied overlay deletes its mask file instead
            // of leaving a blank one.
            Editor.Tool.ClearCraft();
            Assert.False(File.Exists(mask));
        }

        [Fact]
        public void LoadingTheCraftAgainRestoresItsMasksAndPalette()
        {
            Editor.Open();
            Paint();
            int painted = Editor.Painted(Editor.Pod, 0);
            uint craft = Craft;
            // The palette holds one "r g b a" line per layer; the third line is set to blue so the
            // reload proves the colours came from the file.
            File.WriteAllLines(PaintCache.PalettePath(PaintCache.CraftFolder(craft)), new[] { "1 0 0 1", "0 1 0 1", "0 0 1 1", "1 1 1 1" });
            Reload(craft);
            Assert.Equal(painted, Editor.Painted(Editor.Pod, 0));
            Assert.Equal(new Color(0f, 0f, 1f, 1f).ToString(), KspHost.Find<PaintTool>().LayerColor(2).ToString());
            // The editor's undo rebuilds the part without its overlay, and the paint comes back.
            Object.Destroy(Editor.Pod.gameObject);
            EditorLogic.fetch.ship.parts.Clear();
            Editor.AddPod();
            GameEvents.onEditorUndo.Fire(EditorLogic.fetch.ship);
            Player.Frame();
            Assert.Equal(painted, Editor.Painted(Editor.Pod, 0));
            // Without its own palette the craft takes the root one.
            File.Delete(PaintCache.PalettePath(PaintCache.CraftFolder(craft)));
            // The root palette sits in PaintCache.Folder and is used only when the craft folder
            // has none; its third line is yellow here.
            File.WriteAllLines(PaintCache.PalettePath(PaintCache.Folder), new[] { "1 0 0 1", "0 1 0 1", "1 1 0 1", "1 1 1 1" });
            Reload(craft);
            Assert.Equal(new Color(1f, 1f, 0f, 1f).ToString(), KspHost.Find<PaintTool>().LayerColor(2).ToString());
            // A part deleted in the frame of its restore is pruned, and its refresh is skipped.
            Reload(craft, false);
            Object.Destroy(Editor.Pod.gameObject);
            GameEvents.onEditorPartEvent.Fire(ConstructionEventType.PartDeleted, Editor.Pod);
            // Nothing is asserted: the frame must pass without touching the destroyed part.
            Player.Frame();
        }

        [Fact]
        public void SaveAsUnderANewNameSplitsThePaintToANewCraftId()
        {
            Editor.Open();
            Paint();
            uint old = Craft;
            EditorLogic.fetch.ship.shipName = "First";
            // The first save records "First" as the name for the current id.
            GameEvents.onAboutToSaveShip.Fire(EditorLogic.fetch.ship);
            Assert.Equal("First", PaintCache.ReadCraftName(old));
            Directory.CreateDirectory(Path.GetDirectoryName(ShipConstruction.GetSavePath("First")));
            // A save file under "First" now exists, so saving under another name is taken as a new
            // craft and moves the paint to a new id.
            File.WriteAllText(ShipConstruction.GetSavePath("First"), "ship = First");
            EditorLogic.fetch.ship.shipName = "Second/Copy";
            GameEvents.onAboutToSaveShip.Fire(EditorLogic.fetch.ship);
            Assert.NotEqual(old, Craft);
            // The slash is replaced by an underscore, the old id keeps its name, and the mask is
            // copied to the new id's folder.
            Assert.Equal("Second_Copy", PaintCache.ReadCraftName(Craft));
            Assert.Equal("First", PaintCache.ReadCraftName(old));
            Assert.True(File.Exists(PaintCache.MaskPath(Craft, "1@pod", "model")));
        }

        [Fact]
        public void TrimRemovesTheLeastRecentlyUsedCraftsPastTheSetting()
        {
            Editor.Open();
            Assert.Equal(VesselPainterSettings.DefaultMaxCachedCrafts, VesselPainterSettings.MaxCachedCrafts);
            HighLogic.CurrentGame.Parameters.CustomParams<VesselPainterSettings>().maxCachedCrafts = 2;
            for (uint id = 1; id <= 4; id++)
            {
                Directory.CreateDirectory(PaintCache.CraftFolder(id));
                // Folders 1 to 4 get write dates on days 1 to 4, so by date alone 4 is the most
                // recent.
                Directory.SetLastWriteTimeUtc(PaintCache.CraftFolder(id), new System.DateTime(2020, 1, (int)id));
            }
            PaintCache.Touch(1);
            // With a limit of 2, craft 3 stays because it is the current one and craft 1 because
            // Touch made it the most recent, so 2 and 4 go even though 4 was newer than 1.
            PaintCache.Trim(3, VesselPainterSettings.MaxCachedCrafts);
            Assert.Equal(new[] { "1", "3" }, Directory.GetDirectories(PaintCache.Folder).Select(Path.GetFileName).OrderBy(n => n));
            // With no game loaded the setting falls back to 100.
            HighLogic.CurrentGame = null;
            Assert.Equal(100, VesselPainterSettings.MaxCachedCrafts);
        }

        [Fact]
        public void CorruptMaskAndPaletteFilesLeaveThePaintAsItIs()
        {
            Editor.Open();
            Paint();
            File.WriteAllText(PaintCache.MaskPath(Craft, "1@pod", "model"), "not a png");
            string palette = PaintCache.PalettePath(PaintCache.CraftFolder(Craft));
            // The first line has only three numbers, so the whole palette is rejected.
            File.WriteAllLines(palette, new[] { "1 0 0", "0 1 0 1", "0 0 1 1", "1 1 1 1" });
            Color[] colours = { Color.black, Color.black, Color.black, Color.black };
            // On failure the array is left as it was, so layer 0 stays black.
            Assert.False(PaintCache.TryLoadPalette(PaintCache.CraftFolder(Craft), colours));
            Assert.Equal(Color.black.ToString(), colours[0].ToString());
            Reload(Craft);
            // The unreadable mask leaves the pod unpainted and logs a message.
            Assert.Equal(0, Editor.Painted(Editor.Pod, 0));
            Assert.Contains(Debug.Logged, l => l.Contains("could not be read"));
        }

        [Fact]
        public void MaskNamesReplaceSlashesAndCharactersFilesCannotHold()
        {
            // A slash in the model name becomes a dot, a character a file name cannot hold becomes
            // an underscore, and the part key and model are joined with "@".
            Assert.EndsWith("7@tank@model.body#1.png", PaintCache.MaskPath(1, "7@tank", "model/body#1"));
            Assert.EndsWith("7@tank@a_b.png", PaintCache.MaskPath(1, "7@tank", "a\0b"));
        }

        [Fact]
        public void ShaderComesFromThePlatformBundleOrTheOldOneAndAMissingOneWarnsOnce()
        {
            Editor.Open();
            // The shader is cached in private static fields, so they must be cleared by reflection
            // before each lookup.
            FieldInfo cached = typeof(OverlayShader).GetField("cached", BindingFlags.NonPublic | BindingFlags.Static);
            FieldInfo failed = typeof(OverlayShader).GetField("failed", BindingFlags.NonPublic | BindingFlags.Static);
            string shaders = Path.Combine(Editor.Root, OverlayShader.BundleFolder);
            // Every bundle gets an "old-" prefix, which hides the platform bundles; a copy of the
            // Linux one under OldBundleName leaves only the fallback.
            foreach (string file in Directory.GetFiles(shaders))
                File.Move(file, Path.Combine(shaders, "old-" + Path.GetFileName(file)));
            File.Copy(Path.Combine(shaders, "old-vesselpainter-linux.bundle"), Path.Combine(shaders, OverlayShader.OldBundleName));
            try
            {
                cached.SetValue(null, null);
                Assert.Equal(OverlayShader.ShaderName, OverlayShader.Get().name);
                File.Delete(Path.Combine(shaders, OverlayShader.OldBundleName));
                cached.SetValue(null, null);
                Debug.Logged.Clear();
                // Two failed lookups log only one warning, because the failed flag stops later
                // lookups from searching and warning again.
                Assert.Null(OverlayShader.Get());
                Assert.Null(OverlayShader.Get());
                Assert.Single(Debug.Logged, l => l.Contains("shader bundle not found"));
            }
            finally
            {
                // Both fields are reset so later tests load the shader afresh.
                cached.SetValue(null, null);
                failed.SetValue(null, false);
            }
        }
    }
}
