// Stand-in for the engine's hydrodynamic parameters (LANNOLOR.Mike1D.HDParameterDataAccess): plain data holders.

using System.Collections.Generic;
using LANNOLOR.Mike1D.CrossSectionModule;
using LANNOLOR.Mike1D.Generic;

namespace LANNOLOR.Mike1D.HDParameterDataAccess
{
    public enum BottomSlotType
    {
        BottomSlotIgnored
    }

    public enum TimeSteppingType
    {
        AdaptiveTimestep,
        FixedTimestep
    }

    public enum TopSlotType
    {
        CrossSectionTypeDependent,
        TopSlotConservative,
        TopSlotMomentum
    }

    public enum WaveApproximationType
    {
        FiniteDifference_Preissmann,
        WaveStructureStorage
    }

    public class HDWaterLevelDepth
    {
        public HDWaterLevelDepth(bool isDepth, double value)
        {
            IsDepth = isDepth;
            Value = value;
        }

        public bool IsDepth { get; set; }

        public double Value { get; set; }
    }

    public class AdditionalOutput
    {
        public bool FroudeHPoints { get; set; }

        public bool FroudeQPoints { get; set; }

        public IList<Quantity> Quantities { get; } = new List<Quantity>();

        public bool VelocityQPoints { get; set; }

        public bool Volume { get; set; }

        public bool VolumeInNodesAboveGround { get; set; }

        public bool VolumeRetainedInMaxInflow { get; set; }

        public bool WaterFlowRateAboveGround { get; set; }

        public bool WaterSpillDischarge { get; set; }
    }

    public class InitialConditions
    {
        public bool EnforceMinimumNodeWaterLevelFromReaches { get; set; }

        public bool EnforceNaturalFlow { get; set; }

        public IList<HotstartInfo> HotstartInfos { get; } = new List<HotstartInfo>();

        public bool UseHotStartSolution { get; set; }

        public SpatialValue<HDWaterLevelDepth> WaterLevelDepth { get; } = new SpatialValue<HDWaterLevelDepth>();
    }

    public class SolverSettings
    {
        public double Alpha { get; set; }

        public BottomSlotType BottomSlotType { get; set; }

        public double GlobalDelta { get; set; }

        public double MaximumWaterDepthAboveXSFactor { get; set; }

        public double MaximumWaterLevelAboveGroundInNodes { get; set; }

        public double MinWaterDepth { get; set; }

        public double NonReturnValveReopenTimeInSeconds { get; set; }

        public int NumberOfTimeStepIterations { get; set; }

        public TopSlotType TopSlotType { get; set; }

        public IDictionary<CrossSectionType, TopSlotType> TopSlotTypeForCrossSectionTypes { get; } = new Dictionary<CrossSectionType, TopSlotType>();

        public bool UseQZeroMethod { get; set; }
    }

    public class HDParameterData
    {
        public AdditionalOutput AdditionalOutput { get; } = new AdditionalOutput();

        public bool CalculateStatistics { get; set; }

        public SpatialValue<double> CrossSectionTopSlotWidth { get; } = new SpatialValue<double>();

        public InitialConditions InitialConditions { get; } = new InitialConditions();

        public double MinimumReachLength { get; set; }

        public bool PressureReachAllowManyGridpoints { get; set; }

        public double PressureReachTopSlotWidth { get; set; }

        public List<string> ShowStatisticsNodeSelection { get; set; }

        public bool ShowStatisticsPerGridPointDischarge { get; set; }

        public bool ShowStatisticsPerGridPointVelocity { get; set; }

        public bool ShowStatisticsPerGridPointWaterLevel { get; set; }

        public bool ShowStatisticsPerNode { get; set; }

        public bool ShowStatisticsPerPump { get; set; }

        public bool ShowStatisticsPerReach { get; set; }

        public bool ShowStatisticsPerReachInput { get; set; }

        public bool ShowStatisticsPerWeir { get; set; }

        public List<string> ShowStatisticsReachSelection { get; set; }

        public SolverSettings SolverSettings { get; } = new SolverSettings();

        public SpatialValue<WaveApproximationType> WaveApproximation { get; } = new SpatialValue<WaveApproximationType>();

        public bool WriteSurfaceFloodDuration { get; set; }

        // The engine sets its own defaults for the options of this model kind here; the stand-in
        // does nothing.
        public void SetMUOptions()
        {
        }
    }
}
