// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.EditorInput): not the real library. Prompts read the next
// typed line from the host's queue (see README: points "x,y", handles for entities, ALL/L for selections, ESC).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AutoCADHost;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None = 5000, Modeless = 5027, Other = 5028, OK = 5100, Keyword = -5005, Cancel = -5002, Error = -5001 }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string s) { Status = status; StringResult = s; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
    }
    public class PromptPointResult : PromptResult { internal PromptPointResult(PromptStatus st, Point3d v, string s = null) : base(st, s) { Value = v; } public Point3d Value { get; } }
    public class PromptDoubleResult : PromptResult { internal PromptDoubleResult(PromptStatus st, double v, string s = null) : base(st, s) { Value = v; } public double Value { get; } }
    public class PromptIntegerResult : PromptResult { internal PromptIntegerResult(PromptStatus st, int v, string s = null) : base(st, s) { Value = v; } public int Value { get; } }
    public class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus st, ObjectId id, Point3d p, string s = null) : base(st, s) { ObjectId = id; PickedPoint = p; }
        public ObjectId ObjectId { get; }
        public Point3d PickedPoint { get; }
    }
    public class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus st, SelectionSet v) { Status = st; Value = v; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public class Keyword
    {
        internal Keyword(string global, string local, string display) { GlobalName = global; LocalName = local; DisplayName = display; }
        public string GlobalName { get; }
        public string LocalName { get; }
        public string DisplayName { get; }
    }

    public class KeywordCollection : IEnumerable
    {
        private readonly List<Keyword> _items = new List<Keyword>();
        public void Add(string globalName) => Add(globalName, globalName, globalName);
        public void Add(string globalName, string localName) => Add(globalName, localName, localName);
        public void Add(string globalName, string localName, string displayName) => _items.Add(new Keyword(globalName, localName, displayName));
        public string Default { get; set; }
        public int Count => _items.Count;
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
        internal Keyword Match(string input) => _items.FirstOrDefault(k =>
            string.Equals(k.LocalName, input, StringComparison.OrdinalIgnoreCase) || string.Equals(k.GlobalName, input, StringComparison.OrdinalIgnoreCase));
        public string GetDisplayString(bool showNoDefault) => "[" + string.Join("/", _items.Select(k => k.DisplayName)) + "]";
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AppendKeywordsToMessage { get; set; } = true;
        public void SetMessageAndKeywords(string messageAndKeywords, string globalKeywords)
        {
            Message = messageAndKeywords;
            foreach (var k in globalKeywords.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) Keywords.Add(k);
        }
    }

    public class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message) { }
        public bool AllowSpaces { get; set; }
        public string DefaultValue { get; set; } = "";
        public bool UseDefaultValue { get; set; }
    }
    public class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }
        public PromptKeywordOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords) { SetMessageAndKeywords(messageAndKeywords, globalKeywords); }
        public bool AllowNone { get; set; }
        public bool AllowArbitraryInput { get; set; }
    }
    public class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }
    }
    public abstract class PromptNumericalOptions : PromptOptions
    {
        protected PromptNumericalOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public bool AllowZero { get; set; } = true;
        public bool AllowNegative { get; set; } = true;
        public bool UseDefaultValue { get; set; }
    }
    public class PromptDistanceOptions : PromptNumericalOptions
    {
        public PromptDistanceOptions(string message) : base(message) { }
        public double DefaultValue { get; set; }
        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }
    }
    public class PromptDoubleOptions : PromptNumericalOptions
    {
        public PromptDoubleOptions(string message) : base(message) { }
        public double DefaultValue { get; set; }
    }
    public class PromptIntegerOptions : PromptNumericalOptions
    {
        public PromptIntegerOptions(string message) : base(message) { }
        public int DefaultValue { get; set; }
        public int LowerLimit { get; set; } = int.MinValue;
        public int UpperLimit { get; set; } = int.MaxValue;
    }
    public class PromptEntityOptions : PromptOptions
    {
        private readonly List<Type> _allowed = new List<Type>();
        private string _reject = "\n选择的对象类型无效。";
        public PromptEntityOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public void SetRejectMessage(string message) => _reject = message;
        /// <summary>
        /// The exactMatch argument is ignored, so Allows also accepts any subclass of the given
        /// type. In AutoCAD, passing true admits only that exact class.
        /// </summary>
        public void AddAllowedClass(Type type, bool exactMatch) => _allowed.Add(type);
        internal bool Allows(DBObject o) => _allowed.Count == 0 || _allowed.Any(t => t.IsInstanceOfType(o));
        internal string RejectMessage => _reject;
    }
    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; } = "\n选择对象: ";
        public string MessageForRemoval { get; set; }
        public bool SingleOnly { get; set; }
        public bool SinglePickInSpace { get; set; }
        public bool AllowDuplicates { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
    }

    public class SelectionFilter
    {
        public SelectionFilter(TypedValue[] value) { Values = value; }
        internal TypedValue[] Values { get; }

        /// <summary>DXF names (comma lists, * wildcards), layer names, 1001 application names and the 1000 values after them.</summary>
        internal bool Matches(DBObject o)
        {
            string app = null;
            foreach (var tv in Values)
            {
                // Only group codes 0, 8, 1000 and 1001 are tested. Any other code, including the
                // -4 conditional operators that AutoCAD supports, is skipped and so filters
                // nothing in this stub.
                switch (tv.TypeCode)
                {
                    case 0: if (!Wild(Convert.ToString(tv.Value), DBObject.DxfNameOf(o.GetType()))) return false; break;
                    case 8: if (!(o is Entity e && Wild(Convert.ToString(tv.Value), e.Layer))) return false; break;
                    case 1001:
                        app = Convert.ToString(tv.Value);
                        if (o.GetXDataForApplication(app) == null) return false; break;
                    case 1000:
                        var rb = app == null ? o.XData : o.GetXDataForApplication(app);
                        if (rb == null || !rb.AsArray().Any(x => x.TypeCode == 1000 && Wild(Convert.ToString(tv.Value), Convert.ToString(x.Value)))) return false;
                        break;
                }
            }
            return true;
        }

        private static bool Wild(string patterns, string value) =>
            patterns.Split(',').Any(p => Regex.IsMatch(value ?? "", "^" + Regex.Escape(p.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase));
    }

    public class SelectedObject
    {
        internal SelectedObject(ObjectId id) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }

    public class SelectionSet : IEnumerable<SelectedObject>
    {
        private readonly List<ObjectId> _ids;
        internal SelectionSet(IEnumerable<ObjectId> ids) { _ids = ids.ToList(); }
        public int Count => _ids.Count;
        public SelectedObject this[int index] => new SelectedObject(_ids[index]);
        public ObjectId[] GetObjectIds() => _ids.ToArray();
        public IEnumerator<SelectedObject> GetEnumerator() => _ids.Select(id => new SelectedObject(id)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public delegate void SelectionAddedEventHandler(object sender, SelectionAddedEventArgs e);
    public class SelectionAddedEventArgs : EventArgs
    {
        internal readonly List<ObjectId> Kept;
        internal SelectionAddedEventArgs(List<ObjectId> added) { Kept = added.ToList(); AddedObjects = new SelectionSet(added); }
        public SelectionSet AddedObjects { get; }
        public void Remove(int index) => Kept.Remove(AddedObjects[index].ObjectId);
    }

    public class Editor
    {
        private readonly Document _doc;
        private ObjectId[] _implied = new ObjectId[0];
        internal Editor(Document doc) { _doc = doc; }

        public Document Document => _doc;
        public event SelectionAddedEventHandler SelectionAdded;
        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

        public void WriteMessage(string message) => Host.Print(message);
        public void WriteMessage(string message, params object[] parameter) => Host.Print(string.Format(message, parameter));
        /// <summary>
        /// Regen and UpdateScreen do nothing in this stub, whereas AutoCAD regenerates the drawing
        /// and refreshes the display.
        /// </summary>
        public void Regen() { }
        public void UpdateScreen() { }

        private static string Ask(string message)
        {
            Host.Print(message);
            return Host.ReadInput();
        }

        private static bool TryPoint(string s, out Point3d p)
        {
            p = Point3d.Origin;
            var parts = s.Split(',');
            if (parts.Length < 2 || parts.Length > 3) return false;
            var v = new double[3];
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
            p = new Point3d(v[0], v[1], v[2]);
            return true;
        }

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));
        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            while (true)
            {
                var s = Ask(options.Message);
                if (s == null) return new PromptPointResult(PromptStatus.Cancel, Point3d.Origin);
                if (s.Trim().Length == 0) return new PromptPointResult(PromptStatus.None, Point3d.Origin);
                var kw = options.Keywords.Match(s.Trim());
                if (kw != null) return new PromptPointResult(PromptStatus.Keyword, Point3d.Origin, kw.GlobalName);
                if (TryPoint(s.Trim(), out var p)) return new PromptPointResult(PromptStatus.OK, p);
                Host.Print("\n需要点或选项关键字。");
            }
        }

        public PromptDoubleResult GetDistance(string message) => GetDistance(new PromptDistanceOptions(message));
        /// <summary>
        /// Only a typed number or keyword is accepted and UseBasePoint is ignored, whereas AutoCAD
        /// also lets the user give a distance by picking points.
        /// </summary>
        public PromptDoubleResult GetDistance(PromptDistanceOptions options) => Number(options, options.DefaultValue);
        public PromptDoubleResult GetDouble(string message) => GetDouble(new PromptDoubleOptions(message));
        public PromptDoubleResult GetDouble(PromptDoubleOptions options) => Number(options, options.DefaultValue);

        private PromptDoubleResult Number(PromptNumericalOptions options, double def)
        {
            while (true)
            {
                var s = Ask(options.Message);
                if (s == null) return new PromptDoubleResult(PromptStatus.Cancel, 0);
                s = s.Trim();
                if (s.Length == 0)
                {
                    if (options.UseDefaultValue) return new PromptDoubleResult(PromptStatus.OK, def);
                    if (options.AllowNone) return new PromptDoubleResult(PromptStatus.None, 0);
                    continue;
                }
                var kw = options.Keywords.Match(s);
                if (kw != null) return new PromptDoubleResult(PromptStatus.Keyword, 0, kw.GlobalName);
                if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) { Host.Print("\n需要数值。"); continue; }
                if (v == 0 && !options.AllowZero) { Host.Print("\n值必须非零。"); continue; }
                if (v < 0 && !options.AllowNegative) { Host.Print("\n值必须为正。"); continue; }
                return new PromptDoubleResult(PromptStatus.OK, v);
            }
        }

        public PromptIntegerResult GetInteger(string message) => GetInteger(new PromptIntegerOptions(message));
        public PromptIntegerResult GetInteger(PromptIntegerOptions options)
        {
            while (true)
            {
                var s = Ask(options.Message);
                if (s == null) return new PromptIntegerResult(PromptStatus.Cancel, 0);
                s = s.Trim();
                if (s.Length == 0)
                {
                    if (options.UseDefaultValue) return new PromptIntegerResult(PromptStatus.OK, options.DefaultValue);
                    if (options.AllowNone) return new PromptIntegerResult(PromptStatus.None, 0);
                    continue;
                }
                var kw = options.Keywords.Match(s);
                if (kw != null) return new PromptIntegerResult(PromptStatus.Keyword, 0, kw.GlobalName);
                if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)) { Host.Print("\n需要整数值。"); continue; }
                if (v < options.LowerLimit || v > options.UpperLimit) { Host.Print($"\n值必须在 {options.LowerLimit} 和 {options.UpperLimit} 之间。"); continue; }
                if (v == 0 && !options.AllowZero) { Host.Print("\n值必须非零。"); continue; }
                if (v < 0 && !options.AllowNegative) { Host.Print("\n值必须为正。"); continue; }
                return new PromptIntegerResult(PromptStatus.OK, v);
            }
        }

        public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));
        public PromptResult GetString(PromptStringOptions options)
        {
            var s = Ask(options.Message);
            if (s == null) return new PromptResult(PromptStatus.Cancel, null);
            if (s.Length == 0 && options.UseDefaultValue) s = options.DefaultValue;
            if (!options.AllowSpaces) s = s.Trim().Split(' ')[0];
            return new PromptResult(PromptStatus.OK, s);
        }

        public PromptResult GetKeywords(string message, params string[] globalKeywords)
        {
            var o = new PromptKeywordOptions(message);
            foreach (var k in globalKeywords) o.Keywords.Add(k);
            return GetKeywords(o);
        }
        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                var msg = options.Message;
                if (options.AppendKeywordsToMessage && options.Keywords.Count > 0 && !msg.Contains("["))
                    msg += " " + options.Keywords.GetDisplayString(false) + (options.Keywords.Default != null ? " <" + options.Keywords.Default + ">" : "") + ": ";
                var s = Ask(msg);
                if (s == null) return new PromptResult(PromptStatus.Cancel, null);
                s = s.Trim();
                if (s.Length == 0)
                {
                    if (options.Keywords.Default != null) return new PromptResult(PromptStatus.OK, options.Keywords.Default);
                    if (options.AllowNone) return new PromptResult(PromptStatus.None, "");
                    continue;
                }
                var kw = options.Keywords.Match(s);
                if (kw != null) return new PromptResult(PromptStatus.OK, kw.GlobalName);
                if (options.AllowArbitraryInput) return new PromptResult(PromptStatus.OK, s);
                Host.Print("\n无效选项关键字。");
            }
        }

        private Database Db => _doc.Database;
        private IEnumerable<ObjectId> ModelSpace() => ((BlockTableRecord)Db.CurrentSpaceId.Resident).Cast<ObjectId>();

        private ObjectId ParseEntity(string s)
        {
            s = s.Trim();
            if (s.Equals("L", StringComparison.OrdinalIgnoreCase)) return ModelSpace().LastOrDefault();
            try { return Db.GetObjectId(false, new Handle(Convert.ToInt64(s, 16)), 0); }
            catch (FormatException) { return ObjectId.Null; }
            catch (OverflowException) { return ObjectId.Null; }
        }

        public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));
        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                var s = Ask(options.Message);
                if (s == null) return new PromptEntityResult(PromptStatus.Cancel, ObjectId.Null, Point3d.Origin);
                // Enter ends the prompt: None where the options allow it, otherwise Error (AutoCAD's null-input reply)
                if (s.Trim().Length == 0) return new PromptEntityResult(options.AllowNone ? PromptStatus.None : PromptStatus.Error, ObjectId.Null, Point3d.Origin);
                var kw = options.Keywords.Match(s.Trim());
                if (kw != null) return new PromptEntityResult(PromptStatus.Keyword, ObjectId.Null, Point3d.Origin, kw.GlobalName);
                var id = ParseEntity(s);
                if (id.IsNull || id.IsErased || !ModelSpace().Contains(id)) { Host.Print("\n未选择对象。"); continue; }
                var obj = id.Resident;
                if (!options.Allows(obj)) { Host.Print(options.RejectMessage); continue; }
                // PickedPoint is not the point the user picked, as it is in AutoCAD. It is the
                // start point for a curve and the origin for any other entity.
                var picked = obj is Curve c ? c.StartPoint : Point3d.Origin;
                return new PromptEntityResult(PromptStatus.OK, id, picked);
            }
        }

        public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions(), null);
        public PromptSelectionResult GetSelection(SelectionFilter filter) => GetSelection(new PromptSelectionOptions(), filter);
        public PromptSelectionResult GetSelection(PromptSelectionOptions options) => GetSelection(options, null);
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            if (_implied.Length > 0)
            {
                var pre = _implied.Where(id => id.IsValid && !id.IsErased && (filter == null || filter.Matches(id.Resident))).ToList();
                _implied = new ObjectId[0];
                if (pre.Count > 0) return Selected(pre);
            }
            var chosen = new List<ObjectId>();
            while (true)
            {
                var s = Ask(options.MessageForAdding ?? "\n选择对象: ");
                if (s == null) return new PromptSelectionResult(PromptStatus.Cancel, null);
                s = s.Trim();
                if (s.Length == 0) break;
                var found = new List<ObjectId>();
                foreach (var token in s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (token.Equals("ALL", StringComparison.OrdinalIgnoreCase)) found.AddRange(ModelSpace());
                    else
                    {
                        var id = ParseEntity(token);
                        if (!id.IsNull && !id.IsErased && ModelSpace().Contains(id)) found.Add(id);
                        else Host.Print($"\n找不到对象 {token}。");
                    }
                }
                var kept = found.Where(id => filter == null || filter.Matches(id.Resident)).Where(id => options.AllowDuplicates || !chosen.Contains(id)).Distinct().ToList();
                chosen.AddRange(kept);
                Host.Print($"找到 {found.Count} 个" + (found.Count > kept.Count ? $"，{found.Count - kept.Count} 个被过滤" : "") + $"，总计 {chosen.Count} 个\n");
                if (options.SingleOnly && chosen.Count > 0) break;
            }
            if (chosen.Count == 0) return new PromptSelectionResult(PromptStatus.Error, null);
            return Selected(chosen);
        }

        private PromptSelectionResult Selected(List<ObjectId> ids)
        {
            var args = new SelectionAddedEventArgs(ids);
            SelectionAdded?.Invoke(this, args);
            var kept = args.Kept;
            return kept.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(kept));
        }

        public PromptSelectionResult SelectAll() => SelectAll(null);
        public PromptSelectionResult SelectAll(SelectionFilter filter)
        {
            var ids = ModelSpace().Where(id => filter == null || filter.Matches(id.Resident)).ToList();
            return ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        public PromptSelectionResult SelectLast()
        {
            var last = ModelSpace().LastOrDefault();
            return last.IsNull ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(new[] { last }));
        }

        public PromptSelectionResult SelectImplied()
        {
            var ids = _implied.Where(id => id.IsValid && !id.IsErased).ToList();
            return ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        public void SetImpliedSelection(ObjectId[] selectedObjects)
        {
            _implied = selectedObjects ?? new ObjectId[0];
            _doc.RaiseImpliedSelectionChanged();
        }
        public void SetImpliedSelection(SelectionSet selectionSet) => SetImpliedSelection(selectionSet?.GetObjectIds());
    }
}
