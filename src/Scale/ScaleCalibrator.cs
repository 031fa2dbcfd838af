/*
 * Rescales the whole Rhino model so that a picked reference curve or edge measures a length the
 * user types in, then multiplies the camera distance in the shared PerspectiveMatchData by the
 * same factor. The ratio of target length to current length becomes a uniform scale about the
 * world origin. The object transforms, the distance update, the onAligned callback and the redraw
 * all run inside one undo record. The callback runs after Distance has changed, so whatever it
 * refreshes sees the new value.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using RhinoPerspectiveMatch.Core;
using System;

namespace RhinoPerspectiveMatch.Scale
{
    public static class ScaleCalibrator
    {
        /// <summary>
        /// Returns false on a null document, a cancelled prompt, a missing or near-zero-length
        /// curve, a target length at or below 1e-6, or an exception while scaling. Returns true
        /// both after scaling and when the factor is effectively 1.
        /// </summary>
        public static bool Calibrate(RhinoDoc doc, PerspectiveMatchData data, Action onAligned)
        {
            if (doc == null) return false;

            using (var go = new GetObject())
            {
                go.SetCommandPrompt("Select a reference curve or edge in Rhino to calibrate real-world scale");
                go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
                go.SubObjectSelect = true; // Allow picking edges of breps/meshes
                // Objects selected before the command starts are not used, so the user always
                // picks the reference interactively.
                go.EnablePreSelect(false, true);
                go.Get();

                if (go.CommandResult() != Result.Success)
                    return false;

                var objRef = go.Object(0);
                var curve = objRef.Curve();
                if (curve == null)
                {
                    RhinoApp.WriteLine("Could not get valid curve geometry.");
                    return false;
                }

                // Lengths under 1e-6 are rejected because dividing by them would give an unbounded
                // factor.
                double currentLen = curve.GetLength();
                if (currentLen < 1e-6)
                {
                    RhinoApp.WriteLine("Selected curve has zero length.");
                    return false;
                }

                // The prompt's default is the current length, so accepting it gives a factor of 1,
                // which ends in the no-change branch below.
                double targetLen = currentLen;
                if (RhinoGet.GetNumber($"Current length is {currentLen:F3} {doc.ModelUnitSystem}. Enter target real-world length:", false, ref targetLen) != Result.Success || targetLen <= 1e-6)
                {
                    return false;
                }

                // Example: a 2.5-unit edge with a target of 10 gives a factor of 4, so every
                // object and the camera distance grow fourfold about the origin.
                double factor = targetLen / currentLen;
                // Factors within 1e-6 of 1 count as success without opening an undo record or
                // touching data.
                if (Math.Abs(factor - 1.0) < 1e-6)
                {
                    RhinoApp.WriteLine("Scale factor is 1.0; no changes made.");
                    return true;
                }

                // Closing the record in finally means it is ended even when a transform throws.
                uint undoSn = doc.BeginUndoRecord("Calibrate Perspective Scale");
                try
                {
                    // Scale entire document objects
                    var xform = Transform.Scale(Point3d.Origin, factor);
                    // The enumerator settings include hidden and locked objects, so they are
                    // scaled along with the rest of the scene.
                    foreach (var rhinoObj in doc.Objects.FindByFilter(new Rhino.DocObjects.ObjectEnumeratorSettings { HiddenObjects = true, LockedObjects = true }))
                    {
                        doc.Objects.Transform(rhinoObj, xform, true);
                    }

                    // Scale camera distance
                    data.Distance *= factor;

                    // Redraw and update photo plane
                    onAligned.Invoke();
                    doc.Views.Redraw();

                    RhinoApp.WriteLine($"[Photo Match] Scene scaled by {factor:F3}x. Camera distance set to {data.Distance:F2} {doc.ModelUnitSystem}.");
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("Scale calibration error: " + ex.Message);
                    // The finally block still closes the undo record before this false is
                    // returned; objects already transformed before the exception are not reverted
                    // here.
                    return false;
                }
                finally
                {
                    doc.EndUndoRecord(undoSn);
                }
                return true;
            }
        }
    }
}
