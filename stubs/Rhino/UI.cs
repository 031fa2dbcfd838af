// Stand-in for Rhino's RhinoCommon (Rhino.PlugIns, Rhino.UI, Rhino.Runtime, Rhino.ApplicationSettings): plug-in
// loading, panels, mouse callbacks fed by the host, and the application settings the plug-in reads.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using Rhino.Commands;
using Rhino.Display;

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success = 1, ErrorShowDialog = 0 }

    public abstract class PlugIn
    {
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        /// <summary>
        /// Nothing in this stub calls OnShutdown. Rhino calls it when the application closes.
        /// </summary>
        protected virtual void OnShutdown() { }

        /// <summary>Host side: creates the assembly's plug-in, calls OnLoad and registers its public commands.</summary>
        public static PlugIn LoadPlugIn(Assembly assembly)
        {
            var type = assembly.GetExportedTypes().First(t => typeof(PlugIn).IsAssignableFrom(t) && !t.IsAbstract);
            var plugIn = (PlugIn)Activator.CreateInstance(type);
            string errorMessage = string.Empty;
            if (plugIn.OnLoad(ref errorMessage) != LoadReturnCode.Success)
            {
                RhinoApp.WriteLine($"Unable to load {assembly.GetName().Name}: {errorMessage}");
                return null;
            }
            foreach (var commandType in assembly.GetExportedTypes().Where(t => typeof(Command).IsAssignableFrom(t) && !t.IsAbstract))
            {
                Command.Registered.Add((Command)Activator.CreateInstance(commandType));
            }
            return plugIn;
        }
    }
}

namespace Rhino.UI
{
    using Rhino.PlugIns;

    public enum PanelType { System = 1 }

    public enum ShowPanelReason { Show = 0 }

    public interface IPanel
    {
        void PanelShown(uint documentSerialNumber, ShowPanelReason reason);
        void PanelHidden(uint documentSerialNumber, ShowPanelReason reason);
        void PanelClosing(uint documentSerialNumber, bool onCloseDocument);
    }

    public static class Panels
    {
        private static readonly Dictionary<Guid, Type> Registered = new Dictionary<Guid, Type>();
        private static readonly Dictionary<Guid, object> Created = new Dictionary<Guid, object>();

        /// <summary>
        /// Only the type is kept, under its GUID. The caption, icon and panel type are ignored,
        /// while Rhino uses them for the panel's tab.
        /// </summary>
        public static void RegisterPanel(PlugIn plugin, Type type, string caption, Icon icon, PanelType panelType)
        {
            Registered[type.GUID] = type;
        }

        /// <summary>Creates the registered panel the first time (with the document serial number) and shows it.</summary>
        public static void OpenPanel(Guid panelId)
        {
            if (!Registered.TryGetValue(panelId, out var type)) return;
            uint serialNumber = RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0;
            if (!Created.TryGetValue(panelId, out var panel))
            {
                panel = Activator.CreateInstance(type, serialNumber);
                Created[panelId] = panel;
            }
            (panel as IPanel)?.PanelShown(serialNumber, ShowPanelReason.Show);
        }
    }

    public enum MouseButton { None = 0, Left = 1, Right = 2, Middle = 4 }

    public class MouseCallbackEventArgs : EventArgs
    {
        internal MouseCallbackEventArgs(RhinoView view, MouseButton button, Point point, bool shift, bool ctrl)
        {
            View = view;
            MouseButton = button;
            ViewportPoint = point;
            ShiftKeyDown = shift;
            CtrlKeyDown = ctrl;
        }

        public RhinoView View { get; }
        public MouseButton MouseButton { get; }
        public Point ViewportPoint { get; }
        public bool ShiftKeyDown { get; }
        public bool CtrlKeyDown { get; }
        public bool Cancel { get; set; }
    }

    public class MouseCallback
    {
        private static readonly List<MouseCallback> EnabledCallbacks = new List<MouseCallback>();

        public bool Enabled
        {
            get => EnabledCallbacks.Contains(this);
            set
            {
                EnabledCallbacks.Remove(this);
                if (value) EnabledCallbacks.Add(this);
            }
        }

        protected virtual void OnMouseDown(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseMove(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseUp(MouseCallbackEventArgs e) { }

        /// <summary>Host side: delivers a mouse down, move or up at a viewport pixel to every enabled callback.</summary>
        public static void SendMouseDown(RhinoView view, MouseButton button, Point point, bool shift = false, bool ctrl = false) =>
            Send(c => c.OnMouseDown, new MouseCallbackEventArgs(view, button, point, shift, ctrl));

        public static void SendMouseMove(RhinoView view, MouseButton button, Point point, bool shift = false, bool ctrl = false) =>
            Send(c => c.OnMouseMove, new MouseCallbackEventArgs(view, button, point, shift, ctrl));

        public static void SendMouseUp(RhinoView view, MouseButton button, Point point, bool shift = false, bool ctrl = false) =>
            Send(c => c.OnMouseUp, new MouseCallbackEventArgs(view, button, point, shift, ctrl));

        private static void Send(Func<MouseCallback, Action<MouseCallbackEventArgs>> handler, MouseCallbackEventArgs e)
        {
            foreach (var callback in EnabledCallbacks.ToList())
            {
                handler(callback)(e);
                if (e.Cancel) break;
            }
        }
    }
}

namespace Rhino.Runtime
{
    public static class HostUtils
    {
        /// <summary>Settable on the host side, as the user switches Rhino's theme.</summary>
        public static bool RunningInDarkMode { get; set; }
    }
}

namespace Rhino.ApplicationSettings
{
    public static class AppearanceSettings
    {
        public static Color FrameBackgroundColor { get; set; } = Color.FromArgb(240, 240, 240);
    }

    public static class ModelAidSettings
    {
        public static bool Ortho { get; set; }
    }
}
