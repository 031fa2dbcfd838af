/*
 * Recovers a camera pose and focal length from guide lines drawn over a photo. Solve maps each
 * normalized guide endpoint into viewport pixels inside the image rectangle and intersects the X,
 * Y and, when present, Z line pairs into vanishing points. It derives the focal length from the
 * orthogonality of those directions about a chosen principal point, then builds a camera-axis
 * frame, Rhino forward and up vectors, pitch, yaw and roll, eye and target points and on-screen
 * axis directions. ProjectPointOntoHorizon and GetLevelHorizonYNorm repeat the same pixel mapping
 * and LineIntersection calls to place the principal point or the horizon height. When the X or Y
 * vanishing point cannot be found, Fallback fills default camera values instead.
 */
using System;
using System.Drawing;
using System.Text.Json;
using Rhino.Geometry;

namespace RhinoPerspectiveMatch.Core
{
    public static class PerspectiveSolver
    {
        /// <summary>
        /// IsValid is assigned true only when a focal length comes from the vanishing points; with
        /// an invalid configuration a 45° default focal length is used, but the frame, pose and
        /// screen axes are still computed from the rays.
        /// </summary>
        public static SolvedCameraParams Solve(PerspectiveMatchData data, double viewportWidth, double viewportHeight)
        {
            var res = new SolvedCameraParams();

            // Safety bounds
            double W = Math.Max(viewportWidth, 100);
            // Viewport sizes below 100 pixels are raised to 100, so the image rectangle and the
            // defaults derived from H never collapse to zero.
            double H = Math.Max(viewportHeight, 100);

            // Guide points are stored normalized to the image rectangle, and ToPx maps them to
            // viewport pixels: in a rectangle at (100, 0) of size 800×600, the point (0.5, 0.25)
            // becomes (500, 150).
            RectangleF imageRect = data.GetImageRect(W, H);

            // Helper to convert normalized coordinates to pixel coordinates
            Point2d ToPx(Point2d rel) => new Point2d(
                imageRect.X + rel.X * imageRect.Width,
                imageRect.Y + rel.Y * imageRect.Height
            );

            // Project lines to pixels
            Point2d x1a = ToPx(data.X1A);
            Point2d x1b = ToPx(data.X1B);
            Point2d x2a = ToPx(data.X2A);
            Point2d x2b = ToPx(data.X2B);

            Point2d y1a = ToPx(data.Y1A);
            Point2d y1b = ToPx(data.Y1B);
            Point2d y2a = ToPx(data.Y2A);
            Point2d y2b = ToPx(data.Y2B);

            Point2d z1a = ToPx(data.Z1A);
            Point2d z1b = ToPx(data.Z1B);
            Point2d z2a = ToPx(data.Z2A);
            Point2d z2b = ToPx(data.Z2B);

            // Compute intersections
            bool hasX = LineIntersection(x1a, x1b, x2a, x2b, out Point2d vx);
            bool hasY = LineIntersection(y1a, y1b, y2a, y2b, out Point2d vy);
            bool hasZ = LineIntersection(z1a, z1b, z2a, z2b, out Point2d vz);

            // Each guide pair is intersected as two infinite lines, so a vanishing point can lie
            // far outside the image; one is stored only when its pair is not near-parallel.
            if (hasX) res.VanishingX = vx;
            if (hasY) res.VanishingY = vy;
            if (hasZ) res.VanishingZ = vz;

            // Focal length and the camera frame both need the X and Y vanishing points, so either
            // one missing ends the solve; a missing Z point is handled per mode below.
            if (!hasX || !hasY)
            {
                res.StatusMessage = "Lines nearly parallel (adjust guides)";
                return Fallback(res, data);
            }

            // Principal Point Selection
            double cxNorm;
            double cyNorm;

            // With verticals fixed, in any mode except 3point, the principal point stays at the
            // horizontal centre and moves vertically onto the horizon line through vx and vy.
            // Example: vx = (100, 300), vy = (900, 340) and centre x = 500 give slope 0.05 and
            // horizon y = 300 + 0.05·400 = 320. When the two points are almost vertically aligned,
            // their mean height is used instead.
            if (data.FixVerticals && data.Mode != "3point")
            {
                cxNorm = 0.5;
                double targetX = imageRect.X + cxNorm * imageRect.Width;
                double denom = vy.X - vx.X;
                double horizonYpx;
                if (Math.Abs(denom) > 0.0001)
                {
                    horizonYpx = vx.Y + ((vy.Y - vx.Y) / denom) * (targetX - vx.X);
                }
                else
                {
                    horizonYpx = (vx.Y + vy.Y) * 0.5;
                }
                // The clamp to 0.01..0.99 keeps the principal point inside the image even when the
                // horizon lies off-frame.
                cyNorm = Math.Clamp((horizonYpx - imageRect.Y) / imageRect.Height, 0.01, 0.99);
            }
            else if (data.UseManualPrincipalPoint)
            {
                cxNorm = Math.Clamp(data.PrincipalPoint.X, 0.01, 0.99);
                cyNorm = Math.Clamp(data.PrincipalPoint.Y, 0.01, 0.99);
            }
            else
            {
                cxNorm = 0.5;
                cyNorm = 0.5;
            }

            double cx = imageRect.X + cxNorm * imageRect.Width;
            double cy = imageRect.Y + cyNorm * imageRect.Height;

            res.PrincipalPointScreen = new Point2d(cx, cy);
            res.PrincipalPointNorm = new Point2d(cxNorm, cyNorm);

            // Store horizon intersection for Level tool
            res.HorizonA = vx;
            // The raw vanishing points define the horizon line used later for leveling.
            res.HorizonB = vy;

            // Translate vanishing points to principal-point-centered coordinate frame
            double ax_x = vx.X - cx;
            // Image y grows downward, so it is negated to give an upward y axis centred on the
            // principal point; the camera then looks down -z.
            double ax_y = -(vx.Y - cy);

            double ay_x = vy.X - cx;
            double ay_y = -(vy.Y - cy);

            // For two orthogonal world directions, the vanishing points relative to the principal
            // point satisfy ax·ay + f² = 0, so f² = -w0, which needs the points on opposite sides
            // of the principal point. Example: ax = (-800, 0) and ay = (600, 0) give w0 = -480000
            // and f ≈ 693 pixels.
            double w0 = ax_x * ay_x + ax_y * ay_y;

            // 3-point perspective calculation
            if (data.Mode == "3point" && hasZ)
            {
                double azx = vz.X - cx;
                double azy = -(vz.Y - cy);

                double w1 = ay_x * azx + ay_y * azy;
                double w2 = azx * ax_x + azy * ax_y;

                // Each of the three pairs of vanishing points gives its own f² estimate; only
                // those with a dot product below -1 are kept, and they are averaged before the
                // square root.
                var candidate_f2 = new System.Collections.Generic.List<double>();
                if (w0 < -1.0) candidate_f2.Add(-w0);
                if (w1 < -1.0) candidate_f2.Add(-w1);
                if (w2 < -1.0) candidate_f2.Add(-w2);

                if (candidate_f2.Count > 0)
                {
                    double sumF2 = 0;
                    foreach (var val in candidate_f2) sumF2 += val;
                    res.FocalLengthPixels = Math.Sqrt(sumF2 / candidate_f2.Count);
                    res.StatusMessage = "● 3-point perspective solved";
                    res.IsValid = true;
                }
                else if (w0 < -1.0)
                {
                    res.FocalLengthPixels = Math.Sqrt(-w0);
                    res.StatusMessage = "● Lines converging properly";
                    res.IsValid = true;
                }
                else
                {
                    // tan(45π/360) is tan 22.5°, so this default is the focal length that gives a
                    // 45° vertical field of view over height H.
                    res.FocalLengthPixels = H / 2.0 / Math.Tan(45.0 * Math.PI / 360.0);
                    res.StatusMessage = "⚠ Invalid vanishing point configuration";
                }
            }
            else
            {
                if (w0 < -1.0)
                {
                    res.FocalLengthPixels = Math.Sqrt(-w0);
                    res.StatusMessage = "● Lines converging properly";
                    res.IsValid = true;
                }
                else
                {
                    res.StatusMessage = "⚠ Invalid vanishing point configuration";
                    res.FocalLengthPixels = H / 2.0 / Math.Tan(45.0 * Math.PI / 360.0);
                }
            }

            // The clamp keeps f positive and finite for the angle and ray math below.
            res.FocalLengthPixels = Math.Clamp(res.FocalLengthPixels, 50.0, 100000.0);
            double f = res.FocalLengthPixels;

            // The field of view is measured over the viewport height H and converted to a 35 mm
            // equivalent with a 24 mm frame height: 45° gives 24 / (2·tan 22.5°) ≈ 29 mm.
            double fov = 2.0 * Math.Atan(H / 2.0 / f) * 180.0 / Math.PI;
            fov = Math.Clamp(fov, 5.0, 140.0);
            res.FovDeg = fov;
            res.FocalLength35mm = 24.0 / (2.0 * Math.Tan(fov * Math.PI / 180.0 / 2.0));

            // This is the half-angle across the shorter viewport side, clamped to roughly
            // 2.9°–83°.
            double angleRad = Math.Atan(Math.Min(W, H) / 2.0 / f);
            res.CameraAngleRad = Math.Clamp(angleRad, 0.05, 1.45);

            // Back-project to raw 3D rays
            var rayX = new double[] { ax_x, ax_y, -f };
            // Each vanishing point is back-projected to a unit direction (x, y, -f) in camera
            // space; these are the world X and Y axes as the camera sees them.
            double rxLen = Math.Sqrt(rayX[0] * rayX[0] + rayX[1] * rayX[1] + rayX[2] * rayX[2]);
            rayX = new double[] { rayX[0] / rxLen, rayX[1] / rxLen, rayX[2] / rxLen };

            var rayY = new double[] { ay_x, ay_y, -f };
            double ryLen = Math.Sqrt(rayY[0] * rayY[0] + rayY[1] * rayY[1] + rayY[2] * rayY[2]);
            rayY = new double[] { rayY[0] / ryLen, rayY[1] / ryLen, rayY[2] / ryLen };

            // These flags reassign which guide pair is world X or Y, or flip its direction, before
            // the frame is built.
            if (data.SwapXY)
            {
                var tmp = rayY;
                rayY = rayX;
                rayX = tmp;
            }
            if (data.InvertX) rayX = new double[] { -rayX[0], -rayX[1], -rayX[2] };
            if (data.InvertY) rayY = new double[] { -rayY[0], -rayY[1], -rayY[2] };

            double[] cam_vx, cam_vy, cam_vz;

            if (data.Mode == "3point")
            {
                double[] rayZ;
                if (hasZ)
                {
                    double az_x = vz.X - cx;
                    double az_y = -(vz.Y - cy);
                    rayZ = new double[] { az_x, az_y, -f };
                }
                else
                {
                    // Without a Z vanishing point the vertical guides count as parallel in the
                    // image, so their averaged screen direction with zero depth is used, putting
                    // world Z in the image plane.
                    double zr_x = (z1b.X - z1a.X + (z2b.X - z2a.X)) * 0.5;
                    double zr_y = (z1b.Y - z1a.Y + (z2b.Y - z2a.Y)) * 0.5;
                    rayZ = new double[] { zr_x, -zr_y, 0.0 };
                }

                double zr_len = Math.Sqrt(rayZ[0] * rayZ[0] + rayZ[1] * rayZ[1] + rayZ[2] * rayZ[2]);
                // A zero-length Z ray falls back to straight up in camera space.
                if (zr_len > 1e-6)
                    rayZ = new double[] { rayZ[0] / zr_len, rayZ[1] / zr_len, rayZ[2] / zr_len };
                else
                    rayZ = new double[] { 0.0, 1.0, 0.0 };

                // The Z ray is flipped to point up the image, so world Z is up unless InvertZ
                // reverses it.
                if (rayZ[1] < 0.0)
                    rayZ = new double[] { -rayZ[0], -rayZ[1], -rayZ[2] };

                if (data.InvertZ)
                    rayZ = new double[] { -rayZ[0], -rayZ[1], -rayZ[2] };

                // If X × Y points away from Z, the triple is left-handed; swapping X and Y
                // reverses the cross product so the frame is right-handed before
                // orthonormalization.
                double cx0 = rayX[1] * rayY[2] - rayX[2] * rayY[1];
                double cy0 = rayX[2] * rayY[0] - rayX[0] * rayY[2];
                double cz0 = rayX[0] * rayY[1] - rayX[1] * rayY[0];
                double dot0 = cx0 * rayZ[0] + cy0 * rayZ[1] + cz0 * rayZ[2];
                if (dot0 < 0.0)
                {
                    var tmp = rayY;
                    rayY = rayX;
                    rayX = tmp;
                }

                // The rays become matrix columns; NearestRotationMatrix replaces them with the
                // closest orthonormal set, whose columns are the world axes in camera coordinates.
                double[][] initial = new double[][] {
                    new double[] { rayX[0], rayY[0], rayZ[0] },
                    new double[] { rayX[1], rayY[1], rayZ[1] },
                    new double[] { rayX[2], rayY[2], rayZ[2] }
                };

                double[][] R = NearestRotationMatrix(initial);

                cam_vx = new double[] { R[0][0], R[1][0], R[2][0] };
                cam_vy = new double[] { R[0][1], R[1][1], R[2][1] };
                cam_vz = new double[] { R[0][2], R[1][2], R[2][2] };
            }
            else
            {
                // 2-point orthographic horizon alignment
                if (rayX[2] * rayY[0] - rayX[0] * rayY[2] < 0.0)
                {
                    // The test is the y component of rayX × rayY; swapping when it is negative
                    // makes the Z axis derived below point up rather than down.
                    cam_vx = rayY;
                    cam_vy = rayX;
                }
                else
                {
                    cam_vx = rayX;
                    cam_vy = rayY;
                }

                // Gram-Schmidt removes Y's component along X, so the axes are exactly
                // perpendicular even when the vanishing points did not give a true right angle.
                double dotXY = cam_vx[0] * cam_vy[0] + cam_vx[1] * cam_vy[1] + cam_vx[2] * cam_vy[2];
                cam_vy = new double[] {
                    cam_vy[0] - dotXY * cam_vx[0],
                    cam_vy[1] - dotXY * cam_vx[1],
                    cam_vy[2] - dotXY * cam_vx[2]
                };

                double vyLen = Math.Sqrt(cam_vy[0] * cam_vy[0] + cam_vy[1] * cam_vy[1] + cam_vy[2] * cam_vy[2]);
                if (vyLen > 1e-6)
                    cam_vy = new double[] { cam_vy[0] / vyLen, cam_vy[1] / vyLen, cam_vy[2] / vyLen };

                // Z = X × Y completes a right-handed orthonormal frame.
                cam_vz = new double[] {
                    cam_vx[1] * cam_vy[2] - cam_vx[2] * cam_vy[1],
                    cam_vx[2] * cam_vy[0] - cam_vx[0] * cam_vy[2],
                    cam_vx[0] * cam_vy[1] - cam_vx[1] * cam_vy[0]
                };

                double rlen = Math.Sqrt(cam_vz[0] * cam_vz[0] + cam_vz[1] * cam_vz[1] + cam_vz[2] * cam_vz[2]);
                if (rlen > 1e-6)
                    cam_vz = new double[] { cam_vz[0] / rlen, cam_vz[1] / rlen, cam_vz[2] / rlen };

                if (cam_vz[1] < 0)
                    cam_vz = new double[] { -cam_vz[0], -cam_vz[1], -cam_vz[2] };

                // InvertZ is applied after the upward normalization, so enabling it makes Z point
                // down the image.
                if (data.InvertZ)
                    cam_vz = new double[] { -cam_vz[0], -cam_vz[1], -cam_vz[2] };
            }

            // These are the world X, Y and Z axes in camera coordinates (x right, y up, -z
            // forward).
            res.CamVx = new Vector3d(cam_vx[0], cam_vx[1], cam_vx[2]);
            res.CamVy = new Vector3d(cam_vy[0], cam_vy[1], cam_vy[2]);
            res.CamVz = new Vector3d(cam_vz[0], cam_vz[1], cam_vz[2]);

            // Convert camera axes to Rhino forward vector (-z coords) and up vector (+y coords)
            var fwd = new Vector3d(-cam_vx[2], -cam_vy[2], -cam_vz[2]);
            // Because the axes are orthonormal, the third components of the three axes, negated,
            // give the camera's -z direction in world coordinates. A zero-length result falls back
            // to looking along world +Y.
            if (!fwd.Unitize()) fwd = new Vector3d(0, 1, 0);
            res.ForwardVector = fwd;

            var upV = new Vector3d(cam_vx[1], cam_vy[1], cam_vz[1]);
            if (!upV.Unitize()) upV = Vector3d.ZAxis;
            res.UpVector = upV;

            // Pitch is the elevation of the forward vector, and yaw is measured from the negative
            // X axis: forward (0, 1, 0) gives pitch 0° and yaw atan2(-1, 0) = -90°.
            double pitch = Math.Asin(Math.Clamp(fwd.Z, -1.0, 1.0));
            double yaw = Math.Atan2(-fwd.Y, -fwd.X);
            res.PitchDeg = pitch * 180.0 / Math.PI;
            res.YawDeg = yaw * 180.0 / Math.PI;

            // Calculate Roll
            var levelUpVec = Vector3d.ZAxis - fwd * (Vector3d.ZAxis * fwd);
            // Roll is the signed angle around forward from world Z, made perpendicular to forward,
            // to the actual up vector. When the camera looks straight up or down this level
            // reference vanishes, and roll is reported as 0.
            if (levelUpVec.Unitize())
            {
                var crossVec = Vector3d.CrossProduct(fwd, levelUpVec);
                double cosTheta = Math.Clamp(levelUpVec * upV, -1.0, 1.0);
                double sinTheta = crossVec * upV;
                double rollRad = Math.Atan2(sinTheta, cosTheta);
                res.RollDeg = rollRad * 180.0 / Math.PI;
            }
            else
            {
                res.RollDeg = 0.0;
            }

            // Compute Eye and Target points
            var originPt = ToPx(data.Origin);
            // The chosen origin point is back-projected to a unit ray, and its dot products with
            // the camera axes give that ray's direction in world coordinates.
            double ox = originPt.X - cx;
            double oy = -(originPt.Y - cy);
            var rayOrig = new double[] { ox, oy, -f };
            double roLen = Math.Sqrt(rayOrig[0] * rayOrig[0] + rayOrig[1] * rayOrig[1] + rayOrig[2] * rayOrig[2]);
            rayOrig[0] /= roLen; rayOrig[1] /= roLen; rayOrig[2] /= roLen;

            double proj_x = cam_vx[0] * rayOrig[0] + cam_vx[1] * rayOrig[1] + cam_vx[2] * rayOrig[2];
            double proj_y = cam_vy[0] * rayOrig[0] + cam_vy[1] * rayOrig[1] + cam_vy[2] * rayOrig[2];
            double proj_z = cam_vz[0] * rayOrig[0] + cam_vz[1] * rayOrig[1] + cam_vz[2] * rayOrig[2];

            // The eye sits dist, at least 0.5, back along that ray, so the world origin appears
            // exactly at the chosen image point; the target lies dist along forward.
            double dist = Math.Max(0.5, data.Distance);
            res.EyePoint = new Point3d(
                -dist * proj_x,
                -dist * proj_y,
                -dist * proj_z
            );
            res.TargetPoint = res.EyePoint + fwd * dist;

            // Receding Screen Axes
            double sz = -dist * (f / roLen);
            // (sx, sy, sz) is the world origin's position in camera space. Each screen direction
            // below is the derivative of the perspective projection along one world axis at that
            // point; its first term is positive to the right and its second is positive down the
            // image.
            double sx = dist * (ox / roLen);
            double sy = dist * (oy / roLen);

            // Screen X
            double sxR = sx * cam_vx[2] - sz * cam_vx[0];
            double syU = cam_vx[1] * sz - sy * cam_vx[2];
            double sl = Math.Sqrt(sxR * sxR + syU * syU);
            // A near-zero length means the axis points straight at the camera, so a default
            // direction is used.
            res.ScreenXDir = sl > 1e-6 ? new Vector2d(sxR / sl, syU / sl) : new Vector2d(1, 0);

            // Screen Y
            double syR = sx * cam_vy[2] - sz * cam_vy[0];
            double syU2 = cam_vy[1] * sz - sy * cam_vy[2];
            double sl2 = Math.Sqrt(syR * syR + syU2 * syU2);
            res.ScreenYDir = sl2 > 1e-6 ? new Vector2d(syR / sl2, syU2 / sl2) : new Vector2d(0, 1);

            // Screen Z
            double szR = sx * cam_vz[2] - sz * cam_vz[0];
            double szU = cam_vz[1] * sz - sy * cam_vz[2];
            double szL = Math.Sqrt(szR * szR + szU * szU);
            if (szL > 1e-6)
            {
                szR /= szL;
                szU /= szL;
                // Unless InvertZ is set, the screen Z direction is forced to point up the image,
                // matching the (0, -1) default.
                if (!data.InvertZ && szU > 0)
                {
                    szR = -szR;
                    szU = -szU;
                }
                res.ScreenZDir = new Vector2d(szR, szU);
            }
            else
            {
                res.ScreenZDir = new Vector2d(0, -1);
            }

            // Set VanishingZ for visual representation
            if (Math.Abs(cam_vz[2]) > 1e-5)
            {
                // The guide-based Z point is replaced by the projection of the solved Z axis, so
                // it agrees with the orthonormal frame; image y uses +f·y/z because image rows run
                // down.
                double vzx = cx - f * (cam_vz[0] / cam_vz[2]);
                double vzy = cy + f * (cam_vz[1] / cam_vz[2]);
                res.VanishingZ = new Point2d(vzx, vzy);
            }
            else
            {
                // A Z axis parallel to the image plane has its vanishing point at infinity, so the
                // origin is stored instead.
                res.VanishingZ = Point2d.Origin;
            }

            return res;
        }

        /// <summary>
        /// Inverts a 3×3 matrix as adjugate over determinant, and returns null when the determinant
        /// is within 1e-12 of zero.
        /// </summary>
        private static double[][] Mat3Inv(double[][] m)
        {
            double det = m[0][0] * (m[1][1] * m[2][2] - m[1][2] * m[2][1])
                       - m[0][1] * (m[1][0] * m[2][2] - m[1][2] * m[2][0])
                       + m[0][2] * (m[1][0] * m[2][1] - m[1][1] * m[2][0]);
            if (Math.Abs(det) < 1e-12) return null;

            double invDet = 1.0 / det;
            return new double[][] {
                new double[] { (m[1][1] * m[2][2] - m[1][2] * m[2][1]) * invDet, (m[0][2] * m[2][1] - m[0][1] * m[2][2]) * invDet, (m[0][1] * m[1][2] - m[0][2] * m[1][1]) * invDet },
                new double[] { (m[1][2] * m[2][0] - m[1][0] * m[2][2]) * invDet, (m[0][0] * m[2][2] - m[0][2] * m[2][0]) * invDet, (m[0][2] * m[1][0] - m[0][0] * m[1][2]) * invDet },
                new double[] { (m[1][0] * m[2][1] - m[1][1] * m[2][0]) * invDet, (m[0][1] * m[2][0] - m[0][0] * m[2][1]) * invDet, (m[0][0] * m[1][1] - m[0][1] * m[1][0]) * invDet }
            };
        }

        /// <summary>
        /// Finds the orthogonal matrix nearest to m with the polar-decomposition iteration X ← (X +
        /// X⁻ᵀ)/2, where invX[j][i] reads the inverse transposed. It stops after 10 rounds, once no
        /// entry moves by 1e-7, or early when X turns singular, and keeps the last iterate.
        /// </summary>
        private static double[][] NearestRotationMatrix(double[][] m)
        {
            var x = new double[][] {
                new double[] { m[0][0], m[0][1], m[0][2] },
                new double[] { m[1][0], m[1][1], m[1][2] },
                new double[] { m[2][0], m[2][1], m[2][2] }
            };

            for (int iter = 0; iter < 10; ++iter)
            {
                var invX = Mat3Inv(x);
                if (invX == null) break;

                var nx = new double[][] {
                    new double[3], new double[3], new double[3]
                };

                double delta = 0.0;
                for (int i = 0; i < 3; ++i)
                {
                    for (int j = 0; j < 3; ++j)
                    {
                        double v = 0.5 * (x[i][j] + invX[j][i]);
                        delta = Math.Max(delta, Math.Abs(v - x[i][j]));
                        nx[i][j] = v;
                    }
                }
                x = nx;

                if (delta < 1e-7) break;
            }

            // Ensure determinant is positive (proper right-handed rotation)
            double det = x[0][0] * (x[1][1] * x[2][2] - x[1][2] * x[2][1])
                       - x[0][1] * (x[1][0] * x[2][2] - x[1][2] * x[2][0])
                       + x[0][2] * (x[1][0] * x[2][1] - x[1][1] * x[2][0]);
            // An orthogonal result with determinant -1 is a reflection; negating the third column
            // makes it a rotation by reversing that axis.
            if (det < 0.0)
            {
                for (int i = 0; i < 3; ++i)
                    x[i][2] = -x[i][2];
            }

            return x;
        }

        /// <summary>
        /// Fills defaults for an unsolvable setup: a 45° field of view and a level camera at (0,
        /// -Distance, 2) looking along +Y at the origin. The status message and any vanishing
        /// points already stored are kept as the caller left them.
        /// </summary>
        private static SolvedCameraParams Fallback(SolvedCameraParams res, PerspectiveMatchData data)
        {
            res.IsValid = false;
            res.FocalLength35mm = 24.0 / (2.0 * Math.Tan(45.0 * Math.PI / 360.0));
            res.FovDeg = 45.0;
            res.FocalLengthPixels = 1000.0;
            res.CameraAngleRad = 0.5;
            res.PitchDeg = 0;
            res.YawDeg = 0;
            res.RollDeg = 0;

            res.EyePoint = new Point3d(0, -data.Distance, 2.0);
            res.TargetPoint = Point3d.Origin;
            res.ForwardVector = new Vector3d(0, 1, 0);
            res.UpVector = Vector3d.ZAxis;
            return res;
        }

        /// <summary>
        /// Intersects the infinite lines through p1–p2 and p3–p4 using their implicit forms. It
        /// returns false, leaving the origin, when the lines are parallel or a pair's two points
        /// coincide. Example: (0,0)–(2,2) and (0,2)–(2,0) give denom -8 and the point (1, 1).
        /// </summary>
        public static bool LineIntersection(Point2d p1, Point2d p2, Point2d p3, Point2d p4, out Point2d intersection)
        {
            intersection = Point2d.Origin;

            double x1 = p1.X, y1 = p1.Y;
            double x2 = p2.X, y2 = p2.Y;
            double x3 = p3.X, y3 = p3.Y;
            double x4 = p4.X, y4 = p4.Y;

            double dy12 = y1 - y2;
            double dx12 = x2 - x1;
            double cross12 = x1 * y2 - y1 * x2;

            double dy34 = y3 - y4;
            double dx34 = x4 - x3;
            double cross34 = x3 * y4 - y3 * x4;

            double denom = dy12 * dx34 - dy34 * dx12;
            if (Math.Abs(denom) < 1e-6) return false;

            intersection = new Point2d(
                (dx12 * cross34 - dx34 * cross12) / denom,
                (cross12 * dy34 - cross34 * dy12) / denom
            );
            return true;
        }

        /// <summary>
        /// Drops a perpendicular from the stored principal point onto the line through the X and Y
        /// vanishing points, and returns its foot normalized and clamped to 0.01..0.99. It returns
        /// the image centre when either point is missing or the two coincide.
        /// </summary>
        public static Point2d ProjectPointOntoHorizon(PerspectiveMatchData data, double viewportWidth, double viewportHeight)
        {
            double W = Math.Max(viewportWidth, 100);
            double H = Math.Max(viewportHeight, 100);
            RectangleF imageRect = data.GetImageRect(W, H);

            Point2d ToPx(Point2d rel) => new Point2d(
                imageRect.X + rel.X * imageRect.Width,
                imageRect.Y + rel.Y * imageRect.Height
            );

            Point2d x1a = ToPx(data.X1A);
            Point2d x1b = ToPx(data.X1B);
            Point2d x2a = ToPx(data.X2A);
            Point2d x2b = ToPx(data.X2B);

            Point2d y1a = ToPx(data.Y1A);
            Point2d y1b = ToPx(data.Y1B);
            Point2d y2a = ToPx(data.Y2A);
            Point2d y2b = ToPx(data.Y2B);

            if (!LineIntersection(x1a, x1b, x2a, x2b, out Point2d vx) ||
                !LineIntersection(y1a, y1b, y2a, y2b, out Point2d vy))
            {
                return new Point2d(0.5, 0.5);
            }

            double dx = vy.X - vx.X;
            double dy = vy.Y - vx.Y;
            double lenSq = dx * dx + dy * dy;
            if (lenSq < 1e-6)
            {
                return new Point2d(0.5, 0.5);
            }

            double cx = imageRect.X + data.PrincipalPoint.X * imageRect.Width;
            double cy = imageRect.Y + data.PrincipalPoint.Y * imageRect.Height;

            // t locates the foot of the perpendicular along vx→vy and is not limited to 0..1, so
            // the result can lie beyond either vanishing point.
            double t = ((cx - vx.X) * dx + (cy - vx.Y) * dy) / lenSq;
            double projX = vx.X + t * dx;
            double projY = vx.Y + t * dy;

            double normX = Math.Clamp((projX - imageRect.X) / imageRect.Width, 0.01, 0.99);
            double normY = Math.Clamp((projY - imageRect.Y) / imageRect.Height, 0.01, 0.99);

            return new Point2d(normX, normY);
        }

        /// <summary>
        /// Returns the normalized horizon height at normalized x normX, built like Solve's
        /// fixed-verticals branch. With one vanishing point the horizon is taken as level through
        /// it, and with none it defaults to mid-height.
        /// </summary>
        public static double GetLevelHorizonYNorm(PerspectiveMatchData data, double viewportWidth, double viewportHeight, double normX)
        {
            double W = Math.Max(viewportWidth, 100);
            double H = Math.Max(viewportHeight, 100);
            RectangleF imageRect = data.GetImageRect(W, H);

            Point2d ToPx(Point2d rel) => new Point2d(
                imageRect.X + rel.X * imageRect.Width,
                imageRect.Y + rel.Y * imageRect.Height
            );

            Point2d x1a = ToPx(data.X1A);
            Point2d x1b = ToPx(data.X1B);
            Point2d x2a = ToPx(data.X2A);
            Point2d x2b = ToPx(data.X2B);

            Point2d y1a = ToPx(data.Y1A);
            Point2d y1b = ToPx(data.Y1B);
            Point2d y2a = ToPx(data.Y2A);
            Point2d y2b = ToPx(data.Y2B);

            bool hasX = LineIntersection(x1a, x1b, x2a, x2b, out Point2d vx);
            bool hasY = LineIntersection(y1a, y1b, y2a, y2b, out Point2d vy);

            if (!hasX && !hasY) return 0.5;
            if (hasX && !hasY) return Math.Clamp((vx.Y - imageRect.Y) / imageRect.Height, 0.01, 0.99);
            if (!hasX && hasY) return Math.Clamp((vy.Y - imageRect.Y) / imageRect.Height, 0.01, 0.99);

            double targetX = imageRect.X + normX * imageRect.Width;
            double denom = vy.X - vx.X;

            double horizonYpx;
            if (Math.Abs(denom) > 0.0001)
            {
                horizonYpx = vx.Y + ((vy.Y - vx.Y) / denom) * (targetX - vx.X);
            }
            else
            {
                horizonYpx = (vx.Y + vy.Y) * 0.5;
            }

            return Math.Clamp((horizonYpx - imageRect.Y) / imageRect.Height, 0.01, 0.99);
        }
    }
}
