// Stand-in for the engine's general types (LANNOLOR.Mike1D.Generic): diagnostics kept as ids with arguments,
// file path arithmetic, tables, locations, spatial values, quantities and small utilities.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using LANNOLOR.Generic.MikeZero;
using LANNOLOR.Mike1D.Generic.Spatial.Geometry;
using IOPath = System.IO.Path;

namespace LANNOLOR.Mike1D.Generic
{
    // ---- Diagnostics ----

    public interface IDiagnostics
    {
        void AddChild(IDiagnostics child);

        void Error(DiagnosticItem item);

        void Warning(DiagnosticItem item);

        void RuntimeError(string id, params object[] args);
    }

    public class Diagnostics : IDiagnostics
    {
        private readonly object _owner;

        public Diagnostics(string name)
        {
            Name = name;
        }

        public Diagnostics(string name, object owner)
        {
            Name = name;
            _owner = owner;
        }

        public string Name { get; private set; }

        public IList<DiagnosticItem> Errors { get; } = new List<DiagnosticItem>();

        public IList<DiagnosticItem> Warnings { get; } = new List<DiagnosticItem>();

        public IList<IDiagnostics> Children { get; } = new List<IDiagnostics>();

        public void AddChild(IDiagnostics child)
        {
            Children.Add(child);
        }

        public void Error(DiagnosticItem item)
        {
            Errors.Add(item);
        }

        public void Error(string id, params object[] args)
        {
            Errors.Add(new DiagnosticItemID(id, args));
        }

        public void Warning(DiagnosticItem item)
        {
            Warnings.Add(item);
        }

        public void Warning(string id, params object[] args)
        {
            Warnings.Add(new DiagnosticItemID(id, args));
        }

        // Recorded as an error; does not throw (callers carry on after it).
        public void RuntimeError(string id, params object[] args)
        {
            Errors.Add(new DiagnosticItemID(id, args));
        }
    }

    public class DiagnosticItem
    {
        public DiagnosticItem(string message)
        {
            Message = message;
        }

        public string Message { get; set; }
    }

    // Message holds the id; no message texts are made up.
    public class DiagnosticItemID : DiagnosticItem
    {
        public DiagnosticItemID(string id, params object[] args)
            : base(id)
        {
            Id = id;
            Arguments = args ?? new object[0];
        }

        public string Id { get; private set; }

        public object[] Arguments { get; private set; }

        public string LocationId { get; private set; }

        public double Chainage { get; private set; }

        public void SetLocation(string id)
        {
            LocationId = id;
        }

        public void SetLocation(string id, double chainage)
        {
            LocationId = id;
            Chainage = chainage;
        }
    }

    public class DiagnosticsValue
    {
        public DiagnosticsValue(string value)
        {
            Value = value;
            Item = eumItem.eumIItemUndefined;
        }

        public DiagnosticsValue(double value, eumItem item)
        {
            Value = value;
            Item = item;
        }

        public object Value { get; set; }

        public eumItem Item { get; set; }

        public override string ToString()
        {
            return Convert.ToString(Value, CultureInfo.InvariantCulture);
        }
    }

    public class Mike1DException : Exception
    {
        public Mike1DException(string message)
            : base(message)
        {
        }
    }

    // ---- Connection and file paths ----

    public interface IConnection
    {
        string BridgeName { get; }

        IFilePath FilePath { get; }

        IDictionary<string, object> Options { get; }
    }

    public class Connection : IConnection
    {
        public string BridgeName { get; set; }

        public IFilePath FilePath { get; set; } = new FilePath();

        public IDictionary<string, object> Options { get; } = new Dictionary<string, object>();
    }

    public interface IFilePath
    {
        string Extension { get; set; }

        string FileName { get; }

        string FileNameWithoutExtension { get; set; }

        string FullFilePath { get; }

        string Path { get; set; }
    }

    // Path is kept as entered. Backslashes (Windows paths from the database) count as folder separators
    // on this machine; the path operations below work on a copy with '/' separators.
    public class FilePath : IFilePath
    {
        public FilePath()
        {
            Path = string.Empty;
        }

        public FilePath(string filePath)
        {
            Path = filePath ?? string.Empty;
        }

        public FilePath(string filePath, IFilePath baseFilePath)
        {
            Path = filePath ?? string.Empty;
            BaseFilePath = baseFilePath;
        }

        public FilePath(IFilePath filePath)
        {
            Path = filePath.Path;
            BaseFilePath = (filePath as FilePath)?.BaseFilePath;
        }

        public string Path { get; set; }

        public IFilePath BaseFilePath { get; set; }

        // Absolute path: a relative Path is resolved against the folder of the base file, or against
        // the current directory when there is no base. Empty when Path is empty.
        public string FullFilePath
        {
            get
            {
                string path = Normalized();
                if (path.Length == 0)
                {
                    return string.Empty;
                }
                if (IOPath.IsPathRooted(path))
                {
                    return IOPath.GetFullPath(path);
                }
                if (BaseFilePath != null && !string.IsNullOrEmpty(BaseFilePath.FullFilePath))
                {
                    string baseFolder = IOPath.GetDirectoryName(BaseFilePath.FullFilePath);
                    return IOPath.GetFullPath(IOPath.Combine(baseFolder ?? string.Empty, path));
                }
                return IOPath.GetFullPath(path);
            }
        }

        public string FileName
        {
            get { return IOPath.GetFileName(Normalized()); }
        }

        public string FileNameWithoutExtension
        {
            get { return IOPath.GetFileNameWithoutExtension(Normalized()); }
            set { Path = Folder() + value + Extension; }
        }

        // Includes the dot (".res1d"); empty when there is none. The setter takes "html" or ".res1d".
        public string Extension
        {
            get { return IOPath.GetExtension(Normalized()); }
            set
            {
                string extension = value ?? string.Empty;
                if (extension.Length > 0 && !extension.StartsWith("."))
                {
                    extension = "." + extension;
                }
                Path = Folder() + FileNameWithoutExtension + extension;
            }
        }

        public bool ExtensionIs(string extension)
        {
            string wanted = extension ?? string.Empty;
            if (wanted.Length > 0 && !wanted.StartsWith("."))
            {
                wanted = "." + wanted;
            }
            return string.Equals(Extension, wanted, StringComparison.OrdinalIgnoreCase);
        }

        private string Normalized()
        {
            return (Path ?? string.Empty).Replace('\\', '/');
        }

        // The folder part of Path as entered, up to and including the last separator.
        private string Folder()
        {
            string path = Path ?? string.Empty;
            int last = path.LastIndexOfAny(new[] { '/', '\\' });
            return last < 0 ? string.Empty : path.Substring(0, last + 1);
        }
    }

    public class HotstartInfo
    {
        public HotstartInfo(IFilePath filePath)
        {
            FilePath = filePath;
        }

        public HotstartInfo(IFilePath filePath, DateTime time)
        {
            FilePath = filePath;
            Time = time;
        }

        public IFilePath FilePath { get; private set; }

        public DateTime Time { get; set; }
    }

    // ---- Locations ----

    public interface ILocation
    {
        string ID { get; }

        double Chainage { get; set; }
    }

    public class Location : ILocation
    {
        public Location(string id, double chainage)
        {
            ID = id;
            Chainage = chainage;
        }

        public string ID { get; set; }

        public double Chainage { get; set; }
    }

    public class ZLocation : Location
    {
        public ZLocation(string id, double chainage)
            : base(id, chainage)
        {
        }

        public double Z { get; set; }
    }

    public enum LocationRelativeType
    {
        ChainageFromStart,
        LinkRelativeLocalCoord
    }

    public class LocationRelative : ILocation
    {
        public LocationRelative(string id, LocationRelativeType type)
        {
            ID = id;
            Type = type;
        }

        public string ID { get; set; }

        public double Chainage { get; set; }

        public LocationRelativeType Type { get; set; }
    }

    // Span of a reach: its coordinates are ordered by M, which is the chainage.
    public class XYZLocationSpan
    {
        public XYZLocationSpan(string id)
        {
            ID = id;
        }

        public string ID { get; private set; }

        public CoordinateList Coordinates { get; set; } = CoordinateList.SetSortByM(CoordinateList.Create(CoordinateType.XYZM));

        public double StartChainage
        {
            get { return Coordinates.Count == 0 ? 0.0 : Coordinates[0].M; }
        }

        public double EndChainage
        {
            get { return Coordinates.Count == 0 ? 0.0 : Coordinates[Coordinates.Count - 1].M; }
        }

        public double Length()
        {
            return EndChainage - StartChainage;
        }

        public ILocation MidPoint()
        {
            return new Location(ID, 0.5 * (StartChainage + EndChainage));
        }

        public ILocation GetStartLocation()
        {
            return new Location(ID, StartChainage);
        }

        public ILocation GetEndLocation()
        {
            return new Location(ID, EndChainage);
        }
    }

    // ---- Tables ----

    public struct XYPair
    {
        public XYPair(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }

        public double Y { get; set; }
    }

    public struct XYZTriple
    {
        public XYZTriple(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }

        public double Y { get; set; }

        public double Z { get; set; }
    }

    public class XYTable
    {
        private double[] _x;
        private double[] _y;

        public XYTable()
            : this(0)
        {
        }

        public XYTable(int count)
        {
            _x = new double[count];
            _y = new double[count];
        }

        public double[] XValues
        {
            get { return _x; }
        }

        public double[] YValues
        {
            get { return _y; }
        }

        public void Resize(int count)
        {
            Array.Resize(ref _x, count);
            Array.Resize(ref _y, count);
        }

        public void Set(int index, XYPair pair)
        {
            Set(index, pair.X, pair.Y);
        }

        public void Set(int index, double x, double y)
        {
            _x[index] = x;
            _y[index] = y;
        }

        // Orders the rows by X; equal X values keep their order in both Sort and SortStable.
        public void Sort()
        {
            SortStable();
        }

        public void SortStable()
        {
            int[] order = Enumerable.Range(0, _x.Length).OrderBy(i => _x[i]).ToArray();
            _x = order.Select(i => _x[i]).ToArray();
            _y = order.Select(i => _y[i]).ToArray();
        }
    }

    public interface IXYZTable
    {
    }

    public class XYZTable : IXYZTable
    {
        private double[] _x = new double[0];
        private double[] _y = new double[0];
        private double[] _z = new double[0];

        public double[] XValues
        {
            get { return _x; }
        }

        public double[] YValues
        {
            get { return _y; }
        }

        public double[] ZValues
        {
            get { return _z; }
        }

        public void Add(XYZTriple triple)
        {
            int count = _x.Length;
            Array.Resize(ref _x, count + 1);
            Array.Resize(ref _y, count + 1);
            Array.Resize(ref _z, count + 1);
            _x[count] = triple.X;
            _y[count] = triple.Y;
            _z[count] = triple.Z;
        }

        // Adds offset to every X value.
        public void AdjustX(double offset)
        {
            for (int i = 0; i < _x.Length; i++)
            {
                _x[i] += offset;
            }
        }
    }

    public class DateTimeYTable
    {
        public DateTimeYTable(int count)
        {
            XValues = new DateTime[count];
            YValues = new double[count];
        }

        public DateTime[] XValues { get; private set; }

        public double[] YValues { get; private set; }
    }

    public class Polygon
    {
        public IList<XYPair> Points { get; } = new List<XYPair>();

        public void AddPoint(XYPair point)
        {
            Points.Add(point);
        }

        public void AddPoint(double x, double y)
        {
            Points.Add(new XYPair(x, y));
        }
    }

    public static class ListExtensions
    {
        // Stable in-place sort: items that compare equal keep their order.
        public static void SortStable<T>(this IList<T> list, Comparison<T> comparison)
        {
            List<T> sorted = list.OrderBy(item => item, Comparer<T>.Create(comparison)).ToList();
            for (int i = 0; i < sorted.Count; i++)
            {
                list[i] = sorted[i];
            }
        }
    }

    // ---- Spatial values ----

    // A global value plus values per node and per reach.
    public class SpatialValue<T>
    {
        private T _globalValue;

        public T GlobalValue
        {
            get { return _globalValue; }
            set
            {
                _globalValue = value;
                HasGlobalValue = true;
            }
        }

        public bool HasGlobalValue { get; private set; }

        public IDictionary<string, T> NodeValues { get; } = new Dictionary<string, T>();

        public IDictionary<string, T> ReachValues { get; } = new Dictionary<string, T>();

        // False (and nothing changed) when the node already has a value.
        public bool AddValue(string nodeId, T value)
        {
            return NodeValues.TryAdd(nodeId, value);
        }

        public bool GetValue(string nodeId, out T value)
        {
            return NodeValues.TryGetValue(nodeId, out value);
        }

        // A later value for the same reach replaces the earlier one.
        public void AddGlobalReachValue(string reachId, T value)
        {
            ReachValues[reachId] = value;
        }

        public object GetReachData(string reachId)
        {
            T value;
            return ReachValues.TryGetValue(reachId, out value) ? (object)value : null;
        }
    }

    // ---- Quantities ----

    public enum PredefinedQuantity
    {
        Discharge,
        DischargeAtStructureReach,
        HDProblemIsUnstable,
        HDTimeStepRecommended,
        Orifice,
        Pump,
        Valve,
        WaterDepth,
        WaterLevel,
        Weir
    }

    public class Quantity
    {
        public Quantity(eumItem item, string id)
        {
            Id = id;
            EumItem = item;
            EumUnit = eumUnit.eumUUnitUndefined;
        }

        public Quantity(string id, string description, eumItem item, eumUnit unit)
        {
            Id = id;
            Description = description;
            EumItem = item;
            EumUnit = unit;
        }

        public string Id { get; private set; }

        public string Description { get; private set; }

        public eumItem EumItem { get; private set; }

        public eumUnit EumUnit { get; private set; }

        // Id and description are the member name; item and unit are left undefined.
        public static Quantity Create(PredefinedQuantity predefinedQuantity)
        {
            string name = predefinedQuantity.ToString();
            return new Quantity(name, name, eumItem.eumIItemUndefined, eumUnit.eumUUnitUndefined);
        }
    }

    public static class PredefinedQuantityData
    {
        public static IDictionary<PredefinedQuantity, Quantity> Table { get; } =
            Enum.GetValues<PredefinedQuantity>().ToDictionary(q => q, q => Quantity.Create(q));
    }

    // ---- Utilities ----

    public static class Util
    {
        // Selection file: a table name on a line of its own, then that table's ids one per line, until the
        // next table name. A line is taken as a table name when it starts with "m_", "ms_" or "msm_".
        public static List<string> ReadSelectionFile(IFilePath filePath, string tableName, DiagnosticsValue description, IDiagnostics diagnostics)
        {
            var ids = new List<string>();
            string path = filePath.FullFilePath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                diagnostics.Error(new DiagnosticItemID("MU_ERR_SelectionFileNotFound", description, path));
                return ids;
            }

            string currentTable = null;
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                if (IsTableName(line))
                {
                    currentTable = line;
                }
                else if (string.Equals(currentTable, tableName, StringComparison.OrdinalIgnoreCase))
                {
                    ids.Add(line);
                }
            }
            return ids;
        }

        // value_to = multiplier * value_from + offset. Only the conversions the bridge needs are known.
        public static void UnitConversionFactors(eumUnit from, eumUnit to, out double multiplier, out double offset)
        {
            offset = 0.0;
            if (from == to)
            {
                multiplier = 1.0;
            }
            else if (from == eumUnit.eumUmgPerL && to == eumUnit.eumUkgPerM3)
            {
                multiplier = 0.001;
            }
            else if (from == eumUnit.eumUkgPerM3 && to == eumUnit.eumUmgPerL)
            {
                multiplier = 1000.0;
            }
            else
            {
                throw new ArgumentException("No unit conversion from " + from + " to " + to);
            }
        }

        private static bool IsTableName(string line)
        {
            return line.StartsWith("m_", StringComparison.OrdinalIgnoreCase)
                || line.StartsWith("ms_", StringComparison.OrdinalIgnoreCase)
                || line.StartsWith("msm_", StringComparison.OrdinalIgnoreCase);
        }
    }
}
