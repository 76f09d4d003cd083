// Stand-in for the host's geometry interfaces (GeoAPI.Geometries) and WKB helper
// (LANNOLOR.Amelia.SharedComponents.GeoAPIHelper): thin adapters over NetTopologySuite geometries.
using System.Linq;
using GeoAPI.Geometries;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;

namespace GeoAPI.Geometries
{
    /// <summary>
    /// GeoAPI's own ICoordinate also carries Z and M, and each of its values can be set; this stub
    /// interface offers only X and Y, read-only.
    /// </summary>
    public interface ICoordinate
    {
        double X { get; }
        double Y { get; }
    }

    public interface IPoint
    {
        double X { get; }
        double Y { get; }
    }

    public interface ILineString
    {
        // All vertices in order, both end vertices included.
        ICoordinate[] Coordinates { get; }
    }

    /// <summary>
    /// GeoAPI's IPolygon types Shell as ILinearRing and also gives the polygon's holes; this stub
    /// types Shell as a plain ILineString and has no holes.
    /// </summary>
    public interface IPolygon
    {
        double Area { get; }
        IPoint Centroid { get; }
        ILineString Shell { get; }
    }

    internal class NtsCoordinate : ICoordinate
    {
        private readonly NetTopologySuite.Geometries.Coordinate _coordinate;

        public NtsCoordinate(NetTopologySuite.Geometries.Coordinate coordinate)
        {
            _coordinate = coordinate;
        }

        public double X
        {
            get { return _coordinate.X; }
        }

        public double Y
        {
            get { return _coordinate.Y; }
        }
    }

    internal class NtsPoint : IPoint
    {
        private readonly Point _point;

        public NtsPoint(Point point)
        {
            _point = point;
        }

        public double X
        {
            get { return _point.X; }
        }

        public double Y
        {
            get { return _point.Y; }
        }
    }

    internal class NtsLineString : ILineString
    {
        public NtsLineString(LineString lineString)
        {
            // Built once: callers index Coordinates inside loops.
            Coordinates = lineString.Coordinates.Select(c => (ICoordinate) new NtsCoordinate(c)).ToArray();
        }

        public ICoordinate[] Coordinates { get; }
    }

    internal class NtsPolygon : IPolygon
    {
        private readonly Polygon _polygon;

        public NtsPolygon(Polygon polygon)
        {
            _polygon = polygon;
        }

        public double Area
        {
            get { return _polygon.Area; }
        }

        public IPoint Centroid
        {
            get { return new NtsPoint(_polygon.Centroid); }
        }

        public ILineString Shell
        {
            get { return new NtsLineString(_polygon.Shell); }
        }
    }
}

namespace LANNOLOR.Amelia.SharedComponents
{
    // The second argument is accepted and ignored (callers always pass false).
    // A multi-geometry gives its first member.
    public static class GeoAPIHelper
    {
        public static IPoint GetIPointFromWKB(byte[] wkb, bool flag)
        {
            return new NtsPoint((Point) Read(wkb));
        }

        public static ILineString GetILineStringFromWKB(byte[] wkb, bool flag)
        {
            return new NtsLineString((LineString) Read(wkb));
        }

        public static IPolygon GetIPolygonFromWKB(byte[] wkb, bool flag)
        {
            return new NtsPolygon((Polygon) Read(wkb));
        }

        private static Geometry Read(byte[] wkb)
        {
            Geometry geometry = new WKBReader().Read(wkb);
            return geometry is GeometryCollection ? geometry.GetGeometryN(0) : geometry;
        }
    }
}
