// Stand-in for the engine's boundary model (LANNOLOR.Mike1D.BoundaryModule): plain data holders with
// live lists, a find on the catchment source boundaries and global sources kept by type.

using System;
using System.Collections.Generic;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Mike1D.Mike1DDataAccess;

namespace LANNOLOR.Mike1D.BoundaryModule
{
    public enum CatchmentSourceBoundaryTypes
    {
        GroundWaterRecharge,
        InterFlowToGround,
        InterFlowToSurface,
        Rainfall,
        Evaporation
    }

    public enum GlobalSourceBoundaryTypes
    {
        GroundWaterRecharge,
        InterFlowToGround,
        InterFlowToSurface,
        Rainfall,
        Evaporation
    }

    public enum OpenSourceBoundaryTypes
    {
        Tabulated
    }

    public static class CatchmentSourceBoundaryTypesExtensions
    {
        // The loads that are discharged from a catchment (as opposed to rainfall and evaporation).
        public static bool IsCatchmentDischargeType(this CatchmentSourceBoundaryTypes type)
        {
            return type == CatchmentSourceBoundaryTypes.GroundWaterRecharge
                || type == CatchmentSourceBoundaryTypes.InterFlowToGround
                || type == CatchmentSourceBoundaryTypes.InterFlowToSurface;
        }
    }

    public interface IPointSourceBoundary
    {
        string BoundaryID { get; }

        IList<string> NodeLocations { get; }
    }

    public interface ICatchmentSourceBoundary
    {
        IList<string> CatchmentIds { get; }

        CatchmentSourceBoundaryTypes CatchmentSourceBoundaryType { get; }
    }

    public interface ICatchmentSourceBoundaries : IEnumerable<ICatchmentSourceBoundary>
    {
        ICatchmentSourceBoundary Find(Predicate<ICatchmentSourceBoundary> match);

        void Add(ICatchmentSourceBoundary boundary);
    }

    public interface IGlobalSourceBoundary
    {
    }

    public class BoundaryItemConstant
    {
        public double Value { get; set; }

        public double ScaleFactor { get; set; } = 1.0;

        public static BoundaryItemConstant create(double value)
        {
            return new BoundaryItemConstant { Value = value };
        }
    }

    // A boundary value read from a time series: the entry registered with the time-series buffer.
    public class BoundaryItemTimeSeries
    {
        public TimeSeriesBufferItem TimeSeries { get; set; }
    }

    // The value (a BoundaryItemConstant or BoundaryItemTimeSeries) of one component of a load.
    public class BoundaryComponent
    {
        public string ComponentId { get; set; }

        public object Item { get; set; }
    }

    public class PointSourceBoundary : IPointSourceBoundary
    {
        public string BoundaryID { get; set; }

        public IList<string> NodeLocations { get; } = new List<string>();

        public IList<object> Items { get; } = new List<object>();

        public IList<BoundaryComponent> Components { get; } = new List<BoundaryComponent>();
    }

    public class CatchmentSourceBoundary : ICatchmentSourceBoundary
    {
        public IList<string> CatchmentIds { get; } = new List<string>();

        public CatchmentSourceBoundaryTypes CatchmentSourceBoundaryType { get; set; }

        public IList<object> Items { get; } = new List<object>();

        public IList<object> Components { get; } = new List<object>();
    }

    public class CatchmentComponentSourceBoundary
    {
        public IList<string> CatchmentIds { get; } = new List<string>();

        public IList<object> Components { get; } = new List<object>();
    }

    public class CatchmentSourceBoundaryCollection : List<ICatchmentSourceBoundary>, ICatchmentSourceBoundaries
    {
    }

    public class GlobalSourceBoundary : IGlobalSourceBoundary
    {
        public GlobalSourceBoundaryTypes GlobalSourceBoundaryType { get; set; }

        public IList<object> Items { get; } = new List<object>();

        public IList<object> Components { get; } = new List<object>();
    }

    public class OpenSourceBoundary
    {
        public IList<BoundaryItemConstant> Items { get; } = new List<BoundaryItemConstant>();

        public OpenSourceBoundaryTypes OpenSourceBoundaryType { get; set; }

        public IList<ILocation> PointLocations { get; } = new List<ILocation>();
    }

    public class BoundaryData
    {
        public IList<IPointSourceBoundary> PointSourceBoundaries { get; } = new List<IPointSourceBoundary>();

        public ICatchmentSourceBoundaries CatchmentSourceBoundaries { get; } = new CatchmentSourceBoundaryCollection();

        public IList<CatchmentComponentSourceBoundary> CatchmentComponentSourceBoundaries { get; } = new List<CatchmentComponentSourceBoundary>();

        public IList<OpenSourceBoundary> OpenSourceBoundaries { get; } = new List<OpenSourceBoundary>();

        public IDictionary<GlobalSourceBoundaryTypes, IGlobalSourceBoundary> GlobalSources { get; } = new Dictionary<GlobalSourceBoundaryTypes, IGlobalSourceBoundary>();

        // A later source of the same type replaces the earlier one.
        public void AddGlobalSource(GlobalSourceBoundary boundary)
        {
            GlobalSources[boundary.GlobalSourceBoundaryType] = boundary;
        }

        public IGlobalSourceBoundary GetGlobalSource(GlobalSourceBoundaryTypes type)
        {
            IGlobalSourceBoundary boundary;
            return GlobalSources.TryGetValue(type, out boundary) ? boundary : null;
        }
    }
}
