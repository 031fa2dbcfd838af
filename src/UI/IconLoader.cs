/*
 * Loads PNG icons for the UI in a light or dark variant and hands out one shared Bitmap per theme,
 * name and size. GetIcon picks the theme folder and checks the cache. On a miss it calls
 * LoadExactOrMasterBitmap, which maps the name through ResolveAlias and tries a list of candidate
 * file names, first as embedded resources and then on disk. An image whose size differs from the
 * request is rescaled and the unscaled copy disposed. ClearCache empties the dictionary so later
 * calls load again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Eto.Drawing;

namespace RhinoPerspectiveMatch.UI
{
    /// <summary>
    /// Centralized loader for PhotoMatch icons.
    /// Loads icons at any size from embedded or file resources, 
    /// cached for performance.
    /// </summary>
    public static class IconLoader
    {
        /// <summary>
        /// Keys ignore case. Cached bitmaps are returned to callers as they are, so every caller
        /// asking for the same key gets the same instance.
        /// </summary>
        private static readonly Dictionary<string, Bitmap> _bitmapCache = new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);
        private static readonly Assembly _assembly = typeof(IconLoader).Assembly;

        /// <summary>
        /// Clears cached icons (e.g. when the theme changes).
        /// </summary>
        public static void ClearCache()
        {
            _bitmapCache.Clear();
        }

        /// <summary>
        /// Gets a square PNG icon at the given size.
        /// </summary>
        public static Bitmap GetIcon(string name, int iconSize = 32, bool? isDark = null)
        {
            return GetIcon(name, iconSize, iconSize, isDark);
        }

        /// <summary>
        /// Gets a PNG icon scaled to the exact width and height, caching the result.
        /// </summary>
        public static Bitmap GetIcon(string name, int width, int height, bool? isDark = null)
        {
            // A null isDark reads the current theme at call time. Passing true or false forces a
            // variant whatever the active theme is.
            bool actualIsDark = isDark ?? PerspectiveTheme.IsDarkMode;
            string folder = actualIsDark ? "dark" : "light";
            // Example: "eye" at 24x24 in dark mode gives "dark_eye_24x24". The key uses the name
            // before alias resolution, so "eye" and "show_photo" get separate entries holding
            // separate bitmaps.
            string cacheKey = $"{folder}_{name}_{width}x{height}";

            if (_bitmapCache.TryGetValue(cacheKey, out Bitmap cachedBitmap))
            {
                return cachedBitmap;
            }

            Bitmap masterBitmap = LoadExactOrMasterBitmap(name, width, height, actualIsDark);
            // Null means no candidate was found anywhere. Null is not cached, so each later
            // request for a missing icon repeats the full search.
            if (masterBitmap == null)
                return null;

            Bitmap outputBitmap;
            // Example: a 24x24 request finds only "x_32.png" at 32x32. It is scaled to 24x24 with
            // high-quality interpolation, and the 32x32 master is disposed because it is not
            // cached.
            if (masterBitmap.Width == width && masterBitmap.Height == height)
            {
                outputBitmap = masterBitmap;
            }
            else
            {
                // Scale bitmap smoothly to exact requested size
                outputBitmap = new Bitmap(masterBitmap, width, height, ImageInterpolation.High);
                masterBitmap.Dispose();
            }

            // Both branches reach this point with a bitmap the cache now owns.
            _bitmapCache[cacheKey] = outputBitmap;
            return outputBitmap;
        }

        /// <summary>
        /// Gets a PNG icon from resources at the required size.
        /// </summary>
        public static Bitmap GetPngIcon(string name, int size = 32, bool? isDark = null)
        {
            // Same behaviour as the square GetIcon overload.
            return GetIcon(name, size, size, isDark);
        }

        /// <summary>
        /// Returns the first image found at whatever size the file has. The caller does any
        /// scaling. Candidate order sets priority: for "x" at 24x16 the order is "x_24.png",
        /// "x_24x16.png", "x.png", "x_dark.png" or "x_light.png", then "x_32.png". A width-only
        /// file therefore wins even for a non-square request.
        /// </summary>
        private static Bitmap LoadExactOrMasterBitmap(string name, int width, int height, bool isDark)
        {
            string folder = isDark ? "dark" : "light";
            string resolvedName = ResolveAlias(name);

            // Candidate resource files to try (exact or master version)
            string[] candidates =
            {
                $"{resolvedName}_{width}.png",
                $"{resolvedName}_{width}x{height}.png",
                $"{resolvedName}.png",
                $"{resolvedName}_{folder}.png",
                $"{resolvedName}_32.png"
            };

            // 1. Try loading from theme-specific embedded resource directory
            foreach (string candidate in candidates)
            {
                // Embedded resource names use dots for folders, so the theme folder becomes one
                // segment of the name. Every candidate is tried in the theme folder before any in
                // the shared folder.
                string resourcePath = $"RhinoPerspectiveMatch.Resources.Icons.{folder}.{candidate}";
                // A missing resource yields a null stream. An exception from a bad image is
                // swallowed, so the search moves on to the next candidate.
                try
                {
                    using (Stream stream = _assembly.GetManifestResourceStream(resourcePath))
                    {
                        if (stream != null)
                        {
                            return new Bitmap(stream);
                        }
                    }
                }
                catch { }
            }

            // 2. Try loading from non-theme-specific embedded resource directory
            foreach (string candidate in candidates)
            {
                // Same candidates with no theme segment, reached only when no themed resource
                // matched.
                string resourcePath = $"RhinoPerspectiveMatch.Resources.Icons.{candidate}";
                try
                {
                    using (Stream stream = _assembly.GetManifestResourceStream(resourcePath))
                    {
                        if (stream != null)
                        {
                            return new Bitmap(stream);
                        }
                    }
                }
                catch { }
            }

            // 3. Try loading from directories on disk
            try
            {
                // Location can be empty when the assembly was not loaded from a file. The check
                // then skips straight to the fixed directory below.
                string assemblyDir = Path.GetDirectoryName(_assembly.Location);
                if (!string.IsNullOrEmpty(assemblyDir))
                {
                    foreach (string candidate in candidates)
                    {
                        // Unlike the embedded phase, the disk phase checks the theme folder and
                        // then the shared folder for each candidate before moving to the next one.
                        string diskPath = Path.Combine(assemblyDir, "Resources", "Icons", folder, candidate);
                        if (File.Exists(diskPath))
                        {
                            return new Bitmap(diskPath);
                        }

                        string fallbackDiskPath = Path.Combine(assemblyDir, "Resources", "Icons", candidate);
                        if (File.Exists(fallbackDiskPath))
                        {
                            return new Bitmap(fallbackDiskPath);
                        }
                    }
                }

                // Workspace fallback path
                string workspaceDir = @"D:\RhinoPlugins\RhinoPerspectiveMatch\Resources\Icons";
                if (Directory.Exists(workspaceDir))
                {
                    foreach (string candidate in candidates)
                    {
                        string diskPath = Path.Combine(workspaceDir, folder, candidate);
                        if (File.Exists(diskPath))
                        {
                            return new Bitmap(diskPath);
                        }

                        string fallbackDiskPath = Path.Combine(workspaceDir, candidate);
                        if (File.Exists(fallbackDiskPath))
                        {
                            return new Bitmap(fallbackDiskPath);
                        }
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Maps alternative icon names to the file base name they share, ignoring case. Example:
        /// "hide_photo" becomes "eye_closed", and "refresh_dark" becomes "reset".
        /// </summary>
        private static string ResolveAlias(string name)
        {
            if (string.Equals(name, "lock_distance", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "lock_viewport", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "lock_camera", StringComparison.OrdinalIgnoreCase))
            {
                return "lock";
            }

            if (string.Equals(name, "vertical", StringComparison.OrdinalIgnoreCase))
            {
                return "fix_verticals";
            }

            if (string.Equals(name, "level_horizon", StringComparison.OrdinalIgnoreCase))
            {
                return "target_horizon";
            }

            if (string.Equals(name, "eye", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "eye_show", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "show_photo", StringComparison.OrdinalIgnoreCase))
            {
                return "eye_open";
            }

            if (string.Equals(name, "eye_off", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "eye_hide", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "hide_photo", StringComparison.OrdinalIgnoreCase))
            {
                return "eye_closed";
            }

            if (string.Equals(name, "reset", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "reset_guides", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "refresh", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "refresh_dark", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "refresh_light", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "reset_dark", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "reset_light", StringComparison.OrdinalIgnoreCase))
            {
                return "reset";
            }

            // Names with no alias are used as given.
            return name;
        }
    }
}
