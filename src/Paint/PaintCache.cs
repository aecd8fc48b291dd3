/*
 * Stores paint on disk under the game's root folder, in two layouts. Per-craft folders, keyed by a
 * craft id, hold mask PNGs, a craft name and a palette text file. Per-save flight folders, keyed
 * by part id, hold the masks copied at launch. Masks go in and out through SaveMask and
 * TryLoadMask, CopyCraft duplicates one craft's files into another, and Trim evicts craft folders
 * by folder write time, which SaveMask and Touch refresh. Every flight path is built through
 * FlightSaveFolder, which reads the current save name on each call, so one part id maps to a
 * different folder in each save. Palettes are plain text, one colour per line, with the palette at
 * the cache root as a fallback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace VesselPainter.Paint
{
    // Cache on disk, one folder per craft, one PNG per painted surface, so paint survives
    // craft rebuilds. Folders and files are named by persistent ids and renderer paths.
    public static class PaintCache
    {
        /// <summary>
        /// Relative to KSPUtil.ApplicationRootPath; every other path in the class is built from it
        /// through Folder.
        /// </summary>
        private const string RelativeFolder = "GameData/VesselPainter/PluginData/Cache";
        private const string PaletteFile = "palette.txt";
        private const string CraftNameFile = "craft.txt";

        public static string Folder
        {
            get { return Path.Combine(KSPUtil.ApplicationRootPath, RelativeFolder); }
        }

        public static string CraftFolder(uint craftId)
        {
            // Invariant formatting keeps folder names as plain digits, which Trim relies on when
            // it parses them back; craft 4021 gives Cache/4021.
            return Path.Combine(Folder, craftId.ToString(CultureInfo.InvariantCulture));
        }

        public static string MaskPath(uint craftId, string partKey, string rendererPath)
        {
            return Path.Combine(CraftFolder(craftId), Sanitize(partKey + "@" + rendererPath) + ".png");
        }

        public static string FlightRoot
        {
            get { return Path.Combine(Folder, "Flight"); }
        }

        // Flight paint is kept per save:
        // Cache/Flight/<save folder name>/<flight persistent id>/, one PNG per renderer path,
        // removed by CleanFlight when the save no longer has the part.
        public static string FlightSaveFolder()
        {
            // A null save name falls back to "default". The value is read on every call, so paths
            // follow whichever save is loaded at that moment.
            return Path.Combine(FlightRoot, Sanitize(HighLogic.SaveFolder ?? "default"));
        }

        public static string FlightPartFolder(uint partId)
        {
            return Path.Combine(FlightSaveFolder(), partId.ToString(CultureInfo.InvariantCulture));
        }

        // Cache/Flight/<part id> is the older layout, one folder shared by every save.
        public static void MoveOldFlightFolder(uint partId)
        {
            string old = Path.Combine(FlightRoot, partId.ToString(CultureInfo.InvariantCulture));
            string now = FlightPartFolder(partId);
            // Nothing happens without an old folder, or when the per-save folder already exists,
            // so the older layout never overwrites newer paint.
            if (!Directory.Exists(old) || Directory.Exists(now)) {
                return;
            }
            // Directory.Move needs the destination's parent to exist.
            Directory.CreateDirectory(FlightSaveFolder());
            Directory.Move(old, now);
        }

        // Removes this save's cache folders for parts that no .sfs of the save mentions, so
        // deleting a craft from a save no longer leaves its paint behind. Reading only the
        // persistent ids is enough: every part folder is named by its id.
        public static int CleanFlight()
        {
            string flight = FlightSaveFolder();
            var saveDir = Path.Combine(Path.Combine(KSPUtil.ApplicationRootPath, "saves"), HighLogic.SaveFolder ?? "");
            // With no flight cache, no save name or no save directory, nothing is touched and 0 is
            // returned.
            if (!Directory.Exists(flight) || string.IsNullOrEmpty(HighLogic.SaveFolder) || !Directory.Exists(saveDir)) {
                return 0;
            }
            // Every trimmed line starting with this text, in any .sfs file under the save
            // including subfolders, adds its value to the set, whatever node it sits in.
            const string prefix = "persistentId = ";
            var wanted = new HashSet<string>();
            foreach (var file in Directory.GetFiles(saveDir, "*.sfs", SearchOption.AllDirectories)) {
                foreach (var line in File.ReadLines(file)) {
                    string trimmed = line.Trim();
                    if (!trimmed.StartsWith(prefix, StringComparison.Ordinal)) {
                        continue;
                    }
                    wanted.Add(trimmed.Substring(prefix.Length).Trim());
                }
            }
            // With no ids found, the method returns before deleting anything, so a save whose
            // files list no ids keeps all its flight paint.
            if (wanted.Count == 0) {
                return 0;
            }
            int removed = 0;
            foreach (var dir in Directory.GetDirectories(flight)) {
                // Folder names are compared as exact strings against the ids read from the files.
                if (wanted.Contains(Path.GetFileName(dir))) {
                    continue;
                }
                try {
                    Directory.Delete(dir, true);
                    removed++;
                } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
                    Log.UserWarning("could not remove flight paint " + dir + ": " + e.Message);
                }
            }
            return removed;
        }

        public static string FlightMaskPath(uint partId, string rendererPath)
        {
            // The file name holds only the renderer path, because the part folder already
            // separates the parts.
            return Path.Combine(FlightPartFolder(partId), Sanitize(rendererPath) + ".png");
        }

        public static bool HasMask(uint craftId, string partKey, string rendererPath)
        {
            return File.Exists(MaskPath(craftId, partKey, rendererPath));
        }

        // An empty overlay deletes the file so the cache never holds blank masks.
        public static void SaveMask(PaintOverlay overlay)
        {
            var folder = CraftFolder(overlay.CraftId);
            var path = MaskPath(overlay.CraftId, overlay.PartKey, overlay.RendererPath);
            // The folder is created even for an empty overlay, so the timestamp update below
            // always has a folder to touch.
            Directory.CreateDirectory(folder);
            if (overlay.IsEmpty()) {
                if (File.Exists(path)) {
                    File.Delete(path);
                }
            } else {
                File.WriteAllBytes(path, overlay.EncodeMask());
            }
            // Marks the craft as recently used, which is the order Trim evicts by.
            Directory.SetLastWriteTimeUtc(folder, DateTime.UtcNow);
        }

        public static bool TryLoadMask(PaintOverlay overlay)
        {
            var path = MaskPath(overlay.CraftId, overlay.PartKey, overlay.RendererPath);
            if (!File.Exists(path)) {
                return false;
            }
            overlay.LoadMask(File.ReadAllBytes(path));
            return true;
        }

        public static string ReadCraftName(uint craftId)
        {
            var path = Path.Combine(CraftFolder(craftId), CraftNameFile);
            // Returns null when no name was ever written; otherwise the text is trimmed.
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }

        public static void WriteCraftName(uint craftId, string name)
        {
            var folder = CraftFolder(craftId);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, CraftNameFile), name);
        }

        // Copies every cached file from one craft to another, returning the number copied.
        public static int CopyCraft(uint fromCraftId, uint toCraftId)
        {
            var from = CraftFolder(fromCraftId);
            var to = CraftFolder(toCraftId);
            if (!Directory.Exists(from)) {
                return 0;
            }
            Directory.CreateDirectory(to);
            int copied = 0;
            // Only top-level files are copied. Masks and palette.txt overwrite same-named files in
            // the target and count toward the result; files only the target has are kept.
            foreach (var file in Directory.GetFiles(from)) {
                // The name file stays with the source, so the target keeps its own name.
                if (Path.GetFileName(file) == CraftNameFile) {
                    continue;
                }
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
                copied++;
            }
            return copied;
        }

        public static void Touch(uint craftId)
        {
            var folder = CraftFolder(craftId);
            // Refreshes an existing folder only and never creates one.
            if (Directory.Exists(folder)) {
                Directory.SetLastWriteTimeUtc(folder, DateTime.UtcNow);
            }
        }

        public static bool HasAnyMask(uint craftId)
        {
            var folder = CraftFolder(craftId);
            // Only PNGs count, so a folder holding just a palette or a name reports false.
            return Directory.Exists(folder) && Directory.GetFiles(folder, "*.png").Length > 0;
        }

        // Deletes the least recently used craft folders until only maxCrafts remain, always
        // keeping keepCraftId.
        public static void Trim(uint keepCraftId, int maxCrafts)
        {
            // A maxCrafts below 1 turns trimming off.
            if (!Directory.Exists(Folder) || maxCrafts < 1) {
                return;
            }
            var folders = new List<DirectoryInfo>();
            foreach (var dir in Directory.GetDirectories(Folder)) {
                uint id;
                // Only folders named by a number are candidates, so Flight and the root palette
                // file are never removed here.
                if (uint.TryParse(Path.GetFileName(dir), NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) {
                    folders.Add(new DirectoryInfo(dir));
                }
            }
            // For example, 12 craft folders with maxCrafts 10 give an excess of 2.
            var excess = folders.Count - maxCrafts;
            if (excess <= 0) {
                return;
            }
            var keepName = keepCraftId.ToString(CultureInfo.InvariantCulture);
            // Sorted oldest write time first, so the least recently used folders go first.
            folders.Sort((a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc));
            foreach (var dir in folders) {
                if (excess <= 0) {
                    break;
                }
                if (dir.Name == keepName) {
                    // The kept craft is skipped without lowering the excess, so the next oldest
                    // folder is removed in its place.
                    continue;
                }
                try {
                    dir.Delete(true);
                    excess--;
                } catch (IOException e) {
                    // A failed delete is logged and not counted, so the loop moves on to the next
                    // oldest folder.
                    Log.UserWarning("could not remove cached paint " + dir.FullName + ": " + e.Message);
                }
            }
        }

        public static string PalettePath(string folder)
        {
            return Path.Combine(folder, PaletteFile);
        }

        public static void SavePalette(string folder, Color[] palette)
        {
            Directory.CreateDirectory(folder);
            var lines = new string[palette.Length];
            for (int i = 0; i < palette.Length; i++) {
                Color c = palette[i];
                // The "R" round-trip format lets each float parse back to the same value. Each
                // line holds four space-separated components: r, g, b, a.
                lines[i] = c.r.ToString("R", CultureInfo.InvariantCulture) + " "
                    + c.g.ToString("R", CultureInfo.InvariantCulture) + " "
                    + c.b.ToString("R", CultureInfo.InvariantCulture) + " "
                    + c.a.ToString("R", CultureInfo.InvariantCulture);
            }
            File.WriteAllLines(PalettePath(folder), lines);
        }

        // A craft without a palette file of its own uses the one in the cache folder.
        public static bool TryLoadPalette(string folder, Color[] palette)
        {
            // The second lookup runs only when the craft's own file is missing or rejected. The
            // array is changed only by a file that loads in full.
            return TryLoadPaletteFile(PalettePath(folder), palette)
                || TryLoadPaletteFile(PalettePath(Folder), palette);
        }

        public static string ExistingPalettePath(string folder)
        {
            if (File.Exists(PalettePath(folder))) {
                return PalettePath(folder);
            }
            // Returns null when neither the folder nor the cache root has a palette file.
            return File.Exists(PalettePath(Folder)) ? PalettePath(Folder) : null;
        }

        private static bool TryLoadPaletteFile(string path, Color[] palette)
        {
            if (!File.Exists(path)) {
                return false;
            }
            var lines = File.ReadAllLines(path);
            // A file with fewer lines than the palette is rejected; extra lines are ignored.
            if (lines.Length < palette.Length) {
                return false;
            }
            // Parsing into a scratch array means a bad line later in the file leaves the caller's
            // palette untouched.
            var loaded = new Color[palette.Length];
            for (int i = 0; i < palette.Length; i++) {
                var parts = lines[i].Split(' ');
                float r, g, b, a;
                // Each line needs exactly four fields; "1 0 0 1" loads as opaque red.
                if (parts.Length != 4
                    || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out r)
                    || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out g)
                    || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out b)
                    || !float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out a)) {
                    return false;
                }
                loaded[i] = new Color(r, g, b, a);
            }
            Array.Copy(loaded, palette, palette.Length);
            return true;
        }

        private static string Sanitize(string name)
        {
            // Slashes become dots, other characters invalid in file names become underscores.
            char[] invalid = Path.GetInvalidFileNameChars();
            // Slashes are replaced before the invalid-character pass, since a slash is itself
            // invalid and would otherwise become an underscore.
            string result = name.Replace('/', '.');
            foreach (char c in invalid) {
                result = result.Replace(c, '_');
            }
            return result;
        }
    }
}
