/*
 * Holds the result of a camera solve: whether it succeeded, lens values, Euler angles, the 3D
 * camera frame and the 2D vanishing geometry on screen. Until a solver fills it in, the defaults
 * describe a camera at (0, −30, 2) looking along +Y at the world origin with Z up. The normalized
 * principal point starts at the image centre. The vanishing points, horizon ends and screen
 * principal point have no initializer, so they start at (0,0).
 */
using Rhino.Geometry;

namespace RhinoPerspectiveMatch.Core
{
    public sealed class SolvedCameraParams
    {
        /// <summary>
        /// False until set, so a freshly created instance reports an unsolved camera even though
        /// the other fields hold defaults.
        /// </summary>
        public bool IsValid { get; set; }
        public string StatusMessage { get; set; } = "Initializing...";
        public double FocalLength35mm { get; set; } = 35.0;
        public double FovDeg { get; set; } = 45.0;
        public double PitchDeg { get; set; } = 0.0;
        public double YawDeg { get; set; } = 0.0;
        public double RollDeg { get; set; } = 0.0;
        public double CameraAngleRad { get; set; } = 0.5;
        public double FocalLengthPixels { get; set; } = 1000.0;

        public Point3d EyePoint { get; set; } = new Point3d(0.0, -30.0, 2.0);
        public Point3d TargetPoint { get; set; } = new Point3d(0.0, 0.0, 0.0);
        public Vector3d ForwardVector { get; set; } = new Vector3d(0.0, 1.0, 0.0);
        public Vector3d UpVector { get; set; } = new Vector3d(0.0, 0.0, 1.0);
        public Vector3d CamVx { get; set; } = new Vector3d(1.0, 0.0, 0.0);
        public Vector3d CamVy { get; set; } = new Vector3d(0.0, 1.0, 0.0);
        public Vector3d CamVz { get; set; } = new Vector3d(0.0, 0.0, 1.0);

        public Point2d VanishingX { get; set; }
        public Point2d VanishingY { get; set; }
        public Point2d VanishingZ { get; set; }
        
        public Vector2d ScreenXDir { get; set; } = new Vector2d(1.0, 0.0);
        public Vector2d ScreenYDir { get; set; } = new Vector2d(0.0, 1.0);
        public Vector2d ScreenZDir { get; set; } = new Vector2d(0.0, -1.0);
        
        public Point2d HorizonA { get; set; }
        public Point2d HorizonB { get; set; }
        /// <summary>
        /// PrincipalPointNorm uses the same 0..1 image fractions as the guide points.
        /// PrincipalPointScreen has no default and stays at (0,0) until it is computed.
        /// </summary>
        public Point2d PrincipalPointNorm { get; set; } = new Point2d(0.5, 0.5);
        public Point2d PrincipalPointScreen { get; set; }
    }
}
