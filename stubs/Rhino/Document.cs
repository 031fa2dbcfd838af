// Stand-in for Rhino's RhinoCommon (Rhino, Rhino.Commands, Rhino.DocObjects): the document with its tables,
// undo records, document life (new, save, open) and command runs that the plug-in sees, kept in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino
{
    public enum UnitSystem
    {
        Microns = 1, Millimeters = 2, Centimeters = 3, Meters = 4, Kilometers = 5,
        Inches = 8, Feet = 9, Miles = 10, Nanometers = 13, Yards = 19, Unset = 255
    }

    public class DocumentEventArgs : EventArgs
    {
        internal DocumentEventArgs(RhinoDoc doc) { Document = doc; }
        public RhinoDoc Document { get; }
    }

    public class DocumentOpenEventArgs : DocumentEventArgs
    {
        internal DocumentOpenEventArgs(RhinoDoc doc) : base(doc) { }
    }

    public class DocumentSaveEventArgs : DocumentEventArgs
    {
        internal DocumentSaveEventArgs(RhinoDoc doc) : base(doc) { }
    }

    public static class RhinoApp
    {
        public static event EventHandler Idle;

        public static void WriteLine(string message) => Console.WriteLine(message);

        /// <summary>Host side: Rhino raises Idle when its message queue is empty.</summary>
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

        /// <summary>Runs a registered command by its English name, or Rhino's own LockViewport, UnlockViewport and SelLast.</summary>
        public static bool RunScript(string script, bool echo)
        {
            // Everything left after the prefixes is matched as one command name, so "SelLast
            // _Enter" is reported as unknown. Rhino's command line splits a script into commands
            // and options.
            string name = script.Trim().TrimStart('_', '-', '!').Trim();
            if (echo) WriteLine("Command: " + name);
            var command = Command.Registered.FirstOrDefault(c => string.Equals(c.EnglishName, name, StringComparison.OrdinalIgnoreCase));
            if (command != null)
            {
                command.Run(RhinoDoc.ActiveDoc);
                return true;
            }
            bool lockViewport = string.Equals(name, "LockViewport", StringComparison.OrdinalIgnoreCase);
            if (lockViewport || string.Equals(name, "UnlockViewport", StringComparison.OrdinalIgnoreCase))
            {
                var viewport = RhinoDoc.ActiveDoc?.Views.ActiveView?.ActiveViewport;
                if (viewport != null) viewport.LockedProjection = lockViewport;
                Command.RaiseEndCommand(lockViewport ? "LockViewport" : "UnlockViewport");
                return true;
            }
            // SelLast raises no EndCommand here, whereas Rhino raises EndCommand after every
            // command that runs.
            if (string.Equals(name, "SelLast", StringComparison.OrdinalIgnoreCase))
            {
                var objects = RhinoDoc.ActiveDoc?.Objects.FindByFilter(new ObjectEnumeratorSettings()) ?? Array.Empty<RhinoObject>();
                for (int i = 0; i < objects.Length; i++) objects[i].Select(i == objects.Length - 1);
                return true;
            }
            WriteLine($"Unknown command: {name}");
            return false;
        }
    }

    public class RhinoDoc
    {
        private static readonly List<RhinoDoc> OpenDocuments = new List<RhinoDoc>();
        private static uint _nextSerialNumber = 1;

        private UnitSystem _unitSystem = UnitSystem.Meters;
        private readonly List<UndoRecord> _undoStack = new List<UndoRecord>();
        private readonly List<UndoRecord> _redoStack = new List<UndoRecord>();
        private UndoRecord _openRecord;
        private UndoRecord _replayTarget;
        private uint _nextUndoSerial = 1;

        public static event EventHandler<DocumentEventArgs> NewDocument;
        public static event EventHandler<DocumentEventArgs> CloseDocument;
        public static event EventHandler<DocumentEventArgs> ActiveDocumentChanged;
        public static event EventHandler<DocumentEventArgs> DocumentPropertiesChanged;
        public static event EventHandler<DocumentOpenEventArgs> EndOpenDocument;
        public static event EventHandler<DocumentSaveEventArgs> BeginSaveDocument;

        public static RhinoDoc ActiveDoc { get; private set; }

        public static RhinoDoc FromRuntimeSerialNumber(uint serialNumber) =>
            OpenDocuments.FirstOrDefault(d => d.RuntimeSerialNumber == serialNumber);

        private RhinoDoc()
        {
            RuntimeSerialNumber = _nextSerialNumber++;
            Views = new ViewTable();
            Objects = new ObjectTable();
            NamedViews = new NamedViewTable(this);
        }

        public uint RuntimeSerialNumber { get; }
        public ViewTable Views { get; }
        public ObjectTable Objects { get; }
        public MaterialTable Materials { get; } = new MaterialTable();
        public NamedViewTable NamedViews { get; }
        public StringTable Strings { get; } = new StringTable();
        public RenderSettings RenderSettings { get; } = new RenderSettings();
        public string Path { get; private set; } = string.Empty;

        public UnitSystem ModelUnitSystem
        {
            get => _unitSystem;
            set
            {
                if (_unitSystem == value) return;
                _unitSystem = value;
                DocumentPropertiesChanged?.Invoke(null, new DocumentEventArgs(this));
            }
        }

        /// <summary>Host side: closes the active document and makes a new one with a Top and an active Perspective view.</summary>
        public static RhinoDoc Create()
        {
            var doc = Activate(new RhinoDoc());
            NewDocument?.Invoke(null, new DocumentEventArgs(doc));
            return doc;
        }

        /// <summary>Host side: closes the active document and opens the file that SaveAs wrote.</summary>
        public static RhinoDoc Open(string path)
        {
            var strings = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
            var doc = new RhinoDoc { Path = System.IO.Path.GetFullPath(path) };
            foreach (var pair in strings) doc.Strings.Entries[pair.Key] = pair.Value;
            Activate(doc);
            EndOpenDocument?.Invoke(null, new DocumentOpenEventArgs(doc));
            ActiveDocumentChanged?.Invoke(null, new DocumentEventArgs(doc));
            return doc;
        }

        private static RhinoDoc Activate(RhinoDoc doc)
        {
            if (ActiveDoc != null)
            {
                CloseDocument?.Invoke(null, new DocumentEventArgs(ActiveDoc));
                OpenDocuments.Remove(ActiveDoc);
            }
            OpenDocuments.Add(doc);
            ActiveDoc = doc;
            return doc;
        }

        /// <summary>Host side: raises BeginSaveDocument, then writes the document's strings to the file.</summary>
        public bool SaveAs(string path)
        {
            BeginSaveDocument?.Invoke(null, new DocumentSaveEventArgs(this));
            File.WriteAllText(path, JsonSerializer.Serialize(Strings.Entries));
            Path = System.IO.Path.GetFullPath(path);
            return true;
        }

        private sealed class UndoRecord
        {
            public uint SerialNumber;
            public readonly List<EventHandler<CustomUndoEventArgs>> Handlers = new List<EventHandler<CustomUndoEventArgs>>();
        }

        /// <summary>Begins a record; a record begun inside another one joins it (returns 0).</summary>
        public uint BeginUndoRecord(string description)
        {
            if (_openRecord != null) return 0;
            _openRecord = new UndoRecord { SerialNumber = _nextUndoSerial++ };
            return _openRecord.SerialNumber;
        }

        public bool EndUndoRecord(uint undoRecordSerialNumber)
        {
            if (_openRecord == null || _openRecord.SerialNumber != undoRecordSerialNumber) return false;
            if (_openRecord.Handlers.Count > 0)
            {
                _undoStack.Add(_openRecord);
                _redoStack.Clear();
            }
            _openRecord = null;
            return true;
        }

        /// <summary>Events added while a record is undone or redone go to the opposite side.</summary>
        public bool AddCustomUndoEvent(string description, EventHandler<CustomUndoEventArgs> undoEvent)
        {
            var record = _replayTarget ?? _openRecord;
            if (record == null) return false;
            record.Handlers.Add(undoEvent);
            return true;
        }

        /// <summary>Host side: runs the newest undo record's handlers.</summary>
        public bool Undo() => Replay(_undoStack, _redoStack);

        /// <summary>Host side: runs the newest redo record's handlers.</summary>
        public bool Redo() => Replay(_redoStack, _undoStack);

        private bool Replay(List<UndoRecord> from, List<UndoRecord> to)
        {
            if (from.Count == 0) return false;
            var record = from[from.Count - 1];
            from.RemoveAt(from.Count - 1);
            _replayTarget = new UndoRecord();
            try
            {
                for (int i = record.Handlers.Count - 1; i >= 0; i--) record.Handlers[i](this, new CustomUndoEventArgs(this));
                if (_replayTarget.Handlers.Count > 0) to.Add(_replayTarget);
            }
            finally
            {
                _replayTarget = null;
            }
            return true;
        }
    }
}

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3 }

    public enum RunMode { Interactive = 0, Scripted = 1 }

    public class CommandEventArgs : EventArgs
    {
        internal CommandEventArgs(string englishName) { CommandEnglishName = englishName; }
        public string CommandEnglishName { get; }
    }

    public class CustomUndoEventArgs : EventArgs
    {
        internal CustomUndoEventArgs(RhinoDoc doc) { Document = doc; }
        public RhinoDoc Document { get; }
    }

    public abstract class Command
    {
        internal static readonly List<Command> Registered = new List<Command>();

        public static event EventHandler<CommandEventArgs> EndCommand;

        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Run(RhinoDoc doc)
        {
            // The mode is always Interactive, since RunScript strips a leading '-'. In Rhino, that
            // prefix runs the command in Scripted mode.
            var result = RunCommand(doc, RunMode.Interactive);
            RaiseEndCommand(EnglishName);
            return result;
        }

        internal static void RaiseEndCommand(string englishName) => EndCommand?.Invoke(null, new CommandEventArgs(englishName));
    }
}

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        None = 0, Curve = 4, Surface = 8, Brep = 0x10, Mesh = 0x20, MeshFace = 0x20000000, PolysrfFilter = 0x40000000
    }

    public enum ObjectMaterialSource { MaterialFromLayer = 0, MaterialFromObject = 1, MaterialFromParent = 3 }

    public class ObjectEnumeratorSettings
    {
        public bool HiddenObjects { get; set; }
        public bool LockedObjects { get; set; } = true;
    }

    public class ObjectAttributes
    {
        public int MaterialIndex { get; set; } = -1;
        public ObjectMaterialSource MaterialSource { get; set; } = ObjectMaterialSource.MaterialFromLayer;
    }

    public class RhinoObject
    {
        private readonly Dictionary<int, TextureMapping> _textureMappings = new Dictionary<int, TextureMapping>();

        internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes)
        {
            Geometry = geometry;
            Attributes = attributes ?? new ObjectAttributes();
        }

        public Guid Id { get; } = Guid.NewGuid();
        public GeometryBase Geometry { get; internal set; }
        public ObjectAttributes Attributes { get; set; }
        internal bool Selected { get; private set; }

        /// <summary>Host side: selects the object, so that a pre-select GetObject takes it.</summary>
        public int Select(bool on)
        {
            Selected = on;
            return 1;
        }

        public int SetTextureMapping(int channel, TextureMapping tm, Transform objectTransform)
        {
            _textureMappings[channel] = tm;
            return channel;
        }

        public TextureMapping GetTextureMapping(int channel) => _textureMappings.TryGetValue(channel, out var tm) ? tm : null;

        /// <summary>
        /// Attribute and geometry edits on a RhinoObject take effect at once here, so this call has
        /// nothing to write. In Rhino, CommitChanges is what writes those edits to the document.
        /// </summary>
        public bool CommitChanges() => true;
    }

    public class Texture
    {
        public string FileName { get; set; }
        public int MappingChannelId { get; set; } = 1;
    }

    public class Material
    {
        private readonly List<Guid> _channels = new List<Guid>();
        private Texture _bitmapTexture;

        public string Name { get; set; } = string.Empty;
        public Guid Id { get; } = Guid.NewGuid();
        public bool CommitChanges() => true;

        public bool SetBitmapTexture(string filename) => SetBitmapTexture(new Texture { FileName = filename });

        public bool SetBitmapTexture(Texture texture)
        {
            _bitmapTexture = texture;
            return true;
        }

        public Texture GetBitmapTexture() => _bitmapTexture;

        /// <summary>Channel index (from 1) of a material id; 0 when missing and not added.</summary>
        public int MaterialChannelIndexFromId(Guid materialId, bool bAddIdIfNotPresent)
        {
            int index = _channels.IndexOf(materialId);
            if (index < 0 && bAddIdIfNotPresent)
            {
                _channels.Add(materialId);
                index = _channels.Count - 1;
            }
            return index + 1;
        }
    }

    public class ObjRef
    {
        private readonly RhinoObject _object;

        internal ObjRef(RhinoObject rhinoObject, ComponentIndex componentIndex)
        {
            _object = rhinoObject;
            GeometryComponentIndex = componentIndex;
        }

        public Guid ObjectId => _object.Id;
        public ComponentIndex GeometryComponentIndex { get; }
        public Curve Curve() => _object.Geometry as Curve;
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ViewTable : IEnumerable<RhinoView>
    {
        private readonly List<RhinoView> _views = new List<RhinoView>();

        internal ViewTable()
        {
            _views.Add(new RhinoView("Top", false));
            _views.Add(new RhinoView("Perspective", true));
            ActiveView = _views[1];
        }

        public RhinoView ActiveView { get; set; }

        public void Redraw()
        {
            foreach (var view in _views) view.Redraw();
        }

        public IEnumerator<RhinoView> GetEnumerator() => _views.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ObjectTable
    {
        private readonly List<RhinoObject> _objects = new List<RhinoObject>();

        public RhinoObject FindId(Guid id) => _objects.FirstOrDefault(o => o.Id == id);

        public Guid AddBrep(Brep brep) => Add(brep, null);
        public Guid AddBrep(Brep brep, ObjectAttributes attributes) => Add(brep, attributes);
        public Guid AddMesh(Mesh mesh) => Add(mesh, null);
        public Guid AddCurve(Curve curve) => Add(curve, null);

        private Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            var rhinoObject = new RhinoObject(geometry, attributes);
            _objects.Add(rhinoObject);
            return rhinoObject.Id;
        }

        public bool Replace(Guid objectId, Brep brep) => ReplaceGeometry(objectId, brep);
        public bool Replace(Guid objectId, Mesh mesh) => ReplaceGeometry(objectId, mesh);

        private bool ReplaceGeometry(Guid objectId, GeometryBase geometry)
        {
            var rhinoObject = FindId(objectId);
            if (rhinoObject == null) return false;
            rhinoObject.Geometry = geometry;
            return true;
        }

        public bool Delete(Guid objectId, bool quiet) => _objects.RemoveAll(o => o.Id == objectId) > 0;

        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
        {
            var rhinoObject = FindId(obj.Id);
            if (rhinoObject == null) return false;
            rhinoObject.Attributes = newAttributes;
            return true;
        }

        /// <summary>Every object passes: the stand-in has no hidden or locked objects.</summary>
        public RhinoObject[] FindByFilter(ObjectEnumeratorSettings filter) => _objects.ToArray();

        internal IEnumerable<RhinoObject> Selected => _objects.Where(o => o.Selected);

        public Guid Transform(RhinoObject obj, Transform xform, bool deleteOriginal)
        {
            // The geometry is transformed in place and the same id is returned whatever
            // deleteOriginal is. In Rhino, the transformed result is a new document object with
            // its own id, and the original is kept when deleteOriginal is false.
            return obj.Geometry.Transform(xform) ? obj.Id : Guid.Empty;
        }
    }

    public class MaterialTable
    {
        private readonly List<Material> _materials = new List<Material>();

        public int Count => _materials.Count;
        public Material this[int index] => _materials[index];

        public int Add()
        {
            _materials.Add(new Material());
            return _materials.Count - 1;
        }
    }

    public class NamedViewTable
    {
        private readonly RhinoDoc _doc;
        private readonly List<string> _names = new List<string>();

        internal NamedViewTable(RhinoDoc doc) { _doc = doc; }

        public int Count => _names.Count;

        /// <summary>Records a named view of the viewport with that id (the name only); -1 when no viewport has it.</summary>
        public int Add(string name, Guid viewportId)
        {
            if (!_doc.Views.Any(v => v.ActiveViewport.Id == viewportId)) return -1;
            _names.Add(name);
            return _names.Count - 1;
        }

        public int FindByName(string name) => _names.IndexOf(name);
    }

    public class StringTable
    {
        internal readonly Dictionary<string, string> Entries = new Dictionary<string, string>();

        public string SetString(string section, string entry, string value)
        {
            Entries.TryGetValue(section + "\\" + entry, out var previous);
            Entries[section + "\\" + entry] = value;
            return previous;
        }

        public string GetValue(string section, string entry) =>
            Entries.TryGetValue(section + "\\" + entry, out var value) ? value : null;
    }
}
