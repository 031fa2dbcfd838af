// Stand-in for Rhino's RhinoCommon (Rhino.Input): prompts that print to the console and read the user's answer,
// one line, from standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Input
{
    public enum GetResult { NoResult = 0, Cancel = 1, Nothing = 2, Option = 3, Object = 12 }

    public static class RhinoGet
    {
        /// <summary>Reads a number (invariant culture); an empty line or text that is no number cancels.</summary>
        public static Result GetNumber(string prompt, bool acceptNothing, ref double outputNumber)
        {
            // The acceptNothing argument is ignored, so an empty line always gives Cancel. In
            // RhinoCommon, when acceptNothing is true, pressing Enter gives Result.Nothing and
            // leaves the number unchanged.
            Console.WriteLine(prompt);
            string line = Console.ReadLine();
            if (!double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)) return Result.Cancel;
            outputNumber = number;
            return Result.Success;
        }
    }
}

namespace Rhino.Input.Custom
{
    public class OptionToggle
    {
        public OptionToggle(bool initialValue, string offValue, string onValue)
        {
            CurrentValue = initialValue;
            OffValue = offValue;
            OnValue = onValue;
        }

        public bool CurrentValue { get; set; }
        internal string OffValue { get; }
        internal string OnValue { get; }
    }

    /// <summary>
    /// Takes the pre-selected objects where pre-select is enabled; otherwise reads one line: object ids separated by
    /// spaces (a polysurface face as id:faceIndex), or an option as Name=Value; an empty line cancels.
    /// </summary>
    public class GetObject : IDisposable
    {
        private readonly Dictionary<string, OptionToggle> _toggles = new Dictionary<string, OptionToggle>(StringComparer.OrdinalIgnoreCase);
        private readonly List<ObjRef> _objects = new List<ObjRef>();
        private string _prompt = string.Empty;
        private bool _preSelect;
        private GetResult _result = GetResult.NoResult;

        public ObjectType GeometryFilter { get; set; }
        public bool SubObjectSelect { get; set; }
        /// <summary>
        /// Nothing in this stub reads this flag, so no selection is ever cleared. In Rhino, when it
        /// is true, objects are deselected before the user picks new ones.
        /// </summary>
        public bool DeselectAllBeforePostSelect { get; set; } = true;
        public int ObjectCount => _objects.Count;

        public void SetCommandPrompt(string prompt) => _prompt = prompt;

        /// <summary>
        /// The second argument is ignored. Pre-selected objects the filter rejects are simply
        /// skipped, in the Where clause of GetMultiple.
        /// </summary>
        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) => _preSelect = enable;

        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue)
        {
            _toggles[englishName] = toggleValue;
            return _toggles.Count;
        }

        public GetResult Get() => GetMultiple(1, 1);

        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            _objects.Clear();
            var doc = RhinoDoc.ActiveDoc;
            if (_preSelect && doc != null)
            {
                _objects.AddRange(doc.Objects.Selected.Where(o => Accepts(o.Geometry, false))
                    .Select(o => new ObjRef(o, new ComponentIndex(ComponentIndexType.InvalidType, -1))));
                if (_objects.Count >= Math.Max(1, minimumNumber)) return _result = GetResult.Object;
                _objects.Clear();
            }

            string options = string.Join(" ", _toggles.Select(t => $"{t.Key}={(t.Value.CurrentValue ? t.Value.OnValue : t.Value.OffValue)}"));
            Console.WriteLine(options.Length > 0 ? $"{_prompt} ( {options} )" : _prompt);
            string line = Console.ReadLine()?.Trim();
            if (string.IsNullOrEmpty(line)) return _result = GetResult.Cancel;

            int eq = line.IndexOf('=');
            if (eq > 0 && _toggles.TryGetValue(line.Substring(0, eq).Trim(), out var toggle))
            {
                toggle.CurrentValue = string.Equals(line.Substring(eq + 1).Trim(), toggle.OnValue, StringComparison.OrdinalIgnoreCase);
                return _result = GetResult.Option;
            }

            foreach (string token in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = token.Split(':');
                var rhinoObject = Guid.TryParse(parts[0], out var id) ? doc?.Objects.FindId(id) : null;
                int face = parts.Length == 2 && SubObjectSelect && int.TryParse(parts[1], out int f) ? f : -1;
                bool isFace = face >= 0 && rhinoObject?.Geometry is Brep brep && face < brep.Faces.Count;
                if (rhinoObject == null || !Accepts(rhinoObject.Geometry, isFace)) continue;
                _objects.Add(new ObjRef(rhinoObject, new ComponentIndex(isFace ? ComponentIndexType.BrepFace : ComponentIndexType.InvalidType, isFace ? face : -1)));
            }
            if (maximumNumber > 0 && _objects.Count > maximumNumber) _objects.RemoveRange(maximumNumber, _objects.Count - maximumNumber);
            return _result = _objects.Count >= Math.Max(1, minimumNumber) ? GetResult.Object : GetResult.Nothing;
        }

        private bool Accepts(GeometryBase geometry, bool isFace)
        {
            bool Has(ObjectType type) => GeometryFilter == ObjectType.None || (GeometryFilter & type) != 0;
            switch (geometry)
            {
                case Curve _:
                    return Has(ObjectType.Curve);
                case Mesh _:
                    return Has(ObjectType.Mesh) || Has(ObjectType.MeshFace);
                case Brep brep:
                    return Has(ObjectType.Brep) || (Has(ObjectType.Surface) && (isFace || brep.Faces.Count == 1))
                        || (Has(ObjectType.PolysrfFilter) && brep.Faces.Count > 1);
                default:
                    return false;
            }
        }

        public Result CommandResult() => _result == GetResult.Object ? Result.Success : Result.Cancel;

        public ObjRef Object(int index) => _objects[index];

        public ObjRef[] Objects() => _objects.ToArray();

        public void Dispose() { }
    }
}
