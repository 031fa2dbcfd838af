/*
 * A Rhino display conduit that, on each overlay pass of a perspective viewport, draws a reference
 * image at a chosen opacity, then guide lines, hairline grids, a horizon, axis arrows and handles,
 * and finally a magnifier around the handle being dragged. UpdateImage reads the image file into a
 * 32bpp copy held in _sourceBitmap and writes its pixel size into the shared PerspectiveMatchData.
 * DrawOverlay derives two cached bitmaps from that copy: a resized copy matching the on-screen
 * image rectangle, and an alpha-blended DisplayBitmap built from the resized copy. Each is rebuilt
 * only when its size or the opacity changes. Handle positions are stored as fractions of the image
 * rectangle and mapped to viewport pixels at draw time, while the solver result supplies screen
 * directions, vanishing points and the horizon.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Point = System.Drawing.Point;
using Rhino.Display;
using Rhino.Geometry;
using RhinoPerspectiveMatch.Core;

namespace RhinoPerspectiveMatch.Display
{
    /// <summary>
    /// Draws the reference image, perspective guide lines, handles and a magnifier loupe over perspective viewports.
    /// </summary>
    public sealed class PerspectiveMatchConduit : DisplayConduit, IDisposable
    {
        /// <summary>
        /// Shared settings and handle positions. This class also writes ImageWidth and ImageHeight
        /// back into it whenever an image is loaded, reused or cleared.
        /// </summary>
        private readonly PerspectiveMatchData _data;
        /// <summary>
        /// Alpha-blended bitmap that is blitted to the viewport. It is built from _cachedResizedBmp
        /// and stays valid while _cachedWidth, _cachedHeight and _cachedOpacity match the current
        /// draw.
        /// </summary>
        private DisplayBitmap _displayBitmap;
        /// <summary>
        /// Full-resolution 32bpp copy of the loaded file. It is null when no image is loaded or
        /// loading failed, and both DrawOverlay and the loupe skip image work in that case.
        /// </summary>
        private Bitmap? _sourceBitmap;
        /// <summary>
        /// Source image scaled to the rounded image rectangle. It stays valid while _cachedResizedW
        /// and _cachedResizedH match that rectangle.
        /// </summary>
        private Bitmap _cachedResizedBmp;
        private int _cachedResizedW;
        private int _cachedResizedH;
        /// <summary>
        /// Size key of _displayBitmap. Zero means nothing has been built yet.
        /// </summary>
        private int _cachedWidth;
        private int _cachedHeight;
        /// <summary>
        /// Name of the handle being dragged. Names beginning with "Line_" select a whole guide line
        /// and thicken it. Any other non-empty name selects a point and opens the loupe.
        /// </summary>
        private string? _activeHandle;
        private string? _hoveredHandle;
        /// <summary>
        /// Compared against incoming paths so that asking for the same file again does not reread
        /// the disk.
        /// </summary>
        private string _loadedImagePath = string.Empty;
        /// <summary>
        /// Font used only by the precision badge inside the loupe. It is released in Dispose.
        /// </summary>
        private Font _badgeFont = new Font("Segoe UI", 6.5f, FontStyle.Bold);

        public PerspectiveMatchConduit(PerspectiveMatchData data)
        {
            _data = data;
        }

        /// <summary>
        /// Compared against fixed names such as "Line_X1" in DrawGuidesAndHandles. A matching
        /// active or hovered line is drawn 5 px thick instead of 3 px.
        /// </summary>
        public string? ActiveHandle { get => _activeHandle; set => _activeHandle = value; }
        public string? HoveredHandle { get => _hoveredHandle; set => _hoveredHandle = value; }

        /// <summary>
        /// When true, a compact 'PRECISION' badge is displayed inside the magnifier loupe and its border turns green.
        /// </summary>
        public bool IsPrecisionMode { get; set; }
        /// <summary>
        /// The conduit owns this bitmap and disposes it when the image is reloaded, cleared or the
        /// conduit is disposed.
        /// </summary>
        public Bitmap? SourceBitmap => _sourceBitmap;
        public string LoadedImagePath => _loadedImagePath;

        /// <summary>
        /// Handles three cases: an empty path clears the image, the same path with a loaded bitmap
        /// only refreshes sizes and caches, and any other path releases the old image and loads the
        /// new file.
        /// </summary>
        public void UpdateImage(string path)
        {
            // Clears every bitmap and resets all cache keys and the published size to zero, so the
            // next draw shows no image.
            if (string.IsNullOrEmpty(path))
            {
                _displayBitmap?.Dispose();
                _displayBitmap = null;
                _cachedResizedBmp?.Dispose();
                _cachedResizedBmp = null;
                _sourceBitmap?.Dispose();
                _sourceBitmap = null;
                _loadedImagePath = string.Empty;
                _data.ImageWidth = 0;
                _data.ImageHeight = 0;
                _cachedOpacity = -1.0;
                _cachedWidth = 0;
                _cachedHeight = 0;
                _cachedResizedW = 0;
                _cachedResizedH = 0;
                return;
            }

            // Same file already loaded: the image size is republished and the derived caches are
            // dropped, so the next draw rebuilds them without reading the file again.
            if (_loadedImagePath == path && _sourceBitmap != null)
            {
                _data.ImageWidth = _sourceBitmap.Width;
                _data.ImageHeight = _sourceBitmap.Height;
                InvalidateImageCache();
                return;
            }

            // New path: everything is released first. The path is recorded before loading, so a
            // failed load leaves _sourceBitmap null and a later call with the same path tries
            // again.
            _displayBitmap?.Dispose();
            _displayBitmap = null;
            _cachedResizedBmp?.Dispose();
            _cachedResizedBmp = null;
            _sourceBitmap?.Dispose();
            _sourceBitmap = null;
            _loadedImagePath = path;
            _data.ImageWidth = 0;
            _data.ImageHeight = 0;
            _cachedOpacity = -1.0;
            _cachedWidth = 0;
            _cachedHeight = 0;
            _cachedResizedW = 0;
            _cachedResizedH = 0;

            // A path that does not exist is not an error. It leaves the conduit in the cleared
            // state with a zero image size.
            if (System.IO.File.Exists(path))
            {
                try
                {
                    // Open with shared access and copy the image so the file is not kept locked
                    using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                    using (var tempBmp = new System.Drawing.Bitmap(fs))
                    {
                        // Copy into a standard 32bpp ARGB bitmap
                        _sourceBitmap = new System.Drawing.Bitmap(tempBmp.Width, tempBmp.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                        // The file stream is closed as soon as this block ends. From then on only
                        // the in-memory copy is used.
                        using (var g = System.Drawing.Graphics.FromImage(_sourceBitmap))
                        {
                            g.Clear(System.Drawing.Color.Transparent);
                            // SourceCopy writes source pixels, alpha included, straight into the
                            // target instead of blending them over the cleared transparent
                            // background.
                            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                            g.DrawImage(tempBmp, new System.Drawing.Rectangle(0, 0, tempBmp.Width, tempBmp.Height));
                            // The size is published only after the copy has succeeded.
                            _data.ImageWidth = _sourceBitmap.Width;
                            _data.ImageHeight = _sourceBitmap.Height;
                        }
                    }
                }
                catch
                {
                    // Any exception, such as an unsupported or corrupt image file, leaves no image
                    // and a zero size rather than propagating.
                    _sourceBitmap?.Dispose();
                    _sourceBitmap = null;
                    _data.ImageWidth = 0;
                    _data.ImageHeight = 0;
                }
            }
        }

        /// <summary>
        /// Sentinel value below the clamped opacity range (at least 0.05). Any real opacity differs
        /// from it by more than the 0.005 tolerance, so the first draw always builds
        /// _displayBitmap.
        /// </summary>
        private double _cachedOpacity = -1.0;

        /// <summary>
        /// Keeps the loaded source but drops both derived bitmaps and their keys. The next
        /// DrawOverlay rebuilds them from _sourceBitmap.
        /// </summary>
        public void InvalidateImageCache()
        {
            _displayBitmap?.Dispose();
            _displayBitmap = null;
            _cachedResizedBmp?.Dispose();
            _cachedResizedBmp = null;
            _cachedOpacity = -1.0;
            _cachedWidth = 0;
            _cachedHeight = 0;
            _cachedResizedW = 0;
            _cachedResizedH = 0;
        }

        /// <summary>
        /// Draws in a fixed order: image, then guides and handles, then the loupe. Each later layer
        /// paints over the earlier ones.
        /// </summary>
        protected override void DrawOverlay(DrawEventArgs e)
        {
            base.DrawOverlay(e);

            // Only perspective viewports get the overlay, and only while the feature is enabled in
            // the shared data.
            if (!e.Viewport.IsPerspectiveProjection) return;
            if (!_data.IsEnabled) return;

            Rectangle vRect = e.Viewport.Bounds;
            double w = vRect.Width;
            double h = vRect.Height;
            // Viewports of 10 px or less in either direction are skipped, so the image rectangle
            // and bitmap sizes are never degenerate.
            if (w <= 10.0 || h <= 10.0) return;

            // Calculate presented image rect inside viewport padding
            RectangleF imgRect = _data.GetImageRect(w, h, 24.0);

            // 1. DRAW THE BACKGROUND IMAGE (Contain support with transparency slider)
            if (_data.ShowImage && _sourceBitmap != null)
            {
                // The image rectangle is rounded to whole pixels, because both cache keys and the
                // blit position are integers. Width and height are kept at least 1 so new Bitmap
                // never gets a zero size.
                int rx = (int)Math.Round(imgRect.X);
                int ry = (int)Math.Round(imgRect.Y);
                int rw = Math.Max(1, (int)Math.Round(imgRect.Width));
                int rh = Math.Max(1, (int)Math.Round(imgRect.Height));

                // Opacity is kept between 0.05 and 1.0. For example, 0 becomes 0.05 and 1.3
                // becomes 1.0, so a shown image never becomes fully invisible.
                double opacity = Math.Clamp(_data.ImageOpacity, 0.05, 1.0);

                // Step 1: Create/Update resized background bitmap cache
                if (_cachedResizedBmp == null || _cachedResizedW != rw || _cachedResizedH != rh)
                {
                    // Step 1 depends only on size, not on opacity. A resize also discards
                    // _displayBitmap, because that bitmap is derived from this copy.
                    _cachedResizedBmp?.Dispose();
                    _cachedResizedBmp = new Bitmap(rw, rh, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    using (var g = Graphics.FromImage(_cachedResizedBmp))
                    {
                        g.Clear(Color.Transparent);
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                        g.DrawImage(_sourceBitmap, 
                            new System.Drawing.Rectangle(0, 0, rw, rh), 
                            0, 0, _sourceBitmap.Width, _sourceBitmap.Height, 
                            System.Drawing.GraphicsUnit.Pixel);
                    }
                    _cachedResizedW = rw;
                    _cachedResizedH = rh;
                    _displayBitmap?.Dispose();
                    _displayBitmap = null;
                }

                // Step 2: Create/Update alpha-blended display bitmap
                if (_displayBitmap == null || rw != _cachedWidth || rh != _cachedHeight || Math.Abs(opacity - _cachedOpacity) > 0.005)
                {
                    // Step 2 rebuilds on a size change or an opacity change above 0.005. For
                    // example, 0.500 to 0.504 reuses the bitmap, while 0.500 to 0.506 rebuilds it.
                    // If creation returns null, nothing is drawn this pass and the null value
                    // forces another attempt next pass.
                    _displayBitmap?.Dispose();
                    _displayBitmap = CreateAlphaDisplayBitmap(_cachedResizedBmp, rw, rh, opacity);
                    _cachedWidth = rw;
                    _cachedHeight = rh;
                    _cachedOpacity = opacity;
                }

                if (_displayBitmap != null)
                {
                    try
                    {
                        // The bitmap already has the size rw × rh, so it is placed at the rounded
                        // top-left without scaling.
                        e.Display.DrawBitmap(_displayBitmap, rx, ry);
                    }
                    catch
                    {
                        // Ignore draw failures
                    }
                }

                try 
                {
                    // Faint white outline around the displayed image rectangle. Draw failures here
                    // are ignored.
                    e.Display.Draw2dRectangle(
                        new System.Drawing.Rectangle(rx, ry, rw, rh),
                        System.Drawing.Color.FromArgb(70, 255, 255, 255),
                        1,
                        System.Drawing.Color.Transparent);
                }
                catch { }
            }

            // 2. GUIDE LINES AND HANDLES
            if (_data.ShowGuides)
            {
                // Guides are drawn whenever enabled, even when no image is loaded.
                DrawGuidesAndHandles(e.Display, w, h, imgRect);
            }

            // 3. MAGNIFIER LOUPE
            if (!string.IsNullOrEmpty(_activeHandle) && !_activeHandle.StartsWith("Line_") && _sourceBitmap != null)
            {
                // The loupe only magnifies point handles, so line drags (names beginning with
                // "Line_") and the no-image case are excluded.
                DrawLoupe(e.Display, w, h, imgRect, _activeHandle);
            }
        }

        /// <summary>
        /// Draws the overlay in this order: infinite extensions, guide segments and labels, the Z
        /// guides in 3-point mode, horizon, hairline grids, handle squares, origin with axis
        /// arrows, and the principal-point target. Items drawn later appear on top.
        /// </summary>
        private void DrawGuidesAndHandles(DisplayPipeline dp, double w, double h, RectangleF imageRect)
        {
            // Helper mapping normalized image coordinates to viewport pixels
            Point ToScreenPt(Point2d rel)
            {
                // Maps a fractional position into the image rectangle. For example, with X = 24,
                // Width = 800 and rel.X = 0.25, the result is 24 + 200 = 224.
                return new Point(
                    (int)Math.Round(imageRect.X + rel.X * imageRect.Width),
                    (int)Math.Round(imageRect.Y + rel.Y * imageRect.Height)
                );
            }

            // Use live solver to get projected screen directions
            var solved = PerspectiveSolver.Solve(_data, w, h);

            // Color definitions
            Color colX = Color.FromArgb(245, 65, 75);  // Bright red
            Color colY = Color.FromArgb(45, 200, 105); // Bright green
            Color colZ = Color.FromArgb(0, 102, 255);  // Bright blue
            Color colO = Color.FromArgb(255, 170, 0);  // Amber orange
            Color colWhite = Color.FromArgb(250, 250, 250);

            // Thickness scaling based on dragging or hover
            int thickX = _activeHandle == "Line_X1" || _hoveredHandle == "Line_X1" ? 5 : 3;
            // The same hover and drag thickening as for X1, applied to the other lines.
            int thickX2 = _activeHandle == "Line_X2" || _hoveredHandle == "Line_X2" ? 5 : 3;
            int thickY = _activeHandle == "Line_Y1" || _hoveredHandle == "Line_Y1" ? 5 : 3;
            int thickY2 = _activeHandle == "Line_Y2" || _hoveredHandle == "Line_Y2" ? 5 : 3;

            // Dimmed colors when guides are locked
            Color colorX_Guide = _data.LockXGuides ? Color.FromArgb(170, 245, 65, 75) : colX;
            // Locked guides get translucent axis-coloured handles with grey strokes. Unlocked
            // guides use white for both.
            Color colorX_Handle = _data.LockXGuides ? Color.FromArgb(170, 245, 65, 75) : colWhite;
            Color colorX_Stroke = _data.LockXGuides ? Color.FromArgb(140, 140, 140) : colWhite;

            Color colorY_Guide = _data.LockYGuides ? Color.FromArgb(170, 45, 200, 105) : colY;
            Color colorY_Handle = _data.LockYGuides ? Color.FromArgb(170, 45, 200, 105) : colWhite;
            Color colorY_Stroke = _data.LockYGuides ? Color.FromArgb(140, 140, 140) : colWhite;

            Color colorZ_Guide = _data.LockZGuides ? Color.FromArgb(170, 0, 102, 255) : colZ;
            Color colorZ_Handle = _data.LockZGuides ? Color.FromArgb(170, 0, 102, 255) : colWhite;
            Color colorZ_Stroke = _data.LockZGuides ? Color.FromArgb(140, 140, 140) : colWhite;

            // The origin handle's dimmed look follows the Z lock, not a lock of its own.
            Color colorO_Handle = _data.LockZGuides ? Color.FromArgb(160, 140, 100) : Color.Gold;

            // X-AXIS (SOLID RED)
            Point x1a = ToScreenPt(_data.X1A);
            // Each axis has two guide lines, each defined by an A and a B endpoint.
            Point x1b = ToScreenPt(_data.X1B);
            Point x2a = ToScreenPt(_data.X2A);
            Point x2b = ToScreenPt(_data.X2B);

            // Infinite guide lines (draw under handles)
            if (_data.ShowInfiniteGuideLines)
            {
                // Full-viewport extensions are drawn before the segments, so the thicker segments
                // sit on top of them.
                DrawInfiniteGuide(dp, x1a, x1b, colorX_Guide, w, h);
                DrawInfiniteGuide(dp, x2a, x2b, colorX_Guide, w, h);
            }

            DrawGuideLine(dp, x1a, x1b, colorX_Guide, thickX);
            DrawGuideLine(dp, x2a, x2b, colorX_Guide, thickX2);

            // Locked labels are longer, so they are shifted 65 px left of the A endpoint instead
            // of 22 px to stay clear of it.
            dp.Draw2dText(_data.LockXGuides ? "X1 [Locked]" : "X1", colorX_Guide, new Point2d(x1a.X - (_data.LockXGuides ? 65 : 22), x1a.Y - 8), false, 11);
            dp.Draw2dText(_data.LockXGuides ? "X2 [Locked]" : "X2", colorX_Guide, new Point2d(x2a.X - (_data.LockXGuides ? 65 : 22), x2a.Y - 8), false, 11);

            // Y-AXIS (SOLID GREEN)
            Point y1a = ToScreenPt(_data.Y1A);
            Point y1b = ToScreenPt(_data.Y1B);
            Point y2a = ToScreenPt(_data.Y2A);
            Point y2b = ToScreenPt(_data.Y2B);

            if (_data.ShowInfiniteGuideLines)
            {
                DrawInfiniteGuide(dp, y1a, y1b, colorY_Guide, w, h);
                DrawInfiniteGuide(dp, y2a, y2b, colorY_Guide, w, h);
            }

            DrawGuideLine(dp, y1a, y1b, colorY_Guide, thickY);
            DrawGuideLine(dp, y2a, y2b, colorY_Guide, thickY2);

            // Y labels sit to the right of the B endpoint rather than beside A.
            dp.Draw2dText(_data.LockYGuides ? "Y1 [Locked]" : "Y1", colorY_Guide, new Point2d(y1b.X + 8, y1b.Y - 8), false, 11);
            dp.Draw2dText(_data.LockYGuides ? "Y2 [Locked]" : "Y2", colorY_Guide, new Point2d(y2b.X + 8, y2b.Y - 8), false, 11);

            // Z-AXIS (SOLID BLUE) - Only in 3-Point mode
            bool is3Point = _data.Mode == "3point";
            // Z guides, their handles and labels exist only when Mode is exactly "3point". Any
            // other mode shows X and Y only.
            if (is3Point)
            {
                int thickZ = _activeHandle == "Line_Z1" || _hoveredHandle == "Line_Z1" ? 5 : 3;
                int thickZ2 = _activeHandle == "Line_Z2" || _hoveredHandle == "Line_Z2" ? 5 : 3;

                Point z1a = ToScreenPt(_data.Z1A);
                Point z1b = ToScreenPt(_data.Z1B);
                Point z2a = ToScreenPt(_data.Z2A);
                Point z2b = ToScreenPt(_data.Z2B);

                if (_data.ShowInfiniteGuideLines)
                {
                    DrawInfiniteGuide(dp, z1a, z1b, colorZ_Guide, w, h);
                    DrawInfiniteGuide(dp, z2a, z2b, colorZ_Guide, w, h);
                }

                DrawGuideLine(dp, z1a, z1b, colorZ_Guide, thickZ);
                DrawGuideLine(dp, z2a, z2b, colorZ_Guide, thickZ2);

                dp.Draw2dText(_data.LockZGuides ? "Z1 [Locked]" : "Z1", colorZ_Guide, new Point2d(z1a.X - 10, z1a.Y - 18), false, 11);
                dp.Draw2dText(_data.LockZGuides ? "Z2 [Locked]" : "Z2", colorZ_Guide, new Point2d(z2a.X - 10, z2a.Y - 18), false, 11);
            }

            // HORIZON LINE
            if (solved.HorizonA != Point2d.Origin && solved.HorizonB != Point2d.Origin)
            {
                // Point2d.Origin marks an unsolved horizon. The line through A and B is evaluated
                // at x = 0 and x = w to span the viewport. For example, with A = (100, 200), B =
                // (300, 220) and w = 800, the slope is 0.1, leftY = 190 and rightY = 270. A
                // near-vertical horizon with |dx| ≤ 0.0001 is not drawn.
                double dx = solved.HorizonB.X - solved.HorizonA.X;
                double dy = solved.HorizonB.Y - solved.HorizonA.Y;
                if (Math.Abs(dx) > 0.0001)
                {
                    double slope = dy / dx;
                    double leftY = solved.HorizonA.Y - slope * solved.HorizonA.X;
                    double rightY = solved.HorizonA.Y + slope * (w - solved.HorizonA.X);
                    Point ptLeft = new Point(0, (int)Math.Round(leftY));
                    Point ptRight = new Point((int)w, (int)Math.Round(rightY));

                    Color colLevel = _data.FixVerticals ? Color.FromArgb(255, 125, 0) : Color.FromArgb(210, 255, 215, 0); // Orange when verticals are fixed!
                    int thickLevel = _data.FixVerticals ? 3 : 2;
                    string levelLabel = _data.FixVerticals ? "Level Horizon (Verticals Fixed)" : "Horizon";
                    
                    // A translucent dark 4 px line, 1 px below the horizon, sits under the orange
                    // line only in FixVerticals mode.
                    if (_data.FixVerticals)
                    {
                        // Thick dark shadow offset below for high contrast on any viewport
                        dp.Draw2dLine(
                            new Point(0, (int)Math.Round(leftY + 1)), 
                            new Point((int)w, (int)Math.Round(rightY + 1)), 
                            Color.FromArgb(100, 20, 20, 20), 
                            4
                        );
                    }

                    DrawGuideLine(dp, ptLeft, ptRight, colLevel, thickLevel);
                    // The label's y is kept between 10 and h − 20. Math.Max keeps the upper bound
                    // from falling below 10, because Math.Clamp throws when min exceeds max.
                    dp.Draw2dText(levelLabel, colLevel, new Point2d(15, Math.Clamp(leftY - 16, 10, Math.Max(10, h - 20))), false, 10);
                }
            }

            // Draw vertical Z-anchor hairline grid
            if (_data.ShowVerticalHairlines)
            {
                Color colVertical = Color.FromArgb(235, 0, 102, 255); // Blue hairlines
                double tY = imageRect.Top;
                double bY = imageRect.Bottom;
                double cY = imageRect.Y + imageRect.Height * 0.5;

                // The count is kept between 2 and 50. Lines sit at i/(count + 1) of the width, so
                // none lie on an edge. For example, a count of 3 gives 0.25, 0.5 and 0.75.
                int countV = Math.Clamp(_data.VerticalHairlinesCount, 2, 50);
                for (int i = 1; i <= countV; i++)
                {
                    double t = (double)i / (countV + 1);
                    double px = imageRect.X + t * imageRect.Width;

                    // The default direction is the solved screen Z direction. When a Z vanishing
                    // point exists, each line instead aims from its anchor (px, cY) toward that
                    // point, so the lines converge.
                    double dirDx = solved.ScreenZDir.X;
                    double dirDy = solved.ScreenZDir.Y;
                    if (solved.VanishingZ != Rhino.Geometry.Point2d.Origin)
                    {
                        double vx = solved.VanishingZ.X - px;
                        double vy = solved.VanishingZ.Y - cY;
                        double vLen = Math.Sqrt(vx * vx + vy * vy);
                        if (vLen > 0.0001)
                        {
                            dirDx = vx / vLen;
                            dirDy = vy / vLen;
                        }
                    }

                    // Each line is extended from the mid-height anchor to the rectangle's top and
                    // bottom edges. Nearly horizontal directions (|dy| ≤ 1e-5) are skipped to
                    // avoid dividing by almost zero. The x ends are not clipped and may fall
                    // outside the image.
                    if (Math.Abs(dirDy) > 1e-5)
                    {
                        double tParam1 = (tY - cY) / dirDy;
                        double xTop = px + tParam1 * dirDx;

                        double tParam2 = (bY - cY) / dirDy;
                        double xBottom = px + tParam2 * dirDx;

                        Point p1 = new Point((int)Math.Round(xTop), (int)Math.Round(tY));
                        Point p2 = new Point((int)Math.Round(xBottom), (int)Math.Round(bY));
                        dp.Draw2dLine(p1, p2, colVertical, 1);
                    }
                }
            }

            // Draw X-anchor hairline grid (converging on the X vanishing point)
            if (_data.ShowXHairlines)
            {
                // Anchors lie on the image's vertical centre line, at i/(count + 1) of its height.
                // Each line passes through its anchor and the X vanishing point and is clipped to
                // the image rectangle.
                Color colXHair = Color.FromArgb(210, 245, 65, 75); // Solid red hairlines
                int countX = Math.Clamp(_data.XHairlinesCount, 2, 50);
                double cX = imageRect.X + imageRect.Width * 0.5;

                for (int i = 1; i <= countX; i++)
                {
                    double tY = (double)i / (countX + 1);
                    double py = imageRect.Top + tY * imageRect.Height;

                    double dirDx = solved.ScreenXDir.X;
                    double dirDy = solved.ScreenXDir.Y;
                    if (solved.VanishingX != Rhino.Geometry.Point2d.Origin)
                    {
                        // This vector points away from the vanishing point. The sign does not
                        // matter, because ClipLineToRect works on the whole infinite line.
                        double vx = cX - solved.VanishingX.X;
                        double vy = py - solved.VanishingX.Y;
                        double vLen = Math.Sqrt(vx * vx + vy * vy);
                        if (vLen > 0.0001)
                        {
                            dirDx = vx / vLen;
                            dirDy = vy / vLen;
                        }
                    }

                    if (ClipLineToRect(cX, py, dirDx, dirDy, imageRect.Left, imageRect.Top, imageRect.Right, imageRect.Bottom, out var xp1, out var xp2))
                    {
                        dp.Draw2dLine(new Point((int)Math.Round(xp1.X), (int)Math.Round(xp1.Y)), new Point((int)Math.Round(xp2.X), (int)Math.Round(xp2.Y)), colXHair, 1);
                    }
                }
            }

            // Draw Y-anchor hairline grid (converging on the Y vanishing point)
            if (_data.ShowYHairlines)
            {
                Color colYHair = Color.FromArgb(210, 45, 200, 105); // Solid green hairlines
                int countY = Math.Clamp(_data.YHairlinesCount, 2, 50);
                double cX = imageRect.X + imageRect.Width * 0.5;

                for (int i = 1; i <= countY; i++)
                {
                    double tY = (double)i / (countY + 1);
                    double py = imageRect.Top + tY * imageRect.Height;

                    // A zero solved Y direction falls back to straight down (0, 1), so a line is
                    // still drawn.
                    double dirDx = solved.ScreenYDir.Y == 0 && solved.ScreenYDir.X == 0 ? 0.0 : solved.ScreenYDir.X;
                    double dirDy = solved.ScreenYDir.Y == 0 && solved.ScreenYDir.X == 0 ? 1.0 : solved.ScreenYDir.Y;
                    if (solved.VanishingY != Rhino.Geometry.Point2d.Origin)
                    {
                        double vx = cX - solved.VanishingY.X;
                        double vy = py - solved.VanishingY.Y;
                        double vLen = Math.Sqrt(vx * vx + vy * vy);
                        if (vLen > 0.0001)
                        {
                            dirDx = vx / vLen;
                            dirDy = vy / vLen;
                        }
                    }

                    if (ClipLineToRect(cX, py, dirDx, dirDy, imageRect.Left, imageRect.Top, imageRect.Right, imageRect.Bottom, out var yp1, out var yp2))
                    {
                        dp.Draw2dLine(new Point((int)Math.Round(yp1.X), (int)Math.Round(yp1.Y)), new Point((int)Math.Round(yp2.X), (int)Math.Round(yp2.Y)), colYHair, 1);
                    }
                }
            }

            // DRAW INTERACTIVE HANDLES
            int handleR = 7;
            // DrawHandleDot uses its first colour as the 2 px outline and its second as the fill.
            // Handles are drawn after all lines so they stay on top.
            DrawHandleDot(dp, ToScreenPt(_data.X1A), colorX_Handle, colorX_Stroke, handleR);
            DrawHandleDot(dp, ToScreenPt(_data.X1B), colorX_Handle, colorX_Stroke, handleR);
            DrawHandleDot(dp, ToScreenPt(_data.X2A), colorX_Handle, colorX_Stroke, handleR);
            DrawHandleDot(dp, ToScreenPt(_data.X2B), colorX_Handle, colorX_Stroke, handleR);

            DrawHandleDot(dp, ToScreenPt(_data.Y1A), colorY_Handle, colorY_Stroke, handleR);
            DrawHandleDot(dp, ToScreenPt(_data.Y1B), colorY_Handle, colorY_Stroke, handleR);
            DrawHandleDot(dp, ToScreenPt(_data.Y2A), colorY_Handle, colorY_Stroke, handleR);
            DrawHandleDot(dp, ToScreenPt(_data.Y2B), colorY_Handle, colorY_Stroke, handleR);

            if (is3Point)
            {
                DrawHandleDot(dp, ToScreenPt(_data.Z1A), colorZ_Handle, colorZ_Stroke, handleR);
                DrawHandleDot(dp, ToScreenPt(_data.Z1B), colorZ_Handle, colorZ_Stroke, handleR);
                DrawHandleDot(dp, ToScreenPt(_data.Z2A), colorZ_Handle, colorZ_Stroke, handleR);
                DrawHandleDot(dp, ToScreenPt(_data.Z2B), colorZ_Handle, colorZ_Stroke, handleR);
            }

            // Origin handle
            Point oPt = ToScreenPt(_data.Origin);
            // The origin square is 8 px, larger than the 7 px guide handles, with an amber
            // outline.
            DrawHandleDot(dp, oPt, colO, colorO_Handle, 8);
            dp.Draw2dText(_data.LockZGuides ? "Origin [Locked]" : "Origin [0,0,0]", colO, new Point2d(oPt.X + 12, oPt.Y - 8), false, 12);

            // ORIGIN AXIS ARROWS (+X, +Y, +Z)
            double axisLen = 46.0;
            // The +X arrow runs 46 px along ScreenXDir, scaled by that vector's length.
            double axXDirX = solved.ScreenXDir.X;
            double axXDirY = solved.ScreenXDir.Y;
            var ptXEnd = new Point((int)Math.Round(oPt.X + axXDirX * axisLen), (int)Math.Round(oPt.Y + axXDirY * axisLen));
            DrawGuideLine(dp, oPt, ptXEnd, colorX_Guide, 3);
            // The label is offset by the sign of each direction component, so it lands beyond the
            // arrow tip on the correct side.
            dp.Draw2dText("+X", colorX_Guide, new Point2d(ptXEnd.X + (axXDirX >= 0 ? 4 : -18), ptXEnd.Y + (axXDirY >= 0 ? 4 : -14)), false, 11);

            double axYDirX = solved.ScreenYDir.X;
            double axYDirY = solved.ScreenYDir.Y;
            var ptYEnd = new Point((int)Math.Round(oPt.X + axYDirX * axisLen), (int)Math.Round(oPt.Y + axYDirY * axisLen));
            DrawGuideLine(dp, oPt, ptYEnd, colorY_Guide, 3);
            dp.Draw2dText("+Y", colorY_Guide, new Point2d(ptYEnd.X + (axYDirX >= 0 ? 4 : -18), ptYEnd.Y + (axYDirY >= 0 ? 4 : -14)), false, 11);

            double axZDirX = solved.ScreenZDir.X;
            double axZDirY = solved.ScreenZDir.Y;
            // The Z axis runs 1.5 times the larger viewport dimension forward, so it always leaves
            // the viewport. It also runs a fixed 140 px backwards as a fainter tail.
            double extZ = Math.Max(w, h) * 1.5; // Extend safely past viewport bounds
            double backLen = 140.0;
            
            Point ptZDeep = new Point((int)Math.Round(oPt.X + axZDirX * extZ), (int)Math.Round(oPt.Y + axZDirY * extZ));
            Point ptZBack = new Point((int)Math.Round(oPt.X - axZDirX * backLen), (int)Math.Round(oPt.Y - axZDirY * backLen));

            // Line_ZOrigin names this origin depth axis for the hover and drag thickening.
            int thickZAxis = _activeHandle == "Line_ZOrigin" || _hoveredHandle == "Line_ZOrigin" ? 5 : 3;

            // Draw dual-arrow indicating depth drag
            DrawGuideLine(dp, oPt, ptZDeep, colorZ_Guide, thickZAxis); // Solid blue depth axis
            DrawGuideLine(dp, oPt, ptZBack, Color.FromArgb(120, 0, 115, 255), 2); // Fading blue back tail

            // The label distance along the Z axis is oPt.Y − 30, kept between 70 and 220. For
            // example, oPt.Y = 400 gives 220, and oPt.Y = 80 gives 70.
            double labelZT = Math.Min(220.0, Math.Max(70.0, oPt.Y - 30.0));
            var ptZLabel = new Point((int)Math.Round(oPt.X + axZDirX * labelZT), (int)Math.Round(oPt.Y + axZDirY * labelZT));
            dp.Draw2dText(_data.LockZGuides ? "+Z [Locked]" : "+Z", colorZ_Guide, new Point2d(ptZLabel.X + (axZDirX >= 0 ? 8 : -22), ptZLabel.Y - 8), false, 12);

            // Draw Principal Point anchor (orange target box)
            if (solved.PrincipalPointScreen != Point2d.Origin)
            {
                // The target is drawn only when the principal point is solved (not at the origin)
                // and lies within 500 px of the viewport on every side.
                if (solved.PrincipalPointScreen.X >= -500 && solved.PrincipalPointScreen.X <= w + 500 &&
                    solved.PrincipalPointScreen.Y >= -500 && solved.PrincipalPointScreen.Y <= h + 500)
                {
                    var ptP = new Point((int)Math.Round(solved.PrincipalPointScreen.X), (int)Math.Round(solved.PrincipalPointScreen.Y));
                    Color colP = Color.FromArgb(255, 125, 0);
                    int rp = 10;

                    Color colorP_Stroke = Color.FromArgb(140, 20, 20, 20);
                    Color colorP_Guide = Color.FromArgb(140, 255, 125, 0);
                    // A vertical principal axis spans the image rectangle's height at the
                    // principal point's x, drawn as a dark 2 px line under an orange 1 px line.
                    int yTop = (int)Math.Round(imageRect.Top);
                    int yBottom = (int)Math.Round(imageRect.Bottom);

                    // Draw vertical principal axis
                    dp.Draw2dLine(
                        new Point(ptP.X, yTop), 
                        new Point(ptP.X, yBottom), 
                        colorP_Stroke, 
                        2
                    );
                    dp.Draw2dLine(
                        new Point(ptP.X, yTop), 
                        new Point(ptP.X, yBottom), 
                        colorP_Guide, 
                        1
                    );

                    // Highly visible Target Box with Dark Shadow Shim
                    dp.Draw2dRectangle(
                        new System.Drawing.Rectangle(ptP.X - rp - 1, ptP.Y - rp - 1, (rp * 2) + 2, (rp * 2) + 2),
                        colorP_Stroke, 1, Color.Transparent);
                        
                    // The orange box sits inside a 1 px dark frame that is 1 px larger on each
                    // side.
                    dp.Draw2dRectangle(
                        new System.Drawing.Rectangle(ptP.X - rp, ptP.Y - rp, rp * 2, rp * 2),
                        colP, 2, Color.Transparent);

                    // Center handle dot
                    DrawHandleDot(dp, ptP, Color.White, colP, 5);

                    // Crosshairs with shadowed extents for precise center targeting
                    dp.Draw2dLine(new Point(ptP.X - rp - 5, ptP.Y), new Point(ptP.X - rp + 2, ptP.Y), colorP_Stroke, 3);
                    dp.Draw2dLine(new Point(ptP.X + rp - 2, ptP.Y), new Point(ptP.X + rp + 5, ptP.Y), colorP_Stroke, 3);
                    dp.Draw2dLine(new Point(ptP.X, ptP.Y - rp - 5), new Point(ptP.X, ptP.Y - rp + 2), colorP_Stroke, 3);
                    dp.Draw2dLine(new Point(ptP.X, ptP.Y + rp - 2), new Point(ptP.X, ptP.Y + rp + 5), colorP_Stroke, 3);

                    // Orange 1 px ticks are drawn over the dark 3 px ticks. With rp = 10, the left
                    // tick runs from ptP.X − 15 to ptP.X − 8, crossing 2 px into the box.
                    dp.Draw2dLine(new Point(ptP.X - rp - 5, ptP.Y), new Point(ptP.X - rp + 2, ptP.Y), colP, 1);
                    dp.Draw2dLine(new Point(ptP.X + rp - 2, ptP.Y), new Point(ptP.X + rp + 5, ptP.Y), colP, 1);
                    dp.Draw2dLine(new Point(ptP.X, ptP.Y - rp - 5), new Point(ptP.X, ptP.Y - rp + 2), colP, 1);
                    dp.Draw2dLine(new Point(ptP.X, ptP.Y + rp - 2), new Point(ptP.X, ptP.Y + rp + 5), colP, 1);
                }
            }
        }

        /// <summary>
        /// Renders a 130 px circular magnifier of the source image around the dragged handle. It is
        /// drawn offscreen with GDI+ and then blitted to the overlay.
        /// </summary>
        private void DrawLoupe(DisplayPipeline dp, double w, double h, RectangleF imageRect, string handle)
        {
            if (_sourceBitmap == null) return;

            // The handle position is read as a fraction of the image, the same convention
            // ToScreenPt uses.
            Point2d rel = _data.GetHandlePosition(handle);
            double sx = imageRect.X + rel.X * imageRect.Width;
            double sy = imageRect.Y + rel.Y * imageRect.Height;

            // Loupe settings
            double loupeR = 65.0; // 65px radius magnifier
            // Side length of the offscreen square, twice the radius.
            int outW = (int)(loupeR * 2.0);

            // Default placement at top-right
            double lx = sx + 55.0;
            // The loupe's default centre is 55 px right of and 90 px above the handle.
            double ly = sy - 90.0;

            // Flip if clamped out of viewport
            if (lx + loupeR > w - 15.0) lx = sx - 55.0 - (2.0 * loupeR);
            // The adjustments run in order, and later ones win. For example, with w = 1000 and sx
            // = 950, lx = 1005 would overflow 985, so it flips to 950 − 55 − 130 = 765. The top
            // check keeps 48 px clear, moving the loupe below the handle.
            if (lx - loupeR < 15.0) lx = 15.0 + loupeR;
            if (ly - loupeR < 48.0) ly = sy + 55.0 + loupeR;
            if (ly + loupeR > h - 15.0) ly = h - 15.0 - loupeR;

            // Draw connector line from point to loupe boundary
            double dxL = lx - sx;
            // The connector runs from the handle to the nearest point on the loupe's rim. It is
            // skipped when the handle lies inside the circle.
            double dyL = ly - sy;
            double distL = Math.Sqrt(dxL * dxL + dyL * dyL);
            if (distL > loupeR)
            {
                double tx = lx - (dxL / distL) * loupeR;
                double ty = ly - (dyL / distL) * loupeR;
                dp.Draw2dLine(new Point((int)Math.Round(sx), (int)Math.Round(sy)), new Point((int)Math.Round(tx), (int)Math.Round(ty)), Color.FromArgb(160, 255, 255, 255), 1);
            }

            // Accent color by handle axis
            Color axisColor = Color.FromArgb(255, 170, 0); // Default orange
            // The accent colour comes from the handle name's first letter, ignoring case. Names
            // starting with any other letter, apart from PrincipalPoint, keep the default orange.
            if (handle.StartsWith("X", StringComparison.OrdinalIgnoreCase)) axisColor = Color.FromArgb(245, 65, 75);
            else if (handle.StartsWith("Y", StringComparison.OrdinalIgnoreCase)) axisColor = Color.FromArgb(45, 200, 105);
            else if (handle.StartsWith("Z", StringComparison.OrdinalIgnoreCase)) axisColor = Color.FromArgb(60, 145, 255);
            else if (handle.Equals("PrincipalPoint", StringComparison.OrdinalIgnoreCase)) axisColor = Color.FromArgb(255, 140, 0);

            // Calculate horizontal scale factor (imageRect.Width / sourceWidth)
            double scale = (double)imageRect.Width / Math.Max(1, _sourceBitmap.Width);

            // Calculate actual source pixel coordinate of target
            double truePx = rel.X * _sourceBitmap.Width;
            // The handle's position in source pixels, which the loupe centres on.
            double truePy = rel.Y * _sourceBitmap.Height;

            // Loupe magnification: 4x relative to the displayed image
            double zoomLoupe = 4.0;
            // One displayed pixel becomes 4 loupe pixels. For example, a 4000 px wide source shown
            // 800 px wide gives scale 0.2 and drawScale 0.8.
            double drawScale = scale * zoomLoupe;

            // Position source bitmap so target point is centered in the loupe center (loupeR, loupeR)
            float drawX = (float)(loupeR - (truePx * drawScale));
            // The source is offset so the handle's pixel lands at the loupe centre. For example,
            // truePx = 2000 with drawScale 0.8 gives drawX = 65 − 1600 = −1535.
            float drawY = (float)(loupeR - (truePy * drawScale));
            float drawW = (float)(_sourceBitmap.Width * drawScale);
            float drawH = (float)(_sourceBitmap.Height * drawScale);

            // Render into an offscreen bitmap clipped to a circle
            using (Bitmap tempLoupe = new Bitmap(outW, outW, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            using (Graphics gLoupe = System.Drawing.Graphics.FromImage(tempLoupe))
            {
                gLoupe.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                gLoupe.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                gLoupe.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                gLoupe.Clear(Color.Transparent);

                // Clip to circle
                using (GraphicsPath path = new GraphicsPath())
                {
                    // Everything drawn until ResetClip is confined to the circle inscribed in the
                    // square.
                    path.AddEllipse(0, 0, outW, outW);
                    gLoupe.SetClip(path);

                    // Background dark
                    using (SolidBrush bgBrush = new SolidBrush(Color.FromArgb(18, 20, 26)))
                    {
                        // The dark fill shows wherever the zoomed image does not reach, such as
                        // past the image's edges.
                        gLoupe.FillRectangle(bgBrush, 0, 0, outW, outW);
                    }

                    // Draw zoomed image crop and a 16px grid
                    gLoupe.DrawImage(_sourceBitmap, drawX, drawY, drawW, drawH);
                    
                    using (Pen gridPen = new Pen(Color.FromArgb(28, 255, 255, 255), 1.0f))
                    {
                        // Faint grid lines every 16 px, at 0, 16 and so on up to 128, in both
                        // directions.
                        for (float v = 0; v <= outW; v += 16f)
                        {
                            gLoupe.DrawLine(gridPen, v, 0, v, outW);
                        }
                        for (float v = 0; v <= outW; v += 16f)
                        {
                            gLoupe.DrawLine(gridPen, 0, v, outW, v);
                        }
                    }

                    // Center crosshair with black shadow underline for maximum contrast and crisp edge focus
                    float cx = (float)loupeR;
                    float cy = (float)loupeR;
                    using (Pen crShadow = new Pen(Color.FromArgb(200, 0, 0, 0), 2.5f))
                    using (Pen crPen = new Pen(Color.FromArgb(245, 255, 255, 255), 1.0f))
                    {
                        // Dark 2.5 px strokes go down first and the white 1 px strokes over them,
                        // so the crosshair stays visible on light and dark pixels alike.
                        gLoupe.DrawLine(crShadow, cx - 18f, cy, cx + 18f, cy);
                        gLoupe.DrawLine(crShadow, cx, cy - 18f, cx, cy + 18f);

                        gLoupe.DrawLine(crPen, cx - 18f, cy, cx + 18f, cy);
                        gLoupe.DrawLine(crPen, cx, cy - 18f, cx, cy + 18f);

                        // Highlight exact center anchor position
                        using (SolidBrush ptBrush = new SolidBrush(axisColor))
                        using (Pen ptWhitePen = new Pen(System.Drawing.Color.White, 1.0f))
                        {
                            // A 5 px dot in the axis colour with a white ring marks the exact
                            // target pixel.
                            gLoupe.FillEllipse(ptBrush, cx - 2.5f, cy - 2.5f, 5f, 5f);
                            gLoupe.DrawEllipse(ptWhitePen, cx - 2.5f, cy - 2.5f, 5f, 5f);
                        }
                    }

                    // The clip is removed so the border rings, drawn right at the circle's edge,
                    // are not cut off.
                    gLoupe.ResetClip();

                    // Outer dark shadow border
                    using (Pen shadowPen = new Pen(Color.FromArgb(180, 0, 0, 0), 3.5f))
                    {
                        gLoupe.DrawEllipse(shadowPen, 1.5f, 1.5f, outW - 3f, outW - 3f);
                    }

                    // Colored accent border (green in precision mode)
                    Color borderColor = IsPrecisionMode 
                        ? System.Drawing.Color.FromArgb(76, 175, 80)
                        : axisColor;
                    using (Pen accentPen = new Pen(borderColor, 2.5f))
                    {
                        // The accent ring is green in precision mode and the axis colour
                        // otherwise. It is inset 2 px so its stroke stays within the bitmap.
                        gLoupe.DrawEllipse(accentPen, 2.0f, 2.0f, outW - 4f, outW - 4f);

                        // Glass gloss border
                        Color glossColor = IsPrecisionMode 
                            ? System.Drawing.Color.FromArgb(200, 220, 255, 230) 
                            : System.Drawing.Color.FromArgb(210, 255, 255, 255);
                        using (Pen glossPen = new Pen(glossColor, 1.0f))
                        {
                            gLoupe.DrawEllipse(glossPen, 3.5f, 3.5f, outW - 7f, outW - 7f);
                        }

                        // Compact status pill badge centered below the loupe center
                        if (IsPrecisionMode)
                        {
                            using (SolidBrush badgeBgBrush = new SolidBrush(Color.FromArgb(230, 18, 38, 24)))
                            using (Pen badgeBorderPen = new Pen(Color.FromArgb(76, 175, 80), 1.0f))
                            using (SolidBrush badgeTextBrush = new SolidBrush(Color.FromArgb(120, 240, 150)))
                            {
                                // The badge is a 72 × 16 pill starting 34 px below the loupe
                                // centre. Its corners are built from 6 px arcs.
                                RectangleF badgeRect = new RectangleF(cx - 36f, cy + 34f, 72f, 16f);
                                using (GraphicsPath badgePath = new GraphicsPath())
                                {
                                    badgePath.AddArc(badgeRect.X, badgeRect.Y, 6f, 6f, 180f, 90f);
                                    badgePath.AddArc(badgeRect.Right - 6f, badgeRect.Y, 6f, 6f, 270f, 90f);
                                    badgePath.AddArc(badgeRect.Right - 6f, badgeRect.Bottom - 6f, 6f, 6f, 0f, 90f);
                                    badgePath.AddArc(badgeRect.X, badgeRect.Bottom - 6f, 6f, 6f, 90f, 90f);
                                    badgePath.CloseFigure();
                                    gLoupe.FillPath(badgeBgBrush, badgePath);
                                    gLoupe.DrawPath(badgeBorderPen, badgePath);
                                    
                                    using (StringFormat format = new StringFormat())
                                    {
                                        format.Alignment = StringAlignment.Center;
                                        format.LineAlignment = StringAlignment.Center;
                                        // The text is centred both ways in the badge rectangle.
                                        gLoupe.DrawString("⚡ 0.2× PRECISION", _badgeFont, badgeTextBrush, badgeRect, format);
                                    }
                                }
                            }
                        }
                    }
                }

                // Convert to native Rhino display bitmap and blit to the overlay at integer bounds
                try
                {
                    // A DisplayBitmap is created and disposed on every loupe draw. Any failure
                    // simply skips the loupe for this frame.
                    using (DisplayBitmap dispLoupe = new DisplayBitmap(tempLoupe))
                    {
                        dispLoupe.SetBlendFunction(BlendMode.SourceAlpha, BlendMode.OneMinusSourceAlpha);
                        // The top-left corner is the loupe centre minus the radius, rounded to
                        // whole pixels.
                        dp.DrawBitmap(dispLoupe, (int)Math.Round(lx - loupeR), (int)Math.Round(ly - loupeR));
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns a DisplayBitmap of the given size whose alpha is the source alpha times the
        /// clamped opacity, or null for a non-positive size, a null source or any exception.
        /// DrawOverlay passes an already resized bitmap of the same size, so the draw is 1:1.
        /// </summary>
        private static DisplayBitmap? CreateAlphaDisplayBitmap(Bitmap source, int width, int height, double opacity)
        {
            if (width <= 0 || height <= 0 || source == null) return null;

            try
            {
                using (Bitmap tempBmp = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                {
                    using (Graphics g = Graphics.FromImage(tempBmp))
                    {
                        g.Clear(Color.Transparent);
                        // SourceCopy stores the scaled alpha directly instead of compositing it
                        // over the cleared background.
                        g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                        
                        using (var attr = new System.Drawing.Imaging.ImageAttributes())
                        {
                            var colorMatrix = new System.Drawing.Imaging.ColorMatrix();
                            // In an otherwise identity ColorMatrix, Matrix33 multiplies only the
                            // alpha channel. For example, 0.5 halves every pixel's alpha and
                            // leaves its colour unchanged.
                            colorMatrix.Matrix33 = (float)Math.Clamp(opacity, 0.05, 1.0);
                            attr.SetColorMatrix(colorMatrix, System.Drawing.Imaging.ColorMatrixFlag.Default, System.Drawing.Imaging.ColorAdjustType.Bitmap);

                            System.Drawing.Rectangle destRect = new System.Drawing.Rectangle(0, 0, width, height);
                            g.DrawImage(source, destRect, 0, 0, source.Width, source.Height, 
                                System.Drawing.GraphicsUnit.Pixel, attr);
                        }
                    }

                    // The DisplayBitmap is created before the using block disposes tempBmp.
                    // Source-alpha blending lets the translucent pixels mix with the viewport
                    // behind.
                    DisplayBitmap db = new DisplayBitmap(tempBmp);
                    db.SetBlendFunction(BlendMode.SourceAlpha, BlendMode.OneMinusSourceAlpha);
                    return db;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Thin wrapper over Draw2dLine used for all solid guide strokes.
        /// </summary>
        private static void DrawGuideLine(DisplayPipeline dp, Point p1, Point p2, Color color, int thickness)
        {
            dp.Draw2dLine(p1, p2, color, thickness);
        }

        /// <summary>
        /// Draws a square, not a circle, 2r on a side and centred on the point. For example, r = 7
        /// gives a 14 px square starting 7 px up and left of the centre.
        /// </summary>
        private static void DrawHandleDot(DisplayPipeline dp, Point center, Color stroke, Color fill, int r)
        {
            var rect = new System.Drawing.Rectangle(center.X - r, center.Y - r, r * 2, r * 2);
            dp.Draw2dRectangle(rect, stroke, 2, fill);
        }


        /// <summary>
        /// Clips the infinite line (ax, ay) + t·(dx, dy) to the rectangle by intersecting the
        /// t-ranges of the x and y slabs. It returns the entry and exit points. For example, (50,
        /// 50) with direction (1, 0) in 0..100 gives t from −50 to 50, so the points are (0, 50)
        /// and (100, 50).
        /// </summary>
        private static bool ClipLineToRect(double ax, double ay, double dx, double dy, double left, double top, double right, double bottom, out Rhino.Geometry.Point2d p1, out Rhino.Geometry.Point2d p2)
        {
            p1 = Rhino.Geometry.Point2d.Origin;
            p2 = Rhino.Geometry.Point2d.Origin;
            // Wide starting bounds stand in for an unbounded range when one direction component is
            // near zero.
            double tMin = -1e9, tMax = 1e9;

            if (Math.Abs(dx) > 1e-9)
            {
                double t1 = (left - ax) / dx;
                double t2 = (right - ax) / dx;
                tMin = Math.Max(tMin, Math.Min(t1, t2));
                tMax = Math.Min(tMax, Math.Max(t1, t2));
            }
            else if (ax < left || ax > right) return false;

            if (Math.Abs(dy) > 1e-9)
            {
                double t1 = (top - ay) / dy;
                double t2 = (bottom - ay) / dy;
                tMin = Math.Max(tMin, Math.Min(t1, t2));
                tMax = Math.Min(tMax, Math.Max(t1, t2));
            }
            else if (ay < top || ay > bottom) return false;

            // An empty t-range means the line misses the rectangle, and both outputs stay at the
            // origin.
            if (tMax >= tMin)
            {
                p1 = new Rhino.Geometry.Point2d(ax + tMin * dx, ay + tMin * dy);
                p2 = new Rhino.Geometry.Point2d(ax + tMax * dx, ay + tMax * dy);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Draws dashes dotLength long, spaced gapLength apart, along the segment, with the last
        /// dash cut at the end. Segments under 1 px draw nothing. For example, a 10 px segment with
        /// the defaults gets dashes at 0–4 and 8–10.
        /// </summary>
        private static void DrawDotted2dLine(DisplayPipeline dp, Rhino.Geometry.Point2d p1, Rhino.Geometry.Point2d p2, Color color, double dotLength = 4.0, double gapLength = 4.0)
        {
            double dx = p2.X - p1.X;
            double dy = p2.Y - p1.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1.0) return;

            double step = dotLength + gapLength;
            double ux = dx / len;
            double uy = dy / len;

            double t = 0;
            while (t < len)
            {
                double t1 = t;
                double t2 = Math.Min(t + dotLength, len);

                var dp1 = new Point((int)Math.Round(p1.X + t1 * ux), (int)Math.Round(p1.Y + t1 * uy));
                var dp2 = new Point((int)Math.Round(p1.X + t2 * ux), (int)Math.Round(p1.Y + t2 * uy));

                dp.Draw2dLine(dp1, dp2, color, 1);
                t += step;
            }
        }

        /// <summary>
        /// Extends the line through A and B across the whole viewport rectangle (0, 0, w, h).
        /// Coincident points give no direction, so nothing is drawn.
        /// </summary>
        private static void DrawInfiniteGuide(DisplayPipeline dp, Point ptA, Point ptB, Color color, double w, double h)
        {
            double dx = ptB.X - ptA.X;
            double dy = ptB.Y - ptA.Y;

            if (Math.Abs(dx) < 0.000001 && Math.Abs(dy) < 0.000001) return;

            if (ClipLineToRect(ptA.X, ptA.Y, dx, dy, 0, 0, w, h, out var clippedP1, out var clippedP2))
            {
                var cp1 = new System.Drawing.Point((int)Math.Round(clippedP1.X), (int)Math.Round(clippedP1.Y));
                var cp2 = new System.Drawing.Point((int)Math.Round(clippedP2.X), (int)Math.Round(clippedP2.Y));

                // Semi-transparent guide color
                Color alphaColor = System.Drawing.Color.FromArgb(170, color.R, color.G, color.B);
                dp.Draw2dLine(cp1, cp2, alphaColor, 1);
            }
        }

        /// <summary>
        /// Releases the badge font and all three bitmaps held by the conduit.
        /// </summary>
        public void Dispose()
        {
            _badgeFont.Dispose();
            _displayBitmap?.Dispose();
            _displayBitmap = null;
            _cachedResizedBmp?.Dispose();
            _cachedResizedBmp = null;
            _sourceBitmap?.Dispose();
            _sourceBitmap = null;
        }
    }
}
