/*
 * Checks how boundary rows (an msm_BBoundary row with its msm_BItem rows) become point, catchment,
 * catchment-component and global sources when the test database is opened into Mike1DData. Each
 * test builds a model with Model and adds loads with Load, taking the connection columns from
 * OnNode or OnCatchment. It then calls Open and inspects BoundaryData together with the errors and
 * warnings the database collected. Some tests also check side effects on rainfall-runoff
 * catchments, result specifications and the time-series buffer.
 */
using System;
using System.IO;
using System.Linq;
using LANNOLOR.Mike1D.BoundaryModule;
using LANNOLOR.Mike1D.Mike1DDataAccess;
using LANNOLOR.Mike1D.ResultDataAccess;
using Xunit;

namespace LANNOLOR.Mike1D.AmeliaBridge.Tests
{
    public class BoundaryTests
    {
        /// <summary>
        /// The network of OpenTests (N1, N2), an active RR project and the time-area catchment C1,
        /// run in the given mode (0 HD, 1 RR, 2 HD with RR).
        /// </summary>
        private static TestDatabase Model(int runEngineMode, object project = null)
        {
            // C1 is the only catchment, and later tests rely on that: a load on all catchments
            // resolves to C1. The project's MUID "Rain" and scenario "Base" also make up the
            // discharge result file name RainBaseCatchmentDischarge.res1d.
            return OpenTests.Network(OpenTests.HDModel(project))
                .Insert("m_Configuration", new { MUID = "RunEngineMode", ValueInt = runEngineMode })
                .Insert("m_Configuration", new { MUID = "RUNOFF_A_INITLOSS_RECOVER", ValueDouble = 1.0 })
                .Insert("msm_RRProject", new { MUID = "Rain", ScenarioID = "Base", ActiveProject = 1, ComputationBegin = new DateTime(2020, 1, 1), ComputationEnd = new DateTime(2020, 1, 2), TADt = 60.0 })
                .Insert("msm_Catchment", new { MUID = "C1", HydrologicalModelNo = 1, Area = 0.01, ModelALocalNo = 2, ModelACoeffNo = 1, Geometry = TestDatabase.Polygon(0, 10, 50, 10, 50, 60) });
        }

        /// <summary>
        /// A switched-on boundary with one item of the given type, a constant 1.0 unless
        /// <paramref name="item"/> replaces columns; the item's MUID is the boundary's plus "_" and the type.
        /// </summary>
        private static void Load(TestDatabase db, string id, object boundary, int itemTypeNo, object item = null)
        {
            // The item MUID joins the id and the type number, so Load(db, "Rain", ..., 2) yields
            // item "Rain_2". Items added by hand, such as "Load_8", follow the same pattern.
            db.Insert("msm_BBoundary", new { MUID = id, ApplyBoundaryNo = 1 }, boundary)
              .Insert("msm_BItem", new { MUID = id + "_" + itemTypeNo, BoundaryID = id, TypeNo = itemTypeNo, VariationNo = 1, ConstantValue = 1.0 }, item);
        }

        private static object OnNode(string nodeId)
        {
            // TypeNo 1 with ConnectionTypeNo 2 ties the boundary to the single node in NodeID.
            // ReportsLoadsThatDoNotFit shows that ConnectionTypeNo 1 on a node is rejected.
            return new { TypeNo = 1, ConnectionTypeNo = 2, NodeID = nodeId };
        }

        private static object OnCatchment(int connectionTypeNo, string catchmentId = "C1")
        {
            // ConnectionTypeNo 2 takes the single catchment in CatchID, 3 takes the selection in
            // ListID, and 1 takes every catchment. ListID is set to "Sel" in every case, so the
            // same object also serves the selection test.
            return new { TypeNo = 2, ConnectionTypeNo = connectionTypeNo, CatchID = catchmentId, ListID = "Sel" };
        }

        [Fact]
        public void ReadsANodeInflowAndACatchmentRainfall()
        {
            // Run mode 2 runs HD with RR, so both the node inflow and the catchment rainfall
            // apply.
            using (TestDatabase db = Model(2))
            {
                // Item type 1 is the node inflow; its constant 0.1 replaces the default 1.0.
                Load(db, "Inflow", OnNode("N1"), 1, new { ConstantValue = 0.1 });
                // VariationNo 2 switches item type 2 from a constant to a time series read from
                // the named file and item.
                Load(db, "Rain", OnCatchment(2), 2, new { VariationNo = 2, TSConnection = "rain.dfs0", TimeseriesName = "Rainfall" });

                Mike1DData data = db.Open();

                Assert.Empty(db.Errors);
                var inflow = Assert.IsType<PointSourceBoundary>(Assert.Single(data.BoundaryData.PointSourceBoundaries));
                Assert.Equal("Inflow", inflow.BoundaryID);
                Assert.Equal(new[] { "N1" }, inflow.NodeLocations);
                Assert.Equal(0.1, Assert.IsType<BoundaryItemConstant>(Assert.Single(inflow.Items)).Value);
                var rain = Assert.IsType<CatchmentSourceBoundary>(Assert.Single(data.BoundaryData.CatchmentSourceBoundaries));
                Assert.Equal(CatchmentSourceBoundaryTypes.Rainfall, rain.CatchmentSourceBoundaryType);
                Assert.Equal(new[] { "C1" }, rain.CatchmentIds);
                TimeSeriesBufferItem series = Assert.IsType<BoundaryItemTimeSeries>(Assert.Single(rain.Items)).TimeSeries;
                // The boundary item holds the same buffer entry that is registered in TsBuffer.
                Assert.Same(series, Assert.Single(data.TsBuffer.Items));
                // A relative TSConnection is resolved against the database folder.
                Assert.Equal(Path.Combine(db.Folder, "rain.dfs0"), series.FilePath.FullFilePath);
                Assert.Equal("Rainfall", series.ItemName);
            }
        }

        [Fact]
        public void DropsALoadOnAnUnknownNodeWithItsWarnings()
        {
            using (TestDatabase db = Model(0))
            {
                // NX is not a node of the network.
                Load(db, "Ghost", OnNode("NX"), 1);

                Mike1DData data = db.Open();

                Assert.Empty(data.BoundaryData.PointSourceBoundaries);
                // The location warning comes before the boundary warning, and the boundary list
                // stays empty.
                Assert.Equal(new[] { "MU_WAR_BoundaryLocationDeleted", "MU_WAR_BoundaryDeleted" }, db.Warnings);
            }
        }

        /// <summary>
        /// A switched-off load, a network load without HD and a catchment load without RR.
        /// </summary>
        [Theory]
        [InlineData(2, 0, 1)]
        [InlineData(1, 1, 1)]
        [InlineData(0, 1, 2)]
        public void LeavesOutLoadsThatDoNotApply(int runEngineMode, int applyBoundaryNo, int typeNo)
        {
            using (TestDatabase db = Model(runEngineMode))
            {
                // The row carries both NodeID and CatchID, so TypeNo alone decides which
                // connection counts. The item type follows it: 1 for a node, 2 for a catchment.
                Load(db, "Load", new { ApplyBoundaryNo = applyBoundaryNo, TypeNo = typeNo, ConnectionTypeNo = 2, NodeID = "N1", CatchID = "C1" }, typeNo == 1 ? 1 : 2);

                Mike1DData data = db.Open();

                // A load that does not apply is left out silently: there is no error, and neither
                // boundary list gets an entry.
                Assert.Empty(db.Errors);
                Assert.Empty(data.BoundaryData.PointSourceBoundaries);
                Assert.Empty(data.BoundaryData.CatchmentSourceBoundaries);
            }
        }

        [Fact]
        public void TakesNodesAndCatchmentsOfASelectionFromTheirOwnTable()
        {
            using (TestDatabase db = Model(2))
            {
                // One selection lists a node and a catchment, and each boundary picks only the
                // members from its own table.
                db.Insert("m_Selection", new { SelectionID = "Sel", TableName = "msm_Node", ItemMUID = "N2" })
                  .Insert("m_Selection", new { SelectionID = "Sel", TableName = "msm_Catchment", ItemMUID = "C1" });
                // ConnectionTypeNo 3 reads the node list from ListID instead of NodeID.
                Load(db, "Inflow", new { TypeNo = 1, ConnectionTypeNo = 3, ListID = "Sel" }, 1);
                // CatchID is null here, so the catchment can come only from the selection.
                Load(db, "Rain", OnCatchment(3, null), 2);

                Mike1DData data = db.Open();

                Assert.Empty(db.Errors);
                Assert.Equal(new[] { "N2" }, Assert.Single(data.BoundaryData.PointSourceBoundaries).NodeLocations);
                Assert.Equal(new[] { "C1" }, Assert.Single(data.BoundaryData.CatchmentSourceBoundaries).CatchmentIds);
            }
        }

        /// <summary>
        /// Ground-water recharge and interflow on C1 name its discharge twin, on all catchments
        /// they are global sources; either brings the twin into the RR catchments, rainfall does not.
        /// </summary>
        [Theory]
        [InlineData(2, 4, "C1CatchmentDischarge", true)]
        [InlineData(1, 6, null, true)]
        [InlineData(2, 2, "C1", false)]
        public void BringsTheDischargeTwinInForGroundWaterLoads(int connectionTypeNo, int itemTypeNo, string catchmentId, bool twinAdded)
        {
            using (TestDatabase db = Model(2))
            {
                // Item type 4 is ground-water recharge, 6 is interflow and 2 is rainfall.
                Load(db, "Load", OnCatchment(connectionTypeNo), itemTypeNo);

                Mike1DData data = db.Open();

                Assert.Empty(db.Errors);
                // With ConnectionTypeNo 2 and item type 4, the boundary names C1CatchmentDischarge
                // instead of C1. With ConnectionTypeNo 1 there is no catchment boundary at all, so
                // the null-conditional gives null.
                Assert.Equal(catchmentId, data.BoundaryData.CatchmentSourceBoundaries.SingleOrDefault()?.CatchmentIds.Single());
                // Only the all-catchments case registers an InterFlowToSurface global source.
                Assert.Equal(connectionTypeNo == 1, data.BoundaryData.GetGlobalSource(GlobalSourceBoundaryTypes.InterFlowToSurface) != null);
                Assert.Equal(twinAdded, data.RainfallRunoffData.Catchments.Find("C1CatchmentDischarge") != null);
                // The file name is the project MUID, the scenario and "CatchmentDischarge": "Rain"
                // + "Base" gives RainBaseCatchmentDischarge.res1d.
                Assert.Equal(twinAdded ? "RainBaseCatchmentDischarge.res1d" : null,
                    data.ResultSpecifications.SingleOrDefault(r => r.Type == ResultSpecificationTypes.CatchmentDischargeRainfallRunoff)?.Connection.FilePath.FileName);
            }
        }

        /// <summary>
        /// A component carried by a ground-water recharge load reaches the catchment discharges,
        /// which then get transport results of their own.
        /// </summary>
        [Fact]
        public void AComponentOnADischargeLoadGetsTransportResults()
        {
            // The project object goes to HDModel, here setting ADComputationNo to 1.
            using (TestDatabase db = Model(2, new { ADComputationNo = 1 }))
            {
                db.Insert("msm_ADComponent", new { MUID = "BOD", TypeNo = 3 });
                Load(db, "Load", OnCatchment(2), 4);
                // Item type 8 carries component BOD on the same boundary as the recharge item of
                // type 4; its MUID follows Load's pattern.
                db.Insert("msm_BItem", new { MUID = "Load_8", BoundaryID = "Load", TypeNo = 8, VariationNo = 1, ConstantValue = 1.0, ComponentID = "BOD" });

                Mike1DData data = db.Open();

                // Only the presence of the CatchmentDischargeADResults specification is checked.
                Assert.Contains(data.ResultSpecifications, r => r.Id == "CatchmentDischargeADResults");
            }
        }

        [Theory]
        [InlineData(7, false)]
        [InlineData(1, true)]
        public void AnRRResultLoadSilencesTheMissingRRWarning(int itemTypeNo, bool warned)
        {
            // Run mode 0 is HD only, so the catchment connection CC1 to N1 has no RR data behind
            // it.
            using (TestDatabase db = Model(0))
            {
                db.Insert("msm_CatchCon", new { MUID = "CC1", CatchID = "C1", NodeID = "N1", TypeNo = 1, RRFraction = 1.0 });
                // Item type 7 reads from a res1d file, and with it the missing-RR warning is not
                // raised. The otherwise identical item of type 1 does raise it.
                Load(db, "Inflow", OnNode("N1"), itemTypeNo, new { VariationNo = 2, TSConnection = "rr.res1d", TimeseriesName = "C1" });

                db.Open();

                Assert.Equal(warned, db.Warnings.Contains("MU_WAR_RRConnectionsButNoData"));
            }
        }

        [Theory]
        [InlineData(1, 2, 2, "MU_ERR_BoundaryItemTypeNotSupported")]
        [InlineData(2, 2, 1, "MU_ERR_BoundaryItemTypeNotSupported")]
        [InlineData(1, 1, 1, "MU_ERR_BoundaryOnAllNodesNotSupported")]
        public void ReportsLoadsThatDoNotFit(int typeNo, int connectionTypeNo, int itemTypeNo, string errorId)
        {
            using (TestDatabase db = Model(2))
            {
                Load(db, "Load", new { TypeNo = typeNo, ConnectionTypeNo = connectionTypeNo, NodeID = "N1", CatchID = "C1" }, itemTypeNo);

                Mike1DData data = db.Open();

                // Each case raises exactly one error and no other.
                Assert.Equal(new[] { errorId }, db.Errors);
                // The rejected item is dropped, but the point boundary itself may remain, so only
                // its items are checked to be empty.
                Assert.Empty(data.BoundaryData.PointSourceBoundaries.SelectMany(b => ((PointSourceBoundary) b).Items));
                Assert.Empty(data.BoundaryData.CatchmentSourceBoundaries);
            }
        }

        /// <summary>
        /// A component goes onto the load's rainfall boundary, or, without one, into a catchment
        /// component source boundary for its catchment (CX), or all catchments (C1).
        /// </summary>
        [Theory]
        [InlineData(true, 2)]
        [InlineData(false, 2)]
        [InlineData(false, 1)]
        public void PutsComponentsOnTheLoadsSources(bool withRainfall, int connectionTypeNo)
        {
            using (TestDatabase db = Model(2))
            {
                // CX is not a catchment of the model; item type 8 carries the component Salt.
                Load(db, "Load", OnCatchment(connectionTypeNo, "CX"), 8, new { ComponentID = "Salt" });
                if (withRainfall)
                {
                    // Item type 2 adds rainfall on the same boundary.
                    db.Insert("msm_BItem", new { MUID = "Load_2", BoundaryID = "Load", TypeNo = 2, VariationNo = 1, ConstantValue = 1.0 });
                }

                Mike1DData data = db.Open();

                Assert.Empty(db.Errors);
                // The cast also passes when SingleOrDefault returns null, because casting null
                // succeeds.
                var rain = (CatchmentSourceBoundary) data.BoundaryData.CatchmentSourceBoundaries.SingleOrDefault();
                var componentSource = data.BoundaryData.CatchmentComponentSourceBoundaries.SingleOrDefault();
                Assert.Equal(withRainfall, rain != null);
                // The rainfall boundary and the component source boundary never appear together.
                Assert.Equal(withRainfall, componentSource == null);
                var component = Assert.IsType<BoundaryComponent>(Assert.Single(withRainfall ? rain.Components : componentSource.Components));
                Assert.Equal("Salt", component.ComponentId);
                // With ConnectionTypeNo 2 the id CX is kept as given. With 1 the boundary lists
                // every catchment, which here is only C1.
                Assert.Equal(new[] { connectionTypeNo == 1 ? "C1" : "CX" }, withRainfall ? rain.CatchmentIds : componentSource.CatchmentIds);
            }
        }
    }
}
