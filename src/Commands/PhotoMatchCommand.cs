/*
 * Registers a Rhino command named PhotoMatch that opens the panel identified by
 * PerspectiveMatchPanel.PanelId, writes a line to the command window and always returns success.
 */
using Rhino;
using Rhino.Commands;
using System.Runtime.InteropServices;

namespace RhinoPerspectiveMatch.Commands
{
    [Guid("B62B8D3A-28B3-4E8F-87E4-5C32E96C35D1")]
    public sealed class PhotoMatchCommand : Command
    {
        public override string EnglishName => "PhotoMatch";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            Rhino.UI.Panels.OpenPanel(UI.PerspectiveMatchPanel.PanelId);
            RhinoApp.WriteLine("Opened Photo Match panel.");
            return Result.Success;
        }
    }
}
