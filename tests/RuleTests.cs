using System;
using System.IO;
using System.Linq;
using Rhino.Geometry;
using RhinoPerspectiveMatch.Core;
using Xunit;

namespace RhinoPerspectiveMatch.Tests
{
    public class SolverRules
    {
        /// <summary>
        /// Default guides on a 400 x 300 photo. Each test bends only the guides it needs.
        /// </summary>
        private static PerspectiveMatchData Guides() => new PerspectiveMatchData { ImageWidth = 400, ImageHeight = 300 };

        [Fact]
        public void ParallelGuidesFallBackToTheDefaultCamera()
        {
            var data = Guides();
            // X2 is X1 moved 0.2 down, so the two X guides are parallel and never meet.
            data.X2A = new Point2d(data.X1A.X, data.X1A.Y + 0.2);
            data.X2B = new Point2d(data.X1B.X, data.X1B.Y + 0.2);

            var solved = PerspectiveSolver.Solve(data, 800, 600);

            Assert.False(solved.IsValid);
            Assert.Equal("Lines nearly parallel (adjust guides)", solved.StatusMessage);
            // When the solve fails, the camera falls back to an eye at (0, -30, 2).
            Assert.Equal((0.0, -30.0, 2.0), (solved.EyePoint.X, solved.EyePoint.Y, solved.EyePoint.Z));
            // The 35 mm focal length comes from a 24 mm frame height over 2·tan(fov / 2). For
            // example, a fov of 90° gives 12 mm.
            Assert.Equal(24.0 / (2.0 * Math.Tan(solved.FovDeg * Math.PI / 360.0)), solved.FocalLength35mm, 6);
        }

        [Fact]
        public void VanishingPointsOnOneSideAreInvalid()
        {
            var data = Guides();
            // The Y guides copy the X guides, with Y2B moved 0.01 so they are not identical. Both
            // vanishing points then land together, which is refused.
            data.Y1A = data.X1A;
            data.Y1B = data.X1B;
            data.Y2A = data.X2A;
            data.Y2B = new Point2d(data.X2B.X, data.X2B.Y + 0.01);

            var solved = PerspectiveSolver.Solve(data, 800, 600);

            Assert.False(solved.IsValid);
            Assert.Equal("⚠ Invalid vanishing point configuration", solved.StatusMessage);
        }

        [Fact]
        public void FixVerticalsGivesZeroPitchOnATiltedHorizon()
        {
            var data = Guides();
            // Moving this end tilts the horizon. Without the fix the pitch exceeds 1°.
            data.Y2B = new Point2d(0.82, 0.80);
            Assert.True(Math.Abs(PerspectiveSolver.Solve(data, 800, 600).PitchDeg) > 1);

            data.FixVerticals = true;
            var solved = PerspectiveSolver.Solve(data, 800, 600);

            Assert.True(solved.IsValid);
            Assert.Equal(0.0, solved.PitchDeg, 6);
            Assert.Equal(0.0, solved.ForwardVector.Z, 6);
        }

        [Fact]
        public void InvertingAnAxisTurnsTheSolvedFrame()
        {
            var data = Guides();
            var plain = PerspectiveSolver.Solve(data, 800, 600);

            data.InvertX = true;
            var invertedX = PerspectiveSolver.Solve(data, 800, 600);
            data.InvertX = false;
            data.InvertZ = true;
            var invertedZ = PerspectiveSolver.Solve(data, 800, 600);

            // Inverting X mirrors the X vector and yaw; inverting Z mirrors the Z vector's Y part
            // and pitch.
            Assert.Equal(-plain.CamVx.X, invertedX.CamVx.X, 6);
            Assert.Equal(-plain.YawDeg, invertedX.YawDeg, 6);
            Assert.Equal(-plain.CamVz.Y, invertedZ.CamVz.Y, 6);
            Assert.Equal(-plain.PitchDeg, invertedZ.PitchDeg, 6);
        }
    }

    public class DataRules
    {
        [Fact]
        public void JsonRoundTripKeepsTheState()
        {
            var data = new PerspectiveMatchData
            {
                IsEnabled = true, ImagePath = "/nowhere/photo.png", ImageOpacity = 0.3, Mode = "3point", Distance = 12.5,
                LockYGuides = true, InvertZ = true, FixVerticals = true, XHairlinesCount = 11, ShowVanishingRays = true,
                Origin = new Point2d(0.25, 0.75), Z2B = new Point2d(0.6, 0.9), PrincipalPoint = new Point2d(0.4, 0.45)
            };
            var copy = new PerspectiveMatchData();

            copy.FromJson(data.ToJson());

            // Comparing JSON text checks every saved field at once.
            Assert.Equal(data.ToJson(), copy.ToJson());
        }

        [Fact]
        public void LoadingClampsOutOfRangeValues()
        {
            var data = new PerspectiveMatchData();

            // Opacity 5 becomes 1.0, distance 0.1 becomes 0.5, count 100 becomes 50, an X count of
            // 0 becomes 7, and an empty mode becomes "2point".
            data.FromJson("{\"image_opacity\": 5, \"distance\": 0.1, \"vertical_hairlines_count\": 100, \"x_hairlines_count\": 0, \"mode\": \"\"}");

            Assert.Equal(1.0, data.ImageOpacity);
            Assert.Equal(0.5, data.Distance);
            Assert.Equal(50, data.VerticalHairlinesCount);
            Assert.Equal(7, data.XHairlinesCount);
            Assert.Equal("2point", data.Mode);
        }

        [Fact]
        public void RestoringTwoMissingPhotosKeepsEachImage()
        {
            var first = new PerspectiveMatchData();
            var second = new PerspectiveMatchData();

            // Both photo paths are missing, so each image is written from image_b64. The second
            // restore must not overwrite the first.
            first.FromJson("{\"image_path\": \"/nowhere/a.png\", \"image_b64\": \"AQID\"}");
            second.FromJson("{\"image_path\": \"/nowhere/b.png\", \"image_b64\": \"BAU=\"}");

            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(first.ImagePath));
            Assert.Equal(new byte[] { 4, 5 }, File.ReadAllBytes(second.ImagePath));
        }

        [Fact]
        public void MoveLineKeepsTheLineInsideThePhoto()
        {
            var data = new PerspectiveMatchData();
            var length = (data.X1A - data.X1B).Length;

            // Lines are pushed far off and must stop inside a 0.005 margin, moved whole with their
            // length unchanged.
            data.MoveLine("Line_X1", 1.0, -1.0);
            data.MoveLine("Line_ZOrigin", -2.0, 2.0);

            Assert.Equal(0.995, Math.Max(data.X1A.X, data.X1B.X), 9);
            Assert.Equal(0.005, Math.Min(data.X1A.Y, data.X1B.Y), 9);
            Assert.Equal(length, (data.X1A - data.X1B).Length, 9);
            Assert.Equal(new Point2d(0.005, 0.995), data.Origin);
        }
    }

    public class HostRules : HostTest
    {
        private static string Press(Point2d rel)
        {
            var p = Pixel(rel);
            var point = new System.Drawing.Point((int)Math.Round(p.X), (int)Math.Round(p.Y));
            Rhino.UI.MouseCallback.SendMouseDown(Viewport.ParentView, Rhino.UI.MouseButton.Left, point);
            // Read while the button is down, when the press has picked its handle.
            string handle = Panel.MouseHandler.ActiveHandle;
            Rhino.UI.MouseCallback.SendMouseUp(Viewport.ParentView, Rhino.UI.MouseButton.Left, point);
            return handle;
        }

        [Fact]
        public void HandlesComeBeforeLinesAndLockedGuidesCannotBeTaken()
        {
            OpenPhoto();
            // A handle wins over the line through it. The midpoint, away from both ends, takes the
            // line.
            Assert.Equal("X1A", Press(Data.X1A));
            Assert.Equal("Line_X1", Press(new Point2d((Data.X1A.X + Data.X1B.X) / 2, (Data.X1A.Y + Data.X1B.Y) / 2)));
            // In the starting mode the Z guide end is not taken.
            Assert.NotEqual("Z1A", Press(Data.Z1A));

            Run("click Lock Red X");
            // Locked guides cannot be picked, even at their ends.
            Assert.Null(Press(Data.X1A));
        }

        [Fact]
        public void CommandsRefuseWithoutAPhoto()
        {
            // No photo is opened, so every command must refuse with its own message.
            Assert.Contains("Please load a photo", Run("PhotoMatchRectify"));
            Assert.Contains("Please open a photograph", Run("PhotoMatchProjectTextures"));
            Assert.Contains("No original photograph", Run("PhotoMatchRestoreOriginal"));
            Assert.Contains("No photograph or rectified image", Run("PhotoMatchSaveRectified"));
            Assert.Contains("Please open a reference photograph", Run("click Project Textures"));
        }

        [Fact]
        public void CalibrationRefusesWhileTheDistanceIsLocked()
        {
            OpenPhoto();
            string output = Run("click Lock Distance\nclick Calibrate Scale");
            Assert.Contains("Distance slider is currently locked", output);
        }

        [Fact]
        public void PhotoRectifierRefusesALevelCameraAndAMissingFile()
        {
            // Works on a file path with no photo loaded. 0.1 is refused as already level, while
            // the missing file reports the file.
            Assert.Null(PhotoRectifier.RectifyImage(Photo, 0.1, 800, 736, out string level));
            Assert.StartsWith("Camera is already level", level);
            Assert.Null(PhotoRectifier.RectifyImage(Path.Combine(Dir, "missing.png"), 10, 800, 736, out string missing));
            Assert.Equal("Photo file not found.", missing);
        }

        [Fact]
        public void TextureProjectorRefusesAnEmptySelectionAndAMissingPhoto()
        {
            OpenPhoto();
            var empty = TextureProjector.ProjectTexturesOntoSelection(Doc, Viewport, Data, Array.Empty<Rhino.DocObjects.ObjRef>());
            Assert.False(empty.Success);
            Assert.Equal("No objects or faces selected for texture projection.", empty.Message);

            File.Delete(Photo);
            // A null selection gets past the empty-selection check and meets the deleted photo.
            var missing = TextureProjector.ProjectTexturesOntoSelection(Doc, Viewport, Data, null);
            Assert.StartsWith("Photograph file not found.", missing.Message);
        }

        [Fact]
        public void ExtractSurfacesTurnsTheSeenFacesIntoTexturedObjects()
        {
            OpenPhoto();
            var id = Guid.Parse(Run("box 0 0 0 10 6 4").Trim());

            // Prompt options: extract the seen faces into objects of their own, and leave the
            // display mode alone.
            string output = Run("PhotoMatchProjectTextures\nExtractSurfaces=Yes\nAutoRendered=No\n" + id);

            var extracted = Doc.Objects.FindByFilter(new Rhino.DocObjects.ObjectEnumeratorSettings()).Where(o => o.Id != id).ToList();
            // Every extracted face is removed from the box, so together they still count 6.
            Assert.Equal(6 - extracted.Count, ((Brep)Doc.Objects.FindId(id).Geometry).Faces.Count);
            Assert.Contains($"onto {extracted.Count} face(s)", output);
            Assert.All(extracted, o => Assert.NotNull(o.GetTextureMapping(1)));
            Assert.All(extracted, o => Assert.StartsWith("PhotoMatch_photo_F", Doc.Materials[o.Attributes.MaterialIndex].Name));
            Assert.Equal("Shaded", Viewport.DisplayMode.EnglishName);
        }
    }
}
