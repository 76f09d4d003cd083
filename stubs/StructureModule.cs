// Stand-in for the engine's structure model (LANNOLOR.Mike1D.StructureModule): plain data holders;
// the structure collection keeps insertion order.

using System;
using System.Collections.Generic;
using LANNOLOR.Mike1D.Generic;

namespace LANNOLOR.Mike1D.StructureModule
{
    public enum OverFlowFormulaCrestTypes
    {
        BroadCrested
    }

    public enum PumpType
    {
        ConstantFlow,
        HQRelation,
        ReciprocatingRelation
    }

    public enum ValveType
    {
        BackflowAllowed,
        NoBackflow
    }

    // Marks structures that control rules can act on.
    public interface IControllable
    {
    }

    public interface IStructure
    {
        string ID { get; set; }

        bool Implicit { get; set; }

        ILocation Location { get; set; }

        string Type { get; }
    }

    public interface IOrifice : IStructure
    {
        IList<Polygon> GatePolygons { get; }

        double InitialGateLevel { get; set; }

        double MaxGateLevel { get; set; }

        double MinGateLevel { get; set; }

        IList<Polygon> OrificePolygons { get; }
    }

    public interface IOverFlowFormula : IStructure
    {
        double CrestLevel { get; set; }

        double MaxCrestLevel { get; set; }

        double MaxCrestLevelDecreaseSpeed { get; set; }

        double MaxCrestLevelIncreaseSpeed { get; set; }

        double MinCrestLevel { get; set; }
    }

    public interface IPump : IStructure
    {
        TimeSpan AccelerationTime { get; set; }

        TimeSpan DecelerationTime { get; set; }

        bool DischargeControlActive { get; set; }

        bool IsVariableSpeed { get; set; }

        double MaxStartLevel { get; set; }

        double MinStopLevel { get; set; }

        TimeSpan MinTimeOff { get; set; }

        TimeSpan MinTimeOn { get; set; }

        double StartLevel { get; set; }

        bool StartStopLevelControlActive { get; set; }

        double StopLevel { get; set; }

        bool UseMaximumDischarge { get; set; }
    }

    public interface IStormwaterInlet : IStructure
    {
        double Blockage { get; set; }

        XYTable DepthQRelation { get; set; }

        bool OnGradeInlet { get; set; }

        double UserDefinedSlope { get; set; }

        void AddQQRelation(double slope, XYTable table);
    }

    public interface IValve : IStructure
    {
        double MaxValveOpening { get; set; }

        double MinValveOpening { get; set; }

        double ValveOpening { get; set; }
    }

    public interface IStructures : IEnumerable<IStructure>
    {
        void Add(IStructure structure);
    }

    // Insertion-ordered list of structures.
    public class StructureList : List<IStructure>, IStructures
    {
    }

    public class StructureParameters
    {
        public bool UseGlobalDelhs { get; set; }
    }

    public class StructureCollection
    {
        public StructureParameters Parameters { get; } = new StructureParameters();

        public IList<ILocation> RemovableStructureLocations { get; } = new List<ILocation>();

        public IStructures Structures { get; } = new StructureList();
    }

    // Base of the structures with a non-return valve setting (orifice, weir formula, valve).
    public abstract class StructureBase : IStructure
    {
        public string ID { get; set; }

        public bool Implicit { get; set; }

        public ILocation Location { get; set; }

        public string Type
        {
            get { return GetType().Name; }
        }

        public ValveType Valve { get; set; }
    }

    public class Orifice : StructureBase, IOrifice, IControllable
    {
        public double DischargeCoefficient { get; set; }

        public IList<Polygon> GatePolygons { get; } = new List<Polygon>();

        public double InitialGateLevel { get; set; }

        public double MaxGateLevel { get; set; }

        public double MaxGateLevelDecreaseSpeed { get; set; }

        public double MaxGateLevelIncreaseSpeed { get; set; }

        public double MinGateLevel { get; set; }

        public IList<Polygon> OrificePolygons { get; } = new List<Polygon>();
    }

    public class OverFlowFormula : StructureBase, IOverFlowFormula, IControllable
    {
        public double CrestLevel { get; set; }

        public OverFlowFormulaCrestTypes CrestType { get; set; }

        public double CrestWidth { get; set; }

        public double Delhs { get; set; }

        public double Kc { get; set; }

        public double MaxCrestLevel { get; set; }

        public double MaxCrestLevelDecreaseSpeed { get; set; }

        public double MaxCrestLevelIncreaseSpeed { get; set; }

        public double MinCrestLevel { get; set; }

        public bool Outlet { get; set; }

        public string TopoID { get; set; }

        public double TransitionCoefficient { get; set; }

        public bool UseWeirCoeff { get; set; }

        public double WeirCoefficient { get; set; }

        public double WeirFlowAngle { get; set; }
    }

    public class Valve : StructureBase, IValve, IControllable
    {
        public double Diameter { get; set; }

        public double FlowArea { get; set; }

        public XYTable FlowFactorTable { get; set; }

        public double InvertLevel { get; set; }

        public double MaxValveOpening { get; set; }

        public double MaxValveSpeed { get; set; }

        public double MinValveOpening { get; set; }

        public double ValveOpening { get; set; }
    }

    public class Pump : IPump, IControllable
    {
        public Pump(PumpType type)
        {
            PumpType = type;
        }

        public PumpType PumpType { get; set; }

        public string ID { get; set; }

        public bool Implicit { get; set; }

        public ILocation Location { get; set; }

        public string Type
        {
            get { return GetType().Name; }
        }

        public TimeSpan AccelerationTime { get; set; }

        public double ConstantFlow { get; set; }

        public TimeSpan DecelerationTime { get; set; }

        public bool DischargeControlActive { get; set; }

        public XYTable HQRelation { get; set; }

        public XYTable HQRelationMinimumCapacity { get; set; }

        public bool IsVariableSpeed { get; set; }

        public double MaxStartLevel { get; set; }

        public double MinStopLevel { get; set; }

        public TimeSpan MinTimeOff { get; set; }

        public TimeSpan MinTimeOn { get; set; }

        public double Offset { get; set; }

        public double OffsetMinDischarge { get; set; }

        public double StartLevel { get; set; }

        public bool StartStopLevelControlActive { get; set; }

        public double StopLevel { get; set; }

        public bool UseMaximumDischarge { get; set; }
    }

    public class DischargeStructure : IStructure
    {
        public string ID { get; set; }

        public bool Implicit { get; set; }

        public ILocation Location { get; set; }

        public string Type
        {
            get { return GetType().Name; }
        }

        public string TopoID { get; set; }
    }

    public class QHStructure : IStructure
    {
        public string ID { get; set; }

        public bool Implicit { get; set; }

        public ILocation Location { get; set; }

        public string Type
        {
            get { return GetType().Name; }
        }

        public XYTable HQRelation { get; set; }

        public double Offset { get; set; }
    }

    public class StormwaterInlet : IStormwaterInlet
    {
        public string ID { get; set; }

        public bool Implicit { get; set; }

        public ILocation Location { get; set; }

        public string Type
        {
            get { return GetType().Name; }
        }

        public double Blockage { get; set; }

        public XYTable DepthQRelation { get; set; }

        public double Freeboard { get; set; }

        public double Height { get; set; }

        public double InvertLevel { get; set; }

        public int NumberOfInlets { get; set; }

        public bool OnGradeInlet { get; set; }

        // The (slope, QQ table) pairs given to AddQQRelation, in order.
        public IList<KeyValuePair<double, XYTable>> QQRelations { get; } = new List<KeyValuePair<double, XYTable>>();

        public double UserDefinedSlope { get; set; }

        public double Width { get; set; }

        public void AddQQRelation(double slope, XYTable table)
        {
            QQRelations.Add(new KeyValuePair<double, XYTable>(slope, table));
        }
    }
}
