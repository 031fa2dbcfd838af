/*
 * Holds one perspective-match session: the background photo, its display options and the draggable
 * guide points, kept as fractions of the image. Drag code reads and writes points by handle name
 * through GetHandlePosition and SetHandlePosition, or shifts a whole guide with MoveLine.
 * GetImageRect fits the photo into a viewport. ToJson and FromJson copy the state through a flat
 * snake_case DTO, so saved settings can also embed the image as base64. On load,
 * RestoreFromBase64IfNeeded writes that copy back to a temp file when the recorded path no longer
 * exists.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Rhino.Geometry;

namespace RhinoPerspectiveMatch.Core
{
    /// <summary>
    /// Mutable state object with no locking. Every setter and every helper changes it in place, so
    /// callers share one instance.
    /// </summary>
    public sealed class PerspectiveMatchData
    {
        public string ImagePath { get; set; } = string.Empty;
        public string OriginalImagePath { get; set; } = string.Empty;
        public string ImageBase64 { get; set; } = string.Empty;
        public double ImageOpacity { get; set; } = 0.55;
        public bool IsEnabled { get; set; } = false;
        public bool IsPhotoRectified { get; set; } = false;
        public bool ShowImage { get; set; } = true;
        public bool ShowGuides { get; set; } = true;
        public bool IsCameraLocked { get; set; } = false;
        public int ImageWidth { get; set; } = 0;
        public int ImageHeight { get; set; } = 0;

        /// <summary>
        /// Derived from the stored pixel size and not serialized. It is 0 while either dimension is
        /// unknown, and GetImageRect treats that as "no aspect".
        /// </summary>
        [JsonIgnore]
        public double ImageAspectRatio => ImageWidth > 0 && ImageHeight > 0 ? (double)ImageWidth / ImageHeight : 0.0;

        /// <summary>
        /// Returns the largest rectangle with the image's aspect ratio that fits inside the padded
        /// viewport, centred in it. Example: an 800×600 viewport with padding 24 and an unknown
        /// aspect gives pad 24 and an area of 752×552. The aspect falls back to 16:9 (1.778), which
        /// is wider than 752/552 (1.362), so the rectangle is 752×423 placed at (24, 88.5).
        /// </summary>
        public RectangleF GetImageRect(double viewportWidth, double viewportHeight, double padding = 24.0)
        {
            // Sizes below 100 are treated as 100. A viewport that small can therefore get a
            // rectangle larger than itself.
            double w = Math.Max(viewportWidth, 100.0);
            double h = Math.Max(viewportHeight, 100.0);
            
            // The padding is capped at 10% of the shorter side, so small viewports are not eaten
            // up by a fixed margin. Negative padding becomes 0.
            double pad = Math.Max(0.0, Math.Min(padding, Math.Min(w, h) * 0.1));
            double availableW = Math.Max(20.0, w - 2 * pad);
            double availableH = Math.Max(20.0, h - 2 * pad);
            
            double aspect = ImageAspectRatio;
            // A near-zero aspect means no image size is known yet. In that case 16:9 is used so
            // there is still a sensible frame for the guides.
            if (aspect <= 0.001) aspect = 16.0 / 9.0;
            
            double viewAspect = availableW / availableH;
            
            double finalW, finalH;
            // When the image is wider than the area, it fills the width and shrinks in height;
            // otherwise it fills the height. The 10-unit minimum keeps extreme aspects from
            // collapsing to nothing.
            if (aspect > viewAspect)
            {
                finalW = availableW;
                finalH = Math.Max(10.0, availableW / aspect);
            }
            else
            {
                finalH = availableH;
                finalW = Math.Max(10.0, availableH * aspect);
            }
            
            // Centring uses the full (clamped) viewport size rather than the padded area. With a
            // symmetric pad the result is the same.
            float finalX = (float)((w - finalW) / 2.0);
            float finalY = (float)((h - finalH) / 2.0);
            
            return new RectangleF(finalX, finalY, (float)finalW, (float)finalH);
        }

        public string Mode { get; set; } = "2point";
        public double Distance { get; set; } = 30.0;
        public bool IsDistanceLocked { get; set; } = false;
        public bool LockXGuides { get; set; } = false;
        public bool LockYGuides { get; set; } = false;
        public bool LockZGuides { get; set; } = false;
        public bool InvertX { get; set; } = false;
        public bool InvertY { get; set; } = false;
        public bool InvertZ { get; set; } = false;
        public bool SwapXY { get; set; } = false;
        public bool FixVerticals { get; set; } = false;
        public bool ShowVerticalHairlines { get; set; } = true;
        public int VerticalHairlinesCount { get; set; } = 9;
        public int XHairlinesCount { get; set; } = 7;
        public int YHairlinesCount { get; set; } = 7;

        /// <summary>
        /// Default guide endpoints are fractions of the image width and height, not pixels.
        /// ResetGuides repeats the same values, so change both together.
        /// </summary>
        public Point2d X1A { get; set; } = new Point2d(0.38, 0.44);
        public Point2d X1B { get; set; } = new Point2d(0.18, 0.49);
        public Point2d X2A { get; set; } = new Point2d(0.38, 0.65);
        public Point2d X2B { get; set; } = new Point2d(0.18, 0.74);
        public Point2d Y1A { get; set; } = new Point2d(0.62, 0.44);
        public Point2d Y1B { get; set; } = new Point2d(0.82, 0.49);
        public Point2d Y2A { get; set; } = new Point2d(0.62, 0.65);
        public Point2d Y2B { get; set; } = new Point2d(0.82, 0.74);
        public Point2d Z1A { get; set; } = new Point2d(0.40, 0.22);
        public Point2d Z1B { get; set; } = new Point2d(0.38, 0.72);
        public Point2d Z2A { get; set; } = new Point2d(0.60, 0.22);
        public Point2d Z2B { get; set; } = new Point2d(0.62, 0.72);
        public Point2d Origin { get; set; } = new Point2d(0.5, 0.72);

        public bool ShowXHairlines { get; set; } = false;
        public bool ShowYHairlines { get; set; } = false;
        public bool ShowInfiniteGuideLines { get; set; } = false;

        public bool UseManualPrincipalPoint { get; set; } = false;
        public Point2d PrincipalPoint { get; set; } = new Point2d(0.5, 0.5);
        public bool LockPrincipalToHorizon { get; set; } = false;
        public bool ShowVanishingRays { get; set; } = false;

        /// <summary>
        /// Returns every setting to the same values the property initializers give. ResetGuides
        /// supplies the point defaults. Image data is cleared here too, so the embedded base64 copy
        /// is lost unless it was saved first.
        /// </summary>
        public void Reset()
        {
            IsEnabled = false;
            ImagePath = string.Empty;
            OriginalImagePath = string.Empty;
            IsPhotoRectified = false;
            ImageBase64 = string.Empty;
            ImageWidth = 0;
            ImageHeight = 0;
            ImageOpacity = 0.55;
            ShowImage = true;
            ShowGuides = true;
            IsCameraLocked = false;
            Mode = "2point";
            Distance = 30.0;
            IsDistanceLocked = false;
            LockXGuides = false;
            LockYGuides = false;
            LockZGuides = false;
            InvertX = false;
            InvertY = false;
            InvertZ = false;
            SwapXY = false;
            FixVerticals = false;
            ShowVerticalHairlines = true;
            VerticalHairlinesCount = 9;
            ShowXHairlines = false;
            XHairlinesCount = 7;
            ShowYHairlines = false;
            YHairlinesCount = 7;
            ShowInfiniteGuideLines = false;
            UseManualPrincipalPoint = false;
            PrincipalPoint = new Point2d(0.5, 0.5);
            LockPrincipalToHorizon = false;
            ShowVanishingRays = false;
            ResetGuides();
        }

        /// <summary>
        /// Only points are reset. Flags, locks and the image stay as they are, so guides can be
        /// restored without dropping the photo.
        /// </summary>
        public void ResetGuides()
        {
            X1A = new Point2d(0.38, 0.44);
            X1B = new Point2d(0.18, 0.49);
            X2A = new Point2d(0.38, 0.65);
            X2B = new Point2d(0.18, 0.74);
            Y1A = new Point2d(0.62, 0.44);
            Y1B = new Point2d(0.82, 0.49);
            Y2A = new Point2d(0.62, 0.65);
            Y2B = new Point2d(0.82, 0.74);
            Z1A = new Point2d(0.40, 0.22);
            Z1B = new Point2d(0.38, 0.72);
            Z2A = new Point2d(0.60, 0.22);
            Z2B = new Point2d(0.62, 0.72);
            Origin = new Point2d(0.5, 0.72);
            PrincipalPoint = new Point2d(0.5, 0.5);
        }

        /// <summary>
        /// An unknown handle name returns (0,0). A caller cannot tell that apart from a point
        /// really sitting at the image corner. "Line_ZOrigin" reads the Origin point, as it does in
        /// SetHandlePosition and MoveLine.
        /// </summary>
        public Point2d GetHandlePosition(string handle)
        {
            return handle switch
            {
                "Origin" or "Line_ZOrigin" => Origin,
                "PrincipalPoint" => PrincipalPoint,
                "X1A" => X1A,
                "X1B" => X1B,
                "X2A" => X2A,
                "X2B" => X2B,
                "Y1A" => Y1A,
                "Y1B" => Y1B,
                "Y2A" => Y2A,
                "Y2B" => Y2B,
                "Z1A" => Z1A,
                "Z1B" => Z1B,
                "Z2A" => Z2A,
                "Z2B" => Z2B,
                _ => Point2d.Origin
            };
        }

        /// <summary>
        /// Writes the point without clamping, unlike MoveLine. Callers must keep it in range
        /// themselves. Unknown names are silently ignored.
        /// </summary>
        public void SetHandlePosition(string handle, Point2d pos)
        {
            switch (handle)
            {
                case "Origin":
                case "Line_ZOrigin":
                    Origin = pos;
                    break;
                case "PrincipalPoint":
                    PrincipalPoint = pos;
                    break;
                case "X1A": X1A = pos; break;
                case "X1B": X1B = pos; break;
                case "X2A": X2A = pos; break;
                case "X2B": X2B = pos; break;
                case "Y1A": Y1A = pos; break;
                case "Y1B": Y1B = pos; break;
                case "Y2A": Y2A = pos; break;
                case "Y2B": Y2B = pos; break;
                case "Z1A": Z1A = pos; break;
                case "Z1B": Z1B = pos; break;
                case "Z2A": Z2A = pos; break;
                case "Z2B": Z2B = pos; break;
            }
        }

        /// <summary>
        /// Moves a whole guide segment by (dx, dy) in image fractions while keeping its length and
        /// angle. "Line_ZOrigin" instead moves only the Origin point, clamping each coordinate on
        /// its own. Names that match no line do nothing.
        /// </summary>
        public void MoveLine(string lineName, double dx, double dy)
        {
            if (lineName == "Line_ZOrigin")
            {
                Origin = new Point2d(
                    Math.Clamp(Origin.X + dx, 0.005, 0.995),
                    Math.Clamp(Origin.Y + dy, 0.005, 0.995));
                return;
            }

            Point2d a, b;
            switch (lineName)
            {
                case "Line_X1": a = X1A; b = X1B; break;
                case "Line_X2": a = X2A; b = X2B; break;
                case "Line_Y1": a = Y1A; b = Y1B; break;
                case "Line_Y2": a = Y2A; b = Y2B; break;
                case "Line_Z1": a = Z1A; b = Z1B; break;
                case "Line_Z2": a = Z2A; b = Z2B; break;
                default: return;
            }

            // Uses the segment's bounding box so that both endpoints are limited by one shared
            // offset.
            double minX = Math.Min(a.X, b.X);
            double maxX = Math.Max(a.X, b.X);
            double minY = Math.Min(a.Y, b.Y);
            double maxY = Math.Max(a.Y, b.Y);

            // The offset is shortened so the box stays inside [0.005, 0.995]. Example: Line_X1
            // spans x 0.18 to 0.38, and dx −0.2 would put 0.18 at −0.02. So dx becomes 0.005 −
            // 0.18 = −0.175, and the line stops with its left end at 0.005.
            if (minX + dx < 0.005) dx = 0.005 - minX;
            if (maxX + dx > 0.995) dx = 0.995 - maxX;
            if (minY + dy < 0.005) dy = 0.005 - minY;
            if (maxY + dy > 0.995) dy = 0.995 - maxY;

            var newA = new Point2d(a.X + dx, a.Y + dy);
            var newB = new Point2d(b.X + dx, b.Y + dy);

            // Both endpoints are assigned only after the shared offset is final. This keeps the
            // two ends from drifting apart.
            switch (lineName)
            {
                case "Line_X1": X1A = newA; X1B = newB; break;
                case "Line_X2": X2A = newA; X2B = newB; break;
                case "Line_Y1": Y1A = newA; Y1B = newB; break;
                case "Line_Y2": Y2A = newA; Y2B = newB; break;
                case "Line_Z1": Z1A = newA; Z1B = newB; break;
                case "Line_Z2": Z2A = newA; Z2B = newB; break;
            }
        }

        /// <summary>
        /// Refreshes ImageBase64 from the file at ImagePath so the saved settings can carry the
        /// image. Files over 16 MB, missing paths and read errors all leave ImageBase64 unchanged.
        /// That means an older embedded copy may remain.
        /// </summary>
        public void EnsureBase64Backup()
        {
            if (string.IsNullOrEmpty(ImagePath) || !File.Exists(ImagePath)) return;

            try
            {
                var info = new FileInfo(ImagePath);
                // Don't embed files larger than 16 MB to keep project file size manageable
                if (info.Length > 16 * 1024 * 1024) return;

                byte[] bytes = File.ReadAllBytes(ImagePath);
                ImageBase64 = Convert.ToBase64String(bytes);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs only when ImagePath is empty or points at a missing file and an embedded copy
        /// exists. It writes the decoded bytes to a fresh, uniquely named file in a "PhotoMatch"
        /// temp folder and points ImagePath at it. The file always gets a .png name whatever the
        /// original format was. OriginalImagePath is left untouched.
        /// </summary>
        public void RestoreFromBase64IfNeeded()
        {
            if (string.IsNullOrEmpty(ImagePath) || !File.Exists(ImagePath))
            {
                if (!string.IsNullOrEmpty(ImageBase64))
                {
                    try
                    {
                        string tempDir = Path.Combine(Path.GetTempPath(), "PhotoMatch");
                        Directory.CreateDirectory(tempDir);
                        // A new GUID per call means repeated restores create new files rather than
                        // overwriting earlier ones.
                        string fileName = Path.Combine(tempDir, "cached_background_" + Guid.NewGuid().ToString("N") + ".png");

                        // Invalid base64 or a write failure lands in the catch below. ImagePath
                        // then keeps its old value.
                        byte[] bytes = Convert.FromBase64String(ImageBase64);
                        File.WriteAllBytes(fileName, bytes);
                        ImagePath = fileName;
                    }
                    catch
                    {
                        // Ignore
                    }
                }
            }
        }

        /// <summary>
        /// EnsureBase64Backup runs first, so serializing also changes this object's ImageBase64.
        /// The output carries whatever the file holds at save time.
        /// </summary>
        public string ToJson()
        {
            EnsureBase64Backup();

            // Points are stored as two-element [x, y] arrays, which is the form FromJson checks
            // for.
            var dto = new PerspectiveMatchDto
            {
                IsEnabled = IsEnabled,
                ImagePath = ImagePath,
                OriginalImagePath = OriginalImagePath,
                IsPhotoRectified = IsPhotoRectified,
                ImageBase64 = ImageBase64,
                ImageOpacity = ImageOpacity,
                ShowImage = ShowImage,
                ShowGuides = ShowGuides,
                IsCameraLocked = IsCameraLocked,
                ImageWidth = ImageWidth,
                ImageHeight = ImageHeight,
                Mode = Mode,
                Distance = Distance,
                IsDistanceLocked = IsDistanceLocked,
                LockXGuides = LockXGuides,
                LockYGuides = LockYGuides,
                LockZGuides = LockZGuides,
                InvertX = InvertX,
                InvertY = InvertY,
                InvertZ = InvertZ,
                SwapXY = SwapXY,
                FixVerticals = FixVerticals,
                X1A = new[] { X1A.X, X1A.Y },
                X1B = new[] { X1B.X, X1B.Y },
                X2A = new[] { X2A.X, X2A.Y },
                X2B = new[] { X2B.X, X2B.Y },
                Y1A = new[] { Y1A.X, Y1A.Y },
                Y1B = new[] { Y1B.X, Y1B.Y },
                Y2A = new[] { Y2A.X, Y2A.Y },
                Y2B = new[] { Y2B.X, Y2B.Y },
                Z1A = new[] { Z1A.X, Z1A.Y },
                Z1B = new[] { Z1B.X, Z1B.Y },
                Z2A = new[] { Z2A.X, Z2A.Y },
                Z2B = new[] { Z2B.X, Z2B.Y },
                Origin = new[] { Origin.X, Origin.Y },
                UseManualPrincipalPoint = UseManualPrincipalPoint,
                PrincipalPoint = new[] { PrincipalPoint.X, PrincipalPoint.Y },
                ShowVerticalHairlines = ShowVerticalHairlines,
                VerticalHairlinesCount = VerticalHairlinesCount,
                ShowXHairlines = ShowXHairlines,
                XHairlinesCount = XHairlinesCount,
                ShowYHairlines = ShowYHairlines,
                YHairlinesCount = YHairlinesCount,
                ShowInfiniteGuideLines = ShowInfiniteGuideLines,
                LockPrincipalToHorizon = LockPrincipalToHorizon,
                ShowVanishingRays = ShowVanishingRays
            };

            return JsonSerializer.Serialize(dto, new JsonSerializerOptions { WriteIndented = false });
        }

        /// <summary>
        /// A blank string or JSON null returns without touching the current state. Malformed JSON
        /// fails inside Deserialize, before any property is assigned, so the object is also
        /// unchanged in that case.
        /// </summary>
        public void FromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return;

            try
            {
                var dto = JsonSerializer.Deserialize<PerspectiveMatchDto>(json);
                if (dto == null)
                    return;

                IsEnabled = dto.IsEnabled;
                // An explicit JSON null for a string yields null in the DTO. It is replaced with
                // empty here so later IsNullOrEmpty checks keep working.
                ImagePath = dto.ImagePath ?? string.Empty;
                OriginalImagePath = dto.OriginalImagePath ?? string.Empty;
                IsPhotoRectified = dto.IsPhotoRectified;
                ImageBase64 = dto.ImageBase64 ?? string.Empty;
                // Loaded numbers are forced into working ranges. Opacity is kept between 0.05 and
                // 1, and distance is at least 0.5.
                ImageOpacity = Math.Clamp(dto.ImageOpacity, 0.05, 1.0);
                ShowImage = dto.ShowImage;
                ShowGuides = dto.ShowGuides;
                IsCameraLocked = dto.IsCameraLocked;
                ImageWidth = dto.ImageWidth;
                ImageHeight = dto.ImageHeight;
                Mode = string.IsNullOrEmpty(dto.Mode) ? "2point" : dto.Mode;
                Distance = Math.Max(0.5, dto.Distance);
                IsDistanceLocked = dto.IsDistanceLocked;
                LockXGuides = dto.LockXGuides;
                LockYGuides = dto.LockYGuides;
                LockZGuides = dto.LockZGuides;
                InvertX = dto.InvertX;
                InvertY = dto.InvertY;
                InvertZ = dto.InvertZ;
                SwapXY = dto.SwapXY;
                FixVerticals = dto.FixVerticals;
                UseManualPrincipalPoint = dto.UseManualPrincipalPoint;
                ShowVerticalHairlines = dto.ShowVerticalHairlines;
                // A count of zero or less falls back to the default first, then everything is
                // clamped to 2..50. For example, 0 becomes 9 and 120 becomes 50.
                VerticalHairlinesCount = Math.Clamp(dto.VerticalHairlinesCount > 0 ? dto.VerticalHairlinesCount : 9, 2, 50);
                ShowXHairlines = dto.ShowXHairlines;
                XHairlinesCount = Math.Clamp(dto.XHairlinesCount > 0 ? dto.XHairlinesCount : 7, 2, 50);
                ShowYHairlines = dto.ShowYHairlines;
                YHairlinesCount = Math.Clamp(dto.YHairlinesCount > 0 ? dto.YHairlinesCount : 7, 2, 50);
                ShowInfiniteGuideLines = dto.ShowInfiniteGuideLines;
                LockPrincipalToHorizon = dto.LockPrincipalToHorizon;
                ShowVanishingRays = dto.ShowVanishingRays;

                // Unlike the guide points, a missing or malformed principal point is reset to the
                // centre rather than kept.
                if (dto.PrincipalPoint?.Length == 2)
                    PrincipalPoint = new Point2d(dto.PrincipalPoint[0], dto.PrincipalPoint[1]);
                else
                    PrincipalPoint = new Point2d(0.5, 0.5);

                // A guide point missing from the JSON, or not of length 2, keeps its current value
                // instead of going back to the default.
                if (dto.X1A?.Length == 2) X1A = new Point2d(dto.X1A[0], dto.X1A[1]);
                if (dto.X1B?.Length == 2) X1B = new Point2d(dto.X1B[0], dto.X1B[1]);
                if (dto.X2A?.Length == 2) X2A = new Point2d(dto.X2A[0], dto.X2A[1]);
                if (dto.X2B?.Length == 2) X2B = new Point2d(dto.X2B[0], dto.X2B[1]);
                if (dto.Y1A?.Length == 2) Y1A = new Point2d(dto.Y1A[0], dto.Y1A[1]);
                if (dto.Y1B?.Length == 2) Y1B = new Point2d(dto.Y1B[0], dto.Y1B[1]);
                if (dto.Y2A?.Length == 2) Y2A = new Point2d(dto.Y2A[0], dto.Y2A[1]);
                if (dto.Y2B?.Length == 2) Y2B = new Point2d(dto.Y2B[0], dto.Y2B[1]);
                if (dto.Z1A?.Length == 2) Z1A = new Point2d(dto.Z1A[0], dto.Z1A[1]);
                if (dto.Z1B?.Length == 2) Z1B = new Point2d(dto.Z1B[0], dto.Z1B[1]);
                if (dto.Z2A?.Length == 2) Z2A = new Point2d(dto.Z2A[0], dto.Z2A[1]);
                if (dto.Z2B?.Length == 2) Z2B = new Point2d(dto.Z2B[0], dto.Z2B[1]);
                if (dto.Origin?.Length == 2) Origin = new Point2d(dto.Origin[0], dto.Origin[1]);

                // This must come last, because it relies on ImagePath and ImageBase64 having
                // already been loaded from the JSON.
                RestoreFromBase64IfNeeded();
            }
            catch (JsonException ex)
            {
                // JSON errors are rethrown as InvalidDataException, with the original as the inner
                // exception.
                throw new InvalidDataException("Stored settings could not be read: " + ex.Message, ex);
            }
        }
    }

    /// <summary>
    /// Serialization shape for PerspectiveMatchData. The property names fix the stored snake_case
    /// keys, and defaults apply to keys absent from the JSON. Here ShowInfiniteGuideLines and
    /// ShowVanishingRays default to true, while the main class defaults them to false.
    /// </summary>
    public sealed class PerspectiveMatchDto
    {
        [JsonPropertyName("enabled")]
        public bool IsEnabled { get; set; }
        
        [JsonPropertyName("image_path")]
        public string ImagePath { get; set; } = string.Empty;
        
        [JsonPropertyName("original_image_path")]
        public string OriginalImagePath { get; set; } = string.Empty;
        
        [JsonPropertyName("is_photo_rectified")]
        public bool IsPhotoRectified { get; set; }
        
        [JsonPropertyName("image_b64")]
        public string ImageBase64 { get; set; } = string.Empty;
        
        [JsonPropertyName("image_opacity")]
        public double ImageOpacity { get; set; } = 0.55;
        
        [JsonPropertyName("show_image")]
        public bool ShowImage { get; set; } = true;
        
        [JsonPropertyName("show_guides")]
        public bool ShowGuides { get; set; } = true;
        
        [JsonPropertyName("camera_locked")]
        public bool IsCameraLocked { get; set; }
        
        [JsonPropertyName("image_width")]
        public int ImageWidth { get; set; }
        
        [JsonPropertyName("image_height")]
        public int ImageHeight { get; set; }
        
        [JsonPropertyName("mode")]
        public string Mode { get; set; } = "2point";
        
        [JsonPropertyName("distance")]
        public double Distance { get; set; } = 30.0;
        
        [JsonPropertyName("distance_locked")]
        public bool IsDistanceLocked { get; set; }
        
        [JsonPropertyName("lock_x_guides")]
        public bool LockXGuides { get; set; }
        
        [JsonPropertyName("lock_y_guides")]
        public bool LockYGuides { get; set; }
        
        [JsonPropertyName("lock_z_guides")]
        public bool LockZGuides { get; set; }
        
        [JsonPropertyName("invert_x")]
        public bool InvertX { get; set; }
        
        [JsonPropertyName("invert_y")]
        public bool InvertY { get; set; }
        
        [JsonPropertyName("invert_z")]
        public bool InvertZ { get; set; }
        
        [JsonPropertyName("swap_xy")]
        public bool SwapXY { get; set; }
        
        [JsonPropertyName("fix_verticals")]
        public bool FixVerticals { get; set; }

        [JsonPropertyName("show_vertical_hairlines")]
        public bool ShowVerticalHairlines { get; set; } = true;

        [JsonPropertyName("vertical_hairlines_count")]
        public int VerticalHairlinesCount { get; set; } = 9;

        [JsonPropertyName("x_hairlines_count")]
        public int XHairlinesCount { get; set; } = 7;

        [JsonPropertyName("y_hairlines_count")]
        public int YHairlinesCount { get; set; } = 7;

        [JsonPropertyName("show_infinite_guides")]
        public bool ShowInfiniteGuideLines { get; set; } = true;

        [JsonPropertyName("show_vanishing_rays")]
        public bool ShowVanishingRays { get; set; } = true;
        
        /// <summary>
        /// Point arrays stay null when their key is absent. FromJson treats null the same as a
        /// wrong length.
        /// </summary>
        [JsonPropertyName("x1_a")]
        public double[] X1A { get; set; }
        
        [JsonPropertyName("x1_b")]
        public double[] X1B { get; set; }
        
        [JsonPropertyName("x2_a")]
        public double[] X2A { get; set; }
        
        [JsonPropertyName("x2_b")]
        public double[] X2B { get; set; }
        
        [JsonPropertyName("y1_a")]
        public double[] Y1A { get; set; }
        
        [JsonPropertyName("y1_b")]
        public double[] Y1B { get; set; }
        
        [JsonPropertyName("y2_a")]
        public double[] Y2A { get; set; }
        
        [JsonPropertyName("y2_b")]
        public double[] Y2B { get; set; }
        
        [JsonPropertyName("z1_a")]
        public double[] Z1A { get; set; }
        
        [JsonPropertyName("z1_b")]
        public double[] Z1B { get; set; }
        
        [JsonPropertyName("z2_a")]
        public double[] Z2A { get; set; }
        
        [JsonPropertyName("z2_b")]
        public double[] Z2B { get; set; }
        
        [JsonPropertyName("origin")]
        public double[] Origin { get; set; }
        
        [JsonPropertyName("use_manual_principal_point")]
        public bool UseManualPrincipalPoint { get; set; }
        
        [JsonPropertyName("show_x_hairlines")]
        public bool ShowXHairlines { get; set; }
        
        [JsonPropertyName("show_y_hairlines")]
        public bool ShowYHairlines { get; set; }
        
        [JsonPropertyName("lock_principal_to_horizon")]
        public bool LockPrincipalToHorizon { get; set; }
        
        [JsonPropertyName("principal_point")]
        public double[] PrincipalPoint { get; set; }
    }
}
