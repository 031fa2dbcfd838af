using System;
using System.Drawing;
using System.IO;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using RhinoPerspectiveMatch.Core;
using RhinoPerspectiveMatch.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RhinoPerspectiveMatch.Tests
{
    /// <summary>
    /// Starts the host once (application, document, plug-in), then gives each test a new document with the
    /// Photo Match panel opened by the PhotoMatch command, and a 400 x 300 photo of its own.
    /// </summary>
    public abstract class HostTest
    {
        /// <summary>
        /// One host per test process. The assembly attribute turns off parallel tests, so a plain
        /// static flag is enough to guard the start.
        /// </summary>
        private static bool _started;
        /// <summary>
        /// A new GUID folder per test instance keeps each test's photo, textures, rectified images
        /// and saved models apart.
        /// </summary>
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "pm-tests", Guid.NewGuid().ToString("N"));
        protected readonly string Photo;

        protected HostTest()
        {
            if (!_started)
            {
                Host.Start();
                _started = true;
            }
            Directory.CreateDirectory(Dir);
            Photo = Path.Combine(Dir, "photo.png");
            using (var bmp = new Bitmap(400, 300))
            {
                // Red and green ramp across the image, and blue alternates in 25 px squares. At
                // (200, 150) the colour is (127, 127, 40) because 8 + 6 is even. The strong
                // pattern makes the overlay easy to tell from the grey viewport.
                for (int y = 0; y < 300; y++)
                    for (int x = 0; x < 400; x++)
                        bmp.SetPixel(x, y, Color.FromArgb(x * 255 / 400, y * 255 / 300, (x / 25 + y / 25) % 2 == 0 ? 40 : 220));
                bmp.Save(Photo, System.Drawing.Imaging.ImageFormat.Png);
            }
            // The new document must exist before the command runs, so the panel binds to it rather
            // than to the last test's document.
            RhinoDoc.Create();
            Run("PhotoMatch");
        }

        protected static PerspectiveMatchPanel Panel => PerspectiveMatchPanel.Instance;
        protected static PerspectiveMatchData Data => Panel.Data;
        protected static RhinoDoc Doc => RhinoDoc.ActiveDoc;
        protected static RhinoViewport Viewport => Doc.Views.ActiveView.ActiveViewport;

        /// <summary>Runs a script as the host's standard input would (prompts read the following lines); returns what it printed.</summary>
        protected static string Run(string script)
        {
            var output = new StringWriter();
            var stdout = Console.Out;
            // Everything the host prints while the script runs is captured and returned. Prompts
            // read their answers from the same reader, one line each.
            Console.SetOut(output);
            Console.SetIn(new StringReader(script));
            try
            {
                string line;
                while ((line = Console.ReadLine()) != null) Host.Run(line);
            }
            finally
            {
                // Restored even when a host line throws, so output from later tests is not
                // swallowed.
                Console.SetOut(stdout);
            }
            return output.ToString();
        }

        protected string OpenPhoto() => Run("click Open Photograph\n" + Photo);

        /// <summary>The viewport pixel of a normalized photo position.</summary>
        protected static PointF Pixel(Point2d rel)
        {
            // Uses the same 800 x 600 client size that the tests pass to the solver. It turns a
            // 0..1 photo position into client pixels.
            var rect = Data.GetImageRect(800, 600);
            return new PointF(rect.X + (float)rel.X * rect.Width, rect.Y + (float)rel.Y * rect.Height);
        }

        /// <summary>
        /// The tolerance applies to each axis on its own, half a pixel by default.
        /// </summary>
        protected static void AssertNear(PointF expected, Point2d actual, double tolerance = 0.5)
        {
            Assert.InRange(actual.X, expected.X - tolerance, expected.X + tolerance);
            Assert.InRange(actual.Y, expected.Y - tolerance, expected.Y + tolerance);
        }
    }
}
