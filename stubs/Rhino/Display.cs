// Stand-in for Rhino's RhinoCommon (Rhino.Display): views whose viewports hold a pinhole camera and frustum, and a
// redraw that runs the enabled display conduits onto the view's frame bitmap with System.Drawing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    public class ViewEventArgs : EventArgs
    {
        internal ViewEventArgs(RhinoView view) { View = view; }
        public RhinoView View { get; }
    }

    public class RhinoView
    {
        private readonly Bitmap _frame;

        public static event EventHandler<ViewEventArgs> Modified;

        internal RhinoView(string name, bool perspective)
        {
            // The frame is always 800 by 600 pixels, so Bounds and the frustum's aspect ratio come
            // from that size, not from a window as in Rhino.
            _frame = new Bitmap(800, 600, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            MainViewport = new RhinoViewport(this, name, perspective, _frame.Size);
        }

        public RhinoViewport ActiveViewport => MainViewport;
        public RhinoViewport MainViewport { get; }

        internal void RaiseModified() => Modified?.Invoke(null, new ViewEventArgs(this));

        /// <summary>Clears the frame and draws every enabled conduit's overlay onto it.</summary>
        public void Redraw()
        {
            using (var g = Graphics.FromImage(_frame))
            {
                g.Clear(Color.FromArgb(160, 160, 160));
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                var args = new DrawEventArgs(MainViewport, new DisplayPipeline(g));
                foreach (var conduit in DisplayConduit.EnabledConduits.ToList()) conduit.Draw(args);
            }
        }

        /// <summary>Host side: redraws the view and returns a copy of its frame.</summary>
        public Bitmap CaptureToBitmap()
        {
            Redraw();
            return new Bitmap(_frame);
        }
    }

    /// <summary>A camera: location, unit direction and up, target, and the frustum at the near plane.</summary>
    internal struct CameraState
    {
        public Point3d Location;
        public Point3d Target;
        public Vector3d Direction;
        public Vector3d Up;
        public double Left, Right, Bottom, Top, Near, Far;
        public bool Perspective;
    }

    public class RhinoViewport
    {
        internal CameraState State;
        private readonly Size _size;

        internal RhinoViewport(RhinoView parent, string name, bool perspective, Size size)
        {
            ParentView = parent;
            Name = name;
            _size = size;
            State.Near = 0.1;
            State.Far = 10000.0;
            State.Up = perspective ? Vector3d.ZAxis : Vector3d.YAxis;
            State.Perspective = perspective;
            DisplayMode = DisplayModeDescription.FindByName(perspective ? "Shaded" : "Wireframe");
            if (perspective)
            {
                SetCameraLocations(Point3d.Origin, new Point3d(24.0, -36.0, 18.0));
                Camera35mmLensLength = 50.0;
            }
            else
            {
                SetCameraLocations(Point3d.Origin, new Point3d(0.0, 0.0, 100.0));
                SetFrustumHalfHeight(20.0);
            }
        }

        public RhinoView ParentView { get; }
        public string Name { get; }
        public Guid Id { get; } = Guid.NewGuid();
        public Rectangle Bounds => new Rectangle(Point.Empty, _size);
        public bool IsPerspectiveProjection => State.Perspective;
        public bool LockedProjection { get; set; }
        public DisplayModeDescription DisplayMode { get; set; }
        public string WallpaperFilename { get; private set; } = string.Empty;
        public Point3d CameraLocation => State.Location;
        public Vector3d CameraDirection => State.Direction;

        public Vector3d CameraUp
        {
            get => State.Up;
            set
            {
                State.Up = value;
                Orthonormalize();
                ParentView.RaiseModified();
            }
        }

        /// <summary>Lens length on a 35 mm frame 24 mm high, for a frustum symmetric about the view direction.</summary>
        public double Camera35mmLensLength
        {
            get => 12.0 * State.Near / ((State.Top - State.Bottom) / 2.0);
            set
            {
                SetFrustumHalfHeight(12.0 * State.Near / value);
                ParentView.RaiseModified();
            }
        }

        private void SetFrustumHalfHeight(double halfHeight)
        {
            double halfWidth = halfHeight * _size.Width / _size.Height;
            State.Left = -halfWidth;
            State.Right = halfWidth;
            State.Bottom = -halfHeight;
            State.Top = halfHeight;
        }

        public bool ChangeToPerspectiveProjection(bool symmetricFrustum, double lensLength)
        {
            // symmetricFrustum is ignored here. The frustum is always set symmetric about the view
            // direction.
            State.Perspective = true;
            Camera35mmLensLength = lensLength;
            return true;
        }

        public void SetCameraLocations(Point3d targetLocation, Point3d cameraLocation)
        {
            State.Target = targetLocation;
            State.Location = cameraLocation;
            State.Direction = targetLocation - cameraLocation;
            Orthonormalize();
            ParentView.RaiseModified();
        }

        public void SetCameraDirection(Vector3d cameraDirection, bool updateTargetLocation)
        {
            double distance = (State.Target - State.Location).Length;
            State.Direction = cameraDirection;
            Orthonormalize();
            if (updateTargetLocation) State.Target = State.Location + State.Direction * distance;
            ParentView.RaiseModified();
        }

        private void Orthonormalize()
        {
            State.Direction.Unitize();
            var up = State.Up - (State.Up * State.Direction) * State.Direction;
            if (!up.Unitize())
            {
                var fallback = Math.Abs(State.Direction.Z) > 0.9 ? Vector3d.YAxis : Vector3d.ZAxis;
                up = fallback - (fallback * State.Direction) * State.Direction;
                up.Unitize();
            }
            State.Up = up;
        }

        public bool SetViewProjection(ViewportInfo projection, bool updateTargetLocation)
        {
            State = projection.State;
            ParentView.RaiseModified();
            return true;
        }

        public bool SetWallpaper(string imageFilename, bool grayscale, bool visible)
        {
            // Only the file name is kept; no image is loaded or shown, and grayscale and visible
            // are ignored.
            WallpaperFilename = imageFilename ?? string.Empty;
            return true;
        }

        /// <summary>Projects a world point through the camera and frustum onto the viewport's pixels (y down).</summary>
        public Point2d WorldToClient(Point3d worldPoint)
        {
            var d = worldPoint - State.Location;
            var right = Vector3d.CrossProduct(State.Direction, State.Up);
            double x = d * right;
            double y = d * State.Up;
            if (State.Perspective)
            {
                double depth = d * State.Direction;
                x *= State.Near / depth;
                y *= State.Near / depth;
            }
            return new Point2d(
                (x - State.Left) / (State.Right - State.Left) * _size.Width,
                (State.Top - y) / (State.Top - State.Bottom) * _size.Height);
        }
    }

    public class DisplayModeDescription
    {
        private static readonly DisplayModeDescription[] Modes =
        {
            new DisplayModeDescription("Wireframe"), new DisplayModeDescription("Shaded"), new DisplayModeDescription("Rendered")
        };

        private DisplayModeDescription(string englishName) { EnglishName = englishName; }

        /// <summary>
        /// Each mode gets a new Guid every run, whereas Rhino's built-in display modes keep fixed
        /// ids.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();
        public string EnglishName { get; }

        public static DisplayModeDescription FindByName(string englishName) =>
            Modes.FirstOrDefault(m => string.Equals(m.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));
    }

    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(RhinoViewport viewport, DisplayPipeline display) { Viewport = viewport; Display = display; }
        public RhinoViewport Viewport { get; }
        public DisplayPipeline Display { get; }
    }

    public class DisplayConduit
    {
        internal static readonly List<DisplayConduit> EnabledConduits = new List<DisplayConduit>();

        public bool Enabled
        {
            get => EnabledConduits.Contains(this);
            set
            {
                EnabledConduits.Remove(this);
                if (value) EnabledConduits.Add(this);
            }
        }

        /// <summary>
        /// Only DrawOverlay is called here. Rhino calls a conduit through several drawing channels,
        /// such as PreDrawObjects, PostDrawObjects and DrawForeground, as well as
        /// CalculateBoundingBox.
        /// </summary>
        internal void Draw(DrawEventArgs e) => DrawOverlay(e);

        protected virtual void DrawOverlay(DrawEventArgs e) { }
    }

    public enum BlendMode { SourceAlpha = 0x0302, OneMinusSourceAlpha = 0x0303 }

    public class DisplayBitmap : IDisposable
    {
        internal readonly Bitmap Bitmap;

        public DisplayBitmap(Bitmap bitmap) { Bitmap = new Bitmap(bitmap); }

        /// <summary>System.Drawing always draws source-over, the blend that the plug-in asks for.</summary>
        public void SetBlendFunction(BlendMode source, BlendMode destination) { }

        public void Dispose() => Bitmap.Dispose();
    }

    public class DisplayPipeline
    {
        private readonly Graphics _graphics;

        internal DisplayPipeline(Graphics graphics) { _graphics = graphics; }

        public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified, int height)
        {
            using (var font = new Font(FontFamily.GenericSansSerif, height, GraphicsUnit.Pixel))
            using (var brush = new SolidBrush(color))
            using (var format = new StringFormat())
            {
                if (middleJustified) format.Alignment = format.LineAlignment = StringAlignment.Center;
                _graphics.DrawString(text, font, brush, (float)screenCoordinate.X, (float)screenCoordinate.Y, format);
            }
        }

        public void Draw2dLine(Point from, Point to, Color color, float thickness)
        {
            using (var pen = new Pen(color, thickness)) _graphics.DrawLine(pen, from, to);
        }

        public void Draw2dRectangle(Rectangle rectangle, Color strokeColor, int thickness, Color fillColor)
        {
            if (fillColor.A > 0)
            {
                using (var brush = new SolidBrush(fillColor)) _graphics.FillRectangle(brush, rectangle);
            }
            using (var pen = new Pen(strokeColor, thickness)) _graphics.DrawRectangle(pen, rectangle);
        }

        public void DrawBitmap(DisplayBitmap bitmap, int left, int top) =>
            _graphics.DrawImage(bitmap.Bitmap, left, top, bitmap.Bitmap.Width, bitmap.Bitmap.Height);
    }
}

namespace Rhino.DocObjects
{
    using Rhino.Display;

    public class ViewportInfo
    {
        internal CameraState State;

        public ViewportInfo(RhinoViewport viewport) { State = viewport.State; }

        public double FrustumNear => State.Near;
        public double FrustumFar => State.Far;

        public bool SetFrustum(double left, double right, double bottom, double top, double nearDistance, double farDistance)
        {
            if (left >= right || bottom >= top || nearDistance <= 0 || farDistance <= nearDistance) return false;
            State.Left = left;
            State.Right = right;
            State.Bottom = bottom;
            State.Top = top;
            State.Near = nearDistance;
            State.Far = farDistance;
            return true;
        }
    }
}
