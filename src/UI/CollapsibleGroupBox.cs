/*
 * A panel with a clickable header that shows or hides its body. It is built from nested Eto
 * panels: an outer panel with one pixel of padding, whose background forms the frame, holds a
 * header, a one-pixel separator, and a border panel that wraps the padded body. Clicking the
 * header flips IsExpanded, which hides or shows the separator, border and body together and swaps
 * the arrow glyph in the title. Colours come from PerspectiveTheme and are reapplied whenever
 * ThemeChanged fires; the subscription is dropped on dispose.
 */
using Eto.Drawing;
using Eto.Forms;

namespace RhinoPerspectiveMatch.UI
{
    public class CollapsibleGroupBox : Panel
    {
        private Label _titleLabel;
        private Panel _headerPanel;
        private Panel _separatorPanel;
        private Panel _borderPanel;
        private Panel _bodyPanel;
        private Panel _outerBorderPanel;
        private bool _isExpanded;
        private string _title;

        public bool IsExpanded
        {
            get => _isExpanded;
            // The null checks let the setter run before the panels exist. The header panel is
            // never hidden, so a collapsed box still shows its title row.
            set
            {
                _isExpanded = value;
                if (_bodyPanel != null) _bodyPanel.Visible = _isExpanded;
                if (_borderPanel != null) _borderPanel.Visible = _isExpanded;
                if (_separatorPanel != null) _separatorPanel.Visible = _isExpanded;
                if (_titleLabel != null) _titleLabel.Text = (_isExpanded ? "▼  " : "▶  ") + _title;
            }
        }

        /// <summary>
        /// Reads or replaces the inner body panel's content, so swapped-in content keeps the body
        /// padding and sits on the themed border panel.
        /// </summary>
        public Control BodyContent
        {
            get => _bodyPanel.Content;
            set => _bodyPanel.Content = value;
        }

        public CollapsibleGroupBox(string title, Control content = null, bool isExpanded = true)
        {
            _title = title;
            _isExpanded = isExpanded;

            _titleLabel = new Label
            {
                Text = (_isExpanded ? "▼  " : "▶  ") + _title,
                Font = SystemFonts.Bold(9),
                VerticalAlignment = VerticalAlignment.Center
            };

            var headerLayout = new DynamicLayout { Padding = new Padding(6, 5) };
            headerLayout.BeginHorizontal();
            headerLayout.Add(_titleLabel, true);
            headerLayout.EndHorizontal();

            _headerPanel = new Panel
            {
                Content = headerLayout,
                Cursor = Cursors.Pointer
            };
            // A press on the header goes through the property setter, so visibility and the glyph
            // change together.
            _headerPanel.MouseDown += (s, e) => { IsExpanded = !IsExpanded; };

            // At one pixel high with the border colour, this panel draws the line between header
            // and body. It is hidden with the body, so a collapsed box has no trailing line.
            _separatorPanel = new Panel
            {
                Height = 1,
                Visible = _isExpanded 
            };

            _bodyPanel = new Panel
            {
                Content = content,
                Padding = new Padding(8, 8, 12, 8),
                Visible = _isExpanded
            };

            _borderPanel = new Panel
            {
                Content = _bodyPanel,
                Visible = _isExpanded
            };

            var headerAndBorder = new DynamicLayout { 
                Spacing = new Size(0, 0)
            };
            headerAndBorder.Add(_headerPanel, null, false);
            headerAndBorder.Add(_separatorPanel, null, false);
            headerAndBorder.Add(_borderPanel, null, false);
            // The one-pixel padding leaves the outer panel's CollapsibleBorder background visible
            // around its children, which draws the frame.
            _outerBorderPanel = new Panel { Padding = new Padding(1), Content = headerAndBorder };

            Content = _outerBorderPanel;
            // Initialising the theme hooks its idle polling, so ThemeChanged can later fire for
            // this box.
            PerspectiveTheme.EnsureInitialized();
            ApplyTheme();
            PerspectiveTheme.ThemeChanged += ApplyTheme;
        }

        /// <summary>
        /// Removing the handler from the static event stops it from holding this control alive and
        /// restyling it after disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                PerspectiveTheme.ThemeChanged -= ApplyTheme;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Each colour read checks IsDarkMode again, so calling this after a mode change picks up
        /// the other palette.
        /// </summary>
        public void ApplyTheme()
        {
            if (_titleLabel != null) _titleLabel.TextColor = PerspectiveTheme.CollapsibleHeaderText;
            if (_headerPanel != null) _headerPanel.BackgroundColor = PerspectiveTheme.CollapsibleHeaderBg;
            if (_separatorPanel != null) _separatorPanel.BackgroundColor = PerspectiveTheme.CollapsibleBorder;
            if (_borderPanel != null) _borderPanel.BackgroundColor = PerspectiveTheme.CollapsibleBodyBg;
            if (_outerBorderPanel != null) _outerBorderPanel.BackgroundColor = PerspectiveTheme.CollapsibleBorder;
        }
    }
}
