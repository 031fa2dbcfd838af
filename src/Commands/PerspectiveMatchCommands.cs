/*
 * Defines four Rhino commands that run the photo match panel's actions from the command line. Each
 * command fetches the panel's static Instance and checks that its Data holds what the action
 * needs: the enabled flag, or an image path that still exists on disk. When the check fails, the
 * command prints a hint and returns Nothing. Otherwise three commands forward to the panel's click
 * handlers, and the texture command first collects a selection and then calls TextureProjector.
 * The commands hold no state of their own; everything comes from the panel's Data.
 */
using System;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using RhinoPerspectiveMatch.UI;
using RhinoPerspectiveMatch.Core;

namespace RhinoPerspectiveMatch.Commands
{
    /// <summary>
    /// Rhino identifies the command by this Guid, so changing it registers a different command.
    /// </summary>
    [Guid("3E7A94D2-8C15-4F81-9B38-6D208C1E0A44")]
    public sealed class PhotoMatchRectifyCommand : Command
    {
        public override string EnglishName => "PhotoMatchRectify";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var panel = PerspectiveMatchPanel.Instance;
            // Instance is null when no panel exists, and IsEnabled on its Data decides whether
            // rectifying may run.
            if (panel == null || !panel.Data.IsEnabled)
            {
                RhinoApp.WriteLine("[Photo Match] Please load a photo and align perspective guides first.");
                return Result.Nothing;
            }

            // The panel's button handler is reused with the command as sender, so the command and
            // the button run the same code.
            panel.OnRectifyPhotoClicked(this, EventArgs.Empty);
            return Result.Success;
        }
    }

    [Guid("C94F128A-5D12-4C67-B9B2-7B4D08E711A2")]
    public sealed class PhotoMatchRestoreOriginalCommand : Command
    {
        public override string EnglishName => "PhotoMatchRestoreOriginal";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var panel = PerspectiveMatchPanel.Instance;
            // A path that is set but whose file has been deleted also ends here with Nothing
            // rather than an error.
            if (panel == null || string.IsNullOrEmpty(panel.Data.OriginalImagePath) || 
                !System.IO.File.Exists(panel.Data.OriginalImagePath))
            {
                RhinoApp.WriteLine("[Photo Match] No original photograph is currently loaded to restore.");
                return Result.Nothing;
            }

            panel.OnRevertPhotoClicked(this, EventArgs.Empty);
            return Result.Success;
        }
    }

    [Guid("89D52B71-48C0-4691-88BE-DF29E739D9E1")]
    public sealed class PhotoMatchSaveRectifiedCommand : Command
    {
        public override string EnglishName => "PhotoMatchSaveRectified";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var panel = PerspectiveMatchPanel.Instance;
            // Unlike restore, this checks the current ImagePath and not OriginalImagePath.
            if (panel == null || string.IsNullOrEmpty(panel.Data.ImagePath) || 
                !System.IO.File.Exists(panel.Data.ImagePath))
            {
                RhinoApp.WriteLine("[Photo Match] No photograph or rectified image is currently available to save.");
                return Result.Nothing;
            }

            panel.OnSaveRectifiedClicked(this, EventArgs.Empty);
            return Result.Success;
        }
    }

    [Guid("7F89C21A-5D34-4A8E-81E3-6C2E9A4B8F12")]
    public sealed class PhotoMatchProjectTexturesCommand : Command
    {
        public override string EnglishName => "PhotoMatchProjectTextures";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var panel = PerspectiveMatchPanel.Instance;
            if (panel == null || string.IsNullOrEmpty(panel.Data.ImagePath) || 
                !System.IO.File.Exists(panel.Data.ImagePath))
            {
                RhinoApp.WriteLine("[Photo Match] Please open a photograph and align perspective guides first in the Photo Match panel.");
                return Result.Nothing;
            }

            // Get the active viewport to verify it is the matched Perspective Viewport
            var activeView = doc.Views.ActiveView;
            // With no active view there is no camera to project from, so the command returns
            // Failure without printing a message.
            if (activeView == null)
            {
                return Result.Failure;
            }

            var viewport = activeView.ActiveViewport;
            // Only perspective projections pass this check; a parallel view prints a hint and
            // returns Nothing.
            if (!viewport.IsPerspectiveProjection)
            {
                RhinoApp.WriteLine("[Photo Match] Please run texture projection in the matched Perspective viewport.");
                return Result.Nothing;
            }

            // Select geometry
            var go = new GetObject();
            go.SetCommandPrompt("Select surfaces, polysurfaces, or mesh faces to project photograph textures onto");
            // Whole surfaces, polysurfaces and meshes are accepted, and single mesh faces can be
            // picked through sub-object selection.
            go.GeometryFilter = ObjectType.Surface | ObjectType.PolysrfFilter | ObjectType.Mesh | ObjectType.MeshFace;
            go.SubObjectSelect = true;
            go.EnablePreSelect(true, true);
            // Objects that were already selected stay selected and are added to, not cleared, when
            // picking continues.
            go.DeselectAllBeforePostSelect = false;

            // Both toggles show No/Yes labels; AutoRendered starts as Yes and ExtractSurfaces as
            // No.
            var autoRendered = new OptionToggle(true, "No", "Yes");
            var extractSurfaces = new OptionToggle(false, "No", "Yes");

            go.AddOptionToggle("AutoRendered", ref autoRendered);
            go.AddOptionToggle("ExtractSurfaces", ref extractSurfaces);

            GetResult res;
            // GetMultiple returns Option each time a toggle is clicked, and the loop prompts
            // again, so several options can be changed before picking. The arguments 1 and 0 mean
            // at least one object with no upper limit.
            while (true)
            {
                res = go.GetMultiple(1, 0);
                if (res != GetResult.Option)
                    break;
            }

            // Any result other than picked objects, such as Escape, cancels the command.
            if (res != GetResult.Object)
            {
                return Result.Cancel;
            }

            if (go.ObjectCount == 0)
            {
                return Result.Nothing;
            }

            // Execute projection
            var projectionResult = TextureProjector.ProjectTexturesOntoSelection(
                doc,
                viewport,
                panel.Data,
                go.Objects(),
                autoRendered.CurrentValue,
                extractSurfaces.CurrentValue);

            // The projector's message is printed whether or not it succeeded, and a failed
            // projection returns Nothing rather than Failure.
            RhinoApp.WriteLine("[Photo Match] " + projectionResult.Message);
            if (!projectionResult.Success)
            {
                return Result.Nothing;
            }

            return Result.Success;
        }
    }
}
