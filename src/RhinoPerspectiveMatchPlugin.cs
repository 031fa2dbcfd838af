/*
 * Registers the Photo Match panel with Rhino when the plug-in loads and forwards document
 * lifecycle events to the panel's shared instance. Creating, opening or switching to a document
 * calls OnDocumentActivated on the panel. Closing a document or beginning to save one calls
 * SaveToDocument, so the panel's state is written before the document goes away or reaches disk.
 * Each handler does nothing while no panel instance exists or the event carries no document.
 * OnShutdown detaches the same five handlers that OnLoad attaches.
 */
using System;
using System.Reflection;
using Rhino;
using Rhino.PlugIns;
using System.Runtime.InteropServices;
using RhinoPerspectiveMatch.UI;

namespace RhinoPerspectiveMatch
{
    /// <summary>
    /// Carries the same value as PluginId at the end of the class, so the attribute and the field
    /// identify the plug-in identically.
    /// </summary>
    [System.Runtime.InteropServices.Guid("8F596CE0-3E6B-4C2E-8A3D-09945B079D8A")]
    public sealed class RhinoPerspectiveMatchPlugin : Rhino.PlugIns.PlugIn
    {
        /// <summary>
        /// Set by the constructor, so it refers to the most recently constructed plug-in object and
        /// is null before construction.
        /// </summary>
        public static RhinoPerspectiveMatchPlugin Instance { get; private set; }

        public RhinoPerspectiveMatchPlugin()
        {
            Instance = this;
        }

        protected override Rhino.PlugIns.LoadReturnCode OnLoad(ref string errorMessage)
        {
            try
            {
                // Register panel with its icon from an embedded resource
                System.Drawing.Icon panelIcon = null;
                // Icon loading has its own try, so a missing or unreadable resource leaves
                // panelIcon null and the panel is still registered without an icon.
                try
                {
                    using (var stream = typeof(RhinoPerspectiveMatchPlugin).Assembly.GetManifestResourceStream("RhinoPerspectiveMatch.Resources.panel_icon.ico"))
                    {
                        if (stream != null)
                        {
                            panelIcon = new System.Drawing.Icon(stream);
                        }
                    }
                }
                catch { }

                Rhino.UI.Panels.RegisterPanel(this, typeof(PerspectiveMatchPanel), "Photo Match", panelIcon, Rhino.UI.PanelType.System);

                // Hook up document events
                Rhino.RhinoDoc.NewDocument += OnNewDocument;
                Rhino.RhinoDoc.EndOpenDocument += OnEndOpenDocument;
                Rhino.RhinoDoc.CloseDocument += OnCloseDocument;
                Rhino.RhinoDoc.BeginSaveDocument += OnBeginSaveDocument;
                Rhino.RhinoDoc.ActiveDocumentChanged += OnActiveDocumentChanged;

                Rhino.RhinoApp.WriteLine("[Photo Match] v" + PerspectiveMatchPanel.Version + " Initialized. Type 'PhotoMatch' to open the panel.");
                return Rhino.PlugIns.LoadReturnCode.Success;
            }
            catch (Exception ex)
            {
                // Any failure in registration or event wiring is reported through errorMessage and
                // the command line, and ErrorShowDialog tells Rhino the load failed and asks it to
                // show the message instead of loading quietly.
                errorMessage = $"[Photo Match] Initialization error: {ex}";
                Rhino.RhinoApp.WriteLine(errorMessage);
                return Rhino.PlugIns.LoadReturnCode.ErrorShowDialog;
            }
        }

        protected override void OnShutdown()
        {
            // Removes exactly the handlers OnLoad added, so document events stop reaching the
            // panel after shutdown.
            Rhino.RhinoDoc.NewDocument -= OnNewDocument;
            Rhino.RhinoDoc.EndOpenDocument -= OnEndOpenDocument;
            Rhino.RhinoDoc.CloseDocument -= OnCloseDocument;
            Rhino.RhinoDoc.BeginSaveDocument -= OnBeginSaveDocument;
            Rhino.RhinoDoc.ActiveDocumentChanged -= OnActiveDocumentChanged;

            base.OnShutdown();
        }

        private static void OnNewDocument(object sender, Rhino.DocumentEventArgs e)
        {
            if (PerspectiveMatchPanel.Instance != null && e.Document != null)
            {
                PerspectiveMatchPanel.Instance.OnDocumentActivated(e.Document);
            }
        }

        private static void OnEndOpenDocument(object sender, Rhino.DocumentOpenEventArgs e)
        {
            if (PerspectiveMatchPanel.Instance != null && e.Document != null)
            {
                PerspectiveMatchPanel.Instance.OnDocumentActivated(e.Document);
            }
        }

        private static void OnCloseDocument(object sender, Rhino.DocumentEventArgs e)
        {
            if (PerspectiveMatchPanel.Instance != null && e.Document != null)
            {
                // Saving on close lets the panel write its state into the document before that
                // document is released.
                PerspectiveMatchPanel.Instance.SaveToDocument(e.Document);
            }
        }

        private static void OnBeginSaveDocument(object sender, Rhino.DocumentSaveEventArgs e)
        {
            if (PerspectiveMatchPanel.Instance != null && e.Document != null)
            {
                // Runs at the start of a save, so any state the panel holds is stored in the
                // document before it is written.
                PerspectiveMatchPanel.Instance.SaveToDocument(e.Document);
            }
        }

        private static void OnActiveDocumentChanged(object sender, Rhino.DocumentEventArgs e)
        {
            if (PerspectiveMatchPanel.Instance != null && e.Document != null)
            {
                PerspectiveMatchPanel.Instance.OnDocumentActivated(e.Document);
            }
        }

        /// <summary>
        /// Same value as the Guid attribute on the class, available to code that needs the plug-in
        /// id as a Guid value.
        /// </summary>
        public static readonly Guid PluginId = new System.Guid("8F596CE0-3E6B-4C2E-8A3D-09945B079D8A");
    }
}
