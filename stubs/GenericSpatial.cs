// Stand-in for the engine's geometry types (LANNOLOR.Mike1D.Generic.Spatial.Geometry): coordinates and a coordinate list that can keep its points ordered by M.

using System.Collections;
using System.Collections.Generic;

namespace LANNOLOR.Mike1D.Generic.Spatial.Geometry
{
    public enum CoordinateType
    {
        XY,
        XYZ,
        XYZM
    }

    public class Coordinate
    {
        public double X { get; private set; }

        public double Y { get; private set; }

        public double Z { get; private set; }

        public double M { get; private set; }

        public static Coordinate CreateXY(double x, double y)
        {
            return new Coordinate { X = x, Y = y };
        }

        public static Coordinate CreateXYZ(double x, double y, double z)
        {
            return new Coordinate { X = x, Y = y, Z = z };
        }

        public static Coordinate CreateXYZM(double x, double y, double z, double m)
        {
            return new Coordinate { X = x, Y = y, Z = z, M = m };
        }
    }

    public class CoordinateList : IEnumerable<Coordinate>
    {
        private readonly List<Coordinate> _coordinates = new List<Coordinate>();
        private bool _sortByM;

        public int Count
        {
            get { return _coordinates.Count; }
        }

        // The setter replaces the point at that index as given (no re-sorting).
        public Coordinate this[int index]
        {
            get { return _coordinates[index]; }
            set { _coordinates[index] = value; }
        }

        public static CoordinateList Create(CoordinateType type)
        {
            return new CoordinateList();
        }

        // From now on Add keeps the points ordered by M; points already present are ordered too.
        public static CoordinateList SetSortByM(CoordinateList list)
        {
            list._sortByM = true;
            list._coordinates.SortStable((c1, c2) => c1.M.CompareTo(c2.M));
            return list;
        }

        public void Add(Coordinate coordinate)
        {
            if (!_sortByM)
            {
                _coordinates.Add(coordinate);
                return;
            }
            // Insert after the last point whose M is not larger, so equal M values keep their adding order.
            int index = _coordinates.Count;
            while (index > 0 && _coordinates[index - 1].M > coordinate.M)
            {
                index--;
            }
            _coordinates.Insert(index, coordinate);
        }

        public IEnumerator<Coordinate> GetEnumerator()
        {
            return _coordinates.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
