// Stand-in for the model database's row classes (LANNOLOR.Amelia.DataModule.Services.DataSource.DataTypes):
// plain data holders, one class per table, one property per column (see BaseDataSource for the mapping).
using System;

namespace LANNOLOR.Amelia.DataModule.Services.DataSource.DataTypes
{
    public class m_Configuration
    {
        public string MUID { get; set; }
        public double? ValueDouble { get; set; }
        public int? ValueInt { get; set; }
        public string ValueText { get; set; }
    }

    public class m_Selection
    {
        public string ItemMUID { get; set; }
        public string SelectionID { get; set; }
        public string TableName { get; set; }
    }

    public class ms_CRS
    {
        public int? AllowRecalculation { get; set; }
        public string Description { get; set; }
        public string MUID { get; set; }
        public int? TypeNo { get; set; }
    }

    public class ms_CRSD
    {
        public string CrsId { get; set; }
        public double? HX { get; set; }
        public int? Sqn { get; set; }
        public double? WZ { get; set; }
    }

    public class ms_Material
    {
        public double? EQRough { get; set; }
        public double? HWCoef { get; set; }
        public string MUID { get; set; }
        public double? Manning { get; set; }
    }

    public class ms_ProcessedCRSD
    {
        public double? AdditionalSurfaceArea { get; set; }
        public string CrsId { get; set; }
        public double? FlowArea { get; set; }
        public double? Level { get; set; }
        public double? Radii { get; set; }
        public double? ResistanceFactor { get; set; }
        public int? Sqn { get; set; }
        public double? StorageWidth { get; set; }
    }

    public class ms_Tab
    {
        public string MUID { get; set; }
        public int? TypeNo { get; set; }
    }

    public class ms_TabD
    {
        public DateTime? DateTime { get; set; }
        public int? Sqn { get; set; }
        public string TabID { get; set; }
        public double? Value1 { get; set; }
        public double? Value2 { get; set; }
        public double? Value3 { get; set; }
    }

    public class ms_TopoD
    {
        public double? BottomLevel { get; set; }
        public double? Chainage { get; set; }
        public string CrsID { get; set; }
        public double? ManningBottom { get; set; }
        public double? ManningExp { get; set; }
        public double? ManningTop { get; set; }
        public string TopoId { get; set; }
        public int? VarManNo { get; set; }
    }

    public class msm_ADComponent
    {
        public double? DecayConst { get; set; }
        public string MUID { get; set; }
        public int? TypeNo { get; set; }
    }

    public class msm_ADComponentIni
    {
        public string ComponentID { get; set; }
        public int? ConnectionTypeNo { get; set; }
        public double? InitCondLocalValue { get; set; }
        public string MUID { get; set; }
        public string NodeID { get; set; }
        public string NodeListFile { get; set; }
    }

    public class msm_ADDispersion
    {
        public double? DispFactor { get; set; }
        public double? Exponent { get; set; }
        public double? MaxDispCoef { get; set; }
        public double? MinDispCoef { get; set; }
    }

    public class msm_ADDispersionLocal
    {
        public int? ConnectionTypeNo { get; set; }
        public double? DispFactor { get; set; }
        public double? Exponent { get; set; }
        public string LinkID { get; set; }
        public string LinkListFile { get; set; }
        public double? MaxDispCoef { get; set; }
        public double? MinDispCoef { get; set; }
    }

    public class msm_BBoundary
    {
        public int? ApplyBoundaryNo { get; set; }
        public string CatchID { get; set; }
        public int? ConnectionTypeNo { get; set; }
        public string ListID { get; set; }
        public string MUID { get; set; }
        public string NodeID { get; set; }
        public int? TypeNo { get; set; }
    }

    public class msm_BItem
    {
        public string BoundaryID { get; set; }
        public string ComponentID { get; set; }
        public double? ConstantValue { get; set; }
        public string MUID { get; set; }
        public string TimeseriesName { get; set; }
        public string TSConnection { get; set; }
        public int? TypeNo { get; set; }
        public int? VariationNo { get; set; }
    }

    public class msm_CatchCon
    {
        public string CatchID { get; set; }
        public string MUID { get; set; }
        public string NodeID { get; set; }
        public double? RRFraction { get; set; }
        public int? TypeNo { get; set; }
    }

    public class msm_Catchment
    {
        public double? AddFlow { get; set; }
        public int? AddFlowNo { get; set; }
        public double? Area { get; set; }
        public byte[] GeometryWKB { get; set; }
        public int? HydrologicalModelNo { get; set; }
        public string MUID { get; set; }
        public int? ModelACoeffNo { get; set; }
        public double? ModelAConcTime { get; set; }
        public double? ModelAILoss { get; set; }
        public double? ModelAImpArea { get; set; }
        public int? ModelALocalNo { get; set; }
        public string ModelAParAID { get; set; }
        public double? ModelARFactor { get; set; }
        public double? ModelATACoeff { get; set; }
        public string ModelATACurveID { get; set; }
        public double? ModelBAIFlat { get; set; }
        public double? ModelBAISteep { get; set; }
        public double? ModelBAPLarge { get; set; }
        public double? ModelBAPMedium { get; set; }
        public double? ModelBAPSmall { get; set; }
        public double? ModelBLength { get; set; }
        public int? ModelBLocalNo { get; set; }
        public double? ModelBMIFlat { get; set; }
        public double? ModelBMISteep { get; set; }
        public double? ModelBMPLarge { get; set; }
        public double? ModelBMPMedium { get; set; }
        public double? ModelBMPSmall { get; set; }
        public string ModelBParBID { get; set; }
        public double? ModelBSlope { get; set; }
        public double? ModelC1EffectiveArea { get; set; }
        public double? ModelC1ILoss { get; set; }
        public int? ModelC1LocalNo { get; set; }
        public string ModelC1ParCID { get; set; }
        public double? ModelC1TimeConst { get; set; }
        public double? ModelC2ILoss { get; set; }
        public double? ModelC2ImperviousArea { get; set; }
        public double? ModelC2LagTime { get; set; }
        public int? ModelC2LocalNo { get; set; }
        public string ModelC2ParCID { get; set; }
        public double? ModelC2RedFactor { get; set; }
        public double? ModelCLength { get; set; }
        public double? ModelCSlope { get; set; }
        public int? ModelUHMAMC { get; set; }
        public double? ModelUHMAreaFactor { get; set; }
        public double? ModelUHMBasFactor { get; set; }
        public double? ModelUHMConstLoss { get; set; }
        public double? ModelUHMCp { get; set; }
        public double? ModelUHMCurveNum { get; set; }
        public double? ModelUHMHydraulicLength { get; set; }
        public double? ModelUHMInitAbstractDepth { get; set; }
        public double? ModelUHMInitLoss { get; set; }
        public double? ModelUHMLagCurveNum { get; set; }
        public double? ModelUHMLagTime { get; set; }
        public int? ModelUHMLagTimeMethodNo { get; set; }
        public int? ModelUHMLossModelNo { get; set; }
        public int? ModelUHMMethodNo { get; set; }
        public double? ModelUHMRunoffCoeff { get; set; }
        public double? ModelUHMSlope { get; set; }
        public double? ModelUHMStreamSlope { get; set; }
        public double? ModelUHMSuhCt { get; set; }
        public double? ModelUHMSuhL { get; set; }
        public double? ModelUHMSuhLc { get; set; }
        public double? ModelUHMSuhSlope { get; set; }
        public string ParRdiiID { get; set; }
        public double? Persons { get; set; }
        public double? RdiiArea { get; set; }
        public int? RdiiNo { get; set; }
    }

    public class msm_CurbInlet
    {
        public double? Blockage { get; set; }
        public int? BlockageNo { get; set; }
        public string CaptureID { get; set; }
        public string DQrelationID { get; set; }
        public double? Freeboard { get; set; }
        public double? InvertLevel { get; set; }
        public string MUID { get; set; }
        public int? NoOfCurbInlets { get; set; }
        public double? OriHeight { get; set; }
        public double? OriWidth { get; set; }
        public double? Slope { get; set; }
        public int? SlopeNo { get; set; }
        public int? TypeNo { get; set; }
        public string _FromNodeID { get; set; }
        public string _ToNodeID { get; set; }
    }

    public class msm_ECOLABCoeff
    {
        public string CoeffID { get; set; }
        public string ECOLABTemplateID { get; set; }
        public int? ID { get; set; }
        public string MUID { get; set; }
        public double? Value { get; set; }
    }

    public class msm_ECOLABComponent
    {
        public string ADComponentID { get; set; }
        public double? ConversionFactor { get; set; }
        public string ECOLABTemplateID { get; set; }
        public int? ID { get; set; }
        public string MUID { get; set; }
    }

    public class msm_ECOLABForcing
    {
        public string ECOLABTemplateID { get; set; }
        public string ForcingID { get; set; }
        public int? ID { get; set; }
        public string MUID { get; set; }
        public string TSFileName { get; set; }
        public int? TSItemNo { get; set; }
        public int? TSTypeNo { get; set; }
        public double? Value { get; set; }
    }

    public class msm_ECOLABTemplate
    {
        public int? ApplyNo { get; set; }
        public int? ConnectionTypeNo { get; set; }
        public string LinkID { get; set; }
        public string ListID { get; set; }
        public string MUID { get; set; }
        public string NodeID { get; set; }
        public string TemplateFilename { get; set; }
        public int? TypeNo { get; set; }
    }

    public class msm_HDProject
    {
        public int? ADComputationNo { get; set; }
        public string ADHotStartFileName { get; set; }
        public int? ADHotStartNo { get; set; }
        public int? ActiveProject { get; set; }
        public string CRFFileName { get; set; }
        public int? CRFFileNo { get; set; }
        public DateTime? ComputationBegin { get; set; }
        public DateTime? ComputationEnd { get; set; }
        public string Description { get; set; }
        public double? DtFixedSec { get; set; }
        public double? DtIncreaseFactor { get; set; }
        public double? DtMaxSec { get; set; }
        public double? DtMinSec { get; set; }
        public double? DtSaveHour { get; set; }
        public double? DtSaveMin { get; set; }
        public double? DtSaveSec { get; set; }
        public int? ELComputationNo { get; set; }
        public int? ELIntegrationNo { get; set; }
        public int? GenerateJobListNo { get; set; }
        public string HDFolderPath { get; set; }
        public DateTime? HDHotStartDateTime { get; set; }
        public string HDHotStartFileName { get; set; }
        public int? HDHotStartNo { get; set; }
        public string HDName { get; set; }
        public int? HDOutputNo { get; set; }
        public int? LTSNo { get; set; }
        public string MJLFileName { get; set; }
        public string MUID { get; set; }
        public int? RTCComputationNo { get; set; }
        public string ScenarioID { get; set; }
        public string SummaryID { get; set; }
        public int? TimeStepType { get; set; }
        public int? UserOutputNo { get; set; }
        public string UserOutputSelectionID { get; set; }
    }

    public class msm_HParA
    {
        public double? ConcTime { get; set; }
        public double? InitLoss { get; set; }
        public double? RedFactor { get; set; }
        public double? TACoeff { get; set; }
        public string TACurveID { get; set; }
        public int? TAMethodNo { get; set; }
    }

    public class msm_HParB
    {
        public double? InfExpDryLarge { get; set; }
        public double? InfExpDryMedium { get; set; }
        public double? InfExpDrySmall { get; set; }
        public double? InfExpWetLarge { get; set; }
        public double? InfExpWetMedium { get; set; }
        public double? InfExpWetSmall { get; set; }
        public double? InfMaxLarge { get; set; }
        public double? InfMaxMedium { get; set; }
        public double? InfMaxSmall { get; set; }
        public double? InfMinLarge { get; set; }
        public double? InfMinMedium { get; set; }
        public double? InfMinSmall { get; set; }
        public double? ManningFlat { get; set; }
        public double? ManningLarge { get; set; }
        public double? ManningMedium { get; set; }
        public double? ManningSmall { get; set; }
        public double? ManningSteep { get; set; }
        public double? StorageFlat { get; set; }
        public double? StorageLarge { get; set; }
        public double? StorageMedium { get; set; }
        public double? StorageSmall { get; set; }
        public double? WetFlat { get; set; }
        public double? WetLarge { get; set; }
        public double? WetMedium { get; set; }
        public double? WetSmall { get; set; }
        public double? WetSteep { get; set; }
    }

    public class msm_HParC
    {
        public double? Ctime { get; set; }
        public double? DryCond { get; set; }
        public double? Iloss { get; set; }
        public int? InfiltrNo { get; set; }
        public double? MaxCap { get; set; }
        public double? MinCap { get; set; }
        public double? Rfactor { get; set; }
        public double? WetCond { get; set; }
    }

    public class msm_HParRDII
    {
        public double? Ck { get; set; }
        public double? Ckbf { get; set; }
        public double? Ckif { get; set; }
        public double? Cqof { get; set; }
        public double? GWLbf0 { get; set; }
        public double? GWLfl1 { get; set; }
        public double? GwCarea { get; set; }
        public double? GwLmin { get; set; }
        public double? GwSy { get; set; }
        public double? InitGwl { get; set; }
        public double? InitIf { get; set; }
        public double? InitL { get; set; }
        public double? InitOf { get; set; }
        public double? InitU { get; set; }
        public double? Lmax { get; set; }
        public double? SnowmeltC { get; set; }
        public int? SnowmeltNo { get; set; }
        public double? Tg { get; set; }
        public double? Tif { get; set; }
        public double? Tof { get; set; }
        public double? Umax { get; set; }
    }

    public class msm_HtmlSummary
    {
        public string LinkSelectionName { get; set; }
        public int? LinkSelectionNo { get; set; }
        public string NodeSelectionName { get; set; }
        public int? NodeSelectionNo { get; set; }
        public int? SummaryLinkDischargeNo { get; set; }
        public int? SummaryLinkInputNo { get; set; }
        public int? SummaryLinkLevelNo { get; set; }
        public int? SummaryLinkNo { get; set; }
        public int? SummaryLinkVelocityNo { get; set; }
        public int? SummaryNodeNo { get; set; }
        public int? SummaryPumpNo { get; set; }
        public int? SummaryWeirNo { get; set; }
    }

    public class msm_LIDcontrol
    {
        public double? DMRough { get; set; }
        public double? DMThick { get; set; }
        public double? DMVPorosity { get; set; }
        public double? Delay { get; set; }
        public double? DrainCapacityArea { get; set; }
        public double? DrainCapacityFlow { get; set; }
        public int? DrainCapacityTypeNo { get; set; }
        public double? Expon { get; set; }
        public double? FC { get; set; }
        public double? Filt { get; set; }
        public double? FracImp { get; set; }
        public double? HOffset { get; set; }
        public double? Height { get; set; }
        public double? InfiltrationCapacity { get; set; }
        public double? Kcoeff { get; set; }
        public double? Ksat { get; set; }
        public int? LIDTypeNo { get; set; }
        public double? LeakageCapacity { get; set; }
        public string MUID { get; set; }
        public double? PThick { get; set; }
        public double? PVPorosity { get; set; }
        public double? PVclog { get; set; }
        public double? Perm { get; set; }
        public double? Por { get; set; }
        public double? Rough { get; set; }
        public int? SFlowCalculationNo { get; set; }
        public double? SThick { get; set; }
        public double? SVPorosity { get; set; }
        public double? SVclog { get; set; }
        public double? Slope { get; set; }
        public double? StorHt { get; set; }
        public double? Suct { get; set; }
        public double? VegFrac { get; set; }
        public double? WP { get; set; }
        public double? Xslope { get; set; }
    }

    public class msm_LIDusage
    {
        public string CatchmentID { get; set; }
        public double? CollectingArea { get; set; }
        public double? CollectingAreaPercent { get; set; }
        public int? CollectingNo { get; set; }
        public int? IncludeNo { get; set; }
        public string LidID { get; set; }
        public string MUID { get; set; }
        public int? ReplicateNumber { get; set; }
        public double? UnitArea { get; set; }
        public double? UnitAreaPercent { get; set; }
        public double? Width { get; set; }
    }

    public class msm_LTSInit
    {
        public string HotStartFilename { get; set; }
        public DateTime? InitDate { get; set; }
        public double? InitFrom { get; set; }
        public double? InitTo { get; set; }
    }

    public class msm_LTSInito
    {
        public int? InitCondNo { get; set; }
    }

    public class msm_LTSJobStart
    {
        public int? ConditionNo { get; set; }
        public string LocationID { get; set; }
        public int? LocationNo { get; set; }
        public string MUID { get; set; }
        public double? StartTime { get; set; }
        public double? StartValue { get; set; }
    }

    public class msm_LTSJobStop
    {
        public double? StopTime { get; set; }
        public double? StopValue { get; set; }
    }

    public class msm_LTSResult
    {
        public double? DtQTn { get; set; }
        public double? DtQV { get; set; }
        public double? Dth { get; set; }
        public int? EmissionsNo { get; set; }
        public int? StatFrequencyNo { get; set; }
    }

    public class msm_LTSResultLocal
    {
        public int? ElementTypeNo { get; set; }
        public int? EventLimit { get; set; }
        public int? ResultNo { get; set; }
        public int? SaveNo { get; set; }
        public string StatLocation { get; set; }
        public int? StatLocationNo { get; set; }
    }

    public class msm_LTSRunM
    {
        public string Condition1 { get; set; }
        public string Condition2 { get; set; }
        public string Condition3 { get; set; }
        public string Condition4 { get; set; }
        public string Condition5 { get; set; }
        public string MUID { get; set; }
    }

    public class msm_LTSRunS
    {
        public int? ConditionNo { get; set; }
        public string LocationID { get; set; }
        public int? LocationNo { get; set; }
        public string MUID { get; set; }
        public double? StopTime { get; set; }
        public double? StopValue { get; set; }
    }

    public class msm_Link
    {
        public const string TableName = "msm_Link";

        public string ControlNodeAID { get; set; }
        public string ControlNodeBID { get; set; }
        public string CrsID { get; set; }
        public string Description { get; set; }
        public double? Diameter { get; set; }
        public double? DwLevel { get; set; }
        public int? Enabled { get; set; }
        public int? FlowRegNo { get; set; }
        public int? FricNo { get; set; }
        public int? FricTypeNo { get; set; }
        public string FunctionID { get; set; }
        public double? Grid { get; set; }
        public int? GridNo { get; set; }
        public double? HWCoef { get; set; }
        public double? Height { get; set; }
        public double? Length { get; set; }
        public string MUID { get; set; }
        public double? ManBott { get; set; }
        public double? ManExp { get; set; }
        public double? ManTop { get; set; }
        public double? Manning { get; set; }
        public string MaterialID { get; set; }
        public double? MaxDx { get; set; }
        public int? NonReturnNo { get; set; }
        public int? PMApprNo { get; set; }
        public int? RegulationTypeNo { get; set; }
        public double? Rough { get; set; }
        public double? Slot { get; set; }
        public int? SlotNo { get; set; }
        public string TopographyID { get; set; }
        public int? TypeNo { get; set; }
        public double? UpLevel { get; set; }
        public double? Width { get; set; }
        public string _FromNodeID { get; set; }
        public string _ToNodeID { get; set; }
    }

    public class msm_LossPar
    {
        public double? Coeff { get; set; }
        public int? CoeffNo { get; set; }
        public int? EffAreaNo { get; set; }
        public string MUID { get; set; }
        public int? OutletShapeNo { get; set; }
    }

    public class msm_Node
    {
        public const string TableName = "msm_Node";

        public double? BufferPressure { get; set; }
        public int? CoverTypeNo { get; set; }
        public double? CriticalLevel { get; set; }
        public double? Diameter { get; set; }
        public int? EffAreaNo { get; set; }
        public string GeometryID { get; set; }
        public double? GroundLevel { get; set; }
        public double? InfConstValue { get; set; }
        public int? InfiltrationNo { get; set; }
        public double? InitialWL { get; set; }
        public int? InletControlNo { get; set; }
        public double? InvertLevel { get; set; }
        public double? KfsBottom { get; set; }
        public double? KfsSide { get; set; }
        public double? LossCoeffKm { get; set; }
        public string LossParID { get; set; }
        public int? LossParNo { get; set; }
        public int? LossTypeNo { get; set; }
        public string MUID { get; set; }
        public double? MaxInlet { get; set; }
        public double? PMLevel { get; set; }
        public int? PMTypeNo { get; set; }
        public double? SpillCoef { get; set; }
        public int? TypeNo { get; set; }
    }

    public class msm_OnGradeD
    {
        public string CaptureID { get; set; }
        public string QQRelationID { get; set; }
        public double? Slope { get; set; }
    }

    public class msm_Orifice
    {
        public int? ControlTypeNo { get; set; }
        public string CrsID { get; set; }
        public double? Diameter { get; set; }
        public double? DischargeCoeff { get; set; }
        public int? FlapNo { get; set; }
        public double? Height { get; set; }
        public double? InvertLevel { get; set; }
        public string MUID { get; set; }
        public double? MaxGateLevel { get; set; }
        public double? MaxGateLevelDecreaseSpeed { get; set; }
        public double? MaxGateLevelIncreaseSpeed { get; set; }
        public double? MinGateLevel { get; set; }
        public int? TypeNo { get; set; }
        public double? Width { get; set; }
        public string _FromNodeID { get; set; }
        public string _ToNodeID { get; set; }
    }

    public class msm_Pump
    {
        public double? AccTime { get; set; }
        public int? CapTypeNo { get; set; }
        public int? ControlTypeNo { get; set; }
        public double? DecTime { get; set; }
        public double? DutyPoint { get; set; }
        public string MUID { get; set; }
        public double? MaxStartLevel { get; set; }
        public double? MinStopLevel { get; set; }
        public double? MinTimeOff { get; set; }
        public double? MinTimeOn { get; set; }
        public double? OffSet1 { get; set; }
        public double? OffSet2 { get; set; }
        public string QMaxSetID { get; set; }
        public string QMinSetID { get; set; }
        public int? RegNo { get; set; }
        public int? SpeedNo { get; set; }
        public double? StartLevel { get; set; }
        public double? StopLevel { get; set; }
        public double? WetWellSetPoint { get; set; }
        public string _FromNodeID { get; set; }
        public string _ToNodeID { get; set; }
    }

    public class msm_RRProject
    {
        public int? ActiveProject { get; set; }
        public DateTime? ComputationBegin { get; set; }
        public DateTime? ComputationEnd { get; set; }
        public string Description { get; set; }
        public int? DtWetPeriodSec { get; set; }
        public double? KWDt { get; set; }
        public string MUID { get; set; }
        public string RDIHotstartFileName { get; set; }
        public int? RDIHotstartNo { get; set; }
        public double? RDIIDtFRCSec { get; set; }
        public double? RDIIDtSRCHour { get; set; }
        public string RRFolderPath { get; set; }
        public string RRName { get; set; }
        public int? RROutputNo { get; set; }
        public string ScenarioID { get; set; }
        public double? TADt { get; set; }
        public double? UHMDt { get; set; }
    }

    public class msm_RS
    {
        public int? ApplyNo { get; set; }
        public int? ApplyQuantityNo { get; set; }
        public DateTime? BeginTime { get; set; }
        public DateTime? EndTime { get; set; }
        public string MUID { get; set; }
        public int? SaveHr { get; set; }
        public int? SaveMin { get; set; }
        public int? SaveSec { get; set; }
        public string SelectionID { get; set; }
        public int? SimPeriodNo { get; set; }
    }

    public class msm_RTC
    {
        public string MUID { get; set; }
        public string OrificeWeirID { get; set; }
        public string OrifriceGateID { get; set; }
        public string PumpID { get; set; }
        public int? StructureTypeNo { get; set; }
        public string ValveID { get; set; }
        public string WeirID { get; set; }
    }

    public class msm_RTCPID
    {
        public double? Alpha1 { get; set; }
        public double? Alpha2 { get; set; }
        public double? Alpha3 { get; set; }
        public double? DTime { get; set; }
        public double? ITime { get; set; }
        public string MUID { get; set; }
        public double? PFactor { get; set; }
    }

    public class msm_RTCRule
    {
        public double? BlockTime { get; set; }
        public string Condition { get; set; }
        public int? ControlTypeNo { get; set; }
        public string GatePosition { get; set; }
        public string MUID { get; set; }
        public string PID { get; set; }
        public string PIDInput { get; set; }
        public string PIDSetPoint { get; set; }
        public string RTCMUID { get; set; }
        public int? SequenceNo { get; set; }
        public string StartLevel { get; set; }
        public string StopLevel { get; set; }
        public string ValveOpening { get; set; }
        public string WeirLevel { get; set; }
    }

    public class msm_RTCSensor
    {
        public string ComponentID { get; set; }
        public string LinkLocationID { get; set; }
        public int? LocationNo { get; set; }
        public string MUID { get; set; }
        public string NodeLocationID { get; set; }
        public string OrificeLocationID { get; set; }
        public string PumpLocationID { get; set; }
        public string RuleID { get; set; }
        public int? TypeNo { get; set; }
        public string ValveLocationID { get; set; }
        public string WeirLocationID { get; set; }
    }

    public class msm_ResultSelectionQuantity
    {
        public int? FeatureTypeNo { get; set; }
        public string QuantityID { get; set; }
    }

    public class msm_Valve
    {
        public double? Area { get; set; }
        public int? ControlTypeNo { get; set; }
        public double? Diameter { get; set; }
        public int? FlapNo { get; set; }
        public double? InvertLevel { get; set; }
        public string MUID { get; set; }
        public double? MaxValveOpening { get; set; }
        public double? MaxValveSpeed { get; set; }
        public double? MinValveOpening { get; set; }
        public double? Opening { get; set; }
        public string RatingCurveID { get; set; }
        public string _FromNodeID { get; set; }
        public string _ToNodeID { get; set; }
    }

    public class msm_Weir
    {
        public int? AngleNo { get; set; }
        public double? Coeff { get; set; }
        public int? ControlTypeNo { get; set; }
        public double? CrestLevel { get; set; }
        public double? CrestWidth { get; set; }
        public int? FlapNo { get; set; }
        public string MUID { get; set; }
        public double? MaxCrestLevel { get; set; }
        public double? MaxCrestLevelDecreaseSpeed { get; set; }
        public double? MaxCrestLevelIncreaseSpeed { get; set; }
        public double? MinCrestLevel { get; set; }
        public string QHID { get; set; }
        public int? TypeNo { get; set; }
        public string WeirCrestID { get; set; }
        public string _FromNodeID { get; set; }
        public string _ToNodeID { get; set; }
    }
}
