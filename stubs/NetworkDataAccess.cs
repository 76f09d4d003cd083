// Stand-in for the engine's network data model (LANNOLOR.Mike1D.NetworkDataAccess): plain data holders.

using System.Collections.Generic;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Mike1D.StructureModule;

namespace LANNOLOR.Mike1D.NetworkDataAccess
{
    public enum EffectiveFlowAreaEstimationTypes
    {
        EffectiveFlowArea200,
        Full,
        OCF140,
        OCF200
    }

    public enum HeadLossCalculationMethod
    {
        Barlow,
        None,
        Standard
    }

    public enum InfiltrationTypes
    {
        InFlow,
        KfsInFlow,
        NotUsed
    }

    public enum LossCoefficientTypes
    {
        Krah,
        Munro,
        Standard,
        Undefined
    }

    // None (the default) is added: src tests a node for HasPressureSectionWithLowerTail, so a new
    // node must not start with that value.
    public enum PressureReachNodeType
    {
        None,
        HasPressureSectionWithLowerTail,
        PartOfPressureSection
    }

    public interface INode
    {
        string Id { get; set; }

        double XCoordinate { get; set; }

        double YCoordinate { get; set; }
    }

    public interface ICover
    {
    }

    public interface IHeadLossParameterSet
    {
        HeadLossCalculationMethod HeadLossCalculationMethod { get; }

        double LossCoefficient { get; }
    }

    public interface ISewerNode : INode
    {
        double BottomLevel { get; set; }

        ICover Cover { get; set; }

        double CriticalLevel { get; set; }

        double GroundLevel { get; set; }

        IHeadLossParameterSet HeadLossParameterSet { get; set; }

        double MaxInflowFromSurface { get; set; }

        PressureReachNodeType PressureReachNodeType { get; set; }

        double PressureReachTailCrestLevel { get; set; }
    }

    public interface IVolumeNode : INode
    {
        double BottomLevel { get; }

        IHeadLossParameterSet HeadLossParameterSet { get; set; }

        double MaxInflowFromSurface { get; set; }
    }

    public abstract class SewerNode : ISewerNode
    {
        public string Id { get; set; }

        public double XCoordinate { get; set; }

        public double YCoordinate { get; set; }

        public double BottomLevel { get; set; }

        public ICover Cover { get; set; }

        public double CriticalLevel { get; set; }

        public double GroundLevel { get; set; }

        // Null until a head-loss set is assigned (src tests for null).
        public IHeadLossParameterSet HeadLossParameterSet { get; set; }

        public double MaxInflowFromSurface { get; set; }

        public PressureReachNodeType PressureReachNodeType { get; set; }

        public double PressureReachTailCrestLevel { get; set; }
    }

    public class Manhole : SewerNode, IVolumeNode
    {
        public double Diameter { get; set; }
    }

    public class Basin : SewerNode, IVolumeNode
    {
        public BasinGeometry Geometry { get; set; }

        public InfiltrationParameters InfiltrationParameters { get; set; } = new InfiltrationParameters();
    }

    public class Outlet : SewerNode
    {
    }

    public class BasinGeometry
    {
        public BasinGeometry(IXYZTable table)
        {
            Table = table;
        }

        public IXYZTable Table { get; set; }
    }

    public class InfiltrationParameters
    {
        public InfiltrationTypes InfiltrationType { get; set; }

        public double KfsBottom { get; set; }

        public double KfsSide { get; set; }
    }

    public class NormalCover : ICover
    {
        public double ExpansionCoefficient { get; set; }

        public double WaterLevelStart { get; set; }
    }

    public class SealedCover : ICover
    {
        public double CoverSlotWidth { get; set; }

        public double WaterLevelStart { get; set; }
    }

    public class SpillingCover : ICover
    {
        public double ExpansionCoefficient { get; set; }

        public double SpillCoefficient { get; set; }

        public double SpillingWaterLevel { get; set; }

        public double WaterLevelStart { get; set; }
    }

    public class HeadLossParameterSet : IHeadLossParameterSet
    {
        public string ID { get; set; }

        public EffectiveFlowAreaEstimationTypes EffectiveFlowAreaEstimationType { get; set; }

        public HeadLossCalculationMethod HeadLossCalculationMethod { get; set; }

        public double LossCoefficient { get; set; }

        public LossCoefficientTypes LossCoefficientType { get; set; }
    }

    public class CatchmentConnection
    {
        public string CatchmentId { get; set; }

        public double Fraction { get; set; }

        public string NodeId { get; set; }
    }

    public class ReachConnection
    {
        public string NodeId { get; set; }
    }

    public class NetworkFactory
    {
        public static NetworkFactory Instance { get; } = new NetworkFactory();

        public ReachConnection CreateReachConnection(string nodeId)
        {
            return new ReachConnection { NodeId = nodeId };
        }
    }

    public interface IReach
    {
        ReachConnection StartConnection { get; }

        ReachConnection EndConnection { get; }

        bool IsPressureReach { get; }

        XYZLocationSpan LocationSpan { get; }

        double MaximumDx { get; set; }

        string TopoID { get; }
    }

    public interface IStructureReach : IReach
    {
        string Description { get; set; }
    }

    public class Reach : IReach
    {
        public string Description { get; set; }

        public ReachConnection StartConnection { get; set; }

        public ReachConnection EndConnection { get; set; }

        public bool IsPressureReach { get; set; }

        public bool IsRegulatedReach { get; set; }

        public bool NonReturnReach { get; set; }

        public XYZLocationSpan LocationSpan { get; set; }

        // double.MaxValue means "not set" (src compares with it).
        public double MaximumDx { get; set; } = double.MaxValue;

        public string TopoID { get; set; }
    }

    public class StructureReach : IStructureReach
    {
        public string Description { get; set; }

        public ReachConnection StartConnection { get; set; }

        public ReachConnection EndConnection { get; set; }

        public bool IsPressureReach { get; set; }

        public XYZLocationSpan LocationSpan { get; set; }

        public double MaximumDx { get; set; } = double.MaxValue;

        public string TopoID { get; set; }
    }

    public class Network
    {
        public List<INode> Nodes { get; } = new List<INode>();

        public IList<IReach> Reaches { get; } = new List<IReach>();

        public StructureCollection StructureCollection { get; } = new StructureCollection();

        public IList<CatchmentConnection> CatchmentConnections { get; } = new List<CatchmentConnection>();

        public IDictionary<string, XYTable> DQTable { get; } = new Dictionary<string, XYTable>();

        public IDictionary<string, IHeadLossParameterSet> HeadLossParameterTable { get; } = new Dictionary<string, IHeadLossParameterSet>();
    }
}
