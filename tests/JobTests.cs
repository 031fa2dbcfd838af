using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using RhinoPerspectiveMatch.Core;
using Xunit;

namespace RhinoPerspectiveMatch.Tests
{
    /// <summary>One test a job, run through the host as a user runs it.</summary>
    public class JobTests : HostTest
    {
        [Fact]
        public void PhotoMatchCommandOpensThePanel()
        {
            string output = Run("PhotoMatch");

            Assert.Contains("Opened Photo Match panel.", output);
            Assert.Contains(Panel.Children, c => c is Eto.Forms.Button b && b.Text.Contains("Open Photograph"));
        }

        [Fact]
        public void OpenPhotographLoadsItTurnsTheOverlayOnAndAlignsTheCamera()
        {
            // Opening the photo should at once size the render output, turn on the overlay and
            // mouse handling, and put the world origin under the photo's origin handle.
            OpenPhoto();

            Assert.Equal((400, 300), (Data.ImageWidth, Data.ImageHeight));
            Assert.Equal(new Size(400, 300), Doc.RenderSettings.ImageSize);
            Assert.True(Data.IsEnabled && Panel.Conduit.Enabled && Panel.MouseHandler.Enabled);
            Assert.NotNull(Panel.Children.OfType<Eto.Forms.ImageView>().Single().Image);
            AssertNear(Pixel(Data.Origin), Viewport.WorldToClient(Point3d.Origin));
            Assert.Contains(Photo, Doc.Strings.GetValue("PhotoMatch", "Settings"));

            // A path that does not exist clears the image to 0 x 0 rather than keeping the old
            // one.
            Run("click Open Photograph\n" + Path.Combine(Dir, "missing.png"));
            Assert.Equal((0, 0), (Data.ImageWidth, Data.ImageHeight));
        }

        [Fact]
        public void ActiveOpacityAndShowPhotoDriveTheOverlay()
        {
            OpenPhoto();
            // Baseline contrast at the default opacity, used to judge the later states.
            double full = PhotoContrast();

            Run("set Photo Opacity 40");
            Assert.Equal(0.4, Data.ImageOpacity, 6);
            double faded = PhotoContrast();
            // At 40 % the photo must still show (at least 5) and be clearly fainter (at most 80 %
            // of the baseline).
            Assert.InRange(faded, 5, full * 0.8);

            Run("click Background Photo");
            Assert.False(Data.ShowImage);
            // Hiding the photo must cut contrast to under a quarter of the faded value. The
            // remaining contrast comes from guides and handles.
            Assert.True(PhotoContrast() < faded / 4);

            Run("click Active");
            Assert.False(Data.IsEnabled || Panel.Conduit.Enabled || Panel.MouseHandler.Enabled);
            // Zero means every sampled pixel is exactly the 160 grey, so nothing of the overlay is
            // drawn once inactive.
            Assert.Equal(0, PhotoContrast());
        }

        [Fact]
        public void OverlayDrawsGuidesHandlesAndTheLoupeWhileDragging()
        {
            OpenPhoto();
            var origin = Pixel(Data.Origin);
            var x1 = Pixel(new Point2d((Data.X1A.X + Data.X1B.X) / 2, (Data.X1A.Y + Data.X1B.Y) / 2));
            using (var frame = Viewport.ParentView.CaptureToBitmap())
            {
                // Sampled 5 px left of and below the origin so it falls on the handle's fill. The
                // colour range is orange-yellow.
                var handle = frame.GetPixel((int)origin.X - 5, (int)origin.Y + 5);
                Assert.True(handle.R > 200 && handle.G > 150 && handle.B < 80, $"origin handle {handle}");
                var guide = frame.GetPixel((int)x1.X, (int)x1.Y);
                // The midpoint of the X1 guide should be drawn in red.
                Assert.True(guide.R > 200 && guide.G < 120, $"X1 guide {guide}");
            }

            var down = new System.Drawing.Point((int)Math.Round(origin.X), (int)Math.Round(origin.Y));
            Rhino.UI.MouseCallback.SendMouseDown(Viewport.ParentView, Rhino.UI.MouseButton.Left, down);
            // The loupe exists only between mouse-down and mouse-up, so the capture must sit
            // between them.
            using var dragging = Viewport.ParentView.CaptureToBitmap();
            Rhino.UI.MouseCallback.SendMouseUp(Viewport.ParentView, Rhino.UI.MouseButton.Left, down);
            using var released = Viewport.ParentView.CaptureToBitmap();
            int changed = 0;
            // Compares a 120 x 120 px area up and right of the cursor every 4 px, which is 900
            // samples. More than 300 differing samples means the loupe was drawn.
            for (int y = down.Y - 150; y < down.Y - 30; y += 4)
                for (int x = down.X + 60; x < down.X + 180; x += 4)
                    if (dragging.GetPixel(x, y) != released.GetPixel(x, y)) changed++;
            Assert.True(changed > 300, $"loupe pixels {changed}");
        }

        [Fact]
        public void DraggingTheOriginMovesItAndTheCamera()
        {
            OpenPhoto();
            var rect = Data.GetImageRect(800, 600);
            var origin = Pixel(Data.Origin);
            int x0 = (int)Math.Round(origin.X), y0 = (int)Math.Round(origin.Y);

            Run($"drag {x0} {y0} {x0 + 40} {y0 + 20}");
            // Photo coordinates are (pixel - rect origin) / rect size, so the handle follows the
            // drop point exactly.
            Assert.Equal((x0 + 40 - rect.X) / rect.Width, Data.Origin.X, 6);
            Assert.Equal((y0 + 20 - rect.Y) / rect.Height, Data.Origin.Y, 6);
            AssertNear(Pixel(Data.Origin), Viewport.WorldToClient(Point3d.Origin));

            var before = Data.Origin;
            // With shift the 50 px drag moves the origin only 10 px, a fifth of the mouse
            // movement.
            Run($"drag {x0 + 40} {y0 + 20} {x0 + 90} {y0 + 20} shift");
            Assert.Equal(before.X + 10 / rect.Width, Data.Origin.X, 6);

            Run("click Lock Blue Z");
            before = Data.Origin;
            // Starts where the origin now sits (x0 + 40 + 10), so any movement would be a real
            // grab. Lock Blue Z must block it.
            Run($"drag {x0 + 50} {y0 + 20} {x0 + 150} {y0 + 60}");
            Assert.Equal(before, Data.Origin);
        }

        [Fact]
        public void CameraSolveAlignsTheViewportInTwoAndThreePointModes()
        {
            OpenPhoto();
            var solved = PerspectiveSolver.Solve(Data, 800, 600);
            AssertAxisPointsAt(Vector3d.XAxis, solved.VanishingX);
            AssertAxisPointsAt(new Vector3d(0, 1, 0), solved.VanishingY);
            // The viewport lens must equal the solver's 35 mm focal length, and the label shows it
            // with one decimal.
            Assert.Equal(solved.FocalLength35mm, Viewport.Camera35mmLensLength, 6);
            Assert.Contains(Panel.Children, c => c is Eto.Forms.Label l && l.Text == $"{solved.FocalLength35mm:F1} mm");

            Run("click 3-Point");
            Assert.Equal("3point", Data.Mode);
            solved = PerspectiveSolver.Solve(Data, 800, 600);
            Assert.True(solved.IsValid);
            // After switching to 3-point the camera is solved again and the origin still lines up.
            AssertNear(Pixel(Data.Origin), Viewport.WorldToClient(Point3d.Origin));
            AssertAxisPointsAt(Vector3d.ZAxis, solved.VanishingZ);

            var direction = Viewport.CameraDirection;
            Run("click Invert X");
            Assert.True(Data.InvertX);
            // Inverting X must turn the camera, not just flip a flag.
            Assert.NotEqual(direction, Viewport.CameraDirection);
        }

        /// <summary>
        /// The normalized 2D cross product is the sine of the angle between the screen image of the
        /// axis and the ray from the origin to the vanishing point. Near zero means they lie on one
        /// line; the sign of the direction is not checked.
        /// </summary>
        private static void AssertAxisPointsAt(Vector3d axis, Point2d vanishing)
        {
            var o = Viewport.WorldToClient(Point3d.Origin);
            var a = Viewport.WorldToClient(Point3d.Origin + axis);
            double cross = ((a.X - o.X) * (vanishing.Y - o.Y) - (a.Y - o.Y) * (vanishing.X - o.X)) / (a - o).Length / (vanishing - o).Length;
            Assert.InRange(cross, -1e-3, 1e-3);
        }

        [Fact]
        public void GuideToolsToggleAndResetTheGuides()
        {
            OpenPhoto();
            Run("click Vanishing Guides\nclick Infinite Thin Rays\nclick Fix Vertical Lines\nclick Vertical Z Hairlines");
            Assert.False(Data.ShowGuides);
            Assert.True(Data.ShowInfiniteGuideLines && Data.FixVerticals);
            Assert.False(Data.ShowVerticalHairlines);
            // Fixed verticals make the camera look level, with zero Z in its direction.
            Assert.Equal(0.0, Viewport.CameraDirection.Z, 6);
            AssertNear(Pixel(Data.Origin), Viewport.WorldToClient(Point3d.Origin));

            Run("click Red X Hairlines\nset red X 12\nclick Green Y Hairlines\nset green Y 3");
            Assert.True(Data.ShowXHairlines && Data.ShowYHairlines);
            Assert.Equal((12, 3), (Data.XHairlinesCount, Data.YHairlinesCount));

            Run("click Lock Red X\nclick Lock Green Y");
            Assert.True(Data.LockXGuides && Data.LockYGuides);

            Data.Origin = new Point2d(0.3, 0.3);
            Run("click Reset");
            // Reset puts the origin back at (0.5, 0.72) whatever it was.
            Assert.Equal(new Point2d(0.5, 0.72), Data.Origin);
        }

        [Fact]
        public void DistanceSliderMovesTheCameraUnlessLocked()
        {
            OpenPhoto();
            Run("set Camera Distance 50");
            Assert.Equal(50, Data.Distance);
            Assert.Equal(50, (Viewport.CameraLocation - Point3d.Origin).Length, 6);

            Run("click Lock Distance\nset Camera Distance 80");
            Assert.True(Data.IsDistanceLocked);
            // While locked, the slider input is ignored and the distance stays 50.
            Assert.Equal(50, Data.Distance);

            Doc.ModelUnitSystem = UnitSystem.Millimeters;
            // The unit suffix updates only after an Eto iteration processes the unit change.
            Eto.Forms.Application.Instance.RunIteration();
            Assert.Equal(" mm", Panel.Children.OfType<RhinoPerspectiveMatch.UI.RhinoStyleSlider>().Single(s => s.ToolTip.Contains("Distance")).Suffix);
        }

        [Fact]
        public void AlignLockAndSaveTheViewport()
        {
            OpenPhoto();
            // The camera is first moved off on purpose, so Align has to put the origin back in
            // place.
            Viewport.SetCameraLocations(new Point3d(5, 5, 0), new Point3d(-40, 10, 30));
            Run("click Align Viewport");
            AssertNear(Pixel(Data.Origin), Viewport.WorldToClient(Point3d.Origin));

            Run("click Lock active viewport");
            Assert.True(Viewport.LockedProjection && Data.IsCameraLocked);
            Run("click Click to unlock");
            Assert.False(Viewport.LockedProjection || Data.IsCameraLocked);
            Run("LockViewport");
            Assert.True(Data.IsCameraLocked);

            Run("click Save View");
            // The first saved view is named "Photo Match 1" and sits at index 0.
            Assert.Equal(0, Doc.NamedViews.FindByName("Photo Match 1"));
        }

        [Fact]
        public void CalibrateScaleFromAnEdgeScalesTheModelAndTheDistance()
        {
            OpenPhoto();
            // The line and box commands print the new object's id, which later prompts take as
            // input.
            string line = Run("line 0 0 0 10 0 0").Trim();
            var box = Guid.Parse(Run("box 0 0 0 10 6 4").Trim());

            // The prompt reads the line id, then its true length. A 10-unit line measured as 20
            // gives a factor of 2.
            string output = Run("click Calibrate Scale\n" + line + "\n20");
            Assert.Contains("Scene scaled by 2.000x", output);
            Assert.Equal(20, ((Curve)Doc.Objects.FindId(Guid.Parse(line)).Geometry).GetLength(), 6);
            ((Brep)Doc.Objects.FindId(box).Geometry).Faces[5].TryGetPlane(out var top);
            Assert.Equal(8, top.Origin.Z, 6);
            // The camera distance is scaled by the same factor as the model.
            Assert.Equal(60, Data.Distance, 6);
            Assert.Equal(60, (Viewport.CameraLocation - Point3d.Origin).Length, 6);
        }

        [Fact]
        public void ProjectTexturesWritesTexturesAndMaterialsForTheFacesTheCameraSees()
        {
            OpenPhoto();
            var id = Guid.Parse(Run("box 0 0 0 10 6 4").Trim());
            string output = Run("PhotoMatchProjectTextures\n" + id);

            var brep = (Brep)Doc.Objects.FindId(id).Geometry;
            int facing = 0;
            for (int i = 0; i < brep.Faces.Count; i++)
            {
                var face = brep.Faces[i];
                face.TryGetPlane(out var plane);
                var center = face.PointAt(face.Domain(0).Max / 2, face.Domain(1).Max / 2);
                // A face counts as seen when its plane normal points toward the camera, giving a
                // positive dot product.
                bool seen = plane.ZAxis * (Viewport.CameraLocation - center) > 0;
                // Only seen faces get a material channel above 0; unseen faces keep 0.
                Assert.Equal(seen, face.MaterialChannelIndex > 0);
                if (!seen) continue;
                facing++;
                // Each face's material name ends in "_F" plus its face index.
                var texture = Enumerable.Range(0, Doc.Materials.Count).Select(k => Doc.Materials[k]).First(m => m.Name.EndsWith("_F" + i)).GetBitmapTexture();
                var mapping = Doc.Objects.FindId(id).GetTextureMapping(texture.MappingChannelId);
                // The mapping plane must be parallel to this face's own plane (cosine above
                // 0.999), not borrowed from another face.
                Assert.True(mapping.Plane.ZAxis * plane.ZAxis > 0.999, $"face {i} reads the mapping of another face");
            }
            // A camera outside a box sees one to three of its faces.
            Assert.InRange(facing, 1, 3);
            Assert.Contains($"onto {facing} face(s)", output);
            // One PNG per seen face is written in PhotoMatch_Textures beside the photo.
            Assert.Equal(facing, Directory.GetFiles(Path.Combine(Dir, "PhotoMatch_Textures"), "*.png").Length);
            // One material per seen face plus one more.
            Assert.Equal(facing + 1, Doc.Materials.Count);
            Assert.True(File.Exists(Doc.Materials[1].GetBitmapTexture().FileName));
            Assert.NotNull(Doc.Objects.FindId(id).GetTextureMapping(1));
            Assert.Equal("Rendered", Viewport.DisplayMode.EnglishName);

            var mesh = Guid.Parse(Run("mesh 0 0 0 2 2 2").Trim());
            Run("click Project Textures\n" + mesh);
            // A mesh takes per-vertex coordinates (8 for this box mesh) and uses the photo itself
            // rather than a per-face PNG.
            Assert.Equal(8, ((Mesh)Doc.Objects.FindId(mesh).Geometry).TextureCoordinates.Count);
            Assert.Equal(Photo, Doc.Materials[Doc.Objects.FindId(mesh).Attributes.MaterialIndex].GetBitmapTexture().FileName);

            // Capitalised command names still build a Brep and a Mesh.
            Assert.IsType<Brep>(Doc.Objects.FindId(Guid.Parse(Run("Box 0 0 0 1 1 1").Trim())).Geometry);
            Assert.IsType<Mesh>(Doc.Objects.FindId(Guid.Parse(Run("Mesh 0 0 0 1 1 1").Trim())).Geometry);
        }

        [Fact]
        public void RectifyRestoreAndSaveTheRectifiedPhoto()
        {
            OpenPhoto();
            Run("PhotoMatchRectify");
            Assert.True(Data.IsPhotoRectified);
            Assert.Equal(Path.Combine(Dir, "photo_rectified.png"), Data.ImagePath);
            Assert.True(File.Exists(Data.ImagePath));

            string saved = Path.Combine(Dir, "saved.jpg");
            Run("PhotoMatchSaveRectified\n" + saved);
            // The saved JPEG keeps the photo's 400 px width.
            using (var jpeg = new Bitmap(saved)) Assert.Equal(400, jpeg.Width);

            Run("PhotoMatchRestoreOriginal");
            Assert.False(Data.IsPhotoRectified);
            Assert.Equal(Photo, Data.ImagePath);
        }

        [Fact]
        public void StateIsSavedWithTheDocumentAndRestoredOnOpen()
        {
            OpenPhoto();
            string model = Path.Combine(Dir, "model.3dm");
            Run("set Photo Opacity 40\nsave " + model);
            // The photo is deleted, so opening the model must recreate an image file from what the
            // model stored.
            File.Delete(Photo);
            RhinoDoc.Create();
            Run("PhotoMatch");
            Assert.False(Data.IsEnabled);

            Run("open " + model);
            Assert.True(Data.IsEnabled);
            Assert.Equal(0.4, Data.ImageOpacity, 6);
            Assert.True(File.Exists(Data.ImagePath));
            Assert.Equal((400, 300), (Data.ImageWidth, Data.ImageHeight));
            AssertNear(Pixel(Data.Origin), Viewport.WorldToClient(Point3d.Origin));

            string malformed = Path.Combine(Dir, "malformed.3dm");
            // The file is JSON holding a settings string cut off mid-value. Loading it must report
            // an error, restore nothing, and leave the raw string in the document.
            File.WriteAllText(malformed, System.Text.Json.JsonSerializer.Serialize(new System.Collections.Generic.Dictionary<string, string> { ["PhotoMatch\\Settings"] = "{\"enabled\": tru" }));
            string output = Run("open " + malformed);
            Assert.Contains("Error loading state from document", output);
            Assert.DoesNotContain("Restored", output);
            Assert.Equal("{\"enabled\": tru", Doc.Strings.GetValue("PhotoMatch", "Settings"));
        }

        [Fact]
        public void UndoAndRedoAlternate()
        {
            OpenPhoto();
            Run("set Photo Opacity 40");
            Run("undo");
            // 0.55 is the opacity before the change.
            Assert.Equal(0.55, Data.ImageOpacity, 6);
            Run("redo");
            Assert.Equal(0.4, Data.ImageOpacity, 6);
            Run("undo");
            Assert.Equal(0.55, Data.ImageOpacity, 6);
            Run("undo");
            // A second undo steps back past opening the photo.
            Assert.False(Data.IsEnabled);
        }

        [Fact]
        public void ThemeFollowsRhinosDarkMode()
        {
            bool dark = Rhino.Runtime.HostUtils.RunningInDarkMode;
            // These controls are disposed before the theme changes, so their colours must stay as
            // they were.
            var box = new RhinoPerspectiveMatch.UI.CollapsibleGroupBox("Disposed");
            var slider = new RhinoPerspectiveMatch.UI.RhinoStyleSlider();
            slider.StartEdit();
            var disposed = new[] { box.Content, slider.Content };
            box.Dispose();
            slider.Dispose();
            var colors = disposed.Select(c => c.BackgroundColor).ToArray();
            try
            {
                Rhino.Runtime.HostUtils.RunningInDarkMode = true;
                RhinoApp.RaiseIdle();
                // The dark theme panel colour.
                Assert.Equal(Eto.Drawing.Color.FromArgb(53, 55, 62), Panel.BackgroundColor);
                Assert.Equal(colors, disposed.Select(c => c.BackgroundColor));
                Rhino.Runtime.HostUtils.RunningInDarkMode = false;
                RhinoApp.RaiseIdle();
                // The light theme panel colour.
                Assert.Equal(Eto.Drawing.Color.FromArgb(236, 238, 243), Panel.BackgroundColor);
                Assert.Equal(colors, disposed.Select(c => c.BackgroundColor));
            }
            finally
            {
                // The host's own theme is put back even if an assert fails, so later tests see it
                // unchanged.
                Rhino.Runtime.HostUtils.RunningInDarkMode = dark;
                RhinoApp.RaiseIdle();
            }
        }

        /// <summary>Mean distance from the viewport's grey over a grid of the photo's area of the captured frame.</summary>
        private static double PhotoContrast()
        {
            var rect = Data.GetImageRect(800, 600);
            using var frame = Viewport.ParentView.CaptureToBitmap();
            double sum = 0;
            int n = 0;
            // Samples every 7 px, 2 px inside the photo rectangle. Each sample adds its RGB
            // distance from 160 grey, from 0 up to 480.
            for (int y = (int)rect.Top + 2; y < rect.Bottom - 2; y += 7)
                for (int x = (int)rect.Left + 2; x < rect.Right - 2; x += 7, n++)
                {
                    var c = frame.GetPixel(x, y);
                    sum += Math.Abs(c.R - 160) + Math.Abs(c.G - 160) + Math.Abs(c.B - 160);
                }
            return sum / n;
        }
    }
}
