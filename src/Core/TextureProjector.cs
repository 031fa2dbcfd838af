/*
 * Projects a matched reference photo onto selected Rhino objects as textures, as seen through the
 * current viewport camera. ProjectTexturesOntoSelection checks its inputs, loads the photo once
 * and groups the picks by object. Inside one undo record it hands each brep's faces to
 * ProcessBrepFaces. That method culls faces turned away from the camera and frames each remaining
 * face in a camera-aligned plane rectangle. It maps the rectangle's corners to photo pixels with
 * WorldToPhoto and unwarps that quad into a PNG through RectifyQuad. Each face then either gets a
 * material channel on the object's base material or is extracted into a new object, while meshes
 * get per-vertex UVs that point straight into the photo.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using System.Linq;

namespace RhinoPerspectiveMatch.Core;

public static class TextureProjector
{
    /// <summary>
    /// Returned to the caller: Success is true only when at least one face was projected, and
    /// GeneratedTextures collects the path of every PNG written, across all objects.
    /// </summary>
    public sealed class ProjectionResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public int FacesProjected { get; set; }
        public int ObjectsModified { get; set; }
        public List<string> GeneratedTextures { get; } = new();
    }

    /// <summary>
    /// Bad input gives a result with Success false and a message rather than an exception.
    /// autoSwitchToRendered puts the viewport into the Rendered display mode afterwards, and
    /// extractSurfaces moves each textured face into its own object instead of texturing it in
    /// place.
    /// </summary>
    public static ProjectionResult ProjectTexturesOntoSelection(
        RhinoDoc doc,
        RhinoViewport vp,
        PerspectiveMatchData data,
        IEnumerable<ObjRef> objRefs,
        bool autoSwitchToRendered = true,
        bool extractSurfaces = false)
    {
        var result = new ProjectionResult();
        if (doc == null || vp == null || data == null)
        {
            result.Message = "Invalid document, viewport, or calibration state.";
            return result;
        }

        if (string.IsNullOrEmpty(data.ImagePath) || !File.Exists(data.ImagePath))
        {
            result.Message = "Photograph file not found. Please load a reference photo first.";
            return result;
        }

        // Materialised once so the enumerable is not read twice, first for the count and then for
        // the grouping.
        var refs = objRefs != null ? objRefs.ToList() : null;
        if (refs == null || refs.Count == 0)
        {
            result.Message = "No objects or faces selected for texture projection.";
            return result;
        }

        int viewW = vp.Bounds.Width;
        int viewH = vp.Bounds.Height;
        // A viewport under 20 client pixels in either direction is rejected before any file or
        // document work starts.
        if (viewW < 20 || viewH < 20)
        {
            result.Message = "Viewport is too small for projection.";
            return result;
        }

        Bitmap? srcBmp = null;
        try
        {
            // FileShare.ReadWrite lets the photo be read while another program holds it open.
            using (var fs = new FileStream(data.ImagePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var tempImg = new Bitmap(fs))
            {
                // Drawing into a fresh 32-bit ARGB bitmap detaches the pixels from the stream,
                // which closes when the using blocks end, and gives the four-bytes-per-pixel
                // layout that RectifyQuad reads.
                srcBmp = new Bitmap(tempImg.Width, tempImg.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (var g = System.Drawing.Graphics.FromImage(srcBmp))
                {
                    g.DrawImage(tempImg, 0, 0, tempImg.Width, tempImg.Height);
                }
            }
        }
        catch (Exception ex)
        {
            result.Message = $"Failed to open photo: {ex.Message}";
            return result;
        }

        // Disposes the loaded photo when the method returns, by whichever path it leaves.
        using var _ = srcBmp;
        int imgW = srcBmp.Width;
        int imgH = srcBmp.Height;

        // Where the photo sits in viewport client pixels; WorldToPhoto uses it to turn screen
        // positions into photo pixels, so every face and vertex is mapped with this one rectangle.
        var imgRect = data.GetImageRect(viewW, viewH, 24);

        // PNGs go in a PhotoMatch_Textures folder beside the saved model, or beside the photo for
        // an unsaved model; if that folder cannot be created, the system temp folder is used.
        string docDir = !string.IsNullOrEmpty(doc.Path) ? Path.GetDirectoryName(doc.Path)! : string.Empty;
        string outDir = Path.Combine(!string.IsNullOrEmpty(docDir) ? docDir : Path.GetDirectoryName(data.ImagePath)!, "PhotoMatch_Textures");
        try
        {
            Directory.CreateDirectory(outDir);
        }
        catch
        {
            outDir = Path.Combine(Path.GetTempPath(), "PhotoMatch_Textures");
            Directory.CreateDirectory(outDir);
        }

        // Every document change below falls inside this undo record; the finally block closes it
        // and redraws even if an exception escapes.
        uint undoRecord = doc.BeginUndoRecord("Photo Match: Project Textures");
        int facesProjected = 0;
        var modifiedObjects = new HashSet<Guid>();

        try
        {
            // Camera frame shared by every face: right is direction cross up, so a camera looking
            // along +Y with +Z up gives +X as right. The axis fallbacks cover zero-length vectors.
            var camDir = vp.CameraDirection;
            var camUp = vp.CameraUp;
            if (!camUp.Unitize()) camUp = Vector3d.ZAxis;
            var camRight = Vector3d.CrossProduct(camDir, camUp);
            if (!camRight.Unitize()) camRight = Vector3d.XAxis;

            // Grouping by object means several face picks on one object are handled together and
            // the object is replaced once.
            var grouped = refs.GroupBy(r => r.ObjectId);
            foreach (var group in grouped)
            {
                var rhObj = doc.Objects.FindId(group.Key);
                if (rhObj == null) continue;

                var geom = rhObj.Geometry;
                // Extrusions are converted to a brep; objects that are neither brep, extrusion nor
                // mesh are passed over without being counted.
                Brep? brep = geom as Brep;
                if (brep == null)
                {
                    if (geom is Extrusion ext)
                    {
                        brep = ext.ToBrep();
                    }
                }

                if (brep != null)
                {
                    // All edits go to a duplicate, which reaches the document only if at least one
                    // face was projected.
                    var brepCopy = brep.DuplicateBrep();
                    bool hasExplicitFaceSelected = false;
                    var selectedFaceIndices = new HashSet<int>();

                    foreach (var oRef in group)
                    {
                        var compIndex = oRef.GeometryComponentIndex;
                        if (compIndex.ComponentIndexType == ComponentIndexType.BrepFace)
                        {
                            selectedFaceIndices.Add(compIndex.Index);
                            hasExplicitFaceSelected = true;
                        }
                    }

                    // Explicit face picks limit the work to those faces, while a whole-object pick
                    // uses every face. The flag also changes culling in ProcessBrepFaces: explicit
                    // faces that are turned away get their normal flipped instead of being
                    // skipped.
                    if (!hasExplicitFaceSelected || selectedFaceIndices.Count == 0)
                    {
                        selectedFaceIndices.Clear();
                        for (int i = 0; i < brepCopy.Faces.Count; i++)
                        {
                            selectedFaceIndices.Add(i);
                        }
                        hasExplicitFaceSelected = false;
                    }

                    // Per-face materials are attached as channels of this base material, so an
                    // object whose material index is out of range first gets a new one named
                    // PhotoMatch_Model.
                    int baseMatIdx = rhObj.Attributes.MaterialIndex;
                    if (baseMatIdx < 0 || baseMatIdx >= doc.Materials.Count)
                    {
                        baseMatIdx = doc.Materials.Add();
                        var newMat = doc.Materials[baseMatIdx];
                        newMat.Name = "PhotoMatch_Model";
                        newMat.CommitChanges();

                        rhObj.Attributes.MaterialIndex = baseMatIdx;
                        rhObj.Attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                        doc.Objects.ModifyAttributes(rhObj, rhObj.Attributes, false);
                    }

                    var faceMappings = new List<FaceMappingInfo>();
                    // Channel ids start at 1 for each object and are passed by reference, so the
                    // inverted-normals pass carries on numbering after the first pass.
                    int nextChannelId = 1;

                    // Extraction removes faces from brepCopy, and an empty brep leads to the
                    // object being deleted below. Faces are therefore handled from the highest
                    // index down, so the lower indices not yet visited stay valid; extracting face
                    // 3 before face 1 keeps face 1 at index 1.
                    var sortedFaceIndices = extractSurfaces ? selectedFaceIndices.OrderByDescending(idx => idx).ToList() : selectedFaceIndices.OrderBy(idx => idx).ToList();
                    int faceCountProjectedForObj = ProcessBrepFaces(
                        doc, vp, data, srcBmp, imgRect, imgW, imgH, outDir, brepCopy,
                        sortedFaceIndices, hasExplicitFaceSelected,
                        camDir, camUp, camRight, baseMatIdx, extractSurfaces,
                        modifiedObjects, faceMappings, ref nextChannelId, result.GeneratedTextures, false);

                    // A whole-object pick that projected nothing gets a second pass with every
                    // normal reversed, which covers breps whose normals point inward. Explicit
                    // picks skip this pass because their faces are never culled for facing away.
                    if (!hasExplicitFaceSelected && faceCountProjectedForObj == 0 && brepCopy.Faces.Count > 0)
                    {
                        RhinoApp.WriteLine($"[Photo Match] Testing inverted normals fallback on {rhObj.Id}...");
                        faceCountProjectedForObj = ProcessBrepFaces(
                            doc, vp, data, srcBmp, imgRect, imgW, imgH, outDir, brepCopy,
                            sortedFaceIndices, false,
                            camDir, camUp, camRight, baseMatIdx, extractSurfaces,
                            modifiedObjects, faceMappings, ref nextChannelId, result.GeneratedTextures, true);
                    }

                    // An object with no projected face keeps its geometry.
                    if (faceCountProjectedForObj <= 0)
                    {
                        continue;
                    }

                    facesProjected += faceCountProjectedForObj;

                    // With extraction, what remains of the brep replaces the object, or the object
                    // is deleted once every face has been taken out.
                    if (extractSurfaces)
                    {
                        if (brepCopy.Faces.Count == 0)
                        {
                            doc.Objects.Delete(rhObj.Id, true);
                        }
                        else
                        {
                            doc.Objects.Replace(rhObj.Id, brepCopy);
                            modifiedObjects.Add(rhObj.Id);
                        }
                    }
                    else
                    {
                        foreach (var fm in faceMappings)
                        {
                            // Texture coordinates are written into each face's render mesh before
                            // the replace; afterwards each mapping is attached to the object on
                            // the channel that face's texture uses.
                            var mesh = brepCopy.Faces[fm.FaceIndex].GetMesh(MeshType.Render);
                            if (mesh != null)
                            {
                                mesh.SetTextureCoordinates(fm.Mapping, Transform.Identity, false);
                            }
                        }

                        doc.Objects.Replace(rhObj.Id, brepCopy);

                        // The object is looked up again by id so the mappings go on the object now
                        // in the document, falling back to the old reference if the lookup returns
                        // null.
                        var replacedObj = doc.Objects.FindId(rhObj.Id) ?? rhObj;
                        foreach (var fm in faceMappings)
                        {
                            replacedObj.SetTextureMapping(fm.ChannelId, fm.Mapping, Transform.Identity);
                        }
                        replacedObj.CommitChanges();
                        modifiedObjects.Add(rhObj.Id);
                    }
                }
                else if (geom is Mesh mesh)
                {
                    // Meshes are not rectified: each vertex gets a UV that points straight into
                    // the original photo, and that photo becomes the texture of a new material.
                    var meshCopy = mesh.DuplicateMesh();
                    meshCopy.TextureCoordinates.Clear();

                    for (int i = 0; i < meshCopy.Vertices.Count; i++)
                    {
                        var pt = new Point3d(meshCopy.Vertices[i].X, meshCopy.Vertices[i].Y, meshCopy.Vertices[i].Z);
                        var mapPhoto = WorldToPhoto(pt, vp, imgRect, imgW, imgH);
                        // Photo pixels become 0..1 UVs, with V flipped because image rows run
                        // downward. For example, a vertex at pixel (400, 150) of an 800x600 photo
                        // gets (0.5, 0.75).
                        meshCopy.TextureCoordinates.Add((float)(mapPhoto.X / imgW), (float)(1.0 - mapPhoto.Y / imgH));
                    }

                    int matIdx = doc.Materials.Add();
                    var mat = doc.Materials[matIdx];
                    // A random six-character suffix keeps the material names distinct across runs.
                    mat.Name = "PhotoMatch_Mesh_" + Guid.NewGuid().ToString("N").Substring(0, 6);
                    mat.SetBitmapTexture(data.ImagePath);
                    mat.CommitChanges();

                    rhObj.Attributes.MaterialIndex = matIdx;
                    rhObj.Attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                    doc.Objects.Replace(rhObj.Id, meshCopy);
                    doc.Objects.ModifyAttributes(rhObj, rhObj.Attributes, false);

                    modifiedObjects.Add(rhObj.Id);
                    // A mesh counts as one projected face, whatever its face count.
                    facesProjected++;
                }
            }

            if (autoSwitchToRendered)
            {
                // Rendered is looked up by name and applied only when it exists and is not already
                // active.
                var renderedMode = DisplayModeDescription.FindByName("Rendered");
                if (renderedMode != null && vp.DisplayMode.Id != renderedMode.Id)
                {
                    vp.DisplayMode = renderedMode;
                }
            }

            result.FacesProjected = facesProjected;
            result.ObjectsModified = modifiedObjects.Count;
            result.Success = facesProjected > 0;
            result.Message = result.Success
                ? $"Successfully projected photo textures onto {facesProjected} face(s)!"
                : "No matching front-facing surfaces found to project textures onto.";
        }
        finally
        {
            doc.EndUndoRecord(undoRecord);
            doc.Views.Redraw();
        }

        return result;
    }

    /// <summary>
    /// Textures each listed face of brepCopy and returns how many were projected, skipping indices
    /// outside the brep. With extraction it adds new objects and removes faces from brepCopy.
    /// Otherwise it sets per-face material channels on brepCopy and appends to faceMappings for the
    /// caller to apply.
    /// </summary>
    private static int ProcessBrepFaces(
        RhinoDoc doc,
        RhinoViewport vp,
        PerspectiveMatchData data,
        Bitmap srcBmp,
        RectangleF imgRect,
        int imgW,
        int imgH,
        string outDir,
        Brep brepCopy,
        List<int> sortedFaceIndices,
        bool isExplicitSubFaceSelect,
        Vector3d camDir,
        Vector3d camUp,
        Vector3d camRight,
        int baseMatIdx,
        bool extractSurfaces,
        HashSet<Guid> modifiedObjects,
        List<FaceMappingInfo> faceMappings,
        ref int nextChannelId,
        List<string> generatedTextures,
        bool forceFlipNormals)
    {
        int faceCountProjectedForObj = 0;
        string baseName = Path.GetFileNameWithoutExtension(data.ImagePath);

        foreach (int fIdx in sortedFaceIndices)
        {
            if (fIdx < 0 || fIdx >= brepCopy.Faces.Count) continue;
            var face = brepCopy.Faces[fIdx];

            var facePts = new List<Point3d>();
            // Boundary samples are both ends of every edge, plus the quarter, half and
            // three-quarter points on curved edges so that a bulging edge still widens the
            // bounding rectangle. Each shared corner is added once per edge that meets it.
            foreach (var loop in face.Loops)
            {
                foreach (var trim in loop.Trims)
                {
                    var edge = trim.Edge;
                    if (edge != null)
                    {
                        facePts.Add(edge.PointAtStart);
                        facePts.Add(edge.PointAtEnd);
                        if (!edge.IsLinear())
                        {
                            facePts.Add(edge.PointAt(edge.Domain.ParameterAt(0.25)));
                            facePts.Add(edge.PointAt(edge.Domain.ParameterAt(0.5)));
                            facePts.Add(edge.PointAt(edge.Domain.ParameterAt(0.75)));
                        }
                    }
                }
            }

            // A face with no edges falls back to the vertices of its existing mesh, and failing
            // that to the four corners of its surface domain.
            if (facePts.Count == 0)
            {
                var fMesh = face.GetMesh(MeshType.Any);
                if (fMesh != null)
                {
                    for (int v = 0; v < fMesh.Vertices.Count; v++)
                    {
                        facePts.Add(new Point3d(fMesh.Vertices[v].X, fMesh.Vertices[v].Y, fMesh.Vertices[v].Z));
                    }
                }
            }

            if (facePts.Count == 0)
            {
                var domU = face.Domain(0);
                var domV = face.Domain(1);
                facePts.Add(face.PointAt(domU.Min, domV.Min));
                facePts.Add(face.PointAt(domU.Max, domV.Min));
                facePts.Add(face.PointAt(domU.Max, domV.Max));
                facePts.Add(face.PointAt(domU.Min, domV.Max));
            }

            if (facePts.Count < 3) continue;

            // The plain average of the samples is the face origin; repeated corners weigh it, so
            // it is not an area centroid.
            var centerPt = Point3d.Origin;
            foreach (var pt in facePts) centerPt += pt;
            centerPt /= facePts.Count;

            var normal = GetFaceNormal(face, centerPt, facePts);
            if (forceFlipNormals) normal = -normal;

            // Points from the face toward the camera; if the camera sits on the centre, the
            // reverse view direction is used.
            var ptToCam = vp.CameraLocation - centerPt;
            if (!ptToCam.Unitize()) ptToCam = -camDir;

            double dotCam = normal * ptToCam;
            // Explicit picks keep every face and turn its normal toward the camera. Otherwise a
            // face needs a dot product above 0.01, roughly within 89.4 degrees of facing the
            // camera, so back faces and edge-on faces are skipped.
            if (isExplicitSubFaceSelect)
            {
                if (dotCam < 0) normal = -normal;
            }
            else
            {
                if (dotCam <= 0.01) continue;
            }

            // texU is the camera right vector with its normal component removed, so it lies in the
            // face plane and follows the screen horizontal. The fallbacks handle a normal that is
            // parallel to it.
            var texU = camRight - (camRight * normal) * normal;
            if (!texU.Unitize())
            {
                texU = Vector3d.CrossProduct(normal, camUp);
                if (!texU.Unitize())
                {
                    texU = Vector3d.CrossProduct(normal, Vector3d.ZAxis);
                    if (!texU.Unitize()) texU = Vector3d.XAxis;
                }
            }

            // texV completes the in-plane frame and is turned to agree with camera up. Negating
            // both axes keeps texU cross texV equal to the normal, so the mapping plane still
            // faces the camera.
            var texV = Vector3d.CrossProduct(normal, texU);
            if (texV * camUp < 0)
            {
                texV = -texV;
                texU = -texU;
            }

            // The extents of the samples along both axes, measured from the centre, give a
            // rectangle in the face plane that bounds the face as seen along its normal.
            double minU = double.MaxValue, maxU = double.MinValue;
            double minV = double.MaxValue, maxV = double.MinValue;
            foreach (var pt in facePts)
            {
                var rel = pt - centerPt;
                double projU = rel * texU;
                double projV = rel * texV;
                if (projU < minU) minU = projU;
                if (projU > maxU) maxU = projU;
                if (projV < minV) minV = projV;
                if (projV > maxV) maxV = projV;
            }

            double dU = maxU - minU;
            double dV = maxV - minV;
            // Faces narrower than 1e-4 model units in either direction are skipped.
            if (dU < 1e-4 || dV < 1e-4) continue;

            // Rectangle corners in world space; on a curved face they lie on the plane through the
            // centre, not on the surface.
            var p00 = centerPt + minU * texU + minV * texV;
            var p10 = centerPt + maxU * texU + minV * texV;
            var p01 = centerPt + minU * texU + maxV * texV;
            var p11 = centerPt + maxU * texU + maxV * texV;

            var pixP00 = WorldToPhoto(p00, vp, imgRect, imgW, imgH);
            var pixP10 = WorldToPhoto(p10, vp, imgRect, imgW, imgH);
            var pixP11 = WorldToPhoto(p11, vp, imgRect, imgW, imgH);
            var pixP01 = WorldToPhoto(p01, vp, imgRect, imgW, imgH);

            // The output size follows the face's size on the photo, taking the longer of each pair
            // of opposite edges so the nearer side keeps its detail. Anything under 4 pixels is
            // too small to sample.
            double pixW = Math.Max((pixP11 - pixP01).Length, (pixP10 - pixP00).Length);
            double pixH = Math.Max((pixP00 - pixP01).Length, (pixP10 - pixP11).Length);
            if (pixW < 4.0 || pixH < 4.0) continue;

            // Clamped to 64..4096 pixels; for example, a quad 30.4 by 5000 pixels on the photo
            // gives a 64 by 4096 texture.
            int destW = (int)Math.Clamp(Math.Round(pixW), 64, 4096);
            int destH = (int)Math.Clamp(Math.Round(pixH), 64, 4096);

            // Corners are passed in RectifyQuad's output order: world (minU, maxV) becomes the
            // top-left output pixel and (minU, minV) the bottom-left, so output rows run from the
            // top of the face down.
            using var rectified = RectifyQuad(srcBmp, destW, destH, pixP01, pixP11, pixP10, pixP00);
            if (rectified == null) continue;

            // The random suffix stops each run from overwriting earlier PNGs for the same face
            // index.
            string outPngPath = Path.Combine(outDir, $"{baseName}_f{fIdx}_{Guid.NewGuid().ToString("N").Substring(0, 6)}.png");
            rectified.Save(outPngPath, System.Drawing.Imaging.ImageFormat.Png);
            generatedTextures.Add(outPngPath);

            // Plane mapping with its origin at the (minU, minV) corner and U and V ranges of dU
            // and dV, so the bounding rectangle covers the whole texture. The wide depth range
            // keeps points off the plane, as on curved faces, inside the mapping.
            var mapping = TextureMapping.CreatePlaneMapping(
                new Plane(p00, texU, texV),
                new Interval(0.0, dU),
                new Interval(0.0, dV),
                new Interval(-1000.0, 1000.0),
                false
            );

            // Extracted faces are separate objects, so each uses channel 1; in place, every face
            // gets its own channel on the shared object.
            int channelId = extractSurfaces ? 1 : nextChannelId++;

            int faceMatIdx = doc.Materials.Add();
            var faceMat = doc.Materials[faceMatIdx];
            faceMat.Name = $"PhotoMatch_{baseName}_F{fIdx}";
            faceMat.SetBitmapTexture(new Texture { FileName = outPngPath, MappingChannelId = channelId });
            faceMat.CommitChanges();

            if (extractSurfaces)
            {
                // The extracted brep's render mesh gets coordinates from the mapping, and the new
                // object gets the face material and the mapping on its channel.
                var extractedFaceBrep = brepCopy.Faces.ExtractFace(fIdx);
                if (extractedFaceBrep != null)
                {
                    var extMesh = extractedFaceBrep.Faces[0].GetMesh(MeshType.Render);
                    if (extMesh != null)
                    {
                        extMesh.SetTextureCoordinates(mapping, Transform.Identity, false);
                    }

                    var attrs = new ObjectAttributes
                    {
                        MaterialIndex = faceMatIdx,
                        MaterialSource = ObjectMaterialSource.MaterialFromObject
                    };
                    var newObjId = doc.Objects.AddBrep(extractedFaceBrep, attrs);
                    var newObj = doc.Objects.FindId(newObjId);
                    if (newObj != null)
                    {
                        newObj.SetTextureMapping(channelId, mapping, Transform.Identity);
                        newObj.CommitChanges();
                    }
                    modifiedObjects.Add(newObjId);
                    faceCountProjectedForObj++;
                    RhinoApp.WriteLine($"[Photo Match] Projected texture for extracted face {fIdx}: {destW}x{destH} px.");
                }
                // An extracted face needs no channel on the base material, so the rest of the loop
                // is skipped.
                continue;
            }

            var workingMat = doc.Materials[baseMatIdx];
            // Registers the face material as a channel of the base material, with the true
            // argument allowing it to be added, and points the face at that channel index.
            int matChannelIndex = workingMat.MaterialChannelIndexFromId(faceMat.Id, true);
            workingMat.CommitChanges();

            brepCopy.Faces[fIdx].MaterialChannelIndex = matChannelIndex;

            // The mapping is recorded rather than applied because it must go on the object after
            // the caller replaces its geometry.
            faceMappings.Add(new FaceMappingInfo
            {
                FaceIndex = fIdx,
                ChannelId = channelId,
                Mapping = mapping
            });
            faceCountProjectedForObj++;
            RhinoApp.WriteLine($"[Photo Match] Projected texture for face {fIdx}: {destW}x{destH} px (Channel {channelId}).");
        }

        return faceCountProjectedForObj;
    }

    /// <summary>
    /// Newell's method sums cross terms over consecutive point pairs, wrapping back to the first,
    /// so the result depends on point order. For example, (0,0,0), (1,0,0), (1,1,0), (0,1,0) gives
    /// mz = 2 and a normal of +Z. Fewer than three points or a zero sum also gives +Z.
    /// </summary>
    private static Vector3d ComputePolygonNormal(List<Point3d> pts)
    {
        if (pts.Count < 3) return Vector3d.ZAxis;
        double mx = 0, my = 0, mz = 0;
        for (int i = 0; i < pts.Count; i++)
        {
            var p1 = pts[i];
            var p2 = pts[(i + 1) % pts.Count];
            mx += (p1.Y - p2.Y) * (p1.Z + p2.Z);
            my += (p1.Z - p2.Z) * (p1.X + p2.X);
            mz += (p1.X - p2.X) * (p1.Y + p2.Y);
        }
        var n = new Vector3d(mx, my, mz);
        if (!n.Unitize()) return Vector3d.ZAxis;
        return n;
    }

    /// <summary>
    /// The normal is reversed whenever the face orientation is reversed, so it matches the brep's
    /// side. It comes from the plane for planar faces, else the surface normal nearest the centre,
    /// else Newell's normal of the samples, else +Z.
    /// </summary>
    private static Vector3d GetFaceNormal(BrepFace face, Point3d centerPt, List<Point3d> facePts)
    {
        if (face.TryGetPlane(out var plane))
        {
            var n = plane.ZAxis;
            if (face.OrientationIsReversed) n = -n;
            if (n.Unitize()) return n;
        }

        if (face.ClosestPoint(centerPt, out double us, out double vs))
        {
            var n = face.NormalAt(us, vs);
            if (face.OrientationIsReversed) n = -n;
            if (n.Unitize()) return n;
        }

        var polygonNormal = ComputePolygonNormal(facePts);
        if (polygonNormal.Unitize())
        {
            if (face.OrientationIsReversed) polygonNormal = -polygonNormal;
            return polygonNormal;
        }

        return Vector3d.ZAxis;
    }

    /// <summary>
    /// Maps a world point through the viewport to client pixels, then to a fraction of imgRect,
    /// then to photo pixels. For example, imgRect at (24, 24) sized 400x300 with a 4000x3000 photo
    /// sends client (224, 174) to (2000, 1500). Results are not clamped.
    /// </summary>
    public static Point2d WorldToPhoto(Point3d pt, RhinoViewport vp, RectangleF imgRect, int imgW, int imgH)
    {
        var clientPt = vp.WorldToClient(pt);
        double relX = (clientPt.X - imgRect.X) / imgRect.Width;
        double relY = (clientPt.Y - imgRect.Y) / imgRect.Height;

        double pixX = relX * imgW;
        double pixY = relY * imgH;
        return new Point2d(pixX, pixY);
    }

    /// <summary>
    /// Unwarps a quadrilateral of the photo into a destW by destH image. p00 feeds output pixel (0,
    /// 0), p10 the top-right, p11 the bottom-right and p01 the bottom-left. Returns null only for a
    /// non-positive size or a null bitmap.
    /// </summary>
    public static unsafe Bitmap? RectifyQuad(
        Bitmap srcBmp,
        int destW,
        int destH,
        Point2d p00,
        Point2d p10,
        Point2d p11,
        Point2d p01)
    {
        if (destW <= 0 || destH <= 0 || srcBmp == null) return null;

        // Coefficients of the projective map from the unit square to the quad: x = (a11 u + a12 v
        // + a13) / (a31 u + a32 v + 1), and likewise y with a21..a23.
        double dx1 = p10.X - p11.X;
        double dx2 = p01.X - p11.X;
        double sx = p00.X - p10.X + p11.X - p01.X;
        double dy1 = p10.Y - p11.Y;
        double dy2 = p01.Y - p11.Y;
        double sy = p00.Y - p10.Y + p11.Y - p01.Y;

        double den = dx1 * dy2 - dx2 * dy1;
        double a11, a12, a13, a21, a22, a23, a31, a32, a33;
        // When the quad is a parallelogram (sx and sy near zero) or den is near zero, a31 and a32
        // are zero and the map becomes affine, built from three corners.
        if (Math.Abs(sx) < 1e-7 && Math.Abs(sy) < 1e-7 || Math.Abs(den) < 1e-9)
        {
            a11 = p10.X - p00.X;
            a12 = p01.X - p00.X;
            a13 = p00.X;
            a21 = p10.Y - p00.Y;
            a22 = p01.Y - p00.Y;
            a23 = p00.Y;
            a31 = 0.0;
            a32 = 0.0;
            a33 = 1.0;
        }
        else
        {
            a31 = (sx * dy2 - dx2 * sy) / den;
            a32 = (dx1 * sy - sx * dy1) / den;
            a11 = p10.X - p00.X + a31 * p10.X;
            a12 = p01.X - p00.X + a32 * p01.X;
            a13 = p00.X;
            a21 = p10.Y - p00.Y + a31 * p10.Y;
            a22 = p01.Y - p00.Y + a32 * p01.Y;
            a23 = p00.Y;
            a33 = 1.0;
        }

        // Dividing the u and v coefficients by the output size lets the loop use pixel indices
        // directly, so x = destW corresponds to u = 1.
        double invDestW = 1.0 / destW;
        double invDestH = 1.0 / destH;
        a11 *= invDestW;
        a12 *= invDestH;
        a21 *= invDestW;
        a22 *= invDestH;
        a31 *= invDestW;
        a32 *= invDestH;

        int srcW = srcBmp.Width;
        int srcH = srcBmp.Height;
        var destBmp = new Bitmap(destW, destH, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

        // Both bitmaps are locked as 32-bit ARGB at four bytes per pixel; the finally block
        // unlocks both even if sampling throws.
        var srcData = srcBmp.LockBits(
            new System.Drawing.Rectangle(0, 0, srcW, srcH),
            System.Drawing.Imaging.ImageLockMode.ReadOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        var destData = destBmp.LockBits(
            new System.Drawing.Rectangle(0, 0, destW, destH),
            System.Drawing.Imaging.ImageLockMode.WriteOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);

        try
        {
            byte* srcPtr = (byte*)srcData.Scan0;
            byte* destPtr = (byte*)destData.Scan0;
            int srcStride = srcData.Stride;
            int destStride = destData.Stride;

            for (int y = 0; y < destH; y++)
            {
                byte* row = destPtr + y * destStride;
                // Terms that depend only on the row are computed once per row.
                double baseX = a12 * y + a13;
                double baseY = a22 * y + a23;
                double baseW = a32 * y + a33;

                for (int x = 0; x < destW; x++)
                {
                    double w = a31 * x + baseW;
                    int idx = x * 4;
                    // Where the projective denominator is near zero, the pixel is left fully
                    // transparent black.
                    if (Math.Abs(w) <= 1e-06)
                    {
                        row[idx] = 0;
                        row[idx + 1] = 0;
                        row[idx + 2] = 0;
                        row[idx + 3] = 0;
                        continue;
                    }

                    double sxf = (a11 * x + baseX) / w;
                    double syf = (a21 * x + baseY) / w;

                    // Samples outside the area where a 2x2 neighbourhood exists copy the nearest
                    // pixel, clamped to the image edge, so borders repeat instead of being read
                    // out of bounds.
                    if (!(sxf >= 0 && sxf < srcW - 1 && syf >= 0 && syf < srcH - 1))
                    {
                        int nx = (int)Math.Clamp(Math.Round(sxf), 0, srcW - 1);
                        int ny = (int)Math.Clamp(Math.Round(syf), 0, srcH - 1);
                        var srcPix = srcPtr + ny * srcStride + nx * 4;
                        row[idx] = srcPix[0];
                        row[idx + 1] = srcPix[1];
                        row[idx + 2] = srcPix[2];
                        row[idx + 3] = srcPix[3];
                        continue;
                    }

                    // Bilinear blend of the four neighbours, with weights that sum to one. For
                    // example, sxf 10.25 and syf 4.5 weight (10,4), (11,4), (10,5) and (11,5) by
                    // 0.375, 0.125, 0.375 and 0.125.
                    int ix = (int)sxf;
                    int iy = (int)syf;
                    double fx = sxf - ix;
                    double fy = syf - iy;

                    double w00 = (1.0 - fx) * (1.0 - fy);
                    double w10 = fx * (1.0 - fy);
                    double w01 = (1.0 - fx) * fy;
                    double w11 = fx * fy;

                    byte* s00 = srcPtr + iy * srcStride + ix * 4;
                    byte* s10 = s00 + 4;
                    byte* s01 = srcPtr + (iy + 1) * srcStride + ix * 4;
                    byte* s11 = s01 + 4;

                    // Each of the four bytes is blended separately and truncated by the byte cast.
                    row[idx] = (byte)(s00[0] * w00 + s10[0] * w10 + s01[0] * w01 + s11[0] * w11);
                    row[idx + 1] = (byte)(s00[1] * w00 + s10[1] * w10 + s01[1] * w01 + s11[1] * w11);
                    row[idx + 2] = (byte)(s00[2] * w00 + s10[2] * w10 + s01[2] * w01 + s11[2] * w11);
                    row[idx + 3] = (byte)(s00[3] * w00 + s10[3] * w10 + s01[3] * w01 + s11[3] * w11);
                }
            }
        }
        finally
        {
            srcBmp.UnlockBits(srcData);
            destBmp.UnlockBits(destData);
        }

        return destBmp;
    }

    /// <summary>
    /// Carries a face index, its channel id and its mapping from ProcessBrepFaces back to the
    /// caller.
    /// </summary>
    private struct FaceMappingInfo
    {
        public int FaceIndex { get; set; }
        public int ChannelId { get; set; }
        public TextureMapping Mapping { get; set; }
    }
}
