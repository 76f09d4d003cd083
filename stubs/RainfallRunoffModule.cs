// Stand-in for the engine's rainfall-runoff setup model (LANNOLOR.Mike1D.RainfallRunoffModule): plain
// catchment holders, plus the catchment collection's lookup by name.

using System;
using System.Collections;
using System.Collections.Generic;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Mike1D.Generic.Spatial.Geometry;
using LANNOLOR.Mike1D.RainfallRunoffModule.LID;

namespace LANNOLOR.Mike1D.RainfallRunoffModule
{
    public interface ICatchment
    {
        string Name { get; }

        // A short name of the catchment kind.
        string Type();
    }

    public interface ICatchmentData : ICatchment
    {
        new string Name { get; set; }

        double AdditionalFlow { get; set; }

        double Area { get; set; }

        CoordinateList CatchmentGeometry { get; set; }

        Coordinate CenterPoint { get; set; }

        DateTime EndTime { get; set; }

        double Persons { get; set; }

        DateTime StartTime { get; set; }

        List<IStormwaterLID> StormWaterLIDs { get; set; }

        TimeSpan TimeStep { get; set; }
    }

    public interface ICatchmentKinematicWaveData : ICatchmentData
    {
    }

    public interface ICatchmentLinearReservoirData : ICatchmentData
    {
    }

    public interface ICatchmentUHMData : ICatchmentData
    {
    }

    public interface ICatchmentNamData : ICatchmentData
    {
        double CapilarFluxParameter { get; set; }

        double ConstDegreeDayCoef { get; set; }

        double ConstGwDepthForZeroBaseFlow { get; set; }

        double GwCAreaRatio { get; set; }

        bool IncludeSnow { get; set; }

        CatchmentNamInitial Initial { get; set; }

        double MinGwDepthForTranferToUpperStorage { get; set; }

        int NumberOfSnowZones { get; set; }

        double OverLandflowRunoffCoeff { get; set; }

        double RootZoneStorageMax { get; set; }

        double SpecificYield { get; set; }

        double SurfaceStorageMax { get; set; }

        double ThresholdGroundWaterRecharge { get; set; }

        double ThresholdInterFlow { get; set; }

        double ThresholdOverlandFlow { get; set; }

        double TimeConstantBaseFlow { get; set; }

        double TimeConstantFirstReservoir { get; set; }

        double TimeConstantInterFlow { get; set; }

        double TimeConstantSecondReservoir { get; set; }

        bool UseFullEvaporationOnSnow { get; set; }

        double[] ZoneMaxWaterInSnow { get; }
    }

    public interface ICatchmentTimeAreaData : ICatchmentData
    {
        double ConcentrationTime { get; set; }

        double ImperviousArea { get; set; }

        double InitialLossMax { get; set; }

        double InitialLossRecoveryRate { get; set; }

        CatchmentTimeArea.MethodType Method { get; set; }

        double ReductionFactor { get; set; }

        double TimeAreaCoefficient { get; set; }

        XYTable TimeAreaCurve { get; set; }

        CatchmentTimeArea.TimeAreaCurveTypes TimeAreaCurveType { get; set; }
    }

    // Shared holder for the members every runoff catchment has.
    public abstract class CatchmentBase : ICatchmentData
    {
        protected CatchmentBase(string name)
        {
            Name = name;
        }

        public string Name { get; set; }

        public double AdditionalFlow { get; set; }

        public double Area { get; set; }

        public CoordinateList CatchmentGeometry { get; set; }

        public Coordinate CenterPoint { get; set; }

        public DateTime EndTime { get; set; }

        public double Persons { get; set; }

        public DateTime StartTime { get; set; }

        public List<IStormwaterLID> StormWaterLIDs { get; set; } = new List<IStormwaterLID>();

        public TimeSpan TimeStep { get; set; }

        public abstract string Type();
    }

    public class CatchmentCombined : CatchmentBase
    {
        public CatchmentCombined(string name)
            : base(name)
        {
        }

        public bool ScaleByArea { get; set; }

        // The combined catchments by name, with their weights, in the order added.
        public List<KeyValuePair<string, double>> CombinedCatchments { get; } = new List<KeyValuePair<string, double>>();

        public void AddNewCatchment(string catchmentName, double weight)
        {
            CombinedCatchments.Add(new KeyValuePair<string, double>(catchmentName, weight));
        }

        public override string Type()
        {
            return "Combined";
        }
    }

    // Not an ICatchmentData: it only carries what the discharge twin copies.
    public class CatchmentDischarge : ICatchment
    {
        public CatchmentDischarge(string name)
        {
            Name = name;
        }

        public string Name { get; set; }

        public double Area { get; set; }

        public Coordinate CenterPoint { get; set; }

        public double Persons { get; set; }

        public TimeSpan TimeStep { get; set; }

        public string Type()
        {
            return "Discharge";
        }
    }

    public class KinematicWaveSurface
    {
        public double AreaFraction { get; set; }

        public double HortonDryExponent { get; set; }

        public double HortonEndInfiltrationRate { get; set; }

        public double HortonStartInfiltrationRate { get; set; }

        public double HortonWetExponent { get; set; }

        public double ManningM { get; set; }

        public double StorageCapacity { get; set; }

        public double WettingCapacity { get; set; }
    }

    public class CatchmentKinematicWave : CatchmentBase, ICatchmentKinematicWaveData
    {
        public enum SurfaceType
        {
            ImperviousFlat,
            ImperviousSteep,
            PerviousLarge,
            PerviousMedium,
            PerviousSmall,
        }

        private readonly Dictionary<SurfaceType, KinematicWaveSurface> _surfaces = new Dictionary<SurfaceType, KinematicWaveSurface>();

        public CatchmentKinematicWave(string name)
            : base(name)
        {
            foreach (SurfaceType type in Enum.GetValues(typeof(SurfaceType)))
            {
                _surfaces.Add(type, new KinematicWaveSurface());
            }
        }

        // The same surface object for a type every time.
        public KinematicWaveSurface this[SurfaceType type]
        {
            get { return _surfaces[type]; }
        }

        public bool ApplyEvaporationOnRain { get; set; }

        public bool ApplyInitialLossRecoveryOnlyWhenDry { get; set; }

        public bool EvaporationFromTimeSeries { get; set; }

        public double GlobalDryDepthLimit { get; set; }

        public bool InfiltrationAfterRain { get; set; }

        public double InitialLossRecoveryRate { get; set; }

        public bool IntegratedHorton { get; set; }

        public double Length { get; set; }

        public double LowFlow { get; set; }

        public double Slope { get; set; }

        public double TimeStepDryPeriod { get; set; }

        public override string Type()
        {
            return "KinematicWave";
        }
    }

    public class CatchmentLinearReservoir : CatchmentBase, ICatchmentLinearReservoirData
    {
        public enum ModelType
        {
            ModelC,
            ModelC2,
        }

        public CatchmentLinearReservoir(string name)
            : base(name)
        {
        }

        public double EffectiveAreaFraction { get; set; }

        public double GlobalDryDepthLimit { get; set; }

        public double ImperviousArea { get; set; }

        public bool Infiltration { get; set; }

        public double InitialLossMax { get; set; }

        public double InitialLossRecoveryRate { get; set; }

        public double LagTime { get; set; }

        public double Length { get; set; }

        public ModelType Model { get; set; }

        public double ReductionFactor { get; set; }

        public double Slope { get; set; }

        public double TimeConstant { get; set; }

        // The values given to SetHortonInfiltration.
        public double HortonMinCapacity { get; private set; }

        public double HortonMaxCapacity { get; private set; }

        public double HortonWetCondition { get; private set; }

        public double HortonDryCondition { get; private set; }

        public void SetHortonInfiltration(double minCapacity, double maxCapacity, double wetCond, double dryCond)
        {
            HortonMinCapacity = minCapacity;
            HortonMaxCapacity = maxCapacity;
            HortonWetCondition = wetCond;
            HortonDryCondition = dryCond;
        }

        public override string Type()
        {
            return "LinearReservoir";
        }
    }

    public class CatchmentNam : CatchmentBase, ICatchmentNamData
    {
        private int _numberOfSnowZones = 1;

        public CatchmentNam(string name)
            : base(name)
        {
        }

        public double CapilarFluxParameter { get; set; }

        public double ConstDegreeDayCoef { get; set; }

        public double ConstGwDepthForZeroBaseFlow { get; set; }

        public double GwCAreaRatio { get; set; }

        public bool IncludeSnow { get; set; }

        public CatchmentNamInitial Initial { get; set; }

        public double MinGwDepthForTranferToUpperStorage { get; set; }

        // Setting the number of snow zones resizes ZoneMaxWaterInSnow (kept values stay).
        public int NumberOfSnowZones
        {
            get { return _numberOfSnowZones; }
            set
            {
                _numberOfSnowZones = value;
                double[] zones = ZoneMaxWaterInSnow;
                Array.Resize(ref zones, value);
                ZoneMaxWaterInSnow = zones;
            }
        }

        public double OverLandflowRunoffCoeff { get; set; }

        public double RootZoneStorageMax { get; set; }

        public double SpecificYield { get; set; }

        public double SurfaceStorageMax { get; set; }

        public double ThresholdGroundWaterRecharge { get; set; }

        public double ThresholdInterFlow { get; set; }

        public double ThresholdOverlandFlow { get; set; }

        public double TimeConstantBaseFlow { get; set; }

        public double TimeConstantFirstReservoir { get; set; }

        public double TimeConstantInterFlow { get; set; }

        public double TimeConstantSecondReservoir { get; set; }

        public bool UseFullEvaporationOnSnow { get; set; }

        // One value per snow zone.
        public double[] ZoneMaxWaterInSnow { get; private set; } = new double[1];

        public override string Type()
        {
            return "NAM";
        }
    }

    public class CatchmentNamInitial
    {
        public CatchmentNamInitial(CatchmentNam catchment, int numberOfSnowZones)
        {
            Catchment = catchment;
            NumberOfSnowZones = numberOfSnowZones;
        }

        public CatchmentNam Catchment { get; }

        public int NumberOfSnowZones { get; }

        public double GroundWaterDepth { get; set; }

        public double InterFlow { get; set; }

        public double InterFlowFirstReservoir { get; set; }

        public double OverlandFlow { get; set; }

        public double OverlandFlowFirstReservoir { get; set; }

        public double RelativeRootZoneStorageContent { get; set; }

        public double RelativeSurfaceStorageContent { get; set; }

        public bool UseInitialBaseFlow { get; set; }
    }

    public class CatchmentTimeArea : CatchmentBase, ICatchmentTimeAreaData
    {
        public enum MethodType
        {
            InflectionLag,
            LagRouting,
        }

        public enum TimeAreaCurveTypes
        {
            Time,
        }

        public CatchmentTimeArea(string name)
            : base(name)
        {
        }

        public double ConcentrationTime { get; set; }

        public double ImperviousArea { get; set; }

        public double InitialLossMax { get; set; }

        public double InitialLossRecoveryRate { get; set; }

        public MethodType Method { get; set; }

        public double ReductionFactor { get; set; }

        public double TimeAreaCoefficient { get; set; }

        public XYTable TimeAreaCurve { get; set; } = new XYTable();

        public TimeAreaCurveTypes TimeAreaCurveType { get; set; }

        public override string Type()
        {
            return "TimeArea";
        }
    }

    public class CatchmentUHM : CatchmentBase, ICatchmentUHMData
    {
        public enum HydrographTypes
        {
            Eia,
            ModifiedScs,
            Scs,
            TriangularHydrograph,
        }

        public enum LagTimeTypes
        {
            Alameda,
            Lag,
            SCSLagTimeMethod,
            Suh,
        }

        public enum LossModels
        {
            AmcClassOrCnMethod,
            InitialAbsAndCnMethod,
            InitialAndConst,
            RunoffCoefficient,
        }

        public CatchmentUHM(string name)
            : base(name)
        {
        }

        public double AlamedaStreamSlope { get; set; }

        public double AlamedaWatershedFactor { get; set; }

        public double AreaReductionFactor { get; set; }

        public double ConstantLoss { get; set; }

        public int CurveNumber { get; set; }

        public HydrographTypes HydrographType { get; set; }

        public int InitialAMC { get; set; }

        public double InitialAbstractionDepth { get; set; }

        public double InitialLoss { get; set; }

        public double LagTime { get; set; }

        public double LagTimeCurveNumber { get; set; }

        public LagTimeTypes LagTimeType { get; set; }

        public double Length { get; set; }

        public double LengthToCentroid { get; set; }

        public LossModels LossModel { get; set; }

        public double PeakingCoefficient { get; set; }

        public double RunoffCoefficient { get; set; }

        public double Slope { get; set; }

        public double WatershedCoefficient { get; set; }

        public override string Type()
        {
            return "UHM";
        }
    }

    // Catchments in insertion order; Find looks a catchment up by its current Name.
    public class Catchments : IEnumerable<ICatchment>
    {
        private readonly List<ICatchment> _catchments = new List<ICatchment>();

        public void Add(ICatchment catchment)
        {
            _catchments.Add(catchment);
        }

        // The first catchment with this name, or null.
        public ICatchment Find(string catchmentId)
        {
            return _catchments.Find(c => c.Name == catchmentId);
        }

        public IEnumerator<ICatchment> GetEnumerator()
        {
            return _catchments.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class RainfallRunoffParameters
    {
        public IList<HotstartInfo> HotstartInfos { get; set; } = new List<HotstartInfo>();

        public bool UseHotstart { get; set; }
    }

    public class RainfallRunoffData
    {
        public Catchments Catchments { get; set; } = new Catchments();

        public Connection Connection { get; set; } = new Connection();

        public RainfallRunoffParameters Parameters { get; set; } = new RainfallRunoffParameters();
    }
}
