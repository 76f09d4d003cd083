// Stand-in for the engine's setup data (LANNOLOR.Mike1D.Mike1DDataAccess): Mike1DData, time stepping
// and the long-term statistics settings, as plain data holders.

using System;
using System.Collections.Generic;
using LANNOLOR.Mike1D.ADDataAccess;
using LANNOLOR.Mike1D.BoundaryModule;
using LANNOLOR.Mike1D.ControlModule;
using LANNOLOR.Mike1D.CrossSectionModule;
using LANNOLOR.Mike1D.EcoLabDataAccess;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Mike1D.HDParameterDataAccess;
using LANNOLOR.Mike1D.NetworkDataAccess;
using LANNOLOR.Mike1D.RainfallRunoffModule;
using LANNOLOR.Mike1D.ResultDataAccess;

namespace LANNOLOR.Mike1D.Mike1DDataAccess
{
    // What the engine calls on a bridge that turns a model source into setup data.
    public interface IMike1DBridge
    {
        Mike1DData Open(IConnection connection, IDiagnostics diagnostics);
    }

    // Time series the boundaries read from: the file and item of each registered one, in order;
    // no file is read.
    public class TimeSeriesBuffer
    {
        public IList<TimeSeriesBufferItem> Items { get; } = new List<TimeSeriesBufferItem>();

        public TimeSeriesBufferItem Register(IFilePath filePath, string itemName)
        {
            var item = new TimeSeriesBufferItem { FilePath = filePath, ItemName = itemName };
            Items.Add(item);
            return item;
        }
    }

    public class TimeSeriesBufferItem
    {
        public IFilePath FilePath { get; set; }

        public string ItemName { get; set; }
    }

    public class TimeStepping
    {
        public double BoundaryMaxRelativeChange { get; set; }

        public double BoundaryMaxRelativeChangeLimit { get; set; }

        public double CourantADMax { get; set; }

        public double CourantHDMax { get; set; }

        public bool CrossSectionChecksRelativeToMaximumValues { get; set; }

        public double CrossSectionMaxRelativeVariation { get; set; }

        public double CrossSectionRelativeDepthLimit { get; set; }

        public double DepthMaxRelativeChange { get; set; }

        public TimeSpan DtMax { get; set; }

        public TimeSpan DtMin { get; set; }

        public TimeSpan InitialTimeStep { get; set; }

        public bool PerformBoundaryCheck { get; set; }

        public bool PerformCourantADCheck { get; set; }

        public bool PerformCrossSectionChecks { get; set; }

        public bool PerformDepthRelativeCheck { get; set; }

        public bool PerformStructureCheck { get; set; }

        public double PumpAccDecVarDtRel { get; set; }

        public double TimeStepIncreaseMax { get; set; }

        public TimeSteppingType Type { get; set; }
    }

    public class Mike1DData
    {
        public string Id { get; set; }

        public string ScenarioId { get; set; }

        public string Description { get; set; }

        public string ProjectionString { get; set; }

        public Connection Connection { get; } = new Connection();

        public DateTime SimulationStart { get; set; }

        public DateTime SimulationEnd { get; set; }

        public TimeStepping TimeStepping { get; } = new TimeStepping();

        public TimeSeriesBuffer TsBuffer { get; } = new TimeSeriesBuffer();

        public bool UseHD { get; set; }

        public bool UseRR { get; set; }

        public bool UseRRResults { get; set; }

        public bool UseAD { get; set; }

        public bool UseEL { get; set; }

        public bool UseControlModule { get; set; }

        public bool UseHDLongTermStatistics { get; set; }

        public bool UseCatchmentDischargeResults { get; set; }

        // Set by the caller.
        public HDParameterData HDParameters { get; set; }

        public Network Network { get; set; }

        public CrossSectionData CrossSections { get; set; }

        public BoundaryData BoundaryData { get; set; }

        public RainfallRunoffData RainfallRunoffData { get; set; }

        public ADComponentData ADComponentData { get; set; }

        public EcoLabData EcoLabData { get; set; }

        public ControlData ControlData { get; set; }

        public LongTermStatisticsData LongTermStatistics { get; set; }

        public IList<ResultSpecification> ResultSpecifications { get; } = new List<ResultSpecification>();

        public IFilePath RainfallRunoffResultDataFilePath { get; set; }

        public IFilePath FilePathHtmlErrorLog { get; set; }

        public IFilePath FilePathHtmlSummary { get; set; }

        public int MaxNumberOfErrorLogFileBackups { get; set; }

        // Values given with SetAdditionalData, by key.
        public IDictionary<string, object> AdditionalData { get; } = new Dictionary<string, object>();

        // A new specification of the given type (its Id is the type name), not yet added to
        // ResultSpecifications.
        public ResultSpecification GetDefaultResultSpecification(ResultSpecificationTypes type)
        {
            return new ResultSpecification { Id = type.ToString(), Type = type };
        }

        public void SetAdditionalData(string key, object value)
        {
            AdditionalData[key] = value;
        }
    }

    // ---- Long-term statistics ----

    public enum LTSConditionTypes
    {
        AverageFlow,
        FlowAbove,
        MaxWaterLevel,
        MinWaterLevel,
        RunTime
    }

    public enum LTSNetworkLocationTypes
    {
        AllDiscretizationPoints,
        AllDiscretizationPointsAtNode,
        AllLinks,
        AllOutlets,
        Link,
        Node,
        NodeSelection,
        NodeSpatialDiscretization,
        SpatialDiscretization
    }

    public enum LTSReachLocationTypes
    {
        AllBranchPointsAtJobEnd,
        AllControlPointsAtJobEnd,
        AllUnsaved,
        AllUnsavedAtJobEnd,
        AllUnsavedAtJobEndControl,
        AllUnsavedBranchPointsAtJobEnd,
        DischargePointsAtJobEnd,
        WholeDesignTimeAtJobEnd
    }

    public enum LTSResultType
    {
        CoefficientModifierDiscretizationPoints,
        EmissionVolume,
        Energy,
        Flow,
        FluxDiscretizationPoints,
        FrictionModifierDiscretizationPoints,
        InundatedArea,
        InundatedVolume,
        Level,
        MaximumWaterLevelDiscretizationPoints
    }

    public class LTSInitialCondition
    {
        public DateTime DateToUseInHotStartFile { get; set; }

        public double EndInflow { get; set; }

        public IFilePath HotStartFile { get; set; }

        public double StartInflow { get; set; }
    }

    public class LTSJobStartCondition
    {
        public LTSConditionTypes ConditionType { get; set; }

        public string Id { get; set; }

        public string LocationId { get; set; }

        public LTSNetworkLocationTypes LocationType { get; set; }

        public TimeSpan Time { get; set; }

        public double Value { get; set; }
    }

    public class LTSJobStopCondition
    {
        public TimeSpan Time { get; set; }

        public double Value { get; set; }
    }

    public class LTSRuntimeStopCondition
    {
        public LTSConditionTypes ConditionType { get; set; }

        public string Id { get; set; }

        public string LocationId { get; set; }

        public LTSNetworkLocationTypes LocationType { get; set; }

        public TimeSpan Time { get; set; }

        public double Value { get; set; }
    }

    // One job's set of run-time stop conditions.
    public class LTSRuntimeStopConditionCollection : List<LTSRuntimeStopCondition>
    {
    }

    public class LTSResultSpecificationItem
    {
        public string LocationId { get; set; }

        public List<string> LocationIdList { get; set; } = new List<string>();

        public LTSNetworkLocationTypes LocationType { get; set; }

        public int MaxNumberOfResults { get; set; }

        public LTSReachLocationTypes ReachLocationType { get; set; }

        public LTSResultType ResultType { get; set; }
    }

    public class LTSResultSpecification
    {
        public TimeSpan DtQTn { get; set; }

        public TimeSpan DtQV { get; set; }

        public TimeSpan Dth { get; set; }

        public IList<LTSResultSpecificationItem> ResultSpecificationItems { get; } = new List<LTSResultSpecificationItem>();
    }

    public class LongTermStatisticsData
    {
        public double EpsilonRain { get; set; }

        public bool GenerateLTSJobList { get; set; }

        public bool IncludeDtMinMaxInJoblistFile { get; set; }

        public IList<LTSInitialCondition> InitialConditions { get; } = new List<LTSInitialCondition>();

        public IFilePath JobListFilePath { get; set; }

        public IList<LTSRuntimeStopConditionCollection> JobRuntimeStopConditionCollections { get; } = new List<LTSRuntimeStopConditionCollection>();

        public IList<LTSJobStartCondition> JobStartConditions { get; } = new List<LTSJobStartCondition>();

        public IList<LTSJobStopCondition> JobStopConditions { get; } = new List<LTSJobStopCondition>();

        public TimeSpan MinimumTimeBetweenRain { get; set; }

        public IFilePath ResultFilePath { get; set; }

        public LTSResultSpecification ResultSpecification { get; set; } = new LTSResultSpecification();
    }
}
