/*
 * Removes the vertical keystone of a photo taken with a tilted camera by resampling it as if the
 * camera were rotated level about its horizontal axis. RectifyImage checks the file and the pitch,
 * then rescales the solved focal length from viewport pixels to photo pixels. It maps every output
 * pixel back to a source position, samples it bilinearly through locked bitmap memory and writes a
 * PNG beside the source. It returns the new path, or null with the reason in statusMessage.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;

namespace RhinoPerspectiveMatch.Core
{
    public static class PhotoRectifier
    {
        /// <summary>
        /// focalLengthPx is taken to be measured against viewportImageWidth, and it is rescaled by
        /// the photo's pixel width below.
        /// </summary>
        public static string RectifyImage(string sourcePath, double pitchDeg, double focalLengthPx, double viewportImageWidth, out string statusMessage)
        {
            if (string.IsNullOrEmpty(sourcePath) || !File.Exists(sourcePath))
            {
                statusMessage = "Photo file not found.";
                return null;
            }

            // A tilt under 0.2° is treated as already level, and no file is written.
            if (Math.Abs(pitchDeg) < 0.2)
            {
                statusMessage = "Camera is already level with horizon (pitch ≈ 0°). No perspective de-shift needed.";
                return null;
            }

            try
            {
                using (var src = new Bitmap(sourcePath))
                {
                    int w = src.Width;
                    int h = src.Height;

                    // Normalize camera focal length from viewport pixels to full-res photo pixels
                    double viewToImg = viewportImageWidth > 10 ? w / viewportImageWidth : 1.0;
                    double fPx = focalLengthPx * viewToImg;
                    if (fPx < 50) fPx = Math.Max(w, h);

                    double p = pitchDeg * Math.PI / 180.0;
                    double sinP = Math.Sin(p);
                    double cosP = Math.Cos(p);

                    double cx = w * 0.5;
                    double cy = h * 0.5;
                    // vanY is the centre row shifted by fPx·tan(pitch); the row mapping subtracts
                    // the same term, so the centre row maps onto itself.
                    double vanY = cy + fPx * Math.Tan(p);

                    using var dest = new Bitmap(w, h, PixelFormat.Format32bppArgb);

                    // Lock bits for high-performance pixel processing
                    BitmapData srcData = src.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    BitmapData destData = dest.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);

                    try
                    {
                        unsafe
                        {
                            byte* srcPtr = (byte*)srcData.Scan0;
                            byte* destPtr = (byte*)destData.Scan0;
                            int srcStride = srcData.Stride;
                            int destStride = destData.Stride;

                            for (int yOut = 0; yOut < h; yOut++)
                            {
                                byte* destRow = destPtr + yOut * destStride;
                                double dyOut = yOut - cy;

                                // denom is the output ray's depth after rotation by the pitch, and
                                // it depends only on yOut, so the test runs once per row.
                                double denom = dyOut * sinP + fPx * cosP;
                                if (denom <= 1e-4)
                                {
                                    // Ray is at or behind horizon, mapping to the vanishing point divergence/background
                                    for (int xOut = 0; xOut < w; xOut++)
                                    {
                                        int pixelOffset = xOut * 4;
                                        destRow[pixelOffset + 0] = 0;
                                        destRow[pixelOffset + 1] = 0;
                                        destRow[pixelOffset + 2] = 0;
                                        destRow[pixelOffset + 3] = 0;
                                    }
                                    continue;
                                }

                                // Within a row the source y is fixed and x scales about the centre
                                // by kScale. Example: on the centre row at 10° pitch, kScale =
                                // 1/cos 10° ≈ 1.015 and yIn = cy, so that row samples about 1.5%
                                // farther out horizontally.
                                double kScale = fPx / denom;
                                double yIn = vanY - kScale * (-dyOut * cosP + fPx * sinP);

                                for (int xOut = 0; xOut < w; xOut++)
                                {
                                    double dxOut = xOut - cx;
                                    double xIn = cx + dxOut * kScale;

                                    int outOffset = xOut * 4;

                                    // Apply bilinear interpolation to get smooth and clean textures
                                    if (xIn >= 0 && xIn < w - 1 && yIn >= 0 && yIn < h - 1)
                                    {
                                        // The upper bounds are w-1 and h-1, so the right and lower
                                        // neighbours read below stay inside the source; samples
                                        // outside it become transparent black.
                                        int x0 = (int)xIn;
                                        int y0 = (int)yIn;
                                        double wx = xIn - x0;
                                        double wy = yIn - y0;

                                        double w00 = (1.0 - wx) * (1.0 - wy);
                                        double w10 = wx * (1.0 - wy);
                                        double w01 = (1.0 - wx) * wy;
                                        double w11 = wx * wy;

                                        byte* srcBase = srcPtr + y0 * srcStride + x0 * 4;
                                        byte* srcRight = srcBase + 4;
                                        byte* srcDown = srcBase + srcStride;
                                        byte* srcDownRight = srcDown + 4;

                                        // All four bytes are blended with weights that sum to 1,
                                        // so each result stays within 0..255 and the byte cast
                                        // only drops the fraction; channel order is irrelevant
                                        // because every channel is treated the same.
                                        destRow[outOffset + 0] = (byte)(srcBase[0] * w00 + srcRight[0] * w10 + srcDown[0] * w01 + srcDownRight[0] * w11);
                                        destRow[outOffset + 1] = (byte)(srcBase[1] * w00 + srcRight[1] * w10 + srcDown[1] * w01 + srcDownRight[1] * w11);
                                        destRow[outOffset + 2] = (byte)(srcBase[2] * w00 + srcRight[2] * w10 + srcDown[2] * w01 + srcDownRight[2] * w11);
                                        destRow[outOffset + 3] = (byte)(srcBase[3] * w00 + srcRight[3] * w10 + srcDown[3] * w01 + srcDownRight[3] * w11);
                                    }
                                    else
                                    {
                                        destRow[outOffset + 0] = 0;
                                        destRow[outOffset + 1] = 0;
                                        destRow[outOffset + 2] = 0;
                                        destRow[outOffset + 3] = 0;
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        src.UnlockBits(srcData);
                        dest.UnlockBits(destData);
                    }

                    // The output goes beside the source as its name plus _rectified.png, or to the
                    // temp folder when the path has no directory part.
                    string dir = Path.GetDirectoryName(sourcePath) ?? Path.GetTempPath();
                    string fileName = Path.GetFileNameWithoutExtension(sourcePath);
                    string outPath = Path.Combine(dir, fileName + "_rectified.png");

                    dest.Save(outPath, ImageFormat.Png);
                    statusMessage = "Photo rectified successfully! (" + Path.GetFileName(outPath) + ")";
                    return outPath;
                }
            }
            catch (Exception ex)
            {
                // Any failure while loading, sampling or saving is reported through statusMessage
                // with a null return instead of propagating.
                statusMessage = "Rectification failed: " + ex.Message;
                return null;
            }
        }
    }
}
