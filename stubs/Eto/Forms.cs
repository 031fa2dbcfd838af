// Stand-in for Eto.Forms, which no registry here serves: controls hold their state and raise their change events
// as Eto does; the control tree can be walked; Application runs queued actions and timers; dialogs read the
// user's answer from standard input. There is no screen, so Handler and ControlObject are null.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Eto.Drawing;

namespace Eto.Forms
{
    public enum VerticalAlignment { Stretch = 0, Top = 1, Center = 2, Bottom = 3 }
    public enum TextAlignment { Left = 0, Center = 1, Right = 2 }
    public enum ButtonImagePosition { Left = 0, Right = 1, Above = 2, Below = 3, Overlay = 4 }
    public enum BorderType { Bezel = 0, Line = 1, None = 2 }
    public enum MessageBoxType { Information = 0, Warning = 1, Error = 2, Question = 3 }
    public enum DialogResult { None = 0, Ok = 1, Cancel = 2 }

    [Flags]
    public enum MouseButtons { None = 0, Primary = 1, Alternate = 2, Middle = 4 }

    public enum Keys { None = 0, Enter = 0x0d, Escape = 0x1b }

    public class Cursor { }

    public static class Cursors
    {
        public static Cursor Pointer { get; } = new Cursor();
    }

    public class MouseEventArgs : EventArgs
    {
        public MouseEventArgs(MouseButtons buttons, PointF location, SizeF? delta = null)
        {
            Buttons = buttons;
            Location = location;
            Delta = delta ?? new SizeF();
        }

        public MouseButtons Buttons { get; }
        public PointF Location { get; }
        public SizeF Delta { get; }
        public bool Handled { get; set; }
    }

    public class KeyEventArgs : EventArgs
    {
        public KeyEventArgs(Keys key) { Key = key; }
        public Keys Key { get; }
        public bool Handled { get; set; }
    }

    public class PaintEventArgs : EventArgs
    {
        public PaintEventArgs(Graphics graphics) { Graphics = graphics; }
        public Graphics Graphics { get; }
    }

    public abstract class Widget : IDisposable
    {
        public object Handler => null;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) { }
    }

    public class Control : Widget
    {
        private Size _size = new Size(-1, -1);

        public event EventHandler<EventArgs> SizeChanged;
        public event EventHandler<EventArgs> Shown;
        public event EventHandler<EventArgs> LoadComplete;
        public event EventHandler<EventArgs> LostFocus;
        public event EventHandler<KeyEventArgs> KeyDown;
        public event EventHandler<MouseEventArgs> MouseDown;

        public object ControlObject => null;
        public Color BackgroundColor { get; set; }
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
        public string ToolTip { get; set; }
        public Cursor Cursor { get; set; }

        public Size Size
        {
            get => _size;
            set
            {
                _size = value;
                SizeChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public int Width
        {
            get => _size.Width;
            set => Size = new Size(value, _size.Height);
        }

        public int Height
        {
            get => _size.Height;
            set => Size = new Size(_size.Width, value);
        }

        /// <summary>
        /// Focus and Invalidate do nothing here, whereas Eto moves keyboard focus to the control
        /// and schedules a repaint.
        /// </summary>
        public void Focus() { }
        public void Invalidate() { }

        protected virtual void OnMouseDown(MouseEventArgs e) => MouseDown?.Invoke(this, e);
        /// <summary>
        /// The base OnMouseUp, OnMouseMove, OnMouseWheel and OnMouseDoubleClick raise no event
        /// here, whereas in Eto each base method raises the matching mouse event. Only OnMouseDown
        /// reaches handlers.
        /// </summary>
        protected virtual void OnMouseUp(MouseEventArgs e) { }
        protected virtual void OnMouseMove(MouseEventArgs e) { }
        protected virtual void OnMouseWheel(MouseEventArgs e) { }
        protected virtual void OnMouseDoubleClick(MouseEventArgs e) { }
    }

    public abstract class Container : Control
    {
        public abstract IEnumerable<Control> Controls { get; }

        /// <summary>Every descendant control, depth-first in layout order.</summary>
        public IEnumerable<Control> Children =>
            Controls.SelectMany(c => c is Container container ? new[] { c }.Concat(container.Children) : new[] { c });
    }

    public class Panel : Container
    {
        public Control Content { get; set; }
        public Padding Padding { get; set; }
        public override IEnumerable<Control> Controls => Content != null ? new[] { Content } : Array.Empty<Control>();
    }

    public class Scrollable : Panel
    {
        public bool ExpandContentWidth { get; set; } = true;
        public bool ExpandContentHeight { get; set; } = true;
        public BorderType Border { get; set; }
    }

    public class Drawable : Panel
    {
        protected virtual void OnPaint(PaintEventArgs e) { }
    }

    public class DynamicLayout : Panel
    {
        private readonly List<List<Control>> _rows = new List<List<Control>>();
        private List<Control> _horizontal;

        public Size Spacing { get; set; }

        public void BeginHorizontal()
        {
            _horizontal = new List<Control>();
            _rows.Add(_horizontal);
        }

        public void EndHorizontal() => _horizontal = null;

        /// <summary>
        /// xscale, yscale and Spacing play no part here, because nothing is laid out. Eto uses them
        /// to size the cells of a row or column.
        /// </summary>
        public void Add(Control control, bool? xscale = null, bool? yscale = null)
        {
            if (_horizontal != null) _horizontal.Add(control);
            else _rows.Add(new List<Control> { control });
        }

        public override IEnumerable<Control> Controls => _rows.SelectMany(r => r).Where(c => c != null);
    }

    public class Label : Control
    {
        public string Text { get; set; }
        public Font Font { get; set; }
        public Color TextColor { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public TextAlignment TextAlignment { get; set; }
    }

    public class Button : Control
    {
        public event EventHandler<EventArgs> Click;

        public string Text { get; set; }
        public Font Font { get; set; }
        public Color TextColor { get; set; }
        public Image Image { get; set; }
        public ButtonImagePosition ImagePosition { get; set; }

        public void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
    }

    public class CheckBox : Control
    {
        private bool? _checked = false;

        public event EventHandler<EventArgs> CheckedChanged;

        public string Text { get; set; }
        public Color TextColor { get; set; }

        public bool? Checked
        {
            get => _checked;
            set
            {
                if (_checked == value) return;
                _checked = value;
                CheckedChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class TextBox : Control
    {
        public string Text { get; set; } = string.Empty;
        public Font Font { get; set; }
        public Color TextColor { get; set; }
        public TextAlignment TextAlignment { get; set; }
        /// <summary>
        /// SelectAll has no effect here; Eto selects the whole text in the box.
        /// </summary>
        public void SelectAll() { }
    }

    public class ImageView : Control
    {
        public Image Image { get; set; }
    }

    public class DropDown : Control
    {
        private int _selectedIndex = -1;

        public event EventHandler<EventArgs> SelectedIndexChanged;

        public Collection<string> Items { get; } = new Collection<string>();

        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                if (_selectedIndex == value) return;
                _selectedIndex = value;
                SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class NumericStepper : Control
    {
        private double _value;

        public event EventHandler<EventArgs> ValueChanged;

        public double MinValue { get; set; } = double.MinValue;
        public double MaxValue { get; set; } = double.MaxValue;
        public double Increment { get; set; } = 1;
        public int DecimalPlaces { get; set; }

        public double Value
        {
            get => _value;
            set
            {
                double clamped = Math.Clamp(value, MinValue, MaxValue);
                if (clamped == _value) return;
                _value = clamped;
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class UITimer : Widget
    {
        private DateTime _due;

        public event EventHandler<EventArgs> Elapsed;

        /// <summary>Interval in seconds.</summary>
        public double Interval { get; set; } = 1;
        public bool Started { get; private set; }

        public void Start()
        {
            _due = DateTime.UtcNow.AddSeconds(Interval);
            Started = true;
            Application.Timers.Add(this);
        }

        public void Stop()
        {
            Started = false;
            Application.Timers.Remove(this);
        }

        internal void Tick()
        {
            if (!Started || DateTime.UtcNow < _due) return;
            _due = DateTime.UtcNow.AddSeconds(Interval);
            Elapsed?.Invoke(this, EventArgs.Empty);
        }

        protected override void Dispose(bool disposing) => Stop();
    }

    public class Application
    {
        internal static readonly List<UITimer> Timers = new List<UITimer>();
        private readonly Queue<Action> _queue = new Queue<Action>();

        public Application() { Instance = this; }

        public static Application Instance { get; private set; }

        /// <summary>
        /// The action runs at once on the calling thread, whereas Eto marshals it onto the UI
        /// thread.
        /// </summary>
        public void Invoke(Action action) => action();

        public void AsyncInvoke(Action action) => _queue.Enqueue(action);

        /// <summary>Host side: runs the queued actions (and those they queue), then the timers that are due.</summary>
        public void RunIteration()
        {
            while (_queue.Count > 0) _queue.Dequeue()();
            foreach (var timer in Timers.ToList()) timer.Tick();
        }
    }

    public static class MessageBox
    {
        public static DialogResult Show(Control parent, string text, string caption, MessageBoxType type)
        {
            // The message goes to the console, and the result is Ok for every type here. Eto shows
            // a dialog and returns the button the user chose.
            Console.WriteLine($"{caption}: {text}");
            return DialogResult.Ok;
        }
    }

    public class FileFilter
    {
        public FileFilter(string name, params string[] extensions) { Name = name; Extensions = extensions; }
        public string Name { get; }
        public string[] Extensions { get; }
    }

    public abstract class FileDialog
    {
        public string Title { get; set; }
        public string FileName { get; set; }
        public Collection<FileFilter> Filters { get; } = new Collection<FileFilter>();

        /// <summary>Prints the title and reads a path from standard input; an empty line cancels.</summary>
        public DialogResult ShowDialog(Control parent)
        {
            Console.WriteLine(Title);
            string line = Console.ReadLine()?.Trim();
            if (string.IsNullOrEmpty(line)) return DialogResult.Cancel;
            FileName = line;
            return DialogResult.Ok;
        }
    }

    public class OpenFileDialog : FileDialog { }

    public class SaveFileDialog : FileDialog { }
}
