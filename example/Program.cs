// The host: a console program that does Rhino's part for the Photo Match plug-in. It creates the application and
// a document, loads the plug-in, then runs one line of standard input at a time (see README).
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;
using RhinoPerspectiveMatch.UI;

/// <summary>
/// Console host that runs the Photo Match plug-in without the Rhino UI and drives it one
/// standard-input line at a time.
/// </summary>
public static class Host
{
    public static void Main()
    {
        Start();
        string line;
        // Runs until standard input ends, when ReadLine returns null.
        while ((line = Console.ReadLine()) != null)
        {
            Run(line);
        }
    }

    /// <summary>Creates the Eto application and a document, then loads the plug-in.</summary>
    public static void Start()
    {
        // The Eto application must exist before the plug-in builds its panel, and before Run calls
        // Application.Instance.
        new Application();
        RhinoDoc.Create();
        PlugIn.LoadPlugIn(Assembly.Load("RhinoPerspectiveMatch"));
    }

    /// <summary>Runs one line: a host action or a command; then raises Idle and runs the application's queue.</summary>
    public static void Run(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        var doc = RhinoDoc.ActiveDoc;
        // Throws if no view has a viewport named "Perspective", so every line, even a plain
        // command, needs that view.
        var perspective = doc.Views.First(v => v.ActiveViewport.Name == "Perspective");
        // Words that do not parse become NaN, so numbers[i] always lines up with word i+1. For
        // example, "set Opacity 0.4" gives [NaN, 0.4].
        double[] numbers = words.Skip(1).Select(w => double.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : double.NaN).ToArray();
        string rest = string.Join(" ", words.Skip(1));

        switch (words[0].ToLowerInvariant())
        {
            case "click":
                var control = Find(rest, c => c is Button || c is CheckBox);
                // A null (indeterminate) check box is not true, so it becomes checked.
                if (control is Button button) button.PerformClick();
                else if (control is CheckBox check) check.Checked = check.Checked != true;
                break;
            case "set":
                // The last word is the value and the words between it and the action form the
                // label. For example, "set Camera distance 12" matches "Camera distance" and sets
                // 12.
                string label = string.Join(" ", words.Skip(1).Take(words.Length - 2));
                var target = Find(label, c => c is RhinoStyleSlider || c is NumericStepper);
                if (target is RhinoStyleSlider slider) slider.Value = numbers[^1];
                else if (target is NumericStepper stepper) stepper.Value = numbers[^1];
                break;
            case "drag":
                // A trailing "shift" holds Shift for the whole drag; its NaN is never read because
                // only numbers[0..3] are used.
                bool shift = words.Last() == "shift";
                var from = new System.Drawing.Point((int)numbers[0], (int)numbers[1]);
                var to = new System.Drawing.Point((int)numbers[2], (int)numbers[3]);
                MouseCallback.SendMouseDown(perspective, MouseButton.Left, from, shift);
                MouseCallback.SendMouseMove(perspective, MouseButton.Left, to, shift);
                MouseCallback.SendMouseUp(perspective, MouseButton.Left, to, shift);
                break;
            case "box":
            case "mesh":
            case "line":
                var a = new Point3d(numbers[0], numbers[1], numbers[2]);
                var b = new Point3d(numbers[3], numbers[4], numbers[5]);
                Guid id = words[0].Equals("box", StringComparison.OrdinalIgnoreCase) ? doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(a, b)))
                    : words[0].Equals("mesh", StringComparison.OrdinalIgnoreCase) ? doc.Objects.AddMesh(Mesh.CreateFromBox(new BoundingBox(a, b)))
                    : doc.Objects.AddCurve(new LineCurve(a, b));
                // The new object id is printed so a driving script can refer to it later.
                Console.WriteLine(id);
                break;
            case "undo":
                doc.Undo();
                break;
            case "redo":
                doc.Redo();
                break;
            case "save":
                doc.SaveAs(rest);
                break;
            case "open":
                RhinoDoc.Open(rest);
                break;
            case "capture":
                using (var frame = perspective.CaptureToBitmap())
                {
                    frame.Save(rest, System.Drawing.Imaging.ImageFormat.Png);
                }
                break;
            default:
                // Any other first word passes the whole line to Rhino as a script, without echo.
                RhinoApp.RunScript(line, false);
                break;
        }

        // Idle handlers and queued UI work run before the next line is read, so each line sees the
        // effects of the one before.
        RhinoApp.RaiseIdle();
        Application.Instance.RunIteration();
    }

    private static Control Find(string label, Func<Control, bool> kind)
    {
        // Case-insensitive substring match on the control text plus its tooltip, and the first
        // match wins. Sliders and steppers have no text here, so only their tooltip can match.
        // With no panel instance this returns null.
        var control = PerspectiveMatchPanel.Instance?.Children.FirstOrDefault(c => kind(c) &&
            ((c is Button b ? b.Text : c is CheckBox k ? k.Text : null) + "\n" + c.ToolTip).Contains(label, StringComparison.OrdinalIgnoreCase));
        if (control == null) Console.WriteLine($"No panel control matches '{label}'.");
        return control;
    }
}
