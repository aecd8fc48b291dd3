/*
 * Finds the paint shader by loading the asset bundle built for the running platform and caches it
 * for later calls. Only the first call reads the disk. After that, every call returns the cached
 * shader, or null once loading has failed, without trying the files again.
 */
using System.IO;
using UnityEngine;

namespace VesselPainter.Paint
{
    // The paint shader is loaded from small per-platform AssetBundles under
    // GameData/VesselPainter/Shaders/.
    public static class OverlayShader
    {
        public const string ShaderName = "Hidden/VesselPainter/PaintMask";
        public const string BundleFolder = "GameData/VesselPainter/Shaders/";
        public const string OldBundleName = "vesselpainter.bundle";

        private static string PlatformBundleName
        {
            get
            {
                // macOS and Linux players get their own bundles; Windows and every other platform,
                // including editor runs, fall to the Windows bundle.
                switch (Application.platform)
                {
                    case RuntimePlatform.OSXPlayer:
                        return "vesselpainter-macos.bundle";
                    case RuntimePlatform.LinuxPlayer:
                        return "vesselpainter-linux.bundle";
                    default:
                        return "vesselpainter-windows.bundle";
                }
            }
        }

        private static Shader cached;
        /// <summary>
        /// Set on any failure, so a missing bundle or shader is reported once and not tried again
        /// in the same session.
        /// </summary>
        private static bool failed;

        public static Shader Get()
        {
            if (cached != null || failed)
            {
                return cached;
            }

            string path = KSPUtil.ApplicationRootPath + BundleFolder + PlatformBundleName;
            if (!File.Exists(path))
            {
                // A bundle from the first version may still sit here.
                string legacy = KSPUtil.ApplicationRootPath + BundleFolder + OldBundleName;
                if (File.Exists(legacy))
                {
                    path = legacy;
                }
            }
            // If neither file exists, the current platform's path is still passed on, and
            // LoadFromFile returns null.
            AssetBundle bundle = AssetBundle.LoadFromFile(path);
            if (bundle == null)
            {
                failed = true;
                Log.UserWarning("shader bundle not found: " + path);
                return null;
            }

            Shader[] shaders = bundle.LoadAllAssets<Shader>();
            // Unloading with false frees the bundle but keeps the shaders already loaded from it
            // alive.
            bundle.Unload(false);
            foreach (Shader shader in shaders)
            {
                if (shader.name == ShaderName)
                {
                    cached = shader;
                    break;
                }
            }
            if (cached == null)
            {
                failed = true;
                Log.UserWarning("shader " + ShaderName + " is not in the bundle (found " + shaders.Length + " shader(s))");
            }
            return cached;
        }
    }
}
