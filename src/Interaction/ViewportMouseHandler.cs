using System;
using System.Drawing;
using Rhino.UI;
using Rhino.Display;
using Rhino.Geometry;
using RhinoPerspectiveMatch.Core;
using Point = System.Drawing.Point;

namespace RhinoPerspectiveMatch.Interaction
{
    /// <summary>
    /// Handles mouse interactions with the Perspective Match guides on the Rhino viewport.
    /// Performs hit testing on the Origin and line handles, and updates their 2D positions
    /// while the left mouse button is pressed.
    /// </summary>
    public sealed class ViewportMouseHandler : MouseCallback
    {
        private readonly PerspectiveMatchData _data;
        private readonly Action _onGuidesChanged;
        private readonly Action _onDragCompleted;
        /// <summary>
        /// _activeHandle and _hoveredHandle hold the names HitTest returns. A name starting with
        /// "Line_" moves a whole line, and any other name moves a single point.
        /// </summary>
        private string _activeHandle;
        private string _hoveredHandle;
        /// <summary>
        /// Also set for left presses that miss every handle, so hover testing stays off while Rhino
        /// handles that press.
        /// </summary>
        private bool _isLeftDown;
        private bool _isMiddleDown;
        private Point? _lastMousePoint;
        private Point? _dragStartMousePoint;
        private Point2d? _dragStartHandlePos;
        private bool _isShiftDown;
        /// <summary>
        /// Ortho state captured at drag start. It is restored on left release or when the handler
        /// is disabled, then cleared so it is restored only once.
        /// </summary>
        private bool _savedOrtho;
        /// <summary>
        /// Handle hits use a square box, not a circle: a handle drawn at (100, 100) is hit anywhere
        /// from 86 to 114 on both axes.
        /// </summary>
        private const double HitRadiusPx = 14.0;
        /// <summary>
        /// Maximum pixel distance from a guide's body, measured to the nearest point of the finite
        /// segment.
        /// </summary>
        private const double LineHitTolerancePx = 14.0;

        public ViewportMouseHandler(PerspectiveMatchData data, Action onGuidesChanged,
            Action onDragCompleted = null)
        {
            _data = data;
            _onGuidesChanged = onGuidesChanged;
            _onDragCompleted = onDragCompleted;
        }

        /// <summary>
        /// The name of the geometric point currently being dragged, e.g. "Origin", "X1A", "Line_X1".
        /// Returns null if no point is being dragged.
        /// </summary>
        public string ActiveHandle => _activeHandle;

        /// <summary>
        /// Fires when the active dragging handle changes (or when it is released).
        /// </summary>
        public event Action<string> ActiveHandleChanged;

        /// <summary>
        /// Fires once when a drag begins (mouse-down on a handle) — used to auto-open the panel.
        /// </summary>
        public event Action DragStarted;

        /// <summary>
        /// The name of the geometric handle currently under the mouse pointer (hot state).
        /// Returns null if the mouse is not hovering over any handle.
        /// </summary>
        public string HoveredHandle => _hoveredHandle;

        /// <summary>
        /// Fires when the hovered handle changes (mouse enters or leaves a handle).
        /// </summary>
        public event Action<string> HoveredHandleChanged;

        /// <summary>
        /// Gets whether precision (Shift/Ctrl) mode is currently active on the viewport.
        /// </summary>
        public bool IsPrecisionMode => _isShiftDown;

        /// <summary>
        /// Fires when the modifier-key precision state changes (Shift or Ctrl pressed/released).
        /// </summary>
        public event Action<bool> PrecisionChanged;

        /// <summary>
        /// Enables or disables the mouse callback.
        /// </summary>
        public new bool Enabled
        {
            get => base.Enabled;
            set
            {
                base.Enabled = value;
                // Disabling ends any drag, hover or precision state and raises the matching events
                // with null or false, so listeners drop their highlights. _onDragCompleted is not
                // invoked on this path.
                if (!value)
                {
                    if (_activeHandle != null)
                    {
                        _activeHandle = null;
                        ActiveHandleChanged?.Invoke(null);
                    }
                    if (_hoveredHandle != null)
                    {
                        _hoveredHandle = null;
                        HoveredHandleChanged?.Invoke(null);
                    }
                    _lastMousePoint = null;
                    if (_isShiftDown)
                    {
                        _isShiftDown = false;
                        PrecisionChanged?.Invoke(false);
                    }
                    // Ortho is turned back on only if the drag turned it off.
                    if (_savedOrtho)
                    {
                        Rhino.ApplicationSettings.ModelAidSettings.Ortho = true;
                        _savedOrtho = false;
                    }
                    _isLeftDown = false;
                    _isMiddleDown = false;
                }
            }
        }

        /// <summary>
        /// Clears the current hover state (e.g. when the cursor leaves the viewport widget).
        /// </summary>
        public void ClearHover()
        {
            if (_hoveredHandle != null)
            {
                _hoveredHandle = null;
                HoveredHandleChanged?.Invoke(null);
            }
        }

        /// <summary>
        /// Records mouse-down position; checks hit testing to select dragging handles.
        /// </summary>
        protected override void OnMouseDown(MouseCallbackEventArgs e)
        {
            // With matching disabled, all input goes straight to Rhino.
            if (!_data.IsEnabled)
            {
                base.OnMouseDown(e);
                return;
            }

            var vp = e.View?.ActiveViewport;
            // Guides are interactive only in perspective viewports. Parallel views fall through to
            // default handling.
            if (vp == null || !vp.IsPerspectiveProjection)
            {
                base.OnMouseDown(e);
                return;
            }

            // Middle presses are tracked only so that hover stays off while Rhino pans.
            if (e.MouseButton == MouseButton.Middle)
            {
                _isMiddleDown = true;
            }
            else if (e.MouseButton == MouseButton.Left)
            {
                // With guides hidden or the camera locked, no hit test runs and the click reaches
                // Rhino as a normal left press.
                if (_data.ShowGuides && !_data.IsCameraLocked)
                {
                    var clientRect = vp.Bounds;
                    double outW = clientRect.Width;
                    double outH = clientRect.Height;
                    // Viewports of 10 px or less in either dimension are ignored, so the image
                    // rect never degenerates.
                    if (outW > 10 && outH > 10)
                    {
                        // OnMouseMove uses the same 24 px padding, so clicks and drags map through
                        // one rect.
                        var imageRect = _data.GetImageRect(outW, outH, padding: 24);

                        // ViewportPoint is in absolute desktop coordinates;
                        // subtract the viewport top-left to get widget-relative coords.
                        double screenX = e.ViewportPoint.X - clientRect.Left;
                        double screenY = e.ViewportPoint.Y - clientRect.Top;

                        string hit = HitTest(screenX, screenY, outW, outH, imageRect);
                        if (hit != null)
                        {
                            _isLeftDown = true;
                            _activeHandle = hit;
                            _lastMousePoint = e.ViewportPoint;
                            _dragStartMousePoint = e.ViewportPoint;
                            _dragStartHandlePos = _data.GetHandlePosition(hit);
                            _isShiftDown = e.ShiftKeyDown || e.CtrlKeyDown;
                            // Ortho is recorded before being forced off, so the user's setting
                            // comes back on release.
                            _savedOrtho = Rhino.ApplicationSettings.ModelAidSettings.Ortho;
                            if (_savedOrtho)
                            {
                                Rhino.ApplicationSettings.ModelAidSettings.Ortho = false;
                            }
                            // Listeners see the new handle and the precision state before
                            // DragStarted fires.
                            ActiveHandleChanged?.Invoke(hit);
                            PrecisionChanged?.Invoke(_isShiftDown);
                            DragStarted?.Invoke();
                            vp.ParentView?.Redraw();
                            // Cancelling keeps Rhino from also treating this press as a selection
                            // or view drag.
                            e.Cancel = true;
                            return;
                        }
                    }
                }
                // A miss still marks the button down, so hover updates pause until release.
                _isLeftDown = true;
            }

            base.OnMouseDown(e);
        }

        /// <summary>
        /// Updates the 2D position of the grabbed handle as mouse moves.
        /// </summary>
        protected override void OnMouseMove(MouseCallbackEventArgs e)
        {
            if (!_data.IsEnabled)
            {
                base.OnMouseMove(e);
                return;
            }

            var vp = e.View?.ActiveViewport;
            if (vp == null || !vp.IsPerspectiveProjection)
            {
                base.OnMouseMove(e);
                return;
            }

            // e.ViewportPoint is in absolute desktop coordinates.
            var clientRect = vp.Bounds;
            double outW = clientRect.Width;
            double outH = clientRect.Height;
            if (outW <= 10 || outH <= 10)
            {
                base.OnMouseMove(e);
                return;
            }

            var imageRect = _data.GetImageRect(outW, outH, padding: 24);

            // Active drag
            if (_activeHandle != null && _isLeftDown)
            {
                e.Cancel = true; // Capture all events during drag

                // Detect precision / relative mode changes mid-drag
                bool shiftNow = e.ShiftKeyDown || e.CtrlKeyDown;
                // Shift or Ctrl may change mid-drag. The event fires only on transitions, not on
                // every move.
                if (shiftNow != _isShiftDown)
                {
                    _isShiftDown = shiftNow;
                    PrecisionChanged?.Invoke(shiftNow);
                }

                // Enforce Ortho = Off during drag because custom 2D guides do not map to 3D grid planes
                if (Rhino.ApplicationSettings.ModelAidSettings.Ortho)
                {
                    Rhino.ApplicationSettings.ModelAidSettings.Ortho = false;
                }

                Point currentMousePoint = e.ViewportPoint;
                if (_activeHandle.StartsWith("Line_"))
                {
                    // Entire-line drag: always relative to last frame
                    if (_lastMousePoint.HasValue)
                    {
                        double deltaScreenX = currentMousePoint.X - _lastMousePoint.Value.X;
                        double deltaScreenY = currentMousePoint.Y - _lastMousePoint.Value.Y;
                        // Precision mode scales motion to one fifth. A 10 px mouse move over an
                        // 800 px-wide image shifts the line by 2 / 800 = 0.0025 in normalized
                        // units.
                        if (shiftNow)
                        {
                            deltaScreenX *= 0.2;
                            deltaScreenY *= 0.2;
                        }
                        // Deltas are divided by the image size, not the viewport size, because
                        // handle coordinates are fractions of the image rect.
                        double normDx = deltaScreenX / imageRect.Width;
                        double normDy = deltaScreenY / imageRect.Height;
                        _data.MoveLine(_activeHandle, normDx, normDy);
                    }
                }
                else
                {
                    // Point handle drag: absolute follow, normal or relative
                    double newX_norm, newY_norm;
                    // A precision drag offsets the handle's current position by a scaled delta, so
                    // the handle lags the cursor. Once Shift and Ctrl are released, the handle
                    // jumps back under the cursor.
                    if (shiftNow && _lastMousePoint.HasValue)
                    {
                        double dScreenX = currentMousePoint.X - _lastMousePoint.Value.X;
                        double dScreenY = currentMousePoint.Y - _lastMousePoint.Value.Y;
                        var curPos = _data.GetHandlePosition(_activeHandle);
                        // Clamping to 0.005..0.995 keeps every handle just inside the image, so it
                        // stays visible and can be grabbed again.
                        newX_norm = Math.Clamp(curPos.X + dScreenX * 0.2 / imageRect.Width, 0.005, 0.995);
                        newY_norm = Math.Clamp(curPos.Y + dScreenY * 0.2 / imageRect.Height, 0.005, 0.995);
                    }
                    else
                    {
                        double screenX = e.ViewportPoint.X - clientRect.Left;
                        double screenY = e.ViewportPoint.Y - clientRect.Top;
                        // Example: imageRect X = 24, Width = 800, cursor at screenX 424 gives (424
                        // − 24) / 800 = 0.5.
                        newX_norm = Math.Clamp((screenX - imageRect.X) / imageRect.Width, 0.005, 0.995);
                        newY_norm = Math.Clamp((screenY - imageRect.Y) / imageRect.Height, 0.005, 0.995);
                    }
                    _data.SetHandlePosition(_activeHandle, new Point2d(newX_norm, newY_norm));
                }

                // Updated on every move because line drags and precision drags take deltas from
                // the previous move, not from the drag start.
                _lastMousePoint = currentMousePoint;

                _onGuidesChanged();
                vp.ParentView?.Redraw();
                // Returning here skips base.OnMouseMove, so Rhino sees no moves during a handle
                // drag.
                return;
            }
            else if (_data.ShowGuides && !_data.IsCameraLocked && !_isLeftDown && !_isMiddleDown)
            {
                // Hover detection (no drag in progress)
                double screenX = e.ViewportPoint.X - clientRect.Left;
                double screenY = e.ViewportPoint.Y - clientRect.Top;

                string newHover = HitTest(screenX, screenY, outW, outH, imageRect);
                // Events and redraws fire only when the hovered handle changes, not on every move.
                if (newHover != _hoveredHandle)
                {
                    _hoveredHandle = newHover;
                    HoveredHandleChanged?.Invoke(newHover);
                    vp.ParentView?.Redraw();
                }
            }

            base.OnMouseMove(e);
        }

        /// <summary>
        /// Ends dragging on left mouse button release.
        /// </summary>
        protected override void OnMouseUp(MouseCallbackEventArgs e)
        {
            // Release has no IsEnabled check, so the button flags are cleared even after matching
            // is switched off.
            var vp = e.View?.ActiveViewport;
            if (vp == null || !vp.IsPerspectiveProjection)
            {
                _isLeftDown = false;
                _isMiddleDown = false;
                base.OnMouseUp(e);
                return;
            }

            if (e.MouseButton == MouseButton.Left)
            {
                _isLeftDown = false;
                _lastMousePoint = null;
                _dragStartMousePoint = null;
                _dragStartHandlePos = null;
                // Ortho is restored and precision cleared before ActiveHandleChanged and
                // _onDragCompleted fire, so completion handlers see the user's settings again.
                if (_savedOrtho)
                {
                    Rhino.ApplicationSettings.ModelAidSettings.Ortho = true;
                    _savedOrtho = false;
                }
                if (_isShiftDown)
                {
                    _isShiftDown = false;
                    PrecisionChanged?.Invoke(false);
                }
                // Only a real handle drag raises the release events and consumes the mouse-up. A
                // plain left click passes on to Rhino.
                if (_activeHandle != null)
                {
                    _activeHandle = null;
                    ActiveHandleChanged?.Invoke(null);
                    _onDragCompleted?.Invoke();
                    e.View?.Redraw();
                    e.Cancel = true;
                    return;
                }
            }
            else if (e.MouseButton == MouseButton.Middle)
            {
                _isMiddleDown = false;
            }

            base.OnMouseUp(e);
        }

        /// <summary>
        /// Performs screen-space hit testing to determine if the point (sx, sy) is over a draggable point.
        /// </summary>
        private string HitTest(double sx, double sy, double w, double h, RectangleF imageRect)
        {
            // Maps normalized image coordinates to widget pixels. Example: rel (0.5, 0.25) in rect
            // (24, 24, 800, 600) gives (424, 174).
            Point2d ToScreenPt(Point2d rel) => new Point2d(imageRect.X + rel.X * imageRect.Width, imageRect.Y + rel.Y * imageRect.Height);

            bool IsNear(Point2d rel)
            {
                var screenPt = ToScreenPt(rel);
                return Math.Abs(screenPt.X - sx) <= HitRadiusPx && Math.Abs(screenPt.Y - sy) <= HitRadiusPx;
            }

            // Point handles are tested before line bodies, so grabbing an endpoint never moves its
            // whole line. Within each group, the first match wins when handles overlap. The Origin
            // is locked together with the Z guides.
            if (!_data.LockZGuides && IsNear(_data.Origin))
                return "Origin";

            if (!_data.LockXGuides)
            {
                if (IsNear(_data.X1A)) return "X1A";
                if (IsNear(_data.X1B)) return "X1B";
                if (IsNear(_data.X2A)) return "X2A";
                if (IsNear(_data.X2B)) return "X2B";
            }

            if (!_data.LockYGuides)
            {
                if (IsNear(_data.Y1A)) return "Y1A";
                if (IsNear(_data.Y1B)) return "Y1B";
                if (IsNear(_data.Y2A)) return "Y2A";
                if (IsNear(_data.Y2B)) return "Y2B";
            }

            // Z handles exist only in "3point" mode.
            if (_data.Mode == "3point" && !_data.LockZGuides)
            {
                if (IsNear(_data.Z1A)) return "Z1A";
                if (IsNear(_data.Z1B)) return "Z1B";
                if (IsNear(_data.Z2A)) return "Z2A";
                if (IsNear(_data.Z2B)) return "Z2B";
            }

            // Line Body Hit Testing
            var clickPos = new Point2d(sx, sy);

            // 1. Z Face Line: origin → screen vanishing point
            if (!_data.LockZGuides)
            {
                // The Z line direction comes from a solve of the current data, so it follows every
                // guide edit.
                var solved = PerspectiveSolver.Solve(_data, w, h);
                double zDirX = solved.ScreenZDir.X;
                double zDirY = solved.ScreenZDir.Y;
                // The line runs 140 direction units behind the origin and 1.5 × the larger
                // viewport side ahead of it, e.g. 1800 for a 1200 × 800 viewport, so it reaches
                // past the edge.
                double lineLength = Math.Max(w, h) * 1.5;
                var origScreen = ToScreenPt(_data.Origin);
                var zLineStart = new Point2d(origScreen.X - zDirX * 140, origScreen.Y - zDirY * 140);
                var zLineEnd = new Point2d(origScreen.X + zDirX * lineLength, origScreen.Y + zDirY * lineLength);

                if (IsNearScreenSegment(clickPos, zLineStart, zLineEnd, LineHitTolerancePx))
                    return "Line_ZOrigin";
            }

            // 2. X Guides
            if (!_data.LockXGuides)
            {
                if (IsNearScreenSegment(clickPos, ToScreenPt(_data.X1A), ToScreenPt(_data.X1B), LineHitTolerancePx))
                    return "Line_X1";
                if (IsNearScreenSegment(clickPos, ToScreenPt(_data.X2A), ToScreenPt(_data.X2B), LineHitTolerancePx))
                    return "Line_X2";
            }

            // 3. Y Guides
            if (!_data.LockYGuides)
            {
                if (IsNearScreenSegment(clickPos, ToScreenPt(_data.Y1A), ToScreenPt(_data.Y1B), LineHitTolerancePx))
                    return "Line_Y1";
                if (IsNearScreenSegment(clickPos, ToScreenPt(_data.Y2A), ToScreenPt(_data.Y2B), LineHitTolerancePx))
                    return "Line_Y2";
            }

            // 4. Z Guides (3-point mode)
            if (_data.Mode == "3point" && !_data.LockZGuides)
            {
                if (IsNearScreenSegment(clickPos, ToScreenPt(_data.Z1A), ToScreenPt(_data.Z1B), LineHitTolerancePx))
                    return "Line_Z1";
                if (IsNearScreenSegment(clickPos, ToScreenPt(_data.Z2A), ToScreenPt(_data.Z2B), LineHitTolerancePx))
                    return "Line_Z2";
            }

            return null;
        }

        /// <summary>
        /// Checks if a point is within a certain pixel tolerance of a finite screen segment.
        /// </summary>
        private static bool IsNearScreenSegment(Point2d pt, Point2d a, Point2d b, double tolPx)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double lenSq = dx * dx + dy * dy;
            // A segment shorter than about 0.001 px is treated as a point, which avoids dividing
            // by a near-zero length.
            if (lenSq < 1e-6)
            {
                double d = Math.Sqrt((pt.X - a.X) * (pt.X - a.X) + (pt.Y - a.Y) * (pt.Y - a.Y));
                return d <= tolPx;
            }
            // t is clamped to the segment, so points past an end are measured to that endpoint.
            // Example: a (0,0), b (100,0), pt (150,10): t = 1.5 becomes 1, and the distance is
            // √2600 ≈ 51 > 14, so there is no hit.
            double t = Math.Clamp(((pt.X - a.X) * dx + (pt.Y - a.Y) * dy) / lenSq, 0, 1);
            double projX = a.X + t * dx;
            double projY = a.Y + t * dy;
            return Math.Sqrt((pt.X - projX) * (pt.X - projX) + (pt.Y - projY) * (pt.Y - projY)) <= tolPx;
        }
    }
}
