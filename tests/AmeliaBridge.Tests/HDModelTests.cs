/*
 * Opening an HD model database is tested through TestDatabase.Open, which returns Mike1DData and
 * collects diagnostic codes in db.Errors and db.Warnings. Each test starts from an HD project
 * built by OpenTests.HDModel and adds rows with chained Insert calls. Every row must be in place
 * before Open is called. The tests then check the network, parameters, result specifications and
 * diagnostics that come back. BasinGeometry adds a shared three-row table that the basin tests
 * reference by the id "Geo".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LANNOLOR.Amelia.DataModule.Services.DataSource;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Mike1D.Mike1DDataAccess;
using LANNOLOR.Mike1D.NetworkDataAccess;
using LANNOLOR.Mike1D.ResultDataAccess;
using Xunit;

namespace LANNOLOR.Mike1D.AmeliaBridge.Tests
{
    public class HDModelTests
    {
        private static readonly DateTime Begin = new DateTime(2020, 1, 1);

        // The basin geometry "Geo": levels 0, 1 and 2 above the invert with areas 10, 20 and 30.
        private static TestDatabase BasinGeometry(TestDatabase db)
        {
            db.Insert("ms_Tab", new { MUID = "Geo", TypeNo = 1 });
            for (int i = 0; i < 3; i++)
            {
                db.Insert("ms_TabD", new { TabID = "Geo", Sqn = i, Value1 = (double)i, Value2 = 0.0, Value3 = 10.0 * (i + 1) });
            }
            return db;
        }

        [Fact]
        public void OpensTheProjectNamedBySimulationIdWithItsNodesAndLinks()
        {
            using TestDatabase db = OpenTests.HDModel(new { ActiveProject = 0 });
            BasinGeometry(OpenTests.Network(db))
                .Insert("msm_Node", OpenTests.Manhole("B5", 160, 5.5), new { TypeNo = 5, GeometryID = "Geo", InfiltrationNo = 2, InfConstValue = 0.001, InitialWL = 0.5 })
                .Insert("msm_Node", OpenTests.Manhole("O1", 300, 4.0), new { TypeNo = 3, GroundLevel = (double?)null })
                .Insert("msm_Node", OpenTests.Manhole("S4", 400, 4.0), new { TypeNo = 4 })
                .Insert("msm_Link", OpenTests.Link("L2", "N2", "B5", 0, 0), new { Geometry = TestDatabase.Line(100, 0, 130, 40, 160, 0) })
                .Insert("msm_Link", OpenTests.Link("L3", "B5", "O1", 160, 300), new { UpLevel = (double?)null, DwLevel = (double?)null })
                .Insert("msm_Link", OpenTests.Link("Off", "N1", "O1", 0, 300), new { Enabled = 0 })
                .Insert("ms_Tab", new { MUID = "DQ", TypeNo = 13 })
                .Insert("ms_TabD", new { TabID = "DQ", Sqn = 1, Value1 = 2.0, Value2 = 1.0 })
                .Insert("ms_TabD", new { TabID = "DQ", Sqn = 2, Value1 = 1.0, Value2 = 0.5 })
                .Insert("msm_CatchCon", new { MUID = "C1", CatchID = "Catch", NodeID = "N1", TypeNo = 1, RRFraction = 0.5 })
                .Insert("msm_CatchCon", new { MUID = "C0", CatchID = "Skipped", NodeID = "N1", TypeNo = 0 });

            // The lower-case id "sim" still selects the project whose Id comes back as "Sim", so
            // the lookup does not depend on case.
            Mike1DData data = db.Open("sim");

            // The type 4 node S4 is not opened and raises the only error. The disabled link "Off"
            // and the catchment connection with TypeNo 0 are dropped without an error of their
            // own.
            Assert.Equal(new[] { "MU_ERR_StorageNodesNotSupported" }, db.Errors);
            Assert.Equal(new[] { "MU_WAR_RRConnectionsButNoData" }, db.Warnings);
            Assert.Equal("Sim", data.Id);
            // The base nodes N1 and N2 come first, then the inserted nodes in insert order, with
            // S4 missing. TypeNo 5 gives a Basin and TypeNo 3 an Outlet.
            Assert.Equal(new[] { "Manhole N1", "Manhole N2", "Basin B5", "Outlet O1" }, data.Network.Nodes.Select(n => n.GetType().Name + " " + n.Id));
            var basin = (Basin)data.Network.Nodes[2];
            // InfiltrationNo 2 maps to the in-flow infiltration type, and InfConstValue 0.001
            // becomes the bottom rate.
            Assert.Equal((InfiltrationTypes.InFlow, 0.001), (basin.InfiltrationParameters.InfiltrationType, basin.InfiltrationParameters.KfsBottom));
            Assert.True(data.HDParameters.InitialConditions.WaterLevelDepth.GetValue("B5", out var initial) && initial.IsDepth && initial.Value == 0.5);
            Assert.Equal(new[] { "L1", "L2", "L3" }, data.Network.Reaches.Select(r => r.LocationSpan.ID));
            // M is the distance along the line: (100,0) to (130,40) is 50 long and on to (160,0)
            // is another 50, giving 0, 50 and 100.
            Assert.Equal("100 0 0,130 40 50,160 0 100", string.Join(",", data.Network.Reaches[1].LocationSpan.Coordinates.Select(c => c.X + " " + c.Y + " " + c.M)));
            // L3 has no up or down level, so its end elevations come from the 5.5 and 4.0 given
            // for nodes B5 and O1.
            Assert.Equal(new[] { 5.5, 4.0 }, data.Network.Reaches[2].LocationSpan.Coordinates.Select(c => c.Z));
            // The DQ rows hold 2.0 at Sqn 1 and 1.0 at Sqn 2, yet XValues come out ascending, so
            // the table is ordered by value, not by Sqn.
            Assert.Equal(new[] { 1.0, 2.0 }, data.Network.DQTable["DQ"].XValues);
            Assert.Equal("Catch N1 0.5", string.Join(";", data.Network.CatchmentConnections.Select(c => c.CatchmentId + " " + c.NodeId + " " + c.Fraction)));
        }

        /// <summary>
        /// An explicit id picks that project even when it is inactive, and without an id the single
        /// active project wins. Two active projects, or none, fall back to the first project "Sim"
        /// with a warning. An unknown id gives an error yet still opens "Sim".
        /// </summary>
        [Theory]
        [InlineData("other", 1, 0, "Other", null)]
        [InlineData(null, 0, 1, "Other", null)]
        [InlineData(null, 1, 1, "Sim", "MU_WAR_MoreThanOneActiveHDProject")]
        [InlineData(null, 0, 0, "Sim", "MU_WAR_NoActiveProject")]
        [InlineData("Missing", 0, 1, "Sim", "MU_ERR_ProjNotFound")]
        public void ChoosesTheProjectByIdElseActiveElseFirst(string simulationId, int simActive, int otherActive, string expected, string diagnostic)
        {
            using TestDatabase db = OpenTests.HDModel(new { ActiveProject = simActive });
            db.Insert("msm_HDProject", new { MUID = "Other", ActiveProject = otherActive, ComputationBegin = Begin, ComputationEnd = Begin.AddDays(2), TimeStepType = 2, DtMinSec = 1.0, DtMaxSec = 60.0, DtIncreaseFactor = 1.3, DtSaveHour = 0.0, DtSaveMin = 0.0, DtSaveSec = 10.0, ADComputationNo = 0, LTSNo = 0, RTCComputationNo = 0 });

            Mike1DData data = db.Open(simulationId);

            Assert.Equal(expected, data.Id);
            Assert.Equal(diagnostic == null ? new string[0] : new[] { diagnostic }, db.Errors.Concat(db.Warnings));
        }

        /// <summary>
        /// Run mode 1 opens nothing without an RR project, even when an HD project exists; run mode
        /// 2 opens nothing when either the HD or the RR project is missing; Open returns null with
        /// one error rather than throwing.
        /// </summary>
        [Theory]
        [InlineData(1, false, false)]
        [InlineData(1, true, false)]
        [InlineData(2, true, false)]
        [InlineData(2, false, true)]
        public void OpenGivesNullWithoutTheProjectTheRunModeNeeds(int runEngineMode, bool withHDProject, bool withRRProject)
        {
            using TestDatabase db = withHDProject ? OpenTests.HDModel() : new TestDatabase();
            if (withRRProject)
            {
                db.Insert("msm_RRProject", new { MUID = "Rain", ActiveProject = 1 });
            }
            db.Insert("m_Configuration", new { MUID = "RunEngineMode", ValueInt = runEngineMode });

            Assert.Null(db.Open());
            Assert.Equal(new[] { "MU_ERR_NoProjectInDB" }, db.Errors);
        }

        /// <summary>
        /// HDOutputNo 1 names the file from project "Sim" and scenario "A", 2 puts it under
        /// HDFolderPath "res", and 3 uses HDName with its extension changed to .res1d. TimeStepType
        /// 1 turns DtSaveMin minutes into seconds, so 5 gives 300 and 0.5 gives 30. TimeStepType 2
        /// gives frequency 1 in the Date unit and two extra quantities.
        /// </summary>
        [Theory]
        [InlineData(1, 1, 5.0, "SimA.res1d", 300, StoringFrequencyUnitTypes.TimeStep, 0)]
        [InlineData(2, 2, 0.0, "res\\SimA.res1d", 1, StoringFrequencyUnitTypes.Date, 2)]
        [InlineData(3, 1, 0.5, "out/My.res1d", 30, StoringFrequencyUnitTypes.TimeStep, 0)]
        public void PlacesTheResultFileByOutputOption(int hdOutputNo, int timeStepType, double saveMin, string path, int frequency, StoringFrequencyUnitTypes unit, int extraQuantities)
        {
            using TestDatabase db = OpenTests.HDModel(new { ScenarioID = "A", HDOutputNo = hdOutputNo, HDFolderPath = "res", HDName = "out/My.prf", TimeStepType = timeStepType, DtSaveMin = saveMin });
            Mike1DData data = db.Open();

            ResultSpecification results = Assert.Single(data.ResultSpecifications);
            Assert.Equal(path, results.Connection.FilePath.Path);
            Assert.Equal((frequency, unit, extraQuantities), (results.StoringFrequency, results.StoringFrequencyType, results.What.Count));
            string stem = path.Replace(".res1d", "");
            // The HTML error log and summary take the result path with its .res1d ending swapped,
            // so res\SimA.res1d gives res\SimA_ErrorLog.html and res\SimA_Summary.html.
            Assert.Equal(stem + "_ErrorLog.html " + stem + "_Summary.html", data.FilePathHtmlErrorLog.Path + " " + data.FilePathHtmlSummary.Path);
        }

        /// <summary>
        /// A named file at hour 6 is read as given. A .prf file with no time starts at Begin and
        /// warns. Under FlexibleLoad that file also becomes .res1d and the .crf runoff file becomes
        /// runoffARR.res1d, each change with its own warning. No file at all gives an error and no
        /// hotstart entry.
        /// </summary>
        [Theory]
        [InlineData("hot/start.res1d", 6, false, "hot/start.res1d 6", "rr/runoff.crf")]
        [InlineData("old.prf", null, false, "old.prf 0", "rr/runoff.crf", "MU_WAR_HotstartTimeNotSpecified")]
        [InlineData("old.prf", null, true, "old.res1d 0", "rr/runoffARR.res1d", "MU_WAR_HotstartTimeNotSpecified", "MU_WAR_HotstartFileTypeChangedToRes1d", "MU_WAR_ChangingCRFtoRes1d")]
        [InlineData(null, null, false, "", "rr/runoff.crf", "MU_ERR_NoHotStartFile")]
        public void ReadsHotstartAndRRResultFileBesideTheDatabase(string hotstartFile, int? hour, bool flexibleLoad, string hotstart, string rrResults, params string[] diagnostics)
        {
            using TestDatabase db = OpenTests.HDModel(new { ScenarioID = "A", HDHotStartNo = 1, HDHotStartFileName = hotstartFile, HDHotStartDateTime = hour == null ? (DateTime?)null : Begin.AddHours(hour.Value), CRFFileNo = 1, CRFFileName = "rr/runoff.crf" });
            Mike1DData data = db.Open(null, new Dictionary<string, object> { { "FlexibleLoad", flexibleLoad } });

            Assert.Equal(diagnostics, db.Errors.Concat(db.Warnings));
            Assert.Equal(hotstart, string.Join(";", data.HDParameters.InitialConditions.HotstartInfos.Select(h => Path.GetRelativePath(db.Folder, h.FilePath.FullFilePath) + " " + (h.Time - Begin).TotalHours)));
            Assert.Equal(rrResults, data.RainfallRunoffResultDataFilePath.Path);
        }

        /// <summary>
        /// Basin types 2 and 5 both shift the geometry levels up by the node's 6.0 and add a final
        /// row at GroundLevel 9.0.
        /// </summary>
        [Theory]
        [InlineData(2)]
        [InlineData(5)]
        public void MovesBasinLevelsToTheInvertAndAddsARowAtGround(int typeNo)
        {
            using TestDatabase db = BasinGeometry(OpenTests.HDModel());
            db.Insert("msm_LossPar", new { MUID = "Default", OutletShapeNo = 2 })
              .Insert("msm_Node", OpenTests.Manhole("B", 0, 6.0), new { TypeNo = typeNo, GeometryID = "Geo", GroundLevel = 9.0, InfiltrationNo = 0 });

            var table = (XYZTable)((Basin)Assert.Single(db.Open().Network.Nodes)).Geometry.Table;

            Assert.Empty(db.Errors);
            // Levels 0, 1 and 2 plus the 6.0 give 6, 7 and 8; the added ground row gives 9 and
            // repeats the top area 30.
            Assert.Equal(new[] { 6.0, 7.0, 8.0, 9.0 }, table.XValues);
            Assert.Equal(new[] { 10.0, 20.0, 30.0, 30.0 }, table.ZValues);
        }

        /// <summary>
        /// PMApprNo null or 1 makes L1 a pressure reach and 0 does not. N2, with PMTypeNo 1 and
        /// PMLevel 9.0, reports a lower tail at crest 9.0 in every case.
        /// </summary>
        [Theory]
        [InlineData(null, true)]
        [InlineData(0, false)]
        [InlineData(1, true)]
        public void PressureLinksSealTheirNodesUnlessTheyHaveALowerTail(int? pmApprNo, bool pressure)
        {
            using TestDatabase db = OpenTests.HDModel();
            db.Insert("msm_LossPar", new { MUID = "Default", OutletShapeNo = 1, EffAreaNo = 0 })
              .Insert("ms_Material", new { MUID = "Concrete", Manning = 75.0 })
              .Insert("msm_Node", OpenTests.Manhole("N1", 0, 8.0))
              .Insert("msm_Node", OpenTests.Manhole("N2", 100, 7.5), new { PMTypeNo = 1, PMLevel = 9.0 })
              .Insert("msm_Link", OpenTests.Link("L1", "N1", "N2", 0, 100), new { PMApprNo = pmApprNo });

            Mike1DData data = db.Open();

            Assert.Empty(db.Errors);
            Assert.Equal(pressure, Assert.Single(data.Network.Reaches).IsPressureReach);
            Assert.Equal(pressure, data.HDParameters.CrossSectionTopSlotWidth.ReachValues.TryGetValue("L1", out double slot) && slot == 0.00001);
            var start = (SewerNode)data.Network.Nodes[0];
            // Only for a pressure reach is N1 part of the pressure section, with a sealed cover
            // starting at level 9.75.
            Assert.Equal(pressure, start.PressureReachNodeType == PressureReachNodeType.PartOfPressureSection && start.Cover is SealedCover sealedCover && sealedCover.WaterLevelStart == 9.75);
            var end = (SewerNode)data.Network.Nodes[1];
            Assert.Equal((PressureReachNodeType.HasPressureSectionWithLowerTail, 9.0), (end.PressureReachNodeType, end.PressureReachTailCrestLevel));
        }

        [Fact]
        public void AppliesSummaryAndResultSelections()
        {
            using TestDatabase db = OpenTests.HDModel(new { SummaryID = "Sum", UserOutputNo = 1, UserOutputSelectionID = "RS" });
            db.WriteFile("stats.sel", "msm_Link\nL1\nmsm_Node\nN2\n");
            // stats.sel lists a table name, then the ids under it, so the link selection keeps
            // only L1 and the node selection only N2. SummaryLinkNo 1 and SummaryNodeNo 0 switch
            // statistics per reach on and per node off, but both selections are still read.
            db.Insert("msm_HtmlSummary", new { MUID = "Sum", SummaryLinkNo = 1, SummaryNodeNo = 0, LinkSelectionNo = 1, LinkSelectionName = "stats.sel", NodeSelectionNo = 1, NodeSelectionName = "stats.sel" })
              .Insert("msm_RS", new { MUID = "RS", ApplyNo = 1, ApplyQuantityNo = 1, SelectionID = "Sel'1", SimPeriodNo = 1, BeginTime = Begin.AddHours(1), EndTime = Begin.AddHours(2), SaveHr = 0, SaveMin = 2, SaveSec = 0 })
              .Insert("msm_ResultSelectionQuantity", new { ResultSelectionID = "RS", QuantityID = "waterlevel", FeatureTypeNo = 1 })
              .Insert("msm_ResultSelectionQuantity", new { ResultSelectionID = "RS", QuantityID = "Discharge", FeatureTypeNo = 2 })
              .Insert("m_Selection", new { SelectionID = "Sel'1", TableName = "msm_Node", ItemMUID = "N1" })
              .Insert("m_Selection", new { SelectionID = "Sel'1", TableName = "msm_Link", ItemMUID = "L1" });

            // SimPeriodNo 1 narrows the simulation to the RS BeginTime and EndTime, and SaveMin 2
            // gives a storing frequency of 120 s. Selection Sel'1 becomes the default filter;
            // FeatureTypeNo 1 limits waterlevel to nodes and 2 limits Discharge to reaches.
            Mike1DData data = db.Open();

            Assert.Empty(db.Errors);
            Assert.True(data.HDParameters.CalculateStatistics && data.HDParameters.ShowStatisticsPerReach && !data.HDParameters.ShowStatisticsPerNode);
            Assert.Equal(new[] { "L1" }, data.HDParameters.ShowStatisticsReachSelection);
            Assert.Equal(new[] { "N2" }, data.HDParameters.ShowStatisticsNodeSelection);
            Assert.Equal((Begin.AddHours(1), Begin.AddHours(2)), (data.SimulationStart, data.SimulationEnd));
            ResultSpecification results = Assert.Single(data.ResultSpecifications);
            Assert.Equal(120, results.StoringFrequency);
            Assert.Equal("N1 L1", Describe(results.DefaultFilter));
            // The quantity id "waterlevel" matches WaterLevel despite its case. Each filter keeps
            // only the nodes or only the reaches of the selection, leaving the other list empty.
            Assert.Equal(new[] { "WaterLevel N1 ", "Discharge  L1" }, results.Filters.Select(f => f.Key.Id + " " + Describe(f.Value)));

            // A data source opened directly on the database file tests the selection reader by
            // itself: a selection id containing an apostrophe still returns only its msm_Link
            // rows.
            var dataSource = BaseDataSource.Create(db.FilePath);
            dataSource.OpenDatabase();
            Assert.Equal(new[] { "L1" }, AmeliaBridge.GetSelectionForTable(dataSource, "Sel'1", "msm_Link"));
            dataSource.CloseDatabase();
        }

        /// <summary>
        /// Requires the filter to be a Res1DSpatialFilterSet and prints node ids, a space, then
        /// reach ids, so a set with no nodes starts with a space.
        /// </summary>
        private static string Describe(IRes1DSpatialFilter filter)
        {
            var set = Assert.IsType<Res1DSpatialFilterSet>(filter);
            return string.Join(",", set.Nodes) + " " + string.Join(",", set.Reaches);
        }
    }
}
