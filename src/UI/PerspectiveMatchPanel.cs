/*
 * Builds and runs the dockable Photo Match panel: an Eto.Forms UI whose controls edit one shared
 * PerspectiveMatchData, which a display conduit draws and a viewport mouse handler edits as guides
 * are dragged. Most user actions follow the same path. The panel snapshots Data as JSON, changes
 * it, refreshes the button states, re-solves the camera through PerspectiveSolver and writes it
 * into a perspective viewport. It then stores the JSON in the document's string table and
 * registers a custom undo step holding the before and after snapshots. Saved state flows back
 * through LoadFromDocument and ApplyStateFromJson, which refill the controls while
 * _isInternalUiUpdate tells their handlers to ignore the changes this causes. Rhino view, command,
 * idle and document-property events keep the lock state, unit suffix and camera in step with the
 * viewport, and the static Instance lets undo callbacks reach the live panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.UI;
using RhinoPerspectiveMatch.Core;
using RhinoPerspectiveMatch.Display;
using RhinoPerspectiveMatch.Interaction;
using RhinoPerspectiveMatch.Scale;

namespace RhinoPerspectiveMatch.UI
{
  /// <summary>
  /// Main Eto.Forms dockable panel for Perspective Match.
  /// </summary>
  [System.Runtime.InteropServices.Guid("5C8B428D-31B9-4C4A-9491-A28D4D6385B2")]
  public partial class PerspectiveMatchPanel : Panel, IPanel
  {
    /// <summary>
    /// Each constructor call sets this to the panel being built, so it refers to the most recently
    /// constructed panel. Undo callbacks registered with the document restore state through it.
    /// When it is null, they write the document strings directly instead.
    /// </summary>
    public static PerspectiveMatchPanel Instance { get; private set; }

    /// <summary>
    /// Tries version sources in a fixed order and returns the first non-empty one: the
    /// informational version, the file's product version, the file version, the file-version
    /// attribute, and finally the assembly name version. Anything after a plus sign is dropped, so
    /// 2.1.0+build7 becomes 2.1.0. An exception, or no usable source, ends at the hard-coded string
    /// at the bottom.
    /// </summary>
    private static string GetPluginVersion()
    {
      try
      {
        var asm = typeof(PerspectiveMatchPanel).Assembly;

        var infoAttr = asm.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>();
        if (!string.IsNullOrWhiteSpace(infoAttr?.InformationalVersion))
        {
          string value = infoAttr.InformationalVersion.Split('+')[0].Trim();
          if (!string.IsNullOrEmpty(value)) return value;
        }

        // Assembly.Location is an empty string for an assembly loaded from bytes, so the path is
        // checked before the file's version resource is read.
        if (!string.IsNullOrEmpty(asm.Location) && System.IO.File.Exists(asm.Location))
        {
          System.Diagnostics.FileVersionInfo fileVer = System.Diagnostics.FileVersionInfo.GetVersionInfo(asm.Location);
          if (!string.IsNullOrWhiteSpace(fileVer.ProductVersion))
          {
            string value = fileVer.ProductVersion.Split('+')[0].Trim();
            if (!string.IsNullOrEmpty(value)) return value;
          }
          if (!string.IsNullOrWhiteSpace(fileVer.FileVersion))
          {
            return fileVer.FileVersion.Trim();
          }
        }

        var attr = asm.GetCustomAttribute<System.Reflection.AssemblyFileVersionAttribute>();
        if (!string.IsNullOrWhiteSpace(attr?.Version))
        {
          if (System.Version.TryParse(attr.Version, out System.Version parsed))
            return parsed.Build >= 0 && parsed.Revision <= 0 ? $"{parsed.Major}.{parsed.Minor}.{parsed.Build}" : parsed.ToString();
          return attr.Version.Trim();
        }

        // This is the last source before the constant. The same three-part rule applies to the
        // assembly name version, and a null version skips to the fallback.
        var asmVer = asm.GetName().Version;
        if (asmVer != null)
          return asmVer.Build >= 0 && asmVer.Revision <= 0 ? $"{asmVer.Major}.{asmVer.Minor}.{asmVer.Build}" : asmVer.ToString();
      }
      catch { }
      return "1.5.1"; 
    }
    /// <summary>
    /// Read through Type.GUID from the Guid attribute on this class, so the panel id and the
    /// attribute always carry the same value.
    /// </summary>
    public static readonly Guid PanelId = typeof(PerspectiveMatchPanel).GUID;

    /// <summary>
    /// Display version string for the dialog header. Resolves at runtime from assembly metadata.
    /// </summary>
    public static string Version { get; } = GetPluginVersion();

    /// <summary>
    /// The one state object shared with the conduit and the mouse handler. The property has no
    /// setter, so loads, undo steps and resets all mutate this instance in place rather than
    /// replacing it.
    /// </summary>
    public PerspectiveMatchData Data { get; } = new PerspectiveMatchData();
    public PerspectiveMatchConduit Conduit { get; }
    public ViewportMouseHandler MouseHandler { get; }

    // Prevent infinite feedback loops when updating UI from code
    private bool _isInternalUiUpdate = false;
    /// <summary>
    /// JSON snapshots of Data taken when a guide drag, a distance change or an opacity change
    /// begins. Each is compared with the state at the end of the gesture to build a single undo
    /// step. Each is then reset to null so the next gesture takes a fresh snapshot.
    /// </summary>
    private string _guidesDragStartJson = null;
    private string _distanceStartJson = null;
    private string _opacityStartJson = null;

    /// <summary>
    /// Controls are kept as fields because the Update* methods restyle them after theme changes,
    /// loads and resets. Most of those methods null-check the fields before touching them.
    /// </summary>
    private Scrollable _scrollable;
    private Panel _headerCard;
    private Label _titleLabel;
    private CheckBox _chkActive;
    private Button _btnOpenPhoto;
    private ImageView _imgThumbnail;
    private Panel _thumbnailPanel;
    private Label _lblOpacity;
    private RhinoStyleSlider _sliderOpacity;
    private Button _btnToggleShowPhoto;
    private DropDown _comboMode;
    private Button _btnMode2pt;
    private Button _btnMode3pt;
    private Button _btnToggleGuides;
    private Button _btnToggleInfiniteRays;
    private Button _btnToggleFixVerticals;
    private Button _btnToggleAxisX;
    private Button _btnToggleAxisY;
    private Button _btnToggleAxisZ;
    private Button _btnInvertX;
    private Button _btnInvertY;
    private Button _btnInvertZ;
    private Button _btnSwapXY;
    private Button _btnResetGuides;
    private NumericStepper _numVerticalHairlines;
    private NumericStepper _numXHairlines;
    private NumericStepper _numYHairlines;
    private Button _btnLockX;
    private Button _btnLockY;
    private Button _btnLockZ;
    private Label _lblStatusTitle;
    private Label _txtFocal;
    private Label _txtFov;
    private Label _txtPitch;
    private Label _txtYaw;
    private Label _txtRoll;
    private Label _txtOpticalCenter;
    private Label _txtStatus;
    private Panel _badgeStatus;
    private Label _lblDistance;
    private RhinoStyleSlider _sliderDistance;
    private Button _btnCalibrateScale;
    private Button _btnAlignCamera;
    private Button _btnLockCamera;
    private Button _btnSaveNamedView;
    private DynamicLayout _actionRow;
    private Button _btnLockDistance;
    private Button _btnProjectTextures;
    private CheckBox _chkAutoRendered;
    private Label _txtProjectionStatus;

    /// <summary>
    /// Supplies the glyph font used for the padlock buttons, whose Text is set to glyph code
    /// points. If constructing that font throws, the default system font at the same size is
    /// returned instead.
    /// </summary>
    private static Eto.Drawing.Font GetLockIconFont()
    {
      try
      {
        return new Eto.Drawing.Font("Segoe MDL2 Assets", 11);
      }
      catch
      {
        return SystemFonts.Default(size: 11);
      }
    }

    /// <summary>
    /// Delegates all setup to the parameterless constructor; the document serial number is not used
    /// here.
    /// </summary>
    public PerspectiveMatchPanel(uint documentSerialNumber) : this()
    {
    }

    /// <summary>
    /// The order of steps matters. The conduit and mouse handler are built around Data before any
    /// UI exists. BuildUI must run before ApplyTheme, because UpdateLockCameraButtonState
    /// dereferences _btnLockCamera without a null check. Saved state is loaded only after the
    /// controls exist, so ApplyStateFromJson has controls to fill.
    /// </summary>
    public PerspectiveMatchPanel()
    {
      Instance = this;

      Conduit = new PerspectiveMatchConduit(Data);
      MouseHandler = new ViewportMouseHandler(
        Data,
        onGuidesChanged: OnGuidesMoved,
        onDragCompleted: OnGuidesDragCompleted);

      // The mouse handler only reports which handle is active, while the conduit decides what is
      // drawn, so each change is copied to the conduit and the views are redrawn.
      MouseHandler.ActiveHandleChanged += handle =>
      {
        Conduit.ActiveHandle = handle;
        RedrawViewport();
      };

      // Redraws only when the hovered handle actually differs, so moving the mouse over the same
      // handle does not force a redraw on every event.
      MouseHandler.HoveredHandleChanged += handle =>
      {
        if (Conduit.HoveredHandle != handle)
        {
          Conduit.HoveredHandle = handle;
          RedrawViewport();
        }
      };

      MouseHandler.PrecisionChanged += isPrecision =>
      {
        Conduit.IsPrecisionMode = isPrecision;
        RedrawViewport();
      };

      // Takes the undo snapshot before the first guide moves. OnGuidesMoved also takes one, and
      // the null check keeps whichever ran first, so the stored JSON is the state from before the
      // drag.
      MouseHandler.DragStarted += () =>
      {
        if (_guidesDragStartJson == null)
        {
          _guidesDragStartJson = Data.ToJson();
        }
      };

      BuildUI();
      PerspectiveTheme.EnsureInitialized();
      ApplyTheme();
      // Subscribed after the first ApplyTheme call and removed again in Dispose. A handler left on
      // this static event would keep the panel reachable.
      PerspectiveTheme.ThemeChanged += ApplyTheme;

      // Hook document/camera state sync
      Rhino.Commands.Command.EndCommand += OnCommandEnded;
      // These are static Rhino events, so the subscriptions stay alive until PanelClosing removes
      // them, which happens when the panel closes without its document closing.
      RhinoView.Modified += OnViewModified;
      RhinoDoc.DocumentPropertiesChanged += OnDocumentPropertiesChanged;
      RhinoApp.Idle += OnRhinoIdle;

      if (RhinoDoc.ActiveDoc != null)
      {
        LoadFromDocument(RhinoDoc.ActiveDoc);
      }

      // Initial camera lock state sync from current viewport
      SyncLockCameraStateFromActiveViewport();

      // OptimizeAllWpf runs again on LoadComplete and Shown because it walks the WPF visual tree
      // as it exists at the time of the call. It removes its handlers before adding them, so
      // repeated calls never stack subscriptions.
      LoadComplete += (s, e) => OptimizeAllWpf();
      Shown += (s, e) => OptimizeAllWpf();
    }

    /// <summary>
    /// Caption labels created by CreateReadoutRow, kept so UpdateThemeColors can recolor them after
    /// a theme change.
    /// </summary>
    private readonly List<Label> _readoutLabels = new List<Label>();
    /// <summary>
    /// The unit system last applied to the distance suffix. Starting at Unset makes the first idle
    /// tick with an open document rebuild the suffix.
    /// </summary>
    private UnitSystem _lastUnitSystem = UnitSystem.Unset;

    /// <summary>
    /// Builds the whole control tree top-down in one DynamicLayout: header, photograph, guides,
    /// scale, texture projection and readouts, all wrapped in a Scrollable. Handlers are attached
    /// as each control is created. Most of them return early while _isInternalUiUpdate is set and
    /// route their change through RecordSettingChange, so one click becomes one undo step that also
    /// saves to the document.
    /// </summary>
    private void BuildUI()
    {
      Padding = new Eto.Drawing.Padding(4);

      var mainLayout = new DynamicLayout 
      { 
        Spacing = new Eto.Drawing.Size(0, 8),
        Padding = new Eto.Drawing.Padding(4)
      };

      // ==========================================
      // HEADER CARD
      // ==========================================
      var headerLayout = new DynamicLayout { Padding = new Eto.Drawing.Padding(8, 8), Spacing = new Eto.Drawing.Size(8, 0) };
      _titleLabel = new Label
      {
        Text = $"Photo Match {Version}",
        Font = SystemFonts.Bold(12),
        VerticalAlignment = VerticalAlignment.Center,
        TextColor = PerspectiveTheme.TextPrimary,
      };
      // Starts unchecked. The real value arrives from the document through ApplyStateFromJson, or
      // stays false after ResetForNewDocument.
      _chkActive = new CheckBox { Text = "Active", Checked = false, TextColor = PerspectiveTheme.LabelText };
      _chkActive.CheckedChanged += OnActiveToggled;

      headerLayout.BeginHorizontal();
      headerLayout.Add(_titleLabel, true);
      headerLayout.Add(_chkActive, false);
      headerLayout.EndHorizontal();

      _headerCard = new Panel 
      { 
        Padding = new Eto.Drawing.Padding(1),
        BackgroundColor = PerspectiveTheme.HeaderBorder,
        Content = new Panel 
        { 
          Content = headerLayout,
          BackgroundColor = PerspectiveTheme.HeaderBg
        }
      };
      mainLayout.Add(_headerCard);

      // ==========================================
      // PHOTOGRAPH SECTION
      // ==========================================
      var imageGroup = new CollapsibleGroupBox("Photograph");
      var imageLayout = new DynamicLayout { Spacing = new Eto.Drawing.Size(6, 6) };

      _btnOpenPhoto = new Button
      {
        Text = "📁 Open Photograph...",
        Height = 30,
        Font = SystemFonts.Bold(9.5f),
      };
      _btnOpenPhoto.Click += OnOpenPhotoClicked;
      imageLayout.Add(_btnOpenPhoto);

      // Hidden inside its panel until a photo bitmap loads. A width of -1 leaves the width to the
      // layout, and the height is fixed at 90.
      _imgThumbnail = new ImageView { Size = new Eto.Drawing.Size(-1, 90), BackgroundColor = PerspectiveTheme.ThumbnailBg };
      _thumbnailPanel = new Panel { Content = _imgThumbnail, Visible = false, BackgroundColor = PerspectiveTheme.ThumbnailBg };
      imageLayout.Add(_thumbnailPanel);

      var opacityLayout = new DynamicLayout { Spacing = new Eto.Drawing.Size(6, 0) };
      _lblOpacity = new Label
      {
        Text = "Opacity:",
        VerticalAlignment = VerticalAlignment.Center,
        Width = 65,
        TextColor = PerspectiveTheme.LabelText
      };
      // The slider works in percent, while Data.ImageOpacity is a fraction. A slider value of 55
      // becomes 0.55 on the way in, and ApplyStateFromJson multiplies by 100 and rounds on the way
      // back out. The minimum of 5 means the photo cannot be set fully transparent from this
      // control.
      _sliderOpacity = new RhinoStyleSlider
      {
        MinValue = 5,
        MaxValue = 100,
        Value = 55,
        Step = 1,
        IsPercentage = true,
        Decimals = 0,
        ToolTip = "Photo Opacity (5% - 100%) • Double-click to type exact value"
      };
      // Takes the snapshot once per gesture; later events in the same drag find it already set.
      _sliderOpacity.DragStarted += (s, val) =>
      {
        if (_isInternalUiUpdate) return;
        if (_opacityStartJson == null) _opacityStartJson = Data.ToJson();
      };
      // Every value change updates Data and redraws immediately, but saving and the undo record
      // wait until no drag is active. A change made without dragging, such as a typed value, is
      // saved and recorded straight away in this handler.
      _sliderOpacity.ValueChanged += (s, val) =>
      {
        if (_isInternalUiUpdate) return;
        if (_opacityStartJson == null) _opacityStartJson = Data.ToJson();

        Data.ImageOpacity = val / 100.0;
        RedrawViewport();

        if (!_sliderOpacity.IsDragging)
        {
          SaveToDocument(RhinoDoc.ActiveDoc);
          if (_opacityStartJson != null)
          {
            string current = Data.ToJson();
            if (!string.Equals(_opacityStartJson, current, StringComparison.Ordinal))
              RecordUndo(RhinoDoc.ActiveDoc, "Photo Match: Opacity", _opacityStartJson, current);
            _opacityStartJson = null;
          }
        }
      };
      // Closes a drag gesture: saves, records one undo step from the drag-start snapshot if the
      // JSON changed, and clears the snapshot. If ValueChanged already used and cleared the
      // snapshot, it is null here and no second step is added.
      _sliderOpacity.DragCompleted += (s, val) =>
      {
        if (_isInternalUiUpdate) return;
        SaveToDocument(RhinoDoc.ActiveDoc);
        if (_opacityStartJson != null)
        {
          string current = Data.ToJson();
          if (!string.Equals(_opacityStartJson, current, StringComparison.Ordinal))
            RecordUndo(RhinoDoc.ActiveDoc, "Photo Match: Opacity", _opacityStartJson, current);
          _opacityStartJson = null;
        }
      };

      // This initial tooltip is replaced right away by UpdateShowPhotoUi, which also sets the eye
      // icon and the checked style.
      _btnToggleShowPhoto = new Button
      {
        Width = 32,
        Height = 28,
        ToolTip = Data.ShowImage ? "Hide Background Photo" : "Show Background Photo"
      };
      UpdateShowPhotoUi();

      _btnToggleShowPhoto.Click += (s, e) =>
      {
        if (_isInternalUiUpdate) return;

        // Visibility, wallpaper clearing, redraw and save happen inside one undo step, and
        // ClearWallpaper runs whether the photo is being shown or hidden.
        RecordSettingChange("Photo Match: Toggle Show Photo", () =>
        {
          Data.ShowImage = !Data.ShowImage;
          UpdateShowPhotoUi();
          ClearWallpaper();
          RedrawViewport();
          SaveToDocument(RhinoDoc.ActiveDoc);
        });
      };

      opacityLayout.BeginHorizontal();
      opacityLayout.Add(_lblOpacity, false);
      opacityLayout.Add(_sliderOpacity, true);
      opacityLayout.Add(_btnToggleShowPhoto, false);
      opacityLayout.EndHorizontal();
      imageLayout.Add(opacityLayout);

      _btnAlignCamera = new Button
      {
        Text = null,
        Image = IconLoader.GetIcon("target_horizon", iconSize: 32),
        ImagePosition = ButtonImagePosition.Left,
        Height = 34,
        Font = SystemFonts.Bold(9),
        ToolTip = "Align Viewport • Align active viewport camera to matched perspective"
      };
      // With the plugin inactive, the click only ticks Active. Setting Checked raises
      // CheckedChanged, and OnActiveToggled then enables the conduit and mouse handler and aligns
      // the camera as its own undo step.
      _btnAlignCamera.Click += (s, e) =>
      {
        if (!Data.IsEnabled)
        {
          _chkActive.Checked = true;
          return;
        }
        AlignCamera();
      };

      _btnLockCamera = new Button
      {
        Text = null,
        Image = IconLoader.GetIcon(Data.IsCameraLocked ? "lock" : "unlock", iconSize: 32),
        ImagePosition = ButtonImagePosition.Left,
        Height = 34,
        Font = SystemFonts.Bold(9),
        ToolTip = "Lock Viewport • Lock active viewport projection"
      };
      _btnLockCamera.Click += OnLockCameraClicked;

      _btnResetGuides = new Button
      {
        Text = null,
        Image = IconLoader.GetIcon("reset", iconSize: 32),
        ImagePosition = ButtonImagePosition.Left,
        Height = 34,
        Font = SystemFonts.Bold(9),
        ToolTip = "Reset • Reset perspective guides to standard default positions"
      };
      // Unlike the toggles, this handler does not check _isInternalUiUpdate. The snapshot, guide
      // reset, camera re-solve and save all fall inside one undo step.
      _btnResetGuides.Click += (s, e) =>
      {
        RecordSettingChange("Photo Match: Reset Guides", () =>
        {
          Data.ResetGuides();
          AlignCamera();
          SaveToDocument(RhinoDoc.ActiveDoc);
        });
      };

      _btnSaveNamedView = new Button
      {
        Text = null,
        Image = IconLoader.GetIcon("align_camera", iconSize: 32),
        ImagePosition = ButtonImagePosition.Left,
        Height = 34,
        Font = SystemFonts.Bold(9),
        ToolTip = "Save View • Save camera to Rhino Named Views"
      };
      _btnSaveNamedView.Click += OnSaveNamedViewClicked;

      _actionRow = new DynamicLayout { Spacing = new Eto.Drawing.Size(6, 0) };
      _actionRow.BeginHorizontal();
      _actionRow.Add(_btnAlignCamera, true);
      _actionRow.Add(_btnLockCamera, true);
      _actionRow.Add(_btnResetGuides, true);
      _actionRow.Add(_btnSaveNamedView, true);
      _actionRow.EndHorizontal();
      imageLayout.Add(_actionRow);

      // Both size events call UpdateActionButtonsResponsive, which keeps the four action buttons
      // icon-only and refreshes their tooltips.
      _actionRow.SizeChanged += (s, e) => UpdateActionButtonsResponsive();
      SizeChanged += (s, e) => UpdateActionButtonsResponsive();

      imageGroup.BodyContent = imageLayout;
      mainLayout.Add(imageGroup);

      // ==========================================
      // PERSPECTIVE GUIDES SECTION
      // ==========================================
      var guidesGroup = new CollapsibleGroupBox("Perspective Guides");
      var guidesLayout = new DynamicLayout { Spacing = new Eto.Drawing.Size(6, 6) };

      _btnMode2pt = new Button
      {
        Text = "● 2-Point",
        Image = IconLoader.GetIcon("mode_2pt", iconSize: 32),
        ImagePosition = ButtonImagePosition.Left,
        Height = 34,
        Font = SystemFonts.Bold(9.5f),
        ToolTip = "2-Point Perspective (SketchUp Style • Auto Z)"
      };
      // Returns early when the mode is already 2-point, so a repeated click neither re-aligns nor
      // saves. Inside the step, UpdateModeButtons moves the drop-down to index 0. The drop-down
      // handler then finds the mode already set and stops, so no second undo step is recorded.
      _btnMode2pt.Click += (s, e) =>
      {
        if (_isInternalUiUpdate || Data.Mode == "2point") return;

        RecordSettingChange("Photo Match: 2-Point Mode", () =>
        {
          Data.Mode = "2point";
          UpdateModeButtons();
          AlignCamera();
          SaveToDocument(RhinoDoc.ActiveDoc);
        });
      };

      _btnMode3pt = new Button
      {
        Text = "3-Point",
        Image = IconLoader.GetIcon("mode_3pt", iconSize: 32),
        ImagePosition = ButtonImagePosition.Left,
        Height = 34,
        Font = SystemFonts.Bold(9.5f),
        ToolTip = "3-Point Perspective (Manual Z1/Z2 Guides)"
      };
      // Follows the same pattern for 3-point. The literal 3point is the value that
      // UpdateModeButtons, UpdateReadouts and the frustum offsets in AlignCameraInternal test for.
      _btnMode3pt.Click += (s, e) =>
      {
        if (_isInternalUiUpdate || Data.Mode == "3point") return;

        RecordSettingChange("Photo Match: 3-Point Mode", () =>
        {
          Data.Mode = "3point";
          UpdateModeButtons();
          AlignCamera();
          SaveToDocument(RhinoDoc.ActiveDoc);
        });
      };

      var modeLayout = new DynamicLayout { Spacing = new Eto.Drawing.Size(6, 0) };
      modeLayout.BeginHorizontal();
      modeLayout.Add(_btnMode2pt, true);
      modeLayout.Add(_btnMode3pt, true);
      modeLayout.EndHorizontal();
      guidesLayout.Add(modeLayout);

      // Guides visibility & utility toolbar
      _btnToggleGuides = new Button { Image = IconLoader.GetIcon("guides", iconSize: 32), Height = 34 };
      _btnToggleGuides.ToolTip = "Toggle Vanishing Guides (On/Off)";
      // Guide visibility only affects drawing, so this toggle redraws without re-solving the
      // camera.
      _btnToggleGuides.Click += (s, e) =>
      {
        if (_isInternalUiUpdate) return;
        RecordSettingChange("Photo Match: Toggle Guides", () =>
        {
          Data.ShowGuides = !Data.ShowGuides;
          UpdateGuidesToolbarState();
          RedrawViewport();
          SaveToDocument(RhinoDoc.ActiveDoc);
        });
      };

      _btnToggleInfiniteRays = new Button { Image = IconLoader.GetIcon("infinite_rays", iconSize: 32), Height = 34 };
      _btnToggleInfiniteRays.ToolTip = "Toggle Infinite Thin Rays (Extend vanishing lines)";
      _btnToggleInfiniteRays.Click += (s, e) =>
      {
        if (_isInternalUiUpdate) return;
        RecordSettingChange("Photo Match: Toggle Rays", () =>
        {
          Data.ShowInfiniteGuideLines = !Data.ShowInfiniteGuideLines;
          UpdateGuidesToolbarState();
          RedrawViewport();
          SaveToDocument(RhinoDoc.ActiveDoc);
        });
      };

      _btnToggleFixVerticals = new Button { Image = IconLoader.GetIcon("fix_verticals", iconSize: 32), Height = 34 };
      _btnToggleFixVerticals.ToolTip = "Toggle Fix Vertical Lines (Level Horizon • 0° Pitch)";
      // Unlike the other visibility toggles, this one also calls AlignCamera. FixVerticals changes
      // the frustum offsets applied in AlignCameraInternal and the pitch text shown by
      // UpdateReadouts.
      _btnToggleFixVerticals.Click += (s, e) =>
      {
        if (_isInternalUiUpdate) return;
        RecordSettingChange("Photo Match: Fix Verticals", () =>
        {
          Data.FixVerticals = !Data.FixVerticals;
          UpdateGuidesToolbarState();
          AlignCamera();
          RedrawViewport();
          SaveToDocument(RhinoDoc.ActiveDoc);
        });
      };

      var utilCenterLayout = new DynamicLayout { Spacing = new Eto.Drawing.Size(6, 0) };
      utilCenterLayout.BeginHorizontal();
      utilCenterLayout.Add(_btnToggleGuides, true);
      utilCenterLayout.Add(_btnToggleInfiniteRays, true);
      utilCenterLayout.Add(_btnToggleFixVerticals, true);
      utilCenterLayout.EndHorizontal();
      guidesLayout.Add(utilCenterLayout);

      // Axis visibility toggle buttons (X, Y, Z)
      _btnToggleAxisX = new Button
      {
        Text = "X",
        Image = IconLoader.GetIcon("axis_x", iconSize: 32),
        ImagePosition = ButtonImagePosition.Left,
        Height = 34,
        Font = SystemFonts.Bold(9.5f),
        ToolTip = "Toggle Red X Reference Hairlines"
      };
      // Each axis toggle flips a show flag and redraws. UpdateGuidesToolbarState also enables or
      // disables the matching count stepper, so the count of a hidden hairline set cannot be
      // edited.
      _btnToggleAxisX.Click += (s, e) =>
      {
        if (_isInternalUiUpdate) return;
        RecordSettingChange("Photo Match: Toggle X Hairlines", () =>
        {
          Data.ShowXHairlines = !Data.ShowXHairlines;
          UpdateGuidesToolbarState();
          RedrawViewport();
          SaveToDocument(RhinoDoc.ActiveDoc);
        });
      };

      _btnToggleAxisY = new Button
      {
        Text = "Y",
        Image = IconLoader.GetIcon("axis_y", iconSize: 32),
        ImagePosition = ButtonImagePosition.Left,
        Height = 34,
        Font = SystemFonts.Bold(9.5f),
        ToolTip = "Toggle Green Y Reference Hairlines"
      };
      _btnToggleAxisY.Click += (s, e) =>
      {
        if (_isInternalUiUpdate) return;
        RecordSettingChange("Photo Match: Toggle Y Hairlines", () =>
        {
          Data.ShowYHairlines = !Data.ShowYHairlines;
          UpdateGuidesToolbarState();
          RedrawViewport();
          SaveToDocument(RhinoDoc.ActiveDoc);
        });
      };

      _btnToggleAxisZ = new Button
      {
        Text = "Z",
        Image = IconLoader.GetIcon("axis_z", iconSize: 32),
        ImagePosition = ButtonImagePosition.Left,
        Height = 34,
        Font = SystemFonts.Bold(9.5f),
        ToolTip = "Toggle Vertical Z Reference Hairlines"
      };
      _btnToggleAxisZ.Click += (s, e) =>
      {
        if (_isInternalUiUpdate) return;
        RecordSettingChange("Photo Match: Toggle Z Hairlines", () =>
        {
          Data.ShowVerticalHairlines = !Data.ShowVerticalHairlines;
          UpdateGuidesToolbarState();
          RedrawViewport();
          SaveToDocument(RhinoDoc.ActiveDoc);
        });
      };

      var axisToggleLayout = new DynamicLayout { Spacing = new Eto.Drawing.Size(6, 0) };
      axisToggleLayout.BeginHorizontal();
      axisToggleLayout.Add(_btnToggleAxisX, true);
      axisToggleLayout.Add(_btnToggleAxisY, true);
      axisToggleLayout.Add(_btnToggleAxisZ, true);
      axisToggleLayout.EndHorizontal();
      guidesLayout.Add(axisToggleLayout);

      _comboMode = new DropDown();
      _comboMode.Items.Add("2-Point Perspective (SketchUp Style • Auto Z)");
      _comboMode.Items.Add("3-Point Perspective (Manual Z1/Z2 Guides)");
      _comboMode.SelectedIndex = 0;
      // Index 1 maps to 3point and any other index to 2point. The equality check stops re-entry
      // when UpdateModeButtons changes the index during a mode change made elsewhere.
      _comboMode.SelectedIndexChanged += (s, e) =>
      {
        if (_isInternalUiUpdate) return;
        string newMode = _comboMode.SelectedIndex == 1 ? "3point" : "2point";
        if (Data.Mode == newMode) return;

        RecordSettingChange("Photo Match: Mode Change", () =>
        {
          Data.Mode = newMode;
          UpdateModeButtons();
          AlignCamera();
          SaveToDocument(RhinoDoc.ActiveDoc);
        });
      };

      // The limits of 2 to 50 bound what a user can enter. The value is a double, so it is rounded
      // before storing; for example, 8.6 would be stored as 9.
      _numVerticalHairlines = new NumericStepper
      {
        MinValue = 2,
        MaxValue = 50,
        Value = 9,
        Increment = 1,
        DecimalPlaces = 0,
        Enabled = true,
        ToolTip = "Number of vertical Z reference hairlines across the photograph (2 - 50)"
      };
      // Each committed change is its own undo step and save. Values written by ApplyStateFromJson
      // are skipped by the _isInternalUiUpdate check, so loading a document never records undo.
      _numVerticalHairlines.ValueChanged += (s, e) =>
      {
        if (_isInternalUiUpdate) return;
        RecordSettingChange("Photo Match: Vertical Hairlines Count", () =>
        {
          Data.VerticalHairlinesCount = (int)Math.Round(_numVerticalHairlines.Value);
          RedrawViewport();
          SaveToDocument(RhinoDoc.ActiveDoc);
        });
      };

      // The X and Y steppers start disabled. UpdateGuidesToolbarState and ApplyStateFromJson later
      // tie Enabled to ShowXHairlines and ShowYHairlines.
      _numXHairlines = new NumericStepper
      {
        MinValue = 2,
        MaxValue = 50,
        Value = 7,
        Increment = 1,
        DecimalPlaces = 0,
        Enabled = false,
        ToolTip = "Number of red X reference hairlines converging to Vx (2 - 50)"
      };
      _numXHairlines.ValueChanged += (s, e) =>
      {
        if (_isInternalUiUpdate) return;
        RecordSettingChange("Photo Match: X Hairlines Count", () =>
        {
          Data.XHairlinesCount = (int)Math.Round(_numXHairlines.Value);
          RedrawViewport();
          SaveToDocument(RhinoDoc.ActiveDoc);
        });
      };

      _numYHairlines = new NumericStepper
      {
        MinValue = 2,
        MaxValue = 50,
        Value = 7,
        Increment = 1,
        DecimalPlaces = 0,
        Enabled = false,
        ToolTip = "Number of green Y reference hairlines converging to Vy (2 - 50)"
      };
      _numYHairlines.ValueChanged += (s, e) =>
      {
        if (_isInternalUiUpdate) return;
        RecordSettingChange("Photo Match: Y Hairlines Count", () =>
        {
          Data.YHairlinesCount = (int)Math.Round(_numYHairlines.Value);
          RedrawViewport();
          SaveToDocument(RhinoDoc.ActiveDoc);
        });
      };

      // The initial glyph comes from the current lock flag. UpdateGuideLocksUi later replaces the
      // text, color, tooltip and style whenever the flag changes or the theme is applied.
      _btnLockX = new Button
      {
        Font = GetLockIconFont(),
        Text = Data.LockXGuides ? "\uE72E" : "\uE785", // Lock / Unlock closed padlock
        Width = 26,
        Height = 26,
        ToolTip = "Lock Red X Guides • Prevents selecting or moving red guides in viewport"
      };
      // No AlignCamera call follows a lock toggle. The flag is saved, and UpdateGuideLocksUi
      // clears hover state and redraws.
      _btnLockX.Click += (s, e) =>
      {
        if (_isInternalUiUpdate) return;
        RecordSettingChange("Photo Match: Lock X Guides", () =>
        {
          Data.LockXGuides = !Data.LockXGuides;
          UpdateGuideLocksUi();
          SaveToDocument(RhinoDoc.ActiveDoc);
        });
      };

      _btnLockY = new Button
      {
        Font = GetLockIconFont(),
        Text = Data.LockYGuides ? "\uE72E" : "\uE785",
        Width = 26,
        Height = 26,
        ToolTip = "Lock Green Y Guides • Prevents selecting or moving green guides in viewport"
      };
      _btnLockY.Click += (s, e) =>
      {
        if (_isInternalUiUpdate) return;
        RecordSettingChange("Photo Match: Lock Y Guides", () =>
        {
          Data.LockYGuides = !Data.LockYGuides;
          UpdateGuideLocksUi();
          SaveToDocument(RhinoDoc.ActiveDoc);
        });
      };

      _btnLockZ = new Button
      {
        Font = GetLockIconFont(),
        Text = Data.LockZGuides ? "\uE72E" : "\uE785",
        Width = 26,
        Height = 26,
        ToolTip = "Lock Blue Z Guides • Prevents selecting or moving blue guides in viewport"
      };
      _btnLockZ.Click += (s, e) =>
      {
        if (_isInternalUiUpdate) return;
        RecordSettingChange("Photo Match: Lock Z Guides", () =>
        {
          Data.LockZGuides = !Data.LockZGuides;
          UpdateGuideLocksUi();
          SaveToDocument(RhinoDoc.ActiveDoc);
        });
      };

      // Guide lock buttons with their hairline count steppers
      var lockXLayout = new DynamicLayout { Spacing = new Eto.Drawing.Size(6, 0) };
      lockXLayout.BeginHorizontal();
      lockXLayout.Add(_btnLockX, false);
      lockXLayout.Add(_numXHairlines, true);
      lockXLayout.EndHorizontal();

      var lockYLayout = new DynamicLayout { Spacing = new Eto.Drawing.Size(6, 0) };
      lockYLayout.BeginHorizontal();
      lockYLayout.Add(_btnLockY, false);
      lockYLayout.Add(_numYHairlines, true);
      lockYLayout.EndHorizontal();

      var lockZLayout = new DynamicLayout { Spacing = new Eto.Drawing.Size(6, 0) };
      lockZLayout.BeginHorizontal();
      lockZLayout.Add(_btnLockZ, false);
      lockZLayout.Add(_numVerticalHairlines, true);
      lockZLayout.EndHorizontal();

      var lockRowLayout = new DynamicLayout { Spacing = new Eto.Drawing.Size(8, 0) };
      lockRowLayout.BeginHorizontal();
      lockRowLayout.Add(lockXLayout, true);
      lockRowLayout.Add(lockYLayout, true);
      lockRowLayout.Add(lockZLayout, true);
      lockRowLayout.EndHorizontal();
      guidesLayout.Add(lockRowLayout);

      // Guide transform reverse toggle buttons (Invert X, Invert Y, Invert Z, Swap XY)
      _btnInvertX = new Button
      {
        Text = null,
        Height = 32,
        ToolTip = "Invert X Axis • Flip direction of red X perspective guides"
      };
      // After each invert or swap, the camera is re-solved from the updated flags before saving,
      // and all of it falls inside one undo step.
      _btnInvertX.Click += (s, e) =>
      {
        if (_isInternalUiUpdate) return;
        RecordSettingChange("Photo Match: Invert X", () =>
        {
          Data.InvertX = !Data.InvertX;
          UpdateInvertSwapButtonsState();
          AlignCamera();
          SaveToDocument(RhinoDoc.ActiveDoc);
        });
      };

      _btnInvertY = new Button
      {
        Text = null,
        Height = 32,
        ToolTip = "Invert Y Axis • Flip direction of green Y perspective guides"
      };
      _btnInvertY.Click += (s, e) =>
      {
        if (_isInternalUiUpdate) return;
        RecordSettingChange("Photo Match: Invert Y", () =>
        {
          Data.InvertY = !Data.InvertY;
          UpdateInvertSwapButtonsState();
          AlignCamera();
          SaveToDocument(RhinoDoc.ActiveDoc);
        });
      };

      _btnInvertZ = new Button
      {
        Text = null,
        Height = 32,
        ToolTip = "Invert Z Axis • Flip direction of blue Z vertical perspective guides"
      };
      _btnInvertZ.Click += (s, e) =>
      {
        if (_isInternalUiUpdate) return;
        RecordSettingChange("Photo Match: Invert Z", () =>
        {
          Data.InvertZ = !Data.InvertZ;
          UpdateInvertSwapButtonsState();
          AlignCamera();
          SaveToDocument(RhinoDoc.ActiveDoc);
        });
      };

      _btnSwapXY = new Button
      {
        Text = null,
        Height = 32,
        ToolTip = "Swap X/Y Axes • Swap red and green perspective guide directions"
      };
      _btnSwapXY.Click += (s, e) =>
      {
        if (_isInternalUiUpdate) return;
        RecordSettingChange("Photo Match: Swap XY", () =>
        {
          Data.SwapXY = !Data.SwapXY;
          UpdateInvertSwapButtonsState();
          AlignCamera();
          SaveToDocument(RhinoDoc.ActiveDoc);
        });
      };

      var transformLayout = new DynamicLayout { Spacing = new Eto.Drawing.Size(6, 0) };
      transformLayout.BeginHorizontal();
      transformLayout.Add(_btnInvertX, true);
      transformLayout.Add(_btnInvertY, true);
      transformLayout.Add(_btnInvertZ, true);
      transformLayout.Add(_btnSwapXY, true);
      transformLayout.EndHorizontal();
      guidesLayout.Add(transformLayout);

      guidesGroup.BodyContent = guidesLayout;
      mainLayout.Add(guidesGroup);

      // ==========================================
      // SCALE & DISTANCE SECTION
      // ==========================================
      var scaleGroup = new CollapsibleGroupBox("Scale & Distance");
      var scaleLayout = new DynamicLayout { Spacing = new Eto.Drawing.Size(6, 6) };

      var distLayout = new DynamicLayout { Spacing = new Eto.Drawing.Size(6, 0) };
      _lblDistance = new Label
      {
        Text = "Distance:",
        VerticalAlignment = VerticalAlignment.Center,
        Width = 65,
        TextColor = PerspectiveTheme.LabelText
      };
      // The range is 0.5 to 500, shown in the model unit set by UpdateUnitSuffix. Loaded values
      // outside this range are clamped only for display, as ApplyStateFromJson shows.
      _sliderDistance = new RhinoStyleSlider
      {
        MinValue = 0.5,
        MaxValue = 500,
        Value = 30.0,
        Step = 0.5,
        Decimals = 2,
        Suffix = " m",
        ToolTip = "Camera Distance from Origin • Double-click to type exact value"
      };
      // A locked distance ignores slider gestures completely, including the snapshot.
      // UpdateDistanceLockUi also disables the slider itself.
      _sliderDistance.DragStarted += (s, val) =>
      {
        if (_isInternalUiUpdate || Data.IsDistanceLocked) return;
        if (_distanceStartJson == null) _distanceStartJson = Data.ToJson();
      };
      // During a drag, the camera is re-aligned on each change with isDragging true, which skips
      // the readout update. DragCompleted aligns once more with readouts, then saves and records
      // the undo step.
      _sliderDistance.ValueChanged += (s, val) =>
      {
        if (_isInternalUiUpdate || Data.IsDistanceLocked) return;
        if (_distanceStartJson == null) _distanceStartJson = Data.ToJson();

        Data.Distance = val;
        AlignCameraInternal(isDragging: _sliderDistance.IsDragging);

        if (!_sliderDistance.IsDragging)
        {
          SaveToDocument(RhinoDoc.ActiveDoc);
          if (_distanceStartJson != null)
          {
            string current = Data.ToJson();
            if (!string.Equals(_distanceStartJson, current, StringComparison.Ordinal))
              RecordUndo(RhinoDoc.ActiveDoc, "Photo Match: Distance", _distanceStartJson, current);
            _distanceStartJson = null;
          }
        }
      };
      _sliderDistance.DragCompleted += (s, val) =>
      {
        if (_isInternalUiUpdate || Data.IsDistanceLocked) return;
        AlignCameraInternal(isDragging: false);
        SaveToDocument(RhinoDoc.ActiveDoc);
        if (_distanceStartJson != null)
        {
          string current = Data.ToJson();
          if (!string.Equals(_distanceStartJson, current, StringComparison.Ordinal))
            RecordUndo(RhinoDoc.ActiveDoc, "Photo Match: Distance", _distanceStartJson, current);
          _distanceStartJson = null;
        }
      };

      _btnLockDistance = new Button
      {
        Font = GetLockIconFont(),
        Text = Data.IsDistanceLocked ? "\uE72E" : "\uE785",
        Width = 32,
        Height = 28,
        ToolTip = "Lock Distance Slider • Prevents changes to camera distance"
      };
      // Toggling the lock is itself undoable and saved, and it does not touch Data.Distance.
      _btnLockDistance.Click += (s, e) =>
      {
        if (_isInternalUiUpdate) return;
        RecordSettingChange("Photo Match: Lock Distance", () =>
        {
          Data.IsDistanceLocked = !Data.IsDistanceLocked;
          UpdateDistanceLockUi();
          SaveToDocument(RhinoDoc.ActiveDoc);
        });
      };

      distLayout.BeginHorizontal();
      distLayout.Add(_lblDistance, false);
      distLayout.Add(_sliderDistance, true);
      distLayout.Add(_btnLockDistance, false);
      distLayout.EndHorizontal();
      scaleLayout.Add(distLayout);

      _btnCalibrateScale = new Button
      {
        Text = "Calibrate Scale from Edge...",
        Image = IconLoader.GetIcon("scale_measure", iconSize: 32),
        ImagePosition = ButtonImagePosition.Left,
        Height = 34,
        Font = SystemFonts.Bold(9.5f)
      };
      _btnCalibrateScale.Click += OnCalibrateScaleClicked;
      scaleLayout.Add(_btnCalibrateScale);

      scaleGroup.BodyContent = scaleLayout;
      mainLayout.Add(scaleGroup);

      // ==========================================
      // TEXTURE PROJECTION
      // ==========================================
      var projGroup = new CollapsibleGroupBox("Texture Projection");
      var projLayout = new DynamicLayout { Spacing = new Eto.Drawing.Size(6, 6) };

      _btnProjectTextures = new Button
      {
        Text = "Project Textures to Faces...",
        Image = IconLoader.GetIcon("project_textures", iconSize: 32),
        ImagePosition = ButtonImagePosition.Left,
        Height = 34,
        Font = SystemFonts.Bold(9.5f),
        ToolTip = "Project rectified photograph textures from the matched perspective camera onto selected surfaces or polysurface faces (SketchUp-style)"
      };
      _btnProjectTextures.Click += OnProjectTexturesClicked;
      projLayout.Add(_btnProjectTextures);

      // Passed to TextureProjector as its final argument. The checkbox is not part of Data, so its
      // state is not stored with the document settings.
      _chkAutoRendered = new CheckBox
      {
        Text = "Switch to Rendered mode automatically",
        Checked = true,
        ToolTip = "Automatically switch active perspective viewport to Rendered display mode so projected textures are immediately visible"
      };
      projLayout.Add(_chkAutoRendered);

      _txtProjectionStatus = new Label
      {
        Text = "Select faces or objects and click Project Textures",
        TextColor = PerspectiveTheme.TextMuted,
        Font = SystemFonts.Default(8)
      };
      projLayout.Add(_txtProjectionStatus);

      projGroup.BodyContent = projLayout;
      mainLayout.Add(projGroup);

      // ==========================================
      // CAMERA CALIBRATION READOUTS
      // ==========================================
      var readoutGroup = new CollapsibleGroupBox("Camera Calibration", null, false);
      // The readout labels start with sample text. The first AlignCameraInternal call that is not
      // dragging replaces it through UpdateReadouts.
      var readoutLayout = new DynamicLayout { Padding = new Eto.Drawing.Padding(2, 2, 8, 2), Spacing = new Eto.Drawing.Size(6, 4) };

      // These are the dark-theme valid-state colors. UpdateReadouts switches the badge between
      // valid and invalid pairs, and UpdateThemeColors switches it between dark and light pairs.
      _txtStatus = new Label
      {
        Text = "● Solved (Valid)",
        Font = SystemFonts.Bold(8),
        TextColor = Color.FromArgb(76, 175, 80),
        VerticalAlignment = VerticalAlignment.Center
      };
      _badgeStatus = new Panel
      {
        Content = _txtStatus,
        BackgroundColor = Color.FromArgb(30, 56, 36, 255),
        Padding = new Eto.Drawing.Padding(4, 2)
      };

      var calibHeaderLayout = new DynamicLayout { Padding = new Eto.Drawing.Padding(0, 0, 4, 0) };
      calibHeaderLayout.BeginHorizontal();
      _lblStatusTitle = new Label
      {
        Text = "CALIBRATION STATUS",
        Font = SystemFonts.Bold(8),
        TextColor = PerspectiveTheme.TextMuted,
        VerticalAlignment = VerticalAlignment.Center,
      };
      calibHeaderLayout.Add(_lblStatusTitle, true);
      calibHeaderLayout.Add(_badgeStatus, false);
      calibHeaderLayout.EndHorizontal();
      readoutLayout.Add(calibHeaderLayout);

      _txtFocal = new Label { Text = "35.0 mm", Font = SystemFonts.Bold(9), TextAlignment = TextAlignment.Right, TextColor = Color.FromArgb(240, 240, 245) };
      _txtFov = new Label { Text = "54.4°", Font = SystemFonts.Bold(9), TextAlignment = TextAlignment.Right, TextColor = Color.FromArgb(240, 240, 245) };
      _txtPitch = new Label { Text = "8.5°", Font = SystemFonts.Bold(9), TextAlignment = TextAlignment.Right, TextColor = Color.FromArgb(240, 240, 245) };
      _txtYaw = new Label { Text = "34.5°", Font = SystemFonts.Bold(9), TextAlignment = TextAlignment.Right, TextColor = Color.FromArgb(240, 240, 245) };
      _txtRoll = new Label { Text = "0.0°", Font = SystemFonts.Bold(9), TextAlignment = TextAlignment.Right, TextColor = Color.FromArgb(240, 240, 245) };
      _txtOpticalCenter = new Label { Text = "(50.0%, 50.0%)", Font = SystemFonts.Bold(9), TextAlignment = TextAlignment.Right, TextColor = Color.FromArgb(255, 140, 0) };

      readoutLayout.Add(CreateReadoutRow("Focal Length (35mm):", _txtFocal));
      readoutLayout.Add(CreateReadoutRow("Field of View (FOV):", _txtFov));
      readoutLayout.Add(CreateReadoutRow("Tilt / Pitch:", _txtPitch));
      readoutLayout.Add(CreateReadoutRow("Azimuth / Yaw:", _txtYaw));
      readoutLayout.Add(CreateReadoutRow("Horizon Roll:", _txtRoll));
      readoutLayout.Add(CreateReadoutRow("Principal Point (P):", _txtOpticalCenter));

      readoutGroup.BodyContent = readoutLayout;
      mainLayout.Add(readoutGroup);

      // Wrap in Scrollable
      _scrollable = new Scrollable
      {
        Content = mainLayout,
        ExpandContentWidth = true,
        ExpandContentHeight = false,
        Border = BorderType.None,
        BackgroundColor = PerspectiveTheme.PanelBg
      };

      Content = _scrollable;

      // Turns off horizontal scrolling on the native WPF ScrollViewer so the content width follows
      // the panel. OptimizeAllWpf and OnWpfScrollViewerLoaded set it again later. If no
      // ScrollViewer is found, this step is skipped.
      var innerScrollViewer = GetInnerScrollViewer();
      if (innerScrollViewer != null)
      {
        innerScrollViewer.HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled;
      }

      StyleAllButtons();
      OptimizeAllWpf();
      UpdateActionButtonsResponsive();
    }

    /// <summary>
    /// Applies the same rounded style to 24 buttons. It runs at build time and again in ApplyTheme,
    /// so a button must be listed here to be restyled after theme changes.
    /// </summary>
    private void StyleAllButtons()
    {
      ButtonStyler.ApplyModernStyle(_btnOpenPhoto, cornerRadiusPixels: 4);
      ButtonStyler.ApplyModernStyle(_btnToggleShowPhoto, cornerRadiusPixels: 4);
      ButtonStyler.ApplyModernStyle(_btnMode2pt, cornerRadiusPixels: 4);
      ButtonStyler.ApplyModernStyle(_btnMode3pt, cornerRadiusPixels: 4);
      ButtonStyler.ApplyModernStyle(_btnToggleGuides, cornerRadiusPixels: 4);
      ButtonStyler.ApplyModernStyle(_btnToggleInfiniteRays, cornerRadiusPixels: 4);
      ButtonStyler.ApplyModernStyle(_btnToggleFixVerticals, cornerRadiusPixels: 4);
      ButtonStyler.ApplyModernStyle(_btnToggleAxisX, cornerRadiusPixels: 4);
      ButtonStyler.ApplyModernStyle(_btnToggleAxisY, cornerRadiusPixels: 4);
      ButtonStyler.ApplyModernStyle(_btnToggleAxisZ, cornerRadiusPixels: 4);
      ButtonStyler.ApplyModernStyle(_btnResetGuides, cornerRadiusPixels: 4);
      ButtonStyler.ApplyModernStyle(_btnLockX, cornerRadiusPixels: 4);
      ButtonStyler.ApplyModernStyle(_btnLockY, cornerRadiusPixels: 4);
      ButtonStyler.ApplyModernStyle(_btnLockZ, cornerRadiusPixels: 4);
      ButtonStyler.ApplyModernStyle(_btnLockDistance, cornerRadiusPixels: 4);
      ButtonStyler.ApplyModernStyle(_btnCalibrateScale, cornerRadiusPixels: 4);
      ButtonStyler.ApplyModernStyle(_btnProjectTextures, cornerRadiusPixels: 4);
      ButtonStyler.ApplyModernStyle(_btnAlignCamera, cornerRadiusPixels: 4);
      ButtonStyler.ApplyModernStyle(_btnLockCamera, cornerRadiusPixels: 4);
      ButtonStyler.ApplyModernStyle(_btnSaveNamedView, cornerRadiusPixels: 4);
      ButtonStyler.ApplyModernStyle(_btnInvertX, cornerRadiusPixels: 4);
      ButtonStyler.ApplyModernStyle(_btnInvertY, cornerRadiusPixels: 4);
      ButtonStyler.ApplyModernStyle(_btnInvertZ, cornerRadiusPixels: 4);
      ButtonStyler.ApplyModernStyle(_btnSwapXY, cornerRadiusPixels: 4);
    }

    /// <summary>
    /// Forces the value label to the primary text color and registers the caption in
    /// _readoutLabels. UpdateThemeColors later overrides the value colors with its own dark or
    /// light pair.
    /// </summary>
    private Control CreateReadoutRow(string label, Label valLabel)
    {
      valLabel.TextColor = PerspectiveTheme.TextPrimary;
      var labelControl = new Label { Text = label, TextColor = PerspectiveTheme.TextMuted, VerticalAlignment = VerticalAlignment.Center };
      _readoutLabels.Add(labelControl);

      var layout = new DynamicLayout { Spacing = new Eto.Drawing.Size(6, 0), Padding = new Eto.Drawing.Padding(0, 0, 4, 0) };
      layout.BeginHorizontal();
      layout.Add(labelControl, true);
      layout.Add(valLabel, false);
      layout.EndHorizontal();
      return layout;
    }

    /// <summary>
    /// Runs once from the constructor and again on every PerspectiveTheme.ThemeChanged. After
    /// rebuilding icons and restyling buttons, it reruns each state method so checked, locked and
    /// mode styling reflect Data again.
    /// </summary>
    private void ApplyTheme()
    {
      this.BackgroundColor = PerspectiveTheme.PanelBg;
      if (_scrollable != null)
      {
        _scrollable.BackgroundColor = PerspectiveTheme.PanelBg;
      }

      // 1. Clear icon cache and rebuild icons for light/dark mode
      IconLoader.ClearCache();
      RefreshAllIcons();

      // 2. Recolor all buttons
      StyleAllButtons();

      // 3. Update toggle UI state icons (colors depend on theme)
      UpdateGuidesToolbarState();
      UpdateModeButtons();
      UpdateDistanceLockUi();
      UpdateGuideLocksUi();
      UpdateInvertSwapButtonsState();
      UpdateShowPhotoUi();
      UpdateLockCameraButtonState(Data.IsCameraLocked);

      // 4. Update explicit theme colors for all text and layout panels
      UpdateThemeColors();
    }

    /// <summary>
    /// Sets explicit colors on elements that ButtonStyler does not cover. Colors come from
    /// PerspectiveTheme where it has a matching one, and from fixed dark and light pairs chosen by
    /// IsDarkMode otherwise.
    /// </summary>
    private void UpdateThemeColors()
    {
      bool isDark = PerspectiveTheme.IsDarkMode;

      // Header card
      if (_headerCard != null)
      {
        _headerCard.BackgroundColor = PerspectiveTheme.HeaderBorder;
        if (_headerCard.Content is Panel innerPanel)
        {
          innerPanel.BackgroundColor = PerspectiveTheme.HeaderBg;
        }
      }
      if (_titleLabel != null)
      {
        _titleLabel.TextColor = isDark
          ? Color.FromArgb(245, 245, 250)
          : Color.FromArgb(20, 25, 35);
      }

      // Thumbnail panel
      if (_thumbnailPanel != null)
      {
        var thumbBg = PerspectiveTheme.ThumbnailBg;
        _thumbnailPanel.BackgroundColor = thumbBg;
        if (_imgThumbnail != null)
        {
          _imgThumbnail.BackgroundColor = thumbBg;
        }
      }

      Color labelColor = PerspectiveTheme.LabelText;
      if (_lblOpacity != null) _lblOpacity.TextColor = labelColor;
      if (_lblDistance != null) _lblDistance.TextColor = labelColor;

      Color inputText = PerspectiveTheme.LabelText;
      if (_chkActive != null) _chkActive.TextColor = inputText;
      if (_chkAutoRendered != null) _chkAutoRendered.TextColor = inputText;
      if (_txtProjectionStatus != null) _txtProjectionStatus.TextColor = PerspectiveTheme.TextMuted;

      // Calibration values panels
      if (_lblStatusTitle != null) _lblStatusTitle.TextColor = PerspectiveTheme.TextMuted;
      if (_badgeStatus != null)
      {
        _badgeStatus.BackgroundColor = isDark
          ? Color.FromArgb(30, 56, 36, 255)
          : Color.FromArgb(215, 240, 220, 255);
      }
      if (_txtStatus != null)
      {
        _txtStatus.TextColor = isDark
          ? Color.FromArgb(120, 220, 130, 255)
          : Color.FromArgb(25, 125, 45, 255);
      }

      Color readoutValColor = isDark ? Color.FromArgb(240, 240, 245) : Color.FromArgb(25, 30, 40);
      if (_txtFocal != null) _txtFocal.TextColor = readoutValColor;
      if (_txtFov != null) _txtFov.TextColor = readoutValColor;
      if (_txtPitch != null) _txtPitch.TextColor = readoutValColor;
      if (_txtYaw != null) _txtYaw.TextColor = readoutValColor;
      if (_txtRoll != null) _txtRoll.TextColor = readoutValColor;
      if (_txtOpticalCenter != null) _txtOpticalCenter.TextColor = isDark
        ? Color.FromArgb(255, 150, 20, 255)
        : Color.FromArgb(210, 105, 0, 255);

      foreach (var lbl in _readoutLabels)
      {
        lbl.TextColor = PerspectiveTheme.TextMuted;
      }
    }

    /// <summary>
    /// Reassigns each button image from IconLoader so it picks up the rebuilt icons after
    /// ClearCache; the camera lock icon follows Data.IsCameraLocked. The trailing calls reapply
    /// icons and glyphs owned by the state methods. OptimizeAllWpf then walks the tree again
    /// because images were replaced.
    /// </summary>
    private void RefreshAllIcons()
    {
      if (_btnMode2pt != null) _btnMode2pt.Image = IconLoader.GetIcon("mode_2pt", iconSize: 32);
      if (_btnMode3pt != null) _btnMode3pt.Image = IconLoader.GetIcon("mode_3pt", iconSize: 32);
      if (_btnToggleGuides != null) _btnToggleGuides.Image = IconLoader.GetIcon("guides", iconSize: 32);
      if (_btnToggleInfiniteRays != null) _btnToggleInfiniteRays.Image = IconLoader.GetIcon("infinite_rays", iconSize: 32);
      if (_btnToggleFixVerticals != null) _btnToggleFixVerticals.Image = IconLoader.GetIcon("fix_verticals", iconSize: 32);
      if (_btnToggleAxisX != null) _btnToggleAxisX.Image = IconLoader.GetIcon("axis_x", iconSize: 32);
      if (_btnToggleAxisY != null) _btnToggleAxisY.Image = IconLoader.GetIcon("axis_y", iconSize: 32);
      if (_btnToggleAxisZ != null) _btnToggleAxisZ.Image = IconLoader.GetIcon("axis_z", iconSize: 32);

      if (_btnCalibrateScale != null) _btnCalibrateScale.Image = IconLoader.GetIcon("scale_measure", iconSize: 32);
      if (_btnProjectTextures != null) _btnProjectTextures.Image = IconLoader.GetIcon("project_textures", iconSize: 32);

      if (_btnAlignCamera != null) _btnAlignCamera.Image = IconLoader.GetIcon("target_horizon", iconSize: 32);
      if (_btnLockCamera != null) _btnLockCamera.Image = IconLoader.GetIcon(Data.IsCameraLocked ? "lock" : "unlock", iconSize: 32);
      if (_btnResetGuides != null) _btnResetGuides.Image = IconLoader.GetIcon("reset", iconSize: 32);
      if (_btnSaveNamedView != null) _btnSaveNamedView.Image = IconLoader.GetIcon("align_camera", iconSize: 32);

      UpdateDistanceLockUi();
      UpdateGuideLocksUi();
      UpdateInvertSwapButtonsState();
      UpdateShowPhotoUi();
      UpdateActionButtonsResponsive();
      OptimizeAllWpf();
    }

    /// <summary>
    /// Safely retrieves Eto's internal WPF ScrollViewer instance across platform wrappers.
    /// </summary>
    private System.Windows.Controls.ScrollViewer GetInnerScrollViewer()
    {
      // Tries three shapes of the native control in turn: the ScrollViewer itself, a Border
      // wrapping it, and finally a FindVisualChild search of the visual tree. Returns null when
      // none matches or when _scrollable has not been created.
      var sv = (_scrollable?.ControlObject) as System.Windows.Controls.ScrollViewer;
      if (sv != null) return sv;

      var border = (_scrollable?.ControlObject) as System.Windows.Controls.Border;
      var borderSv = border?.Child as System.Windows.Controls.ScrollViewer;
      if (borderSv != null) return borderSv;

      var fe = (_scrollable?.ControlObject) as System.Windows.DependencyObject;
      return fe != null ? FindVisualChild<System.Windows.Controls.ScrollViewer>(fe) : null;
    }

    /// <summary>
    /// Dynamically cascades premium WPF rendering and scaling optimizations to all child elements.
    /// </summary>
    public void OptimizeAllWpf()
    {
      // Each step can be repeated safely, so the method can run many times: handlers are removed
      // before being added, and the render settings are plain assignments. Any exception from the
      // WPF layer is swallowed here.
      try
      {
        var innerScrollViewer = GetInnerScrollViewer();
        if (innerScrollViewer != null)
        {
          innerScrollViewer.HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled;
          // Removing first keeps exactly one subscription however often this runs; removing a
          // handler that is not attached does nothing.
          innerScrollViewer.SizeChanged -= OnWpfSizeChanged;
          innerScrollViewer.SizeChanged += OnWpfSizeChanged;
          innerScrollViewer.Loaded -= OnWpfScrollViewerLoaded;
          innerScrollViewer.Loaded += OnWpfScrollViewerLoaded;
        }

        var wpfElement = ControlObject as System.Windows.FrameworkElement;
        if (wpfElement != null)
        {
          wpfElement.SnapsToDevicePixels = true;
          wpfElement.UseLayoutRounding = true;
          wpfElement.SizeChanged -= OnWpfSizeChanged;
          wpfElement.SizeChanged += OnWpfSizeChanged;

          System.Windows.Media.RenderOptions.SetBitmapScalingMode(wpfElement, System.Windows.Media.BitmapScalingMode.HighQuality);
          System.Windows.Media.RenderOptions.SetClearTypeHint(wpfElement, System.Windows.Media.ClearTypeHint.Enabled);
          // Walks the whole visual tree under the panel, so children created after an earlier call
          // are covered by the next one.
          ApplyWpfTreeOptimizations(wpfElement);
        }

        UpdateActionButtonsResponsive();
      }
      catch { }
    }

    private void OnWpfScrollViewerLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
      if (sender is System.Windows.Controls.ScrollViewer sv)
      {
        sv.HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled;
      }
      UpdateActionButtonsResponsive();
    }

    private void OnWpfSizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
    {
      // Only width changes matter here; height-only changes are ignored.
      if (e.WidthChanged)
      {
        UpdateActionButtonsResponsive();
      }
    }

    /// <summary>
    /// Keeps the four action buttons icon-only by clearing their text, and resets their tooltips;
    /// the lock tooltip follows Data.IsCameraLocked. Returns without doing anything until all four
    /// buttons exist.
    /// </summary>
    private void UpdateActionButtonsResponsive()
    {
      if (_btnAlignCamera == null || _btnLockCamera == null || _btnResetGuides == null || _btnSaveNamedView == null)
        return;

      _btnAlignCamera.Text = null;
      _btnLockCamera.Text = null;
      _btnResetGuides.Text = null;
      _btnSaveNamedView.Text = null;

      _btnAlignCamera.ToolTip = "Align Viewport • Align active viewport camera to matched perspective";
      _btnLockCamera.ToolTip = Data.IsCameraLocked ? "Locked • Click to unlock viewport" : "Lock Viewport • Lock active viewport projection";
      _btnResetGuides.ToolTip = "Reset • Reset perspective guides to standard default positions";
      _btnSaveNamedView.ToolTip = "Save View • Save camera to Rhino Named Views";
    }

    /// <summary>
    /// For each of the four transform buttons, the tooltip, checked style and ButtonStyler content
    /// follow the same Data flag, so the three agree after any toggle, load or theme pass.
    /// </summary>
    private void UpdateInvertSwapButtonsState()
    {
      if (_btnInvertX != null)
      {
        _btnInvertX.ToolTip = Data.InvertX ? "Invert X Axis: ON (Click to toggle)" : "Invert X Axis: OFF (Click to toggle)";
        ButtonStyler.SetCheckedState(_btnInvertX, Data.InvertX);
        ButtonStyler.SetInvertButtonContent(_btnInvertX, "X", Data.InvertX);
      }
      if (_btnInvertY != null)
      {
        _btnInvertY.ToolTip = Data.InvertY ? "Invert Y Axis: ON (Click to toggle)" : "Invert Y Axis: OFF (Click to toggle)";
        ButtonStyler.SetCheckedState(_btnInvertY, Data.InvertY);
        ButtonStyler.SetInvertButtonContent(_btnInvertY, "Y", Data.InvertY);
      }
      if (_btnInvertZ != null)
      {
        _btnInvertZ.ToolTip = Data.InvertZ ? "Invert Z Axis: ON (Click to toggle)" : "Invert Z Axis: OFF (Click to toggle)";
        ButtonStyler.SetCheckedState(_btnInvertZ, Data.InvertZ);
        ButtonStyler.SetInvertButtonContent(_btnInvertZ, "Z", Data.InvertZ);
      }
      if (_btnSwapXY != null)
      {
        _btnSwapXY.ToolTip = Data.SwapXY ? "Swap X/Y Axes: ON (Click to toggle)" : "Swap X/Y Axes: OFF (Click to toggle)";
        ButtonStyler.SetCheckedState(_btnSwapXY, Data.SwapXY);
        ButtonStyler.SetSwapButtonContent(_btnSwapXY, Data.SwapXY);
      }
    }

    /// <summary>
    /// Recurses through the VisualTreeHelper children, setting pixel snapping, layout rounding,
    /// high-quality bitmap scaling and ClearType at each level. Each recursive call has its own
    /// catch, so an exception ends the walk only for that subtree.
    /// </summary>
    private static void ApplyWpfTreeOptimizations(System.Windows.DependencyObject parent)
    {
      try
      {
        if (parent is System.Windows.FrameworkElement fe)
        {
          fe.SnapsToDevicePixels = true;
          fe.UseLayoutRounding = true;
          System.Windows.Media.RenderOptions.SetBitmapScalingMode(fe, System.Windows.Media.BitmapScalingMode.HighQuality);
          System.Windows.Media.RenderOptions.SetClearTypeHint(fe, System.Windows.Media.ClearTypeHint.Enabled);
        }
        int children = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < children; i++)
        {
          var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
          if (child != null) ApplyWpfTreeOptimizations(child);
        }
      }
      catch { }
    }

    /// <summary>
    /// Switches Data, the conduit and the mouse handler together, so drawing and guide dragging
    /// follow the flag that is saved. Turning the plugin on also brings a perspective view forward
    /// and aligns the camera; turning it off leaves the camera where it is.
    /// </summary>
    private void OnActiveToggled(object sender, EventArgs e)
    {
      if (_isInternalUiUpdate) return;

      RecordSettingChange("Photo Match: Toggle Active", () =>
      {
        // Checked is a nullable bool, so an indeterminate state counts as off.
        bool active = _chkActive.Checked == true;
        Data.IsEnabled = active;
        Conduit.Enabled = active;
        MouseHandler.Enabled = active;

        ClearWallpaper();

        if (active)
        {
          EnsurePerspectiveViewActive();
          AlignCamera();
        }

        RedrawViewport();
        SaveToDocument(RhinoDoc.ActiveDoc);
      });
    }

    private void OnOpenPhotoClicked(object sender, EventArgs e)
    {
      // The whole photo load is one undo step. The before snapshot is taken before any field
      // changes, and the after snapshot is taken after alignment and saving. Choosing a file
      // always clears IsPhotoRectified and makes the new file the original as well.
      var dialog = new Eto.Forms.OpenFileDialog
      {
        Title = "Select Architectural Photograph",
      };
      dialog.Filters.Add(new FileFilter("Images", ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".bmp", ".webp"));
      dialog.Filters.Add(new FileFilter("All Files", ".*"));

      // Both an Ok result and a file name are required. Cancelling leaves Data, the views and the
      // undo history untouched.
      if (dialog.ShowDialog(this) == DialogResult.Ok && !string.IsNullOrEmpty(dialog.FileName))
      {
        var doc = RhinoDoc.ActiveDoc;
        string beforeJson = Data.ToJson();

        Data.ImagePath = dialog.FileName;
        Data.OriginalImagePath = dialog.FileName;
        Data.IsPhotoRectified = false;

        // Clear native Rhino viewport wallpapers so the plugin custom drawing is the only visible photo
        ClearWallpaper();

        Conduit.UpdateImage(dialog.FileName);
        Conduit.InvalidateImageCache();

        // Load thumbnail preview
        try
        {
          // The image size is read from the decoded bitmap. If decoding throws, the thumbnail is
          // hidden and ImageWidth and ImageHeight keep their previous values, which the render
          // size step below then uses.
          var bmp = new Bitmap(dialog.FileName);
          _imgThumbnail.Image = bmp;
          _thumbnailPanel.Visible = true;
          Data.ImageWidth = bmp.Width;
          Data.ImageHeight = bmp.Height;
        }
        catch
        {
          _thumbnailPanel.Visible = false;
        }

        Data.IsEnabled = true;
        // Setting Checked under the flag keeps OnActiveToggled from running and recording its own
        // undo step inside this one.
        _isInternalUiUpdate = true;
        try { _chkActive.Checked = true; } finally { _isInternalUiUpdate = false; }
        Conduit.Enabled = true;
        MouseHandler.Enabled = true;

        // Set Rhino output pixel dimensions to match photo resolution
        if (doc != null && Data.ImageWidth > 0 && Data.ImageHeight > 0)
        {
          // The render output size follows the photo, so a 4000 x 3000 image sets a 4000 x 3000
          // render size. A failure here is ignored and does not stop the load.
          try
          {
            doc.RenderSettings.ImageSize = new System.Drawing.Size(Data.ImageWidth, Data.ImageHeight);
          }
          catch { }
        }

        // The camera is aligned and the state saved before the after snapshot is taken, so the
        // undo step covers everything the load changed.
        EnsurePerspectiveViewActive();
        AlignCamera();
        RedrawViewport();
        SaveToDocument(RhinoDoc.ActiveDoc);

        string afterJson = Data.ToJson();
        if (doc != null && !string.Equals(beforeJson, afterJson, StringComparison.Ordinal))
        {
          RecordUndo(doc, "Photo Match: Open Photograph", beforeJson, afterJson);
        }
      }
    }

    /// <summary>
    /// Solves the current guides against the active viewport size, then asks PhotoRectifier for a
    /// corrected copy using the solved pitch, the focal length in pixels and the drawn image width.
    /// The viewport size is floored at 100 pixels in each direction, as in AlignCameraInternal. The
    /// panel switches to the new file, leaving the guides untouched, and records one undo step.
    /// </summary>
    public void OnRectifyPhotoClicked(object sender, EventArgs e)
    {
      string sourcePath = Data.ImagePath;
      if (string.IsNullOrEmpty(sourcePath) || !System.IO.File.Exists(sourcePath))
      {
        Rhino.RhinoApp.WriteLine("[Photo Match] Please load an architectural photo first.");
        return;
      }

      var doc = RhinoDoc.ActiveDoc;
      var view = doc?.Views?.ActiveView;
      if (view == null) return;

      var bounds = view.ActiveViewport.Bounds;
      double viewportWidth = Math.Max(bounds.Width, 100.0);
      double viewportHeight = Math.Max(bounds.Height, 100.0);

      // An invalid solve stops here with a message, before PhotoRectifier runs.
      var solved = Core.PerspectiveSolver.Solve(Data, viewportWidth, viewportHeight);
      if (!solved.IsValid)
      {
        Rhino.RhinoApp.WriteLine("[Photo Match] Please align horizontal perspective guides properly before rectifying.");
        return;
      }

      var imageRect = Data.GetImageRect(viewportWidth, viewportHeight, 24.0);
      // Rectification reads the original file whenever it still exists, so rectifying a second
      // time starts from the unmodified photo rather than from an earlier result.
      string originalPath = !string.IsNullOrEmpty(Data.OriginalImagePath) && System.IO.File.Exists(Data.OriginalImagePath)
          ? Data.OriginalImagePath
          : sourcePath;

      string newPath = Core.PhotoRectifier.RectifyImage(
          originalPath,
          solved.PitchDeg,
          solved.FocalLengthPixels,
          imageRect.Width,
          out string msg
      );

      Rhino.RhinoApp.WriteLine($"[Photo Match] {msg}");

      // PhotoRectifier's message is printed either way. Data changes only if the returned path
      // names a file that exists.
      if (!string.IsNullOrEmpty(newPath) && System.IO.File.Exists(newPath))
      {
        string beforeJson = Data.ToJson();
        // The original path is filled in only when it is empty, so later rectifications keep
        // pointing at the first photo.
        if (string.IsNullOrEmpty(Data.OriginalImagePath))
        {
          Data.OriginalImagePath = originalPath;
        }

        Data.ImagePath = newPath;
        Data.IsPhotoRectified = true;

        // Update conduit but DO NOT change guide coordinates or camera directions!
        Conduit.UpdateImage(newPath);
        Conduit.InvalidateImageCache();

        // Load thumbnail preview
        try
        {
          var bmp = new Bitmap(newPath);
          _imgThumbnail.Image = bmp;
          _thumbnailPanel.Visible = true;
          Data.ImageWidth = bmp.Width;
          Data.ImageHeight = bmp.Height;
        }
        catch { }

        AlignCamera();
        RedrawViewport();
        SaveToDocument(doc);

        string afterJson = Data.ToJson();
        if (doc != null && !string.Equals(beforeJson, afterJson, StringComparison.Ordinal))
        {
          RecordUndo(doc, "Photo Match: Rectify Photo", beforeJson, afterJson);
        }
      }
    }

    /// <summary>
    /// Does nothing unless the original file still exists on disk. Restores ImagePath to it, clears
    /// the rectified flag, and reloads the thumbnail and size inside one undo step;
    /// OriginalImagePath itself is kept.
    /// </summary>
    public void OnRevertPhotoClicked(object sender, EventArgs e)
    {
      if (string.IsNullOrEmpty(Data.OriginalImagePath) || !System.IO.File.Exists(Data.OriginalImagePath))
      {
        return;
      }

      RecordSettingChange("Photo Match: Revert Photo", () =>
      {
        string originalPath = Data.OriginalImagePath;
        Data.ImagePath = originalPath;
        Data.IsPhotoRectified = false;

        // Update conduit
        Conduit.UpdateImage(originalPath);
        Conduit.InvalidateImageCache();

        // Load thumbnail preview
        try
        {
          var bmp = new Bitmap(originalPath);
          _imgThumbnail.Image = bmp;
          _thumbnailPanel.Visible = true;
          Data.ImageWidth = bmp.Width;
          Data.ImageHeight = bmp.Height;
        }
        catch { }

        AlignCamera();
        RedrawViewport();
        SaveToDocument(RhinoDoc.ActiveDoc);

        Rhino.RhinoApp.WriteLine("[Photo Match] Reverted to original unmodified photograph.");
      });
    }

    /// <summary>
    /// Saves the file that ImagePath currently points to. A .jpg or .jpeg target is decoded and
    /// re-encoded as JPEG through System.Drawing. Any other extension copies the file bytes
    /// unchanged, overwriting an existing target. Errors are written to the command line rather
    /// than thrown.
    /// </summary>
    public void OnSaveRectifiedClicked(object sender, EventArgs e)
    {
      if (string.IsNullOrEmpty(Data.ImagePath) || !System.IO.File.Exists(Data.ImagePath))
      {
        Rhino.RhinoApp.WriteLine("[Photo Match] No rectified image available to save.");
        return;
      }

      string filenameOnly = System.IO.Path.GetFileName(Data.ImagePath);

      var saveDialog = new Eto.Forms.SaveFileDialog
      {
        Title = "Save Rectified Architectural Photograph",
        FileName = filenameOnly
      };
      saveDialog.Filters.Add(new FileFilter("PNG Image (*.png)", ".png"));
      saveDialog.Filters.Add(new FileFilter("JPEG Image (*.jpg;*.jpeg)", ".jpg", ".jpeg"));
      saveDialog.Filters.Add(new FileFilter("All Files (*.*)", ".*"));

      if (saveDialog.ShowDialog(this) == DialogResult.Ok && !string.IsNullOrEmpty(saveDialog.FileName))
      {
        try
        {
          string ext = System.IO.Path.GetExtension(saveDialog.FileName).ToLowerInvariant();
          if (ext == ".jpg" || ext == ".jpeg")
          {
            using (var bmp = new System.Drawing.Bitmap(Data.ImagePath))
            {
              bmp.Save(saveDialog.FileName, System.Drawing.Imaging.ImageFormat.Jpeg);
            }
          }
          else
          {
            System.IO.File.Copy(Data.ImagePath, saveDialog.FileName, true);
          }

          Rhino.RhinoApp.WriteLine($"[Photo Match] Successfully saved rectified photo to: {saveDialog.FileName}");
        }
        catch (Exception ex)
        {
          Rhino.RhinoApp.WriteLine($"[Photo Match] Failed to save rectified photo: {ex.Message}");
        }
      }
    }

    /// <summary>
    /// Needs a loaded photo and a perspective active view, and reports either missing condition in
    /// a message box. Objects are picked with sub-object selection, so single Brep or mesh faces
    /// can be chosen, and preselected objects are accepted. The result message goes to the status
    /// label, green on success and red on failure, and to the command line.
    /// </summary>
    public void OnProjectTexturesClicked(object sender, EventArgs e)
    {
      var doc = RhinoDoc.ActiveDoc;
      if (doc == null) return;

      if (string.IsNullOrEmpty(Data.ImagePath) || !System.IO.File.Exists(Data.ImagePath))
      {
        MessageBox.Show(this, "Please open a reference photograph and align guides before projecting textures.", "Photo Match", MessageBoxType.Information);
        return;
      }

      var view = doc.Views.ActiveView;
      if (view == null || !view.ActiveViewport.IsPerspectiveProjection)
      {
        MessageBox.Show(this, "Please select the perspective viewport where the camera is matched.", "Photo Match", MessageBoxType.Information);
        return;
      }

      var go = new GetObject();
      go.SetCommandPrompt("Select surfaces, polysurfaces, or mesh faces to project photograph textures onto");
      go.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.PolysrfFilter | ObjectType.Mesh;
      go.SubObjectSelect = true;
      go.EnablePreSelect(true, true);
      go.DeselectAllBeforePostSelect = false;

      // GetMultiple(1, 0) asks for at least one object with no upper limit. A cancel, or any
      // result other than objects, ends quietly.
      if (go.GetMultiple(1, 0) != Rhino.Input.GetResult.Object || go.ObjectCount == 0)
        return;

      // The nullable Checked value becomes a plain bool, so an indeterminate checkbox counts as
      // off.
      var result = TextureProjector.ProjectTexturesOntoSelection(
        doc,
        view.ActiveViewport,
        Data,
        go.Objects(),
        _chkAutoRendered.Checked == true);

      _txtProjectionStatus.Text = result.Message;
      _txtProjectionStatus.TextColor = result.Success
        ? Color.FromArgb(76, 175, 80)
        : Color.FromArgb(244, 67, 54);

      Rhino.RhinoApp.WriteLine($"[Photo Match] {result.Message}");
    }

    /// <summary>
    /// Called by the mouse handler on every move during a drag. It sets _isDraggingGuides so
    /// OnViewModified ignores view changes until the drag ends. It also coalesces moves: while one
    /// align is queued, further moves only update Data, and the queued align reads the latest
    /// guides when it runs. Readouts are skipped until the drag completes.
    /// </summary>
    private void OnGuidesMoved()
    {
      _isDraggingGuides = true;
      if (_guidesDragStartJson == null)
      {
        _guidesDragStartJson = Data.ToJson();
      }

      if (_alignPending) return;
      _alignPending = true;

      // Defer align to next event queue tick. 
      // Triggers camera update in real time, but safely after the current mouse event finishes.
      Application.Instance.AsyncInvoke(() =>
      {
        // Cleared as the queued work starts, so the next move after this point queues a fresh
        // align.
        _alignPending = false;
        AlignCameraInternal(isDragging: true);
      });
    }

    /// <summary>
    /// Clears the drag flag, then runs one full alignment with readouts and saves. The undo step
    /// compares the drag-start snapshot with the final state, so a click that moved nothing records
    /// nothing; the snapshot is cleared whenever one was present.
    /// </summary>
    private void OnGuidesDragCompleted()
    {
      _isDraggingGuides = false;
      AlignCameraInternal();
      SaveToDocument(RhinoDoc.ActiveDoc);

      if (!string.IsNullOrEmpty(_guidesDragStartJson))
      {
        string afterJson = Data.ToJson();
        if (!string.Equals(_guidesDragStartJson, afterJson, StringComparison.Ordinal))
        {
          RecordUndo(RhinoDoc.ActiveDoc, "Photo Match: Move Guides", _guidesDragStartJson, afterJson);
        }
        _guidesDragStartJson = null;
      }
    }

    /// <summary>
    /// _alignPending coalesces queued aligns. _isDraggingGuides and _isAligningCamera make
    /// OnViewModified ignore view changes during a drag or an alignment. The last viewport size
    /// lets OnViewModified detect a resize.
    /// </summary>
    private bool _alignPending = false;
    private bool _isDraggingGuides = false;
    private bool _isAligningCamera = false;
    private int _lastViewportWidth = 0;
    private int _lastViewportHeight = 0;

    /// <summary>
    /// Public entry point that always runs a full alignment, including readouts.
    /// </summary>
    public void AlignCamera()
    {
      AlignCameraInternal();
    }

    /// <summary>
    /// Solves the camera from Data and writes it into a perspective viewport. The readouts update
    /// unless a drag is in progress. The camera is applied only when the plugin is enabled and the
    /// solve is valid; otherwise the view is just redrawn. The _isAligningCamera guard drops nested
    /// calls, and the outer finally clears it on every return path.
    /// </summary>
    private void AlignCameraInternal(bool isDragging = false)
    {
      if (_isAligningCamera) return;
      _isAligningCamera = true;

      try
      {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return;

        var view = doc.Views.ActiveView;
        if (view == null) return;
        var vp = view.ActiveViewport;

        if (!vp.IsPerspectiveProjection)
        {
          // Other views are searched only when the active one is parallel. In that case the first
          // perspective view found becomes the target. If there is none, the active viewport is
          // switched to perspective with a 35 mm lens.
          var perspectiveView = doc.Views.FirstOrDefault(v => v.ActiveViewport.IsPerspectiveProjection);
          if (perspectiveView != null)
          {
            view = perspectiveView;
            vp = view.ActiveViewport;
          }
          else
          {
            vp.ChangeToPerspectiveProjection(true, 35.0);
          }
        }

        var bounds = vp.Bounds;
        // The solver always gets at least 100 x 100, but the raw bounds are stored because
        // OnViewModified compares them with the viewport's raw size. For example, a 60 pixel wide
        // viewport is solved as 100 wide and recorded as 60.
        double viewportWidth = Math.Max(bounds.Width, 100);
        double viewportHeight = Math.Max(bounds.Height, 100);
        _lastViewportWidth = bounds.Width;
        _lastViewportHeight = bounds.Height;

        var solved = PerspectiveSolver.Solve(Data, viewportWidth, viewportHeight);

        // Update panel readout UI (skip during heavy live mouse dragging to minimize UI/WPF overhead)
        if (!isDragging)
        {
          UpdateReadouts(solved);
        }

        // Apply camera if plugin is active
        if (!Data.IsEnabled || !solved.IsValid)
        {
          view.Redraw();
          return;
        }

        // Temporarily unlock camera if user's viewport was locked
        bool wasLocked = vp.LockedProjection;
        // A locked projection is released just long enough to set the camera. The finally restores
        // the lock, and also applies one when Data.IsCameraLocked asks for a lock the viewport did
        // not have.
        if (wasLocked)
        {
          vp.LockedProjection = false;
        }

        try
        {
          if (!vp.IsPerspectiveProjection)
          {
            vp.ChangeToPerspectiveProjection(true, solved.FocalLength35mm);
          }

          // The lens length, eye and target, then the direction and up vector are applied in this
          // order. SetCameraDirection is called with updateTargetLocation false, so it keeps the
          // target that SetCameraLocations set.
          vp.Camera35mmLensLength = solved.FocalLength35mm;
          vp.SetCameraLocations(solved.TargetPoint, solved.EyePoint);
          vp.SetCameraDirection(solved.ForwardVector, updateTargetLocation: false);
          vp.CameraUp = solved.UpVector;

          // Set viewport frustum asymmetry
          if (solved.FocalLengthPixels > 10)
          {
            // The frustum is rebuilt only when the focal length exceeds 10 pixels. The near and
            // far distances come from the current viewport, and are replaced with 0.1 and 1000
            // when near is not positive or far is not beyond near.
            var viewportInfo = new ViewportInfo(vp);
            double nearDist = viewportInfo.FrustumNear;
            double farDist = viewportInfo.FrustumFar;

            if (nearDist <= 0.0001 || farDist <= nearDist)
            {
              nearDist = 0.1;
              farDist = 1000.0;
            }

            // Half extents at the near plane scale the pixel half-size by near divided by the
            // focal length. For a 1000 x 800 viewport with a focal length of 800 pixels and near
            // 0.1, halfW is 500 x 0.1 / 800 = 0.0625 and halfH is 0.05.
            double halfW = viewportWidth / 2.0 * (nearDist / solved.FocalLengthPixels);
            double halfH = viewportHeight / 2.0 * (nearDist / solved.FocalLengthPixels);

            // Apply Fix Verticals centering offsets to keep camera level when Pitch is fixed at 0
            double sideOffset = 0.0;
            double vertOffset = 0.0;
            double centerOffsetX = solved.PrincipalPointScreen.X - viewportWidth / 2.0;
            double centerOffsetY = solved.PrincipalPointScreen.Y - viewportHeight / 2.0;

            // Offsets apply only in 2-point mode with FixVerticals on, and only when the vertical
            // principal point offset exceeds half a pixel; the horizontal offset then applies too.
            // Continuing the example with a principal point at (500, 300), centerOffsetY is -100,
            // vertOffset is +0.0125 and sideOffset is 0. The bottom and top bounds become -0.0625
            // and 0.0375.
            if (Data.FixVerticals && Data.Mode != "3point" && Math.Abs(centerOffsetY) > 0.5)
            {
              sideOffset = centerOffsetX * (nearDist / solved.FocalLengthPixels);
              vertOffset = -centerOffsetY * (nearDist / solved.FocalLengthPixels);
            }

            viewportInfo.SetFrustum(
                -halfW - sideOffset,
                halfW - sideOffset,
                -halfH - vertOffset,
                halfH - vertOffset,
                nearDist,
                farDist);

            // Applied with updateTargetLocation false, so the camera locations set above stay in
            // place.
            vp.SetViewProjection(viewportInfo, updateTargetLocation: false);
          }
        }
        finally
        {
          // Re-lock camera if user was locked or if sketchup-style locking is set
          if (wasLocked || Data.IsCameraLocked)
          {
            vp.LockedProjection = true;
            view.MainViewport.LockedProjection = true;
          }
        }

        view.Redraw();
      }
      finally
      {
        _isAligningCamera = false;
      }
    }

    /// <summary>
    /// Toggles the lock on the view returned by GetPerspectiveView, which need not be the active
    /// view. The new state is mirrored into ActiveViewport, MainViewport and Data.IsCameraLocked,
    /// and everything runs inside RecordSettingChange so any change to the saved state becomes an
    /// undo step.
    /// </summary>
    private void OnLockCameraClicked(object sender, EventArgs e)
    {
      var doc = RhinoDoc.ActiveDoc;
      if (doc == null) return;

      var view = GetPerspectiveView();
      if (view == null) return;

      RecordSettingChange("Photo Match: Lock Viewport", () =>
      {
        var vp = view.ActiveViewport;
        bool newLocked = !vp.LockedProjection;
        vp.LockedProjection = newLocked;
        view.MainViewport.LockedProjection = newLocked;
        Data.IsCameraLocked = newLocked;

        UpdateLockCameraButtonState(newLocked);

        if (newLocked)
        {
          RhinoApp.WriteLine($"[Photo Match] Viewport '{view.MainViewport.Name}' is locked.");
        }
        else
        {
          RhinoApp.WriteLine($"[Photo Match] Viewport '{view.MainViewport.Name}' is unlocked.");
        }

        SaveToDocument(doc);
        view.Redraw();
      });
    }

    /// <summary>
    /// Reconciles Data.IsCameraLocked with the perspective view. A lock requested by Data is
    /// re-applied to an unlocked viewport, while a viewport locked elsewhere makes Data locked, so
    /// afterwards both agree. Data changes here without an undo step or a save.
    /// </summary>
    public void SyncLockCameraStateFromActiveViewport()
    {
      if (RhinoDoc.ActiveDoc == null) return;
      var view = GetPerspectiveView();
      if (view == null) return;

      // If plugin wants it locked but viewport is unlocked (e.g. by Rhino LockCam command),
      // re-enforce lock synchronously
      if (Data.IsCameraLocked && !view.ActiveViewport.LockedProjection)
      {
        view.ActiveViewport.LockedProjection = true;
        view.MainViewport.LockedProjection = true;
      }

      bool locked = view.ActiveViewport.LockedProjection;
      Data.IsCameraLocked = locked;
      UpdateLockCameraButtonState(locked);
    }

    /// <summary>
    /// Unlike most of the Update* methods, this one does not null-check the button, so it may only
    /// run after BuildUI.
    /// </summary>
    private void UpdateLockCameraButtonState(bool isLocked)
    {
      _btnLockCamera.Text = null;
      _btnLockCamera.Image = IconLoader.GetIcon(isLocked ? "lock" : "unlock", iconSize: 32);
      _btnLockCamera.ToolTip = isLocked ? "Viewport projection is locked • Click to unlock" : "Lock active viewport projection";
      ButtonStyler.SetLockedState(_btnLockCamera, isLocked);
    }

    /// <summary>
    /// Disables the slider while the distance is locked, and gives the button the matching glyph,
    /// tooltip and locked style. The image is cleared because the icon is drawn as text in the lock
    /// glyph font.
    /// </summary>
    private void UpdateDistanceLockUi()
    {
      if (_sliderDistance != null)
      {
        _sliderDistance.Enabled = !Data.IsDistanceLocked;
      }
      if (_btnLockDistance != null)
      {
        _btnLockDistance.Image = null;
        _btnLockDistance.Font = GetLockIconFont();
        _btnLockDistance.Text = Data.IsDistanceLocked ? "\uE72E" : "\uE785"; // Lock / Unlock icon
        _btnLockDistance.ToolTip = Data.IsDistanceLocked
          ? "Distance Slider Locked • Click to unlock"
          : "Lock Distance Slider • Prevents changes to camera distance";
        ButtonStyler.SetLockedState(_btnLockDistance, Data.IsDistanceLocked);
      }
    }

    /// <summary>
    /// Each axis button shows its lock glyph in its own red, green or blue, with one shade for
    /// locked and another for unlocked. Afterwards, hover state is cleared in both the mouse
    /// handler and the conduit, so a handle hovered before locking does not stay highlighted, and
    /// the views are redrawn.
    /// </summary>
    private void UpdateGuideLocksUi()
    {
      Eto.Drawing.Font lockFont = GetLockIconFont();

      if (_btnLockX != null)
      {
        _btnLockX.Image = null;
        _btnLockX.Font = lockFont;
        _btnLockX.Text = Data.LockXGuides ? "\uE72E" : "\uE785"; // Locked / Unlocked icon
        _btnLockX.TextColor = Data.LockXGuides
          ? Color.FromArgb(255, 100, 110) // Faded red when locked
          : Color.FromArgb(245, 65, 75); // Bright red when unlocked
        _btnLockX.ToolTip = Data.LockXGuides ? "Red X Guides Locked • Click to unlock" : "Lock Red X Guides • Prevents selecting or moving red guides in viewport";
        ButtonStyler.SetLockedState(_btnLockX, Data.LockXGuides);
      }

      if (_btnLockY != null)
      {
        _btnLockY.Image = null;
        _btnLockY.Font = lockFont;
        _btnLockY.Text = Data.LockYGuides ? "\uE72E" : "\uE785";
        _btnLockY.TextColor = Data.LockYGuides
          ? Color.FromArgb(80, 225, 130) // Faded green
          : Color.FromArgb(45, 200, 105); // Bright green
        _btnLockY.ToolTip = Data.LockYGuides ? "Green Y Guides Locked • Click to unlock" : "Lock Green Y Guides • Prevents selecting or moving green guides in viewport";
        ButtonStyler.SetLockedState(_btnLockY, Data.LockYGuides);
      }

      if (_btnLockZ != null)
      {
        _btnLockZ.Image = null;
        _btnLockZ.Font = lockFont;
        _btnLockZ.Text = Data.LockZGuides ? "\uE72E" : "\uE785";
        _btnLockZ.TextColor = Data.LockZGuides
          ? Color.FromArgb(80, 160, 255) // Faded blue
          : Color.FromArgb(0, 122, 255); // Bright blue
        _btnLockZ.ToolTip = Data.LockZGuides ? "Blue Z Guides Locked • Click to unlock" : "Lock Blue Z Guides • Prevents selecting or moving blue guides in viewport";
        ButtonStyler.SetLockedState(_btnLockZ, Data.LockZGuides);
      }

      // Reset mouse handler and conduit hover states when locked/unlocked
      if (MouseHandler != null)
      {
        MouseHandler.ClearHover();
      }
      if (Conduit != null)
      {
        Conduit.HoveredHandle = null;
      }
      RedrawViewport();
    }

    /// <summary>
    /// The eye icon, tooltip and checked style all follow Data.ShowImage.
    /// </summary>
    private void UpdateShowPhotoUi()
    {
      if (_btnToggleShowPhoto != null)
      {
        bool showing = Data.ShowImage;
        string iconKey = showing ? "eye_open" : "eye_closed";
        _btnToggleShowPhoto.Text = null;
        _btnToggleShowPhoto.Image = IconLoader.GetIcon(iconKey, iconSize: 32);
        _btnToggleShowPhoto.ToolTip = showing
          ? "Background Photo: Visible • Click to hide"
          : "Background Photo: Hidden • Click to show";
        ButtonStyler.SetCheckedState(_btnToggleShowPhoto, showing);
      }
    }

    /// <summary>
    /// Case is ignored here, so 3Point in any letter case gets 3-point styling, and any other value
    /// shows as 2-point. The drop-down index is written only when it differs from the current one.
    /// </summary>
    private void UpdateModeButtons()
    {
      bool isThreePoint = string.Equals(Data.Mode, "3point", StringComparison.OrdinalIgnoreCase);

      int newIndex = isThreePoint ? 1 : 0;
      if (_comboMode != null && _comboMode.SelectedIndex != newIndex)
      {
        _comboMode.SelectedIndex = newIndex;
      }

      if (_btnMode2pt != null)
      {
        _btnMode2pt.Text = isThreePoint ? "2-Point" : "● 2-Point";
        ButtonStyler.SetCheckedState(_btnMode2pt, !isThreePoint);
      }
      if (_btnMode3pt != null)
      {
        _btnMode3pt.Text = isThreePoint ? "● 3-Point" : "3-Point";
        ButtonStyler.SetCheckedState(_btnMode3pt, isThreePoint);
      }
    }

    /// <summary>
    /// Each toggle gets an ON or OFF tooltip and checked style from its Data flag. The three
    /// hairline toggles also enable their count stepper only while those hairlines are shown.
    /// </summary>
    private void UpdateGuidesToolbarState()
    {
      if (_btnToggleGuides != null)
      {
        _btnToggleGuides.ToolTip = Data.ShowGuides ? "Vanishing Guides: ON (Click to toggle)" : "Vanishing Guides: OFF (Click to toggle)";
        ButtonStyler.SetCheckedState(_btnToggleGuides, Data.ShowGuides);
      }
      if (_btnToggleInfiniteRays != null)
      {
        _btnToggleInfiniteRays.ToolTip = Data.ShowInfiniteGuideLines ? "Infinite Thin Rays: ON (Click to toggle)" : "Infinite Thin Rays: OFF (Click to toggle)";
        ButtonStyler.SetCheckedState(_btnToggleInfiniteRays, Data.ShowInfiniteGuideLines);
      }
      if (_btnToggleFixVerticals != null)
      {
        _btnToggleFixVerticals.ToolTip = Data.FixVerticals ? "Fix Vertical Lines: ON (Level Horizon • Click to toggle)" : "Fix Vertical Lines: OFF (Click to toggle)";
        ButtonStyler.SetCheckedState(_btnToggleFixVerticals, Data.FixVerticals);
      }
      if (_btnToggleAxisX != null)
      {
        _btnToggleAxisX.ToolTip = Data.ShowXHairlines ? "Red X Hairlines: ON (Click to toggle)" : "Red X Hairlines: OFF (Click to toggle)";
        ButtonStyler.SetCheckedState(_btnToggleAxisX, Data.ShowXHairlines);

        if (_numXHairlines != null)
        {
          _numXHairlines.Enabled = Data.ShowXHairlines;
        }
      }
      if (_btnToggleAxisY != null)
      {
        _btnToggleAxisY.ToolTip = Data.ShowYHairlines ? "Green Y Hairlines: ON (Click to toggle)" : "Green Y Hairlines: OFF (Click to toggle)";
        ButtonStyler.SetCheckedState(_btnToggleAxisY, Data.ShowYHairlines);

        if (_numYHairlines != null)
        {
          _numYHairlines.Enabled = Data.ShowYHairlines;
        }
      }
      if (_btnToggleAxisZ != null)
      {
        _btnToggleAxisZ.ToolTip = Data.ShowVerticalHairlines ? "Vertical Z Hairlines: ON (Click to toggle)" : "Vertical Z Hairlines: OFF (Click to toggle)";
        ButtonStyler.SetCheckedState(_btnToggleAxisZ, Data.ShowVerticalHairlines);

        if (_numVerticalHairlines != null)
        {
          _numVerticalHairlines.Enabled = Data.ShowVerticalHairlines;
        }
      }
    }

    /// <summary>
    /// Only the LockViewport and UnlockViewport commands trigger a sync, and it is deferred with
    /// AsyncInvoke to a later pass of the UI loop.
    /// </summary>
    private void OnCommandEnded(object sender, Rhino.Commands.CommandEventArgs e)
    {
      if (string.Equals(e.CommandEnglishName, "LockViewport", StringComparison.OrdinalIgnoreCase) ||
          string.Equals(e.CommandEnglishName, "UnlockViewport", StringComparison.OrdinalIgnoreCase))
      {
        Application.Instance.AsyncInvoke(() => SyncLockCameraStateFromActiveViewport());
      }
    }

    /// <summary>
    /// Fires for any view change. It ignores changes during a guide drag or a camera alignment, and
    /// ignores parallel viewports. If a perspective viewport's size differs from the size recorded
    /// by the last alignment and the plugin is enabled, a re-alignment is queued. For example, a
    /// resize from 1000 x 800 to 900 x 800 queues an alignment that records 900 x 800, so the next
    /// event falls through to the lock sync.
    /// </summary>
    private void OnViewModified(object sender, ViewEventArgs e)
    {
      if (_isDraggingGuides || _isAligningCamera) return;

      var view = e.View ?? RhinoDoc.ActiveDoc?.Views.ActiveView;
      var vp = view?.ActiveViewport;
      if (vp == null) return;

      // Ignore orthographic viewports entirely to prevent orbit/ortho/top view loops
      if (!vp.IsPerspectiveProjection) return;

      var bounds = vp.Bounds;

      // Check if viewport dimensions changed (e.g., panel expanded/collapsed or window resized)
      if (bounds.Width != _lastViewportWidth || bounds.Height != _lastViewportHeight)
      {
        if (Data.IsEnabled && vp.IsPerspectiveProjection)
        {
          Application.Instance.AsyncInvoke(() => AlignCameraInternal(isDragging: false));
          return;
        }
      }

      Application.Instance.AsyncInvoke(() => SyncLockCameraStateFromActiveViewport());
    }

    /// <summary>
    /// Refuses to run while the distance is locked. The callback passed to ScaleCalibrator clamps
    /// Data.Distance into the slider range for display, re-aligns, saves, and records one undo step
    /// against the snapshot taken before calibration started. A calibrated distance of 700 would
    /// display as 500.
    /// </summary>
    private void OnCalibrateScaleClicked(object sender, EventArgs e)
    {
      if (Data.IsDistanceLocked)
      {
        MessageBox.Show(this, "Distance slider is currently locked. Please unlock it before calibrating scale.", "Photo Match", MessageBoxType.Information);
        return;
      }

      var doc = RhinoDoc.ActiveDoc;
      if (doc == null) return;

      string beforeJson = Data.ToJson();

      ScaleCalibrator.Calibrate(doc, Data, () =>
      {
        _sliderDistance.Value = Math.Clamp(Data.Distance, _sliderDistance.MinValue, _sliderDistance.MaxValue);
        AlignCamera();
        SaveToDocument(doc);

        string afterJson = Data.ToJson();
        if (!string.Equals(beforeJson, afterJson, StringComparison.Ordinal))
        {
          RecordUndo(doc, "Calibrate Perspective Scale", beforeJson, afterJson);
        }
      });
    }

    /// <summary>
    /// Names the view from the current named-view count, so with three named views the new one is
    /// Photo Match 4. It saves the active view's viewport.
    /// </summary>
    private void OnSaveNamedViewClicked(object sender, EventArgs e)
    {
      var doc = RhinoDoc.ActiveDoc;
      if (doc == null) return;

      var view = doc.Views.ActiveView;
      if (view == null) return;

      int nextId = doc.NamedViews.Count + 1;
      string viewName = $"Photo Match {nextId}";

      // NamedViews.Add returns a negative index on failure, and in that case nothing is printed.
      int index = doc.NamedViews.Add(viewName, view.ActiveViewport.Id);
      if (index >= 0)
      {
        RhinoApp.WriteLine($"[Photo Match] Successfully saved camera to Rhino Named Views: '{viewName}'");
      }
    }

    /// <summary>
    /// Formats each solved value to one decimal place. The principal point is normalized, so (0.5,
    /// 0.5) shows as (50.0%, 50.0%). Pitch shows a fixed 0.0° whenever FixVerticals is on outside
    /// 3-point mode, whatever the solver returned. The badge turns green for a valid solve and
    /// amber otherwise.
    /// </summary>
    private void UpdateReadouts(SolvedCameraParams solved)
    {
      _txtFocal.Text = $"{solved.FocalLength35mm:F1} mm";
      _txtFov.Text = $"{solved.FovDeg:F1}°";
      _txtPitch.Text = Data.FixVerticals && Data.Mode != "3point" ? $"0.0° [Fixed]" : $"{solved.PitchDeg:F1}°";
      _txtYaw.Text = $"{solved.YawDeg:F1}°";
      _txtRoll.Text = $"{solved.RollDeg:F1}°";
      _txtOpticalCenter.Text = $"({solved.PrincipalPointNorm.X * 100:F1}%, {solved.PrincipalPointNorm.Y * 100:F1}%)";
      _txtStatus.Text = solved.StatusMessage;

      if (solved.IsValid)
      {
        _badgeStatus.BackgroundColor = Color.FromArgb(30, 56, 36, 255);
        _txtStatus.TextColor = Color.FromArgb(76, 175, 80);
      }
      else
      {
        _badgeStatus.BackgroundColor = Color.FromArgb(60, 45, 20, 255);
        _txtStatus.TextColor = Color.FromArgb(255, 167, 38);
      }
    }

    /// <summary>
    /// Maps the model unit system to a short suffix for the distance slider and records it in
    /// _lastUnitSystem. With no active document the suffix stays meters. Unlisted units fall back
    /// to the enum name in lower case, so Decimeters shows as decimeters.
    /// </summary>
    private void UpdateUnitSuffix()
    {
      if (_lblDistance != null)
      {
        _lblDistance.Text = "Distance:";
      }

      var doc = RhinoDoc.ActiveDoc;
      string suffix = " m";
      if (doc != null)
      {
        _lastUnitSystem = doc.ModelUnitSystem;
        suffix = doc.ModelUnitSystem switch
        {
          Rhino.UnitSystem.Millimeters => " mm",
          Rhino.UnitSystem.Centimeters => " cm",
          Rhino.UnitSystem.Meters => " m",
          Rhino.UnitSystem.Kilometers => " km",
          Rhino.UnitSystem.Inches => " in",
          Rhino.UnitSystem.Feet => " ft",
          Rhino.UnitSystem.Yards => " yd",
          Rhino.UnitSystem.Miles => " mi",
          Rhino.UnitSystem.Microns => " µm",
          Rhino.UnitSystem.Nanometers => " nm",
          _ => " " + doc.ModelUnitSystem.ToString().ToLowerInvariant()
        };
      }

      if (_sliderDistance != null)
      {
        _sliderDistance.Suffix = suffix;
      }
    }

    /// <summary>
    /// The suffix update is queued on the Eto UI loop with AsyncInvoke instead of running inside
    /// the event.
    /// </summary>
    private void OnDocumentPropertiesChanged(object sender, DocumentEventArgs e)
    {
      Application.Instance.AsyncInvoke(() => UpdateUnitSuffix());
    }

    /// <summary>
    /// Checks on every idle tick, but compares with _lastUnitSystem first, so the suffix is rebuilt
    /// only once per unit change.
    /// </summary>
    private void OnRhinoIdle(object sender, EventArgs e)
    {
      var doc = RhinoDoc.ActiveDoc;
      if (doc != null && doc.ModelUnitSystem != _lastUnitSystem)
      {
        UpdateUnitSuffix();
      }
    }

    /// <summary>
    /// Walks every view of the active document, not only the perspective one, and clears each
    /// viewport's wallpaper. A view without an active viewport is skipped by the null-conditional
    /// call.
    /// </summary>
    private static void ClearWallpaper()
    {
      var doc = RhinoDoc.ActiveDoc;
      if (doc == null) return;

      foreach (var view in doc.Views)
      {
        view.ActiveViewport?.SetWallpaper(string.Empty, false, false);
      }
    }

    /// <summary>
    /// Redraws all views of the active document, and does nothing when there is no document.
    /// </summary>
    private void RedrawViewport()
    {
      var doc = RhinoDoc.ActiveDoc;
      if (doc == null) return;
      doc.Views.Redraw();
    }

    /// <summary>
    /// Prefers the active view when it is a perspective view, and otherwise returns the first
    /// perspective view found. Returns null when there is no document or no perspective view.
    /// </summary>
    public RhinoView GetPerspectiveView()
    {
      var doc = RhinoDoc.ActiveDoc;
      if (doc == null) return null;

      var view = doc.Views.ActiveView;
      if (view != null && view.ActiveViewport.IsPerspectiveProjection)
        return view;

      return doc.Views.FirstOrDefault(v => v.ActiveViewport.IsPerspectiveProjection);
    }

    /// <summary>
    /// Handles three cases. If the active view is already perspective, nothing happens. If another
    /// view is perspective, it becomes active. If none is, the active view is switched to a
    /// perspective projection with a 35 mm lens.
    /// </summary>
    public void EnsurePerspectiveViewActive()
    {
      var doc = RhinoDoc.ActiveDoc;
      if (doc == null) return;

      var view = doc.Views.ActiveView;
      if (view != null && view.ActiveViewport.IsPerspectiveProjection)
        return;

      var perspectiveView = doc.Views.FirstOrDefault(v => v.ActiveViewport.IsPerspectiveProjection);
      if (perspectiveView != null)
      {
        doc.Views.ActiveView = perspectiveView;
      }
      else if (view != null)
      {
        view.ActiveViewport.ChangeToPerspectiveProjection(true, 35.0);
      }
    }

    /// <summary>
    /// Runtime serial number of the document last loaded through OnDocumentActivated; zero forces
    /// the next activation to reload.
    /// </summary>
    private uint _lastActiveDocSerial = 0;

    /// <summary>
    /// Ignores repeated activation of the same document. For a new document, the unit suffix, saved
    /// state and lock state are loaded in that order on a later UI loop pass, so the lock sync sees
    /// the IsCameraLocked value just loaded.
    /// </summary>
    public void OnDocumentActivated(RhinoDoc doc)
    {
      if (doc == null) return;

      // Support multi-model workspaces: Check if document actually changed
      if (_lastActiveDocSerial == doc.RuntimeSerialNumber) return;
      _lastActiveDocSerial = doc.RuntimeSerialNumber;

      Application.Instance.AsyncInvoke(() =>
      {
        UpdateUnitSuffix();
        LoadFromDocument(doc);
        SyncLockCameraStateFromActiveViewport();
      });
    }

    /// <summary>
    /// Writes the full JSON of Data under both section keys. Nothing is written without a document,
    /// and errors are only logged.
    /// </summary>
    public void SaveToDocument(RhinoDoc doc)
    {
      if (doc == null) return;
      try
      {
        string json = Data.ToJson();
        doc.Strings.SetString("PhotoMatch", "Settings", json);
        // Fallback legacy key for backward compatibility
        doc.Strings.SetString("RhinoPerspectiveMatch", "Settings", json);
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine($"[Photo Match] Error saving state to document: {ex.Message}");
      }
    }

    /// <summary>
    /// Skips empty snapshots and identical ones. Inside one Rhino undo record, it writes the after
    /// state to both keys and registers a custom undo event carrying both snapshots. The finally
    /// always closes the record, even if a write throws.
    /// </summary>
    public void RecordUndo(RhinoDoc doc, string description, string beforeJson, string afterJson)
    {
      if (doc == null || string.IsNullOrWhiteSpace(beforeJson) || string.IsNullOrWhiteSpace(afterJson)) return;
      if (string.Equals(beforeJson, afterJson, StringComparison.Ordinal)) return;

      uint undoRecord = doc.BeginUndoRecord(description);
      try
      {
        doc.Strings.SetString("PhotoMatch", "Settings", afterJson);
        doc.Strings.SetString("RhinoPerspectiveMatch", "Settings", afterJson);
        AddCustomUndoEventInternal(doc, description, beforeJson, afterJson);
      }
      finally
      {
        doc.EndUndoRecord(undoRecord);
      }
    }

    /// <summary>
    /// The registered handler restores beforeJson, either through the live panel with saveToDoc
    /// false or, when there is no panel, by writing it straight to both keys. It then registers a
    /// new event with the two snapshots exchanged. For a change from A to B, undo applies A and
    /// registers an event that applies B, and that event in turn registers A again.
    /// </summary>
    private void AddCustomUndoEventInternal(RhinoDoc doc, string description, string beforeJson, string afterJson)
    {
      doc.AddCustomUndoEvent(description, (sender, e) =>
      {
        // The target document comes from the event arguments first, then from the captured
        // document, then from the active one.
        RhinoDoc targetDoc = e.Document ?? doc ?? RhinoDoc.ActiveDoc;

        // Execute state sync on Eto UI main thread safely
        if (Application.Instance != null)
        {
          // Invoke runs the restore synchronously on the Eto UI thread, so the opposite event
          // below is registered only after the restore has finished.
          Application.Instance.Invoke(() =>
          {
            if (PerspectiveMatchPanel.Instance != null)
            {
              PerspectiveMatchPanel.Instance.ApplyStateFromJson(beforeJson, saveToDoc: false);
            }
            else if (targetDoc != null)
            {
              targetDoc.Strings.SetString("PhotoMatch", "Settings", beforeJson);
              targetDoc.Strings.SetString("RhinoPerspectiveMatch", "Settings", beforeJson);
            }
            RhinoApp.WriteLine($"[Photo Match] Undone/Redone: {description}");
          });
        }
        else
        {
          if (PerspectiveMatchPanel.Instance != null)
          {
            PerspectiveMatchPanel.Instance.ApplyStateFromJson(beforeJson, saveToDoc: false);
          }
          else if (targetDoc != null)
          {
            targetDoc.Strings.SetString("PhotoMatch", "Settings", beforeJson);
            targetDoc.Strings.SetString("RhinoPerspectiveMatch", "Settings", beforeJson);
          }
          RhinoApp.WriteLine($"[Photo Match] Undone/Redone: {description}");
        }

        // Register the opposite step so undo and redo keep alternating
        if (targetDoc != null)
        {
          AddCustomUndoEventInternal(targetDoc, description, afterJson, beforeJson);
        }
      });
    }

    /// <summary>
    /// Wraps a mutation in before and after snapshots and records an undo step only when a document
    /// exists and the JSON actually changed. While _isInternalUiUpdate is set, the mutation runs on
    /// its own, so changes made during a load never create undo steps. The mutation is responsible
    /// for saving to the document itself.
    /// </summary>
    private void RecordSettingChange(string description, Action mutate)
    {
      if (_isInternalUiUpdate)
      {
        mutate();
        return;
      }

      var doc = RhinoDoc.ActiveDoc;
      string beforeJson = Data.ToJson();
      mutate();
      string afterJson = Data.ToJson();

      if (doc != null && !string.Equals(beforeJson, afterJson, StringComparison.Ordinal))
      {
        RecordUndo(doc, description, beforeJson, afterJson);
      }
    }

    /// <summary>
    /// Replaces Data from JSON, then pushes every value into the controls with _isInternalUiUpdate
    /// set, so no handler records undo or saves. After the flag is cleared, wallpapers are cleared,
    /// the camera is aligned if enabled, and the views are redrawn. saveToDoc decides whether the
    /// loaded JSON is written back. Empty or whitespace input is ignored and Data is left as it
    /// was.
    /// </summary>
    public void ApplyStateFromJson(string json, bool saveToDoc = true)
    {
      if (string.IsNullOrWhiteSpace(json)) return;

      Data.FromJson(json);

      // Migrate legacy projects where IsPhotoRectified flag was missing
      if (!Data.IsPhotoRectified &&
          !string.IsNullOrEmpty(Data.ImagePath) &&
          Data.ImagePath.Contains("_rectified"))
      {
        Data.IsPhotoRectified = true;
        // Derives the original path by removing the suffix before a .png, .jpg or .jpeg extension,
        // so photo_rectified.jpg becomes photo.jpg. The original path is set only when that file
        // exists, while IsPhotoRectified is set either way.
        string originalPath = Data.ImagePath.Replace("_rectified.png", ".png")
                                            .Replace("_rectified.jpg", ".jpg")
                                            .Replace("_rectified.jpeg", ".jpeg");
        if (System.IO.File.Exists(originalPath))
        {
          Data.OriginalImagePath = originalPath;
        }
      }

      _isInternalUiUpdate = true;
      try
      {
        if (_chkActive != null)
          _chkActive.Checked = Data.IsEnabled;

        if (_numVerticalHairlines != null)
        {
          _numVerticalHairlines.Value = Data.VerticalHairlinesCount;
          _numVerticalHairlines.Enabled = Data.ShowVerticalHairlines;
        }

        if (_numXHairlines != null)
        {
          _numXHairlines.Value = Data.XHairlinesCount;
          _numXHairlines.Enabled = Data.ShowXHairlines;
        }
        if (_numYHairlines != null)
        {
          _numYHairlines.Value = Data.YHairlinesCount;
          _numYHairlines.Enabled = Data.ShowYHairlines;
        }
        if (_comboMode != null)
        {
          _comboMode.SelectedIndex = Data.Mode == "3point" ? 1 : 0;
        }

        UpdateModeButtons();
        UpdateGuidesToolbarState();
        UpdateInvertSwapButtonsState();

        // Converts the opacity fraction back to slider percent: 0.55 becomes 55.
        if (_sliderOpacity != null)
          _sliderOpacity.Value = Math.Round(Data.ImageOpacity * 100);

        UpdateUnitSuffix();

        // The slider shows the distance clamped to its range, while Data keeps its own value
        // because the handler returns under the flag. A stored 800 displays as 500.
        if (_sliderDistance != null)
          _sliderDistance.Value = Math.Clamp(Data.Distance, _sliderDistance.MinValue, _sliderDistance.MaxValue);

        UpdateDistanceLockUi();
        UpdateGuideLocksUi();
        UpdateShowPhotoUi();
        UpdateLockCameraButtonState(Data.IsCameraLocked);

        // Restore background photo conduit and thumbnail preview cleanly and safely
        if (!string.IsNullOrEmpty(Data.ImagePath) && System.IO.File.Exists(Data.ImagePath))
        {
          // The image is reloaded only when its path differs from the one the conduit already
          // holds, so undo steps that leave the photo alone do not decode it again.
          // InvalidateImageCache below still runs every time.
          if (Conduit.LoadedImagePath != Data.ImagePath)
          {
            Conduit.UpdateImage(Data.ImagePath);
            try
            {
              var bmp = new Bitmap(Data.ImagePath);
              if (_imgThumbnail != null)
                _imgThumbnail.Image = bmp;
              if (_thumbnailPanel != null)
                _thumbnailPanel.Visible = true;
            }
            catch
            {
              if (_thumbnailPanel != null)
                _thumbnailPanel.Visible = false;
            }
          }
        }
        else
        {
          // With no usable image path, including a path whose file is missing, the conduit is
          // cleared once and the thumbnail hidden.
          if (Conduit.LoadedImagePath != string.Empty)
          {
            Conduit.UpdateImage(string.Empty);
            if (_thumbnailPanel != null)
              _thumbnailPanel.Visible = false;
          }
        }

        Conduit.InvalidateImageCache();
        Conduit.Enabled = Data.IsEnabled;
        MouseHandler.Enabled = Data.IsEnabled;
      }
      finally
      {
        _isInternalUiUpdate = false;
      }

      ClearWallpaper();

      if (Data.IsEnabled)
      {
        EnsurePerspectiveViewActive();
        AlignCamera();
      }

      RedrawViewport();

      if (saveToDoc)
      {
        SaveToDocument(RhinoDoc.ActiveDoc);
      }
    }

    /// <summary>
    /// Reads the newer key first. If the document has no saved state, the panel resets to defaults
    /// without writing anything. Saved state is applied with saveToDoc true, so a document that
    /// only had the legacy key ends up with both keys written.
    /// </summary>
    public void LoadFromDocument(RhinoDoc doc)
    {
      if (doc == null) return;

      try
      {
        string json = doc.Strings.GetValue("PhotoMatch", "Settings");
        // Fallback to legacy key to support old projects
        if (string.IsNullOrEmpty(json))
        {
          json = doc.Strings.GetValue("RhinoPerspectiveMatch", "Settings");
        }

        if (string.IsNullOrEmpty(json))
        {
          ResetForNewDocument();
          return;
        }

        ApplyStateFromJson(json, saveToDoc: true);
        RhinoApp.WriteLine("[Photo Match] Restored photo match state from document.");
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine($"[Photo Match] Error loading state from document: {ex.Message}");
      }
    }

    /// <summary>
    /// Resets Data, then sets each control to the same defaults BuildUI uses under
    /// _isInternalUiUpdate: 9, 7 and 7 hairlines, 55 percent opacity, a distance of 30 and 2-point
    /// mode. It also disables the conduit and mouse handler. The lock flags are cleared explicitly
    /// after Data.Reset. This method writes nothing to the document.
    /// </summary>
    public void ResetForNewDocument()
    {
      Data.Reset();

      _isInternalUiUpdate = true;
      try
      {
        _chkActive.Checked = false;
        _numVerticalHairlines.Value = 9;
        _numVerticalHairlines.Enabled = true;
        _numXHairlines.Value = 7;
        _numXHairlines.Enabled = false;
        _numYHairlines.Value = 7;
        _numYHairlines.Enabled = false;
        _comboMode.SelectedIndex = 0;

        UpdateModeButtons();
        UpdateGuidesToolbarState();
        UpdateInvertSwapButtonsState();

        _sliderOpacity.Value = 55;

        UpdateUnitSuffix();

        _sliderDistance.Value = 30.0;

        Data.IsDistanceLocked = false;
        UpdateDistanceLockUi();
        Data.LockXGuides = false;
        Data.LockYGuides = false;
        Data.LockZGuides = false;
        UpdateGuideLocksUi();
        UpdateShowPhotoUi();
        UpdateLockCameraButtonState(false);

        _imgThumbnail.Image = null;
        _thumbnailPanel.Visible = false;

        Conduit.UpdateImage(string.Empty);
        Conduit.InvalidateImageCache();
        Conduit.Enabled = false;
        MouseHandler.Enabled = false;
      }
      finally
      {
        _isInternalUiUpdate = false;
      }

      ClearWallpaper();
      RedrawViewport();
    }

    /// <summary>
    /// Loads the state of the document the panel is shown for, falling back to the active document,
    /// then resyncs the lock state. Clearing _lastActiveDocSerial makes the next
    /// OnDocumentActivated reload even for the same document.
    /// </summary>
    public void PanelShown(uint documentSerialNumber, ShowPanelReason reason)
    {
      _lastActiveDocSerial = 0; // Force re-check on panel reshown
      ClearWallpaper();
      UpdateUnitSuffix();

      var doc = RhinoDoc.FromRuntimeSerialNumber(documentSerialNumber) ?? RhinoDoc.ActiveDoc;
      LoadFromDocument(doc);
      SyncLockCameraStateFromActiveViewport();
    }

    public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason)
    {
      // Panel minimized or hidden; State is continuous and saved
    }

    /// <summary>
    /// When the document is closing, only the state is saved. Otherwise the panel stops drawing and
    /// handling the mouse, unsubscribes from the four static Rhino events added in the constructor,
    /// and clears wallpapers. The theme subscription is removed separately in Dispose.
    /// </summary>
    public void PanelClosing(uint documentSerialNumber, bool onCloseDocument)
    {
      if (onCloseDocument)
      {
        var doc = RhinoDoc.FromRuntimeSerialNumber(documentSerialNumber);
        if (doc != null)
        {
          SaveToDocument(doc);
        }
      }
      else
      {
        // Clean up conduit if panel is destroyed gracefully
        Conduit.Enabled = false;
        MouseHandler.Enabled = false;

        // Detach event subscriptions
        Rhino.Commands.Command.EndCommand -= OnCommandEnded;
        RhinoView.Modified -= OnViewModified;
        RhinoDoc.DocumentPropertiesChanged -= OnDocumentPropertiesChanged;
        RhinoApp.Idle -= OnRhinoIdle;

        // Clear native Rhino viewport wallpapers on close
        ClearWallpaper();
      }
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        PerspectiveTheme.ThemeChanged -= ApplyTheme;
      }
      base.Dispose(disposing);
    }
  }
}
