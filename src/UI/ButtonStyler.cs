/*
 * Restyles Eto buttons on Windows by reaching through each button's handler to its underlying WPF
 * control with reflection, then applying a rounded ControlTemplate, a border brush, a hand cursor
 * and rendering hints. Templates are parsed from generated XAML into one shared dark and one
 * shared light instance, and are rebuilt only when the requested corner radius changes or
 * ResetTemplates clears them. The state setters change the Eto background and the WPF border
 * together, and SyncBorderBrush recovers that pairing from the background whenever a template is
 * applied. Off Windows or without a handler, calls return early or fall back to plain button text,
 * and errors are swallowed.
 */
using System;
using System.Reflection;

namespace RhinoPerspectiveMatch.UI
{
    /// <summary>
    /// Applies modern rounded-border styles to Eto buttons using native WPF resources.
    /// Does nothing when a button has no handler (headless use).
    /// </summary>
    public static class ButtonStyler
    {
        /// <summary>
        /// Parsed WPF templates for each theme, shared by every styled button; null until
        /// EnsureTemplates parses them and again after ResetTemplates.
        /// </summary>
        private static object _darkTemplate;
        private static object _lightTemplate;
        /// <summary>
        /// Together with _cornerRadius this records which radius the current templates were built
        /// for; EnsureTemplates checks both before rebuilding.
        /// </summary>
        private static bool _initialized = false;
        private static int _cornerRadius;
        /// <summary>
        /// Guards template building and reset so two threads never parse or clear the templates at
        /// the same time.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Resolved once when the class is first used; if the handler type is not found this is
        /// null and every caller looks up Control on the handler's own runtime type instead.
        /// </summary>
        private static readonly System.Reflection.PropertyInfo ControlProp = 
            typeof(Eto.Forms.Control).Assembly.GetType("Eto.Wpf.Forms.Controls.ButtonHandler")
                ?.GetProperty("Control", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);

        /// <summary>
        /// Applies modern styling to an existing Eto Button.
        /// </summary>
        /// <param name="button">The target Eto Button.</param>
        /// <param name="cornerRadiusPixels">Custom pill-rounding radius.</param>
        public static void ApplyModernStyle(Eto.Forms.Button button, int cornerRadiusPixels = 4)
        {
            // A null button is ignored rather than throwing, as in every public method here that
            // takes a button.
            if (button == null)
            {
                return;
            }

            // ── macOS guard + desktop-only guard ──────────────────────────────
            if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                return; // Avoids loading WPF template engine on mac
            }

            try
            {
                // Templates are built before the handler check, so even a headless call builds
                // them once for this radius. A radius different from the previous call rebuilds
                // both templates, and the new ones apply only to buttons styled from then on.
                EnsureTemplates(cornerRadiusPixels);

                // Without a UI, button.Handler is null.
                var handler = button.Handler;
                if (handler == null)
                {
                    return; // No WPF object tree to style.
                }

                // Uses the cached property first; if that is null or returns null, it searches the
                // handler's runtime type for a Control property, including non-public ones.
                object wpfBtn = ControlProp?.GetValue(handler) ?? handler.GetType().GetProperty("Control", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(handler);
                if (wpfBtn != null)
                {
                    var templateProp = wpfBtn.GetType().GetProperty("Template", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                    // The theme is read at call time, so buttons styled before a theme change keep
                    // their old template until they are styled again.
                    var template = PerspectiveTheme.IsDarkMode ? _darkTemplate : _lightTemplate;
                    
                    // Apply template
                    if (template != null && templateProp != null)
                    {
                        // When parsing failed the template is null, and the button keeps its
                        // default look but still gets the border, cursor and rendering settings
                        // below.
                        templateProp.SetValue(wpfBtn, template);
                    }

                    // ── DYNAMIC BORDER SYNC ───────────────────────────────────
                    // Sync the control's BorderBrush to the border color that
                    // belongs to its current background state.
                    SyncBorderBrush(wpfBtn, button.BackgroundColor);

                    // Cursor = Hand for pointer feel
                    try
                    {
                        // Cursors is resolved by name from PresentationCore; if either lookup
                        // fails, the cursor is left unchanged.
                        var cursorProp = wpfBtn.GetType().GetProperty("Cursor", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                        var handCursor = System.Type.GetType("System.Windows.Input.Cursors, PresentationCore")?
                            .GetProperty("Hand", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null);
                        if (handCursor != null && cursorProp != null)
                        {
                            cursorProp.SetValue(wpfBtn, handCursor);
                        }
                    }
                    catch { }

                    // Apply pixel-perfect rendering and subpixel anti-aliasing hints to button and icon child
                    try
                    {
                        // The direct cast path also sets bitmap scaling and ClearType, while the
                        // reflection fallback below sets only the two layout properties.
                        var fe = wpfBtn as System.Windows.FrameworkElement;
                        if (fe != null)
                        {
                            fe.SnapsToDevicePixels = true;
                            fe.UseLayoutRounding = true;
                            System.Windows.Media.RenderOptions.SetBitmapScalingMode(fe, System.Windows.Media.BitmapScalingMode.HighQuality);
                            System.Windows.Media.RenderOptions.SetClearTypeHint(fe, System.Windows.Media.ClearTypeHint.Enabled);
                        }
                        else
                        {
                            // Generic reflection fallback for UIElement properties
                            wpfBtn.GetType().GetProperty("SnapsToDevicePixels")?.SetValue(wpfBtn, true);
                            wpfBtn.GetType().GetProperty("UseLayoutRounding")?.SetValue(wpfBtn, true);
                        }

                        // ImagePart is read from the Eto handler, not from the WPF button; when it
                        // is absent or not a FrameworkElement, only the button itself gets the
                        // rendering hints.
                        var imgHandler = handler.GetType().GetProperty("ImagePart", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(handler);
                        var img = imgHandler as System.Windows.FrameworkElement;
                        if (img != null)
                        {
                            img.SnapsToDevicePixels = true;
                            img.UseLayoutRounding = true;
                            System.Windows.Media.RenderOptions.SetBitmapScalingMode(img, System.Windows.Media.BitmapScalingMode.HighQuality);
                        }
                    }
                    catch { }
                }
            }
            catch
            {
                // Ignore malformed or missing template parts silently
            }
        }

        /// <summary>
        /// Updates the button to Checked (Active) state - Soft Green.
        /// </summary>
        public static void SetCheckedState(Eto.Forms.Button button, bool isChecked)
        {
            if (button == null)
            {
                return;
            }
            // Background and border are set as a pair, and SyncBorderBrush later depends on the
            // background being one of these exact theme colors. For example, true gives
            // ButtonCheckedGreen with ButtonCheckedGreenBorder, and false returns to ButtonIdleBg
            // with ButtonBorder.
            button.BackgroundColor = isChecked ? PerspectiveTheme.ButtonCheckedGreen : PerspectiveTheme.ButtonIdleBg;
            SetButtonBorder(button, isChecked ? PerspectiveTheme.ButtonCheckedGreenBorder : PerspectiveTheme.ButtonBorder);
        }

        /// <summary>
        /// Updates the button to Locked state - Soft Red.
        /// </summary>
        public static void SetLockedState(Eto.Forms.Button button, bool isLocked)
        {
            if (button == null)
            {
                return;
            }
            // Uses the same idle colors as SetCheckedState, so the last call wins:
            // SetLockedState(b, false) also removes a checked green background.
            button.BackgroundColor = isLocked ? PerspectiveTheme.ButtonLockedRed : PerspectiveTheme.ButtonIdleBg;
            SetButtonBorder(button, isLocked ? PerspectiveTheme.ButtonLockedRedBorder : PerspectiveTheme.ButtonBorder);
        }

        /// <summary>
        /// Updates the control's BorderBrush represented as a 1px rounded border.
        /// </summary>
        public static void SetButtonBorder(Eto.Forms.Button button, Eto.Drawing.Color borderColor)
        {
            // Changes only the WPF border and leaves Eto's background as it is, so a later
            // ApplyModernStyle derives the border from the background again and may replace this
            // color.
            if (button == null || !System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                return;
            }
            try
            {
                var handler = button.Handler;
                if (handler == null)
                {
                    return;
                }
                object wpfBtn = ControlProp?.GetValue(handler) ?? handler.GetType().GetProperty("Control", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(handler);
                if (wpfBtn != null)
                {
                    SetControlBorderBrush(wpfBtn, borderColor);
                }
            }
            catch { }
        }

        /// <summary>
        /// Updates the Invert button content (mirror arrow plus an axis letter colored by its axis).
        /// </summary>
        public static void SetInvertButtonContent(Eto.Forms.Button button, string axisLetter, bool isChecked)
        {
            if (button == null)
            {
                return;
            }

            if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                // Off Windows the label is plain text with no coloring for each axis.
                button.Text = "⇄ " + axisLetter;
                return;
            }

            try
            {
                var handler = button.Handler;
                if (handler == null)
                {
                    // A headless button keeps whatever content it already had.
                    return;
                }
                object wpfBtn = ControlProp?.GetValue(handler) ?? handler.GetType().GetProperty("Control", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(handler);
                // Requires the real WPF Button type because Content is replaced with a rich
                // TextBlock; any other control is left as it is.
                if (wpfBtn is System.Windows.Controls.Button btn)
                {
                    bool dark = PerspectiveTheme.IsDarkMode;

                    // The arrow color depends only on the checked state and the theme, giving four
                    // combinations.
                    var iconBrush = isChecked 
                        ? (dark ? System.Windows.Media.Brushes.White : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 40, 25)))
                        : (dark ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(210, 215, 225)) : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(45, 50, 60)));

                    // The letter color also depends on the axis letter, compared case-sensitively.
                    // A letter other than X, Y or Z falls back to white when checked and to the
                    // arrow color when unchecked. In the light theme each axis color is the same
                    // whether the button is checked or not.
                    var letterBrush = isChecked
                        ? (axisLetter == "X" ? (dark ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 138, 128)) : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(211, 47, 47)))
                          : (axisLetter == "Y" ? (dark ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 230, 201)) : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(46, 125, 50)))
                          : (axisLetter == "Z" ? (dark ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(144, 202, 249)) : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(25, 118, 210))) : System.Windows.Media.Brushes.White)))
                        : (axisLetter == "X" ? (dark ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 65, 75)) : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(211, 47, 47)))
                          : (axisLetter == "Y" ? (dark ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(45, 200, 105)) : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(46, 125, 50)))
                          : (axisLetter == "Z" ? (dark ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(60, 145, 255)) : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(25, 118, 210))) : iconBrush)));

                    // Frozen brushes can no longer be changed, and a fresh set is built on every
                    // call.
                    iconBrush.Freeze();
                    letterBrush.Freeze();

                    var symbolFont = new System.Windows.Media.FontFamily("Segoe UI Symbol, Segoe UI");
                    var textFont = new System.Windows.Media.FontFamily("Segoe UI");

                    // IsHitTestVisible false keeps the text block itself from becoming the target
                    // of mouse input over the button.
                    var textBlock = new System.Windows.Controls.TextBlock
                    {
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        TextAlignment = System.Windows.TextAlignment.Center,
                        IsHitTestVisible = false
                    };

                    // Two runs in one TextBlock let the arrow and the letter use different fonts,
                    // sizes and colors while staying on one centered line.
                    textBlock.Inlines.Add(new System.Windows.Documents.Run("⇄ ")
                    {
                        FontFamily = symbolFont,
                        FontSize = 13.5,
                        Foreground = iconBrush
                    });

                    textBlock.Inlines.Add(new System.Windows.Documents.Run(axisLetter)
                    {
                        FontFamily = textFont,
                        FontWeight = System.Windows.FontWeights.Bold,
                        FontSize = 13.0,
                        Foreground = letterBrush
                    });

                    // Replacing Content discards any text set through Eto; calling again after a
                    // theme or state change is what recolors the label.
                    btn.Content = textBlock;
                }
            }
            catch { }
        }

        /// <summary>
        /// Updates the Swap button content (X letter in red, Y letter in green).
        /// </summary>
        public static void SetSwapButtonContent(Eto.Forms.Button button, bool isChecked)
        {
            if (button == null)
            {
                return;
            }

            if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                // Off Windows the label is plain text with no per-letter colors.
                button.Text = "X ↕ Y";
                return;
            }

            try
            {
                var handler = button.Handler;
                if (handler == null)
                {
                    return;
                }
                object wpfBtn = ControlProp?.GetValue(handler) ?? handler.GetType().GetProperty("Control", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(handler);
                if (wpfBtn is System.Windows.Controls.Button btn)
                {
                    bool dark = PerspectiveTheme.IsDarkMode;

                    System.Windows.Media.Brush iconBrush, xBrush, yBrush;

                    // Uses the same palette as SetInvertButtonContent for X and Y: the arrow
                    // follows the state and theme, and the letters follow the axis and theme.
                    if (isChecked)
                    {
                        iconBrush = dark ? System.Windows.Media.Brushes.White : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 40, 25));
                        xBrush    = dark ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 138, 128)) : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(211, 47, 47));
                        yBrush    = dark ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 230, 201)) : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(46, 125, 50));
                    }
                    else
                    {
                        iconBrush = dark ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(210, 215, 225)) : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(45, 50, 60));
                        xBrush    = dark ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 65, 75)) : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(211, 47, 47));
                        yBrush    = dark ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(45, 200, 105)) : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(46, 125, 50));
                    }

                    iconBrush.Freeze();
                    xBrush.Freeze();
                    yBrush.Freeze();

                    var symbolFont = new System.Windows.Media.FontFamily("Segoe UI Symbol, Segoe UI");
                    var textFont = new System.Windows.Media.FontFamily("Segoe UI");

                    var textBlock = new System.Windows.Controls.TextBlock
                    {
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        TextAlignment = System.Windows.TextAlignment.Center,
                        IsHitTestVisible = false
                    };

                    // The spaces sit inside the letter runs, so the arrow run has no padding and
                    // keeps its size of 14 against the letters' 13.
                    textBlock.Inlines.Add(new System.Windows.Documents.Run("X ")
                    {
                        FontFamily = textFont,
                        FontWeight = System.Windows.FontWeights.Bold,
                        FontSize = 13.0,
                        Foreground = xBrush
                    });

                    textBlock.Inlines.Add(new System.Windows.Documents.Run("↕")
                    {
                        FontFamily = symbolFont,
                        FontSize = 14.0,
                        Foreground = iconBrush
                    });

                    textBlock.Inlines.Add(new System.Windows.Documents.Run(" Y")
                    {
                        FontFamily = textFont,
                        FontWeight = System.Windows.FontWeights.Bold,
                        FontSize = 13.0,
                        Foreground = yBrush
                    });

                    btn.Content = textBlock;
                }
            }
            catch { }
        }

        /// <summary>
        /// Maps a background to its paired border by exact color equality: checked green, then
        /// locked red, otherwise the default border. Any other background color, even one close to
        /// green, gets ButtonBorder.
        /// </summary>
        private static void SyncBorderBrush(object wpfBtn, Eto.Drawing.Color currentBg)
        {
            Eto.Drawing.Color matchedBorder;
            if (currentBg == PerspectiveTheme.ButtonCheckedGreen)
            {
                matchedBorder = PerspectiveTheme.ButtonCheckedGreenBorder;
            }
            else if (currentBg == PerspectiveTheme.ButtonLockedRed)
            {
                matchedBorder = PerspectiveTheme.ButtonLockedRedBorder;
            }
            else
            {
                matchedBorder = PerspectiveTheme.ButtonBorder;
            }
            SetControlBorderBrush(wpfBtn, matchedBorder);
        }

        /// <summary>
        /// Builds a WPF SolidColorBrush entirely through reflection from the Eto color's byte
        /// components, passed as alpha, red, green, blue to match FromArgb. Any missing type,
        /// property or method ends the call quietly and leaves the current border in place.
        /// </summary>
        private static void SetControlBorderBrush(object wpfBtn, Eto.Drawing.Color color)
        {
            try
            {
                var borderBrushProp = wpfBtn.GetType().GetProperty("BorderBrush", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                if (borderBrushProp != null)
                {
                    var brushType = System.Type.GetType("System.Windows.Media.SolidColorBrush, PresentationCore");
                    var wpfColorType = System.Type.GetType("System.Windows.Media.Color, PresentationCore");
                    var fromArgbMethod = wpfColorType?.GetMethod("FromArgb", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public, null, new[] { typeof(byte), typeof(byte), typeof(byte), typeof(byte) }, null);
                    
                    if (fromArgbMethod != null && brushType != null)
                    {
                        var wpfColor = fromArgbMethod.Invoke(null, new object[] { color.Ab, color.Rb, color.Gb, color.Bb });
                        if (wpfColor != null)
                        {
                            var brush = System.Activator.CreateInstance(brushType, new object[] { wpfColor });
                            if (brush != null)
                            {
                                // Freeze so the brush can be shared across threads
                                brush.GetType().GetMethod("Freeze", System.Type.EmptyTypes)?.Invoke(brush, null);
                                borderBrushProp.SetValue(wpfBtn, brush);
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Makes the next ApplyModernStyle parse both templates again; buttons already styled keep
        /// the template objects they were given. _cornerRadius is left as it is, and the cleared
        /// _initialized flag alone makes the next check fail.
        /// </summary>
        public static void ResetTemplates()
        {
            lock (_lock)
            {
                _initialized = false;
                _darkTemplate = null;
                _lightTemplate = null;
            }
        }

        /// <summary>
        /// Checks twice: the first test skips the lock when the templates already match the radius,
        /// and the second repeats it under the lock in case another thread built them in the
        /// meantime. The finally block marks the radius as built even when parsing throws or
        /// XamlReader is not found, so a failure is not retried for that radius. The templates then
        /// stay null until the radius changes or ResetTemplates runs.
        /// </summary>
        private static void EnsureTemplates(int cornerRadius)
        {
            if (_initialized && _cornerRadius == cornerRadius)
            {
                return;
            }

            lock (_lock)
            {
                if (_initialized && _cornerRadius == cornerRadius)
                {
                    return;
                }

                try
                {
                    // If the assembly-qualified lookup returns null, the loaded assemblies are
                    // searched by simple name as a fallback.
                    var xamlReaderType = System.Type.GetType("System.Windows.Markup.XamlReader, PresentationFramework");
                    if (xamlReaderType == null)
                    {
                        // Fallback: search all loaded assemblies for XamlReader type
                        foreach (var asm in System.AppDomain.CurrentDomain.GetAssemblies())
                        {
                            if (string.Equals(asm.GetName().Name, "PresentationFramework", StringComparison.OrdinalIgnoreCase))
                            {
                                xamlReaderType = asm.GetType("System.Windows.Markup.XamlReader");
                                break;
                            }
                        }
                    }
                    var parseMethod = xamlReaderType?.GetMethod("Parse", new[] { typeof(string) });
                    if (parseMethod != null)
                    {
                        // Both themes are built together, so switching theme only picks the other
                        // prebuilt template.
                        _darkTemplate = parseMethod.Invoke(null, new object[] { BuildXaml(cornerRadius, true) });
                        _lightTemplate = parseMethod.Invoke(null, new object[] { BuildXaml(cornerRadius, false) });
                    }
                }
                catch { }
                finally
                {
                    _initialized = true;
                    _cornerRadius = cornerRadius;
                }
            }
        }

        /// <summary>
        /// Returns ControlTemplate source with the radius and the theme's hover and press colors
        /// inserted, where doubled braces escape the interpolation so TemplateBinding expressions
        /// reach the XAML parser unchanged. Background, BorderBrush and Padding bind to the button,
        /// which is why Eto's BackgroundColor and SetControlBorderBrush still show, and the
        /// triggers override the Border while the mouse is over it or pressing it. For example,
        /// radius 4 gives CornerRadius="4".
        /// </summary>
        private static string BuildXaml(int cornerRadius, bool isDark)
        {
            // Only these three colors differ between the dark and light templates; the rest of the
            // template text is shared.
            string hoverBg = isDark ? "#5CDAA520" : "#96FFE68C";
            string hoverBorder = isDark ? "#B4DAA520" : "#DCDC8C14";
            string pressBg = isDark ? "#82DAA520" : "#C8F5D76E";

            return $@"<ControlTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                 xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
                 TargetType=""Button"">
    <Border x:Name=""bd""
            CornerRadius=""{cornerRadius}""
            Background=""{{TemplateBinding Background}}""
            BorderBrush=""{{TemplateBinding BorderBrush}}""
            BorderThickness=""1""
            Padding=""{{TemplateBinding Padding}}""
            SnapsToDevicePixels=""True""
            UseLayoutRounding=""True""
            RenderOptions.BitmapScalingMode=""HighQuality""
            RenderOptions.ClearTypeHint=""Enabled"">
        <ContentPresenter HorizontalAlignment=""Center"" VerticalAlignment=""Center""/>
    </Border>
    <ControlTemplate.Triggers>
        <Trigger Property=""IsMouseOver"" Value=""True"">
            <Setter TargetName=""bd"" Property=""Background"" Value=""{hoverBg}""/>
            <Setter TargetName=""bd"" Property=""BorderBrush"" Value=""{hoverBorder}""/>
        </Trigger>
        <Trigger Property=""IsPressed"" Value=""True"">
            <Setter TargetName=""bd"" Property=""Background"" Value=""{pressBg}""/>
        </Trigger>
    </ControlTemplate.Triggers>
</ControlTemplate>";
        }
    }
}
