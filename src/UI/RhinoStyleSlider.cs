/*
 * A numeric slider drawn on a custom canvas that turns into a text box when double-clicked. The
 * outer panel holds the value, range, step and formatting options, and switches its Content
 * between the SliderCanvas and the TextBox. The canvas tells a single click from a double click
 * with a timer. A press starts a pending click that is applied when the timer fires. Moving beyond
 * a few pixels turns the press into a drag at once. A second press within the window opens the
 * editor. Every value change passes through the Value setter, which clamps, snaps and raises
 * ValueChanged. DragStarted and DragCompleted bracket each interaction, including edits and wheel
 * steps.
 */
using System;
using System.Globalization;
using Eto.Drawing;
using Eto.Forms;

namespace RhinoPerspectiveMatch.UI
{
    public class RhinoStyleSlider : Panel
    {
        #region Properties

        public double MinValue { get; set; }
        /// <summary>
        /// Changing the range does not re-clamp the stored value; the new range applies on the next
        /// Value assignment, while painting clamps only the fill fraction.
        /// </summary>
        public double MaxValue { get; set; } = 100.0;
        /// <summary>
        /// A Step of zero or less turns off snapping in the setter and in ValueFromX, but the mouse
        /// wheel still moves by 1.
        /// </summary>
        public double Step { get; set; } = 1.0;
        /// <summary>
        /// When set, both the display and the editor show the value rounded to a whole number. The
        /// display adds a percent sign, and Decimals and Suffix are ignored.
        /// </summary>
        public bool IsPercentage { get; set; }

        private string _suffix = string.Empty;
        /// <summary>
        /// A null suffix is stored as empty; any change repaints the track.
        /// </summary>
        public string Suffix
        {
            get => _suffix;
            set
            {
                if (_suffix != value)
                {
                    _suffix = value ?? string.Empty;
                    _track?.Invalidate();
                }
            }
        }

        /// <summary>
        /// Used to build an "F" format string for the display and the editor when IsPercentage is
        /// false.
        /// </summary>
        public int Decimals { get; set; } = 0;

        public bool IsDragging => _dragging;

        private double _value;
        /// <summary>
        /// The setter clamps, snaps to a multiple of Step counted from zero rather than from
        /// MinValue, then clamps again because rounding can step past a bound. Example: with range
        /// 0 to 11 and Step 4, assigning 11 rounds to 12 and is clamped back to 11.
        /// </summary>
        public double Value
        {
            get => _value;
            set
            {
                double clamped = Math.Clamp(value, MinValue, MaxValue);
                if (Step > 0)
                {
                    clamped = Math.Round(clamped / Step) * Step;
                    clamped = Math.Clamp(clamped, MinValue, MaxValue);
                }

                // Differences under 1e-6 are dropped, so assigning the current value neither
                // repaints nor raises ValueChanged.
                if (Math.Abs(clamped - _value) < 1e-6) return;

                _value = clamped;
                _track.Invalidate();
                ValueChanged?.Invoke(this, _value);
            }
        }

        public event EventHandler<double> ValueChanged;
        public event EventHandler<double> DragStarted;
        public event EventHandler<double> DragCompleted;

        internal void NotifyDragStarted()
        {
            DragStarted?.Invoke(this, _value);
        }

        #endregion

        #region Fields

        private bool _dragging;
        /// <summary>
        /// True while the text box replaces the canvas. Canvas handlers check it and ignore input
        /// while it is set.
        /// </summary>
        private bool _isEditing;
        /// <summary>
        /// The value to restore on Escape or when the typed text cannot be parsed.
        /// </summary>
        private double _valueBeforeEdit;

        private readonly SliderCanvas _track;
        private readonly TextBox _inputBox;

        #endregion

        public RhinoStyleSlider()
        {
            Height = 22;
            PerspectiveTheme.EnsureInitialized();

            _track = new SliderCanvas(this);
            _inputBox = new TextBox
            {
                Height = 22,
                Font = SystemFonts.Default(9),
                TextAlignment = TextAlignment.Center
            };

            // Enter commits and Escape cancels; both mark the key handled.
            _inputBox.KeyDown += (s, e) =>
            {
                if (e.Key == Keys.Enter)
                {
                    CommitEdit();
                    e.Handled = true;
                }
                else if (e.Key == Keys.Escape)
                {
                    CancelEdit();
                    e.Handled = true;
                }
            };

            // The _isEditing guard stops a second commit when focus leaves after Enter or Escape
            // has already ended the edit.
            _inputBox.LostFocus += (s, e) =>
            {
                if (_isEditing) CommitEdit();
            };

            Content = _track;

            PerspectiveTheme.ThemeChanged += OnThemeChanged;
            ApplyTheme();
        }

        /// <summary>
        /// Disposing the canvas also stops and releases its click timer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                PerspectiveTheme.ThemeChanged -= OnThemeChanged;
                _track.Dispose();
            }
            base.Dispose(disposing);
        }

        private void OnThemeChanged()
        {
            ApplyTheme();
            _track.Invalidate();
        }

        private void ApplyTheme()
        {
            _inputBox.BackgroundColor = PerspectiveTheme.SliderTrackBg;
            _inputBox.TextColor = PerspectiveTheme.SliderText;
        }

        #region Inline Edit Handlers

        /// <summary>
        /// Raises DragStarted before switching to the editor, clears any drag, and saves the
        /// current value for cancel. The editor text has no suffix or percent sign; for example,
        /// 12.5 with Decimals 2 shows "12.50". Focus and select-all are queued with AsyncInvoke, so
        /// they run on a later UI-loop pass after the text box has become the Content.
        /// </summary>
        public void StartEdit()
        {
            if (_isEditing) return;

            NotifyDragStarted();

            _isEditing = true;
            _dragging = false;
            _valueBeforeEdit = _value;

            string val = IsPercentage 
                ? ((int)Math.Round(_value)).ToString(CultureInfo.InvariantCulture)
                : _value.ToString($"F{Decimals}", CultureInfo.InvariantCulture);

            _inputBox.Text = val;
            _inputBox.ToolTip = $"Enter value ({MinValue} - {MaxValue}) and press Enter (Esc to cancel)";

            Content = _inputBox;

            Application.Instance.AsyncInvoke(() =>
            {
                _inputBox.Focus();
                _inputBox.SelectAll();
            });
        }

        /// <summary>
        /// Strips a trailing percent sign in percentage mode and the trimmed suffix
        /// case-insensitively, turns commas into dots, and parses with the invariant culture.
        /// Example: with suffix " mm", typing "12,5 mm" becomes "12.5", and Value then clamps and
        /// snaps it. Unparsable text restores the saved value. DragCompleted fires even when
        /// nothing changed.
        /// </summary>
        public void CommitEdit()
        {
            if (!_isEditing) return;
            _isEditing = false;

            string txt = _inputBox.Text?.Trim() ?? string.Empty;

            if (IsPercentage && txt.EndsWith("%"))
                txt = txt.Substring(0, txt.Length - 1).Trim();

            if (!string.IsNullOrEmpty(Suffix) && txt.EndsWith(Suffix.Trim(), StringComparison.OrdinalIgnoreCase))
                txt = txt.Substring(0, txt.Length - Suffix.Trim().Length).Trim();

            txt = txt.Replace(',', '.');

            if (double.TryParse(txt, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
            {
                Value = parsed;
            }
            else
            {
                Value = _valueBeforeEdit;
            }

            Content = _track;
            _track.Invalidate();
            DragCompleted?.Invoke(this, _value);
        }

        /// <summary>
        /// The text box never writes Value, so the restore normally changes nothing and raises no
        /// ValueChanged. DragCompleted still fires to pair with the DragStarted raised by
        /// StartEdit.
        /// </summary>
        public void CancelEdit()
        {
            if (!_isEditing) return;
            _isEditing = false;

            Value = _valueBeforeEdit;
            Content = _track;
            _track.Invalidate();
            DragCompleted?.Invoke(this, _value);
        }

        #endregion

        #region Drawing Helpers

        /// <summary>
        /// Maps a pixel x to a value by its fraction of the track width; width is floored at 1 to
        /// avoid division by zero. Example: width 200, range 0 to 100, Step 10, x 56 gives 0.28,
        /// then 28, which rounds to 30. An empty or inverted range returns MinValue.
        /// </summary>
        private double ValueFromX(float x)
        {
            if (MaxValue <= MinValue) return MinValue;

            double fraction = Math.Clamp((double)x / Math.Max(1f, _track.Width), 0.0, 1.0);
            double val = MinValue + fraction * (MaxValue - MinValue);

            if (Step > 0)
                val = Math.Round(val / Step) * Step;

            return Math.Clamp(val, MinValue, MaxValue);
        }

        /// <summary>
        /// The suffix is appended with no space, so any spacing has to be part of Suffix itself.
        /// </summary>
        private string FormatText()
        {
            if (IsPercentage)
            {
                return $"{(int)Math.Round(_value)}%";
            }

            string txt = _value.ToString($"F{Decimals}", CultureInfo.InvariantCulture);
            return !string.IsNullOrEmpty(Suffix) ? txt + Suffix : txt;
        }

        internal void NotifyDragCompleted()
        {
            DragCompleted?.Invoke(this, _value);
        }

        #endregion

        #region Slider Drawing Canvas

        /// <summary>
        /// Draws the track and handles the mouse, reading and writing the parent's private state
        /// directly: _value, _dragging and _isEditing.
        /// </summary>
        private sealed class SliderCanvas : Drawable
        {
            private readonly RhinoStyleSlider _parent;
            /// <summary>
            /// Its interval equals the double-click window, so a pending click is applied only once
            /// no second press has come.
            /// </summary>
            private UITimer _singleClickTimer;
            private bool _isMouseDown;
            private bool _isPendingSingleClick;
            private PointF _pendingClickLoc;
            /// <summary>
            /// _mouseDownLoc measures drag distance for the current press. _lastMouseDownLoc and
            /// _lastMouseDownTime detect a second press; a time of MinValue means there is no
            /// earlier press.
            /// </summary>
            private PointF _mouseDownLoc;
            private DateTime _lastMouseDownTime = DateTime.MinValue;
            private PointF _lastMouseDownLoc;
            
            /// <summary>
            /// Given in milliseconds; the timer interval divides it by 1000 because UITimer takes
            /// seconds.
            /// </summary>
            private const double DoubleClickThresholdMs = 320.0;
            /// <summary>
            /// How far, in pixels on either axis, the pointer must move from the press to turn a
            /// pending click into a drag.
            /// </summary>
            private const float DragMoveThreshold = 4f;
            /// <summary>
            /// How close, in pixels on either axis, a second press must land to the first to count
            /// as a double click.
            /// </summary>
            private const float DoubleClickDistanceThreshold = 8f;

            public SliderCanvas(RhinoStyleSlider parent)
            {
                _parent = parent;
                Cursor = Cursors.Pointer;

                _singleClickTimer = new UITimer
                {
                    Interval = DoubleClickThresholdMs / 1000.0
                };
                _singleClickTimer.Elapsed += OnSingleClickTimerElapsed;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    CancelSingleClickTimer();
                    if (_singleClickTimer != null)
                    {
                        _singleClickTimer.Elapsed -= OnSingleClickTimerElapsed;
                        _singleClickTimer.Dispose();
                        _singleClickTimer = null;
                    }
                }
                base.Dispose(disposing);
            }

            private void CancelSingleClickTimer()
            {
                if (_singleClickTimer != null && _singleClickTimer.Started)
                {
                    _singleClickTimer.Stop();
                }
            }

            /// <summary>
            /// Stopping the timer first makes it fire once per press. The value jumps to the
            /// pressed x. If the button is still held, the press becomes a drag so later moves
            /// follow the pointer. Otherwise DragCompleted closes the DragStarted raised on mouse
            /// down.
            /// </summary>
            private void OnSingleClickTimerElapsed(object sender, EventArgs e)
            {
                CancelSingleClickTimer();

                if (_parent._isEditing) return;

                if (_isPendingSingleClick)
                {
                    _isPendingSingleClick = false;
                    _parent.Value = _parent.ValueFromX(_pendingClickLoc.X);

                    if (_isMouseDown)
                    {
                        _parent._dragging = true;
                    }
                    else
                    {
                        _parent.NotifyDragCompleted();
                    }
                }
            }

            /// <summary>
            /// Only the primary button counts. A second press within 320 ms and 8 px of the
            /// previous one is treated as a double click here, without waiting for the platform
            /// event. If the first click is still pending, its DragStarted is closed before the
            /// editor opens. Any other press is recorded, raises DragStarted and restarts the
            /// timer.
            /// </summary>
            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                if (e.Buttons != MouseButtons.Primary) return;

                var now = DateTime.UtcNow;
                double msSinceLast = (now - _lastMouseDownTime).TotalMilliseconds;
                float dX = Math.Abs(e.Location.X - _lastMouseDownLoc.X);
                float dY = Math.Abs(e.Location.Y - _lastMouseDownLoc.Y);

                if (msSinceLast < DoubleClickThresholdMs && dX < DoubleClickDistanceThreshold && dY < DoubleClickDistanceThreshold)
                {
                    // Force Double Click execution
                    CancelSingleClickTimer();
                    if (_isPendingSingleClick) _parent.NotifyDragCompleted();
                    _isPendingSingleClick = false;
                    _isMouseDown = false;
                    _parent._dragging = false;
                    _lastMouseDownTime = DateTime.MinValue; // Reset state
                    _parent.StartEdit();
                    e.Handled = true;
                    return;
                }

                _lastMouseDownTime = now;
                _lastMouseDownLoc = e.Location;

                _mouseDownLoc = e.Location;
                _pendingClickLoc = e.Location;
                _isMouseDown = true;
                _isPendingSingleClick = true;

                if (!_parent._isEditing)
                {
                    _parent.NotifyDragStarted();
                }

                CancelSingleClickTimer();
                if (_singleClickTimer != null)
                {
                    _singleClickTimer.Start();
                }
            }

            /// <summary>
            /// Repeats the same reset as the manual detection. Both paths can run for one double
            /// click; the second StartEdit returns at once because editing has already begun.
            /// </summary>
            protected override void OnMouseDoubleClick(MouseEventArgs e)
            {
                base.OnMouseDoubleClick(e);
                
                CancelSingleClickTimer();
                if (_isPendingSingleClick) _parent.NotifyDragCompleted();
                _isPendingSingleClick = false;
                _isMouseDown = false;
                _parent._dragging = false;
                _lastMouseDownTime = DateTime.MinValue; // Reset state

                _parent.StartEdit();
                e.Handled = true;
            }

            /// <summary>
            /// Example: after a press at x 100, moving to 103 keeps the click pending, while 104
            /// starts a drag and sets the value from the pointer at once.
            /// </summary>
            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);

                if (_parent._isEditing) return;

                // If we are waiting for a potential double-click
                if (_isMouseDown && _isPendingSingleClick)
                {
                    float dX = Math.Abs(e.Location.X - _mouseDownLoc.X);
                    float dY = Math.Abs(e.Location.Y - _mouseDownLoc.Y);

                    // If moved beyond threshold, convert to immediate drag
                    if (dX >= DragMoveThreshold || dY >= DragMoveThreshold)
                    {
                        CancelSingleClickTimer();
                        _isPendingSingleClick = false;
                        _parent._dragging = true;
                        _parent.Value = _parent.ValueFromX(e.Location.X);
                    }
                }
                // If we are already in drag mode
                else if (_parent._dragging)
                {
                    _parent.Value = _parent.ValueFromX(e.Location.X);
                }
            }

            /// <summary>
            /// Only drags raise DragCompleted here. A quick click leaves completion to the timer,
            /// which then finds _isMouseDown false.
            /// </summary>
            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);
                _isMouseDown = false;

                bool wasDragging = _parent._dragging;
                _parent._dragging = false;

                if (wasDragging)
                {
                    _parent.NotifyDragCompleted();
                }
            }

            /// <summary>
            /// Each wheel event moves exactly one step whatever its delta, using 1 when Step is
            /// zero or less. It cancels any pending click so that click is not applied later, and
            /// brackets the change with DragStarted and DragCompleted.
            /// </summary>
            protected override void OnMouseWheel(MouseEventArgs e)
            {
                base.OnMouseWheel(e);
                if (_parent._isEditing) return;

                CancelSingleClickTimer();
                _isPendingSingleClick = false;

                _parent.NotifyDragStarted();
                double step = _parent.Step > 0 ? _parent.Step : 1.0;
                double delta = (e.Delta.Height > 0 ? 1.0 : -1.0) * step;
                _parent.Value = Math.Clamp(_parent.Value + delta, _parent.MinValue, _parent.MaxValue);
                _parent.NotifyDragCompleted();
                e.Handled = true;
            }

            /// <summary>
            /// Skips drawing at 2 px or less in either dimension. The fill width is proportional to
            /// the value's place in the range; for example, range 0 to 100, value 25 and width 200
            /// give a 50 px fill, and fills of 1 px or less are not drawn. The border is drawn one
            /// pixel in from the right and bottom edges so it stays inside the control. The text is
            /// centred.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;

                float w = Width;
                float h = Height;

                if (w <= 2 || h <= 2) return;

                Color trackBg = PerspectiveTheme.SliderTrackBg;
                g.FillRectangle(trackBg, 0, 0, w, h);

                double range = _parent.MaxValue - _parent.MinValue;
                double frac = range > 0 ? Math.Clamp((_parent._value - _parent.MinValue) / range, 0.0, 1.0) : 0.0;
                float fillW = (float)(frac * w);

                if (fillW > 1f)
                {
                    Color fillCol = PerspectiveTheme.SliderFillBg;
                    g.FillRectangle(fillCol, 0, 0, fillW, h);
                }

                Color borderCol = PerspectiveTheme.SliderBorder;
                g.DrawRectangle(borderCol, 0, 0, w - 1, h - 1);

                string displayText = _parent.FormatText();
                Font textFont = SystemFonts.Default(9);
                SizeF sz = g.MeasureString(textFont, displayText);
                g.DrawText(textFont, PerspectiveTheme.SliderText, (w - sz.Width) * 0.5f, (h - sz.Height) * 0.5f, displayText);
            }
        }

        #endregion
    }
}
