/*
 * Checks how opening a model database turns weir, pump, orifice, valve, curb-inlet and
 * regulated-link rows into structures, reaches, outlets, boundaries and control state machines.
 * Each test builds a fresh database from Model, which adds curve tables and cross sections to the
 * shared network from OpenTests. It then inserts structure rows that pair a shared anonymous row
 * with per-test overrides, opens the database once, and compares structures, reaches, control data
 * and reported error ids. A later override object replaces the shared row's columns, and a null
 * there is stored as NULL, which is how tests clear a column.
 */
using System.Linq;
using LANNOLOR.Mike1D.BoundaryModule;
using LANNOLOR.Mike1D.ControlModule;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Mike1D.Mike1DDataAccess;
using LANNOLOR.Mike1D.NetworkDataAccess;
using LANNOLOR.Mike1D.StructureModule;
using Xunit;
using static LANNOLOR.Mike1D.AmeliaBridge.Tests.OpenTests;

namespace LANNOLOR.Mike1D.AmeliaBridge.Tests
{
    public class StructureTests
    {
        /// <summary>
        /// The shared network (N1 at x = 0, N2 at x = 100, link L1), the curve tables T1 and T2,
        /// the closed cross section XS (lowest point 0.2) and the open cross section Open.
        /// </summary>
        private static TestDatabase Model()
        {
            TestDatabase db = Network(HDModel());
            // T1 and T2 share the first row (9, 0) and differ only in the second row's first
            // column, 10 for T1 and 20 for T2, so XValues of {9, 10} show that T1 was used.
            foreach (string tab in new[] { "T1", "T2" })
            {
                db.Insert("ms_TabD", new { TabID = tab, Sqn = 1, Value1 = 9.0, Value2 = 0.0 })
                  .Insert("ms_TabD", new { TabID = tab, Sqn = 2, Value1 = tab == "T1" ? 10.0 : 20.0, Value2 = 1.0 });
            }
            db.Insert("ms_CRS", new { MUID = "XS", TypeNo = 3 }).Insert("ms_CRS", new { MUID = "Open", TypeNo = 4 });
            // Flattened x, z pairs; stepping by 2 gives three points (-0.5, 0.7), (0, 0.2), (0.5,
            // 0.7) with Sqn 0, 2 and 4, the middle one being the lowest.
            double[] points = { -0.5, 0.7, 0, 0.2, 0.5, 0.7 };
            for (int i = 0; i < 6; i += 2)
            {
                db.Insert("ms_CRSD", new { CrsId = "XS", Sqn = i, HX = points[i], WZ = points[i + 1] });
            }
            return db;
        }

        /// <summary>
        /// Base pump row between N1 and N2 with capacity type 3 and duty point 0.1; tests pass it
        /// first to Insert and override single columns after it.
        /// </summary>
        internal static readonly object Pump = new { MUID = "P", _FromNodeID = "N1", _ToNodeID = "N2", AccTime = 10.0, DecTime = 10.0, OffSet1 = 0.0, SpeedNo = 1, ControlTypeNo = 0, CapTypeNo = 3, DutyPoint = 0.1, StartLevel = 9.0, StopLevel = 8.2, RegNo = 0 };

        internal static readonly object Orifice = new { MUID = "O", _FromNodeID = "N1", _ToNodeID = "N2", TypeNo = 3, InvertLevel = 7.8, Height = 0.5, Width = 1.0, DischargeCoeff = 0.6, ControlTypeNo = 1, MaxGateLevel = 9.0 };

        /// <summary>
        /// Has no MUID, TypeNo or Geometry, so every insert must supply them in a second object.
        /// </summary>
        private static readonly object Inlet = new { _FromNodeID = "N1", _ToNodeID = "N2", BlockageNo = 0, SlopeNo = 0, Freeboard = 0.0, InvertLevel = 7.9, OriHeight = 0.1, OriWidth = 0.5, NoOfCurbInlets = 1, DQrelationID = "T1", CaptureID = "Cap" };

        [Fact]
        public void OpensOneStructureOfEachKindOnItsOwnReach()
        {
            using (TestDatabase db = Model())
            {
                db.Insert("msm_Weir", new { MUID = "W", TypeNo = 1, _FromNodeID = "N1", _ToNodeID = "N2", CrestLevel = 9.0, CrestWidth = 2.0, Coeff = 1.5, FlapNo = 0 })
                  .Insert("msm_Pump", Pump).Insert("msm_Orifice", Orifice)
                  .Insert("msm_Valve", new { MUID = "V", _FromNodeID = "N1", _ToNodeID = "N2", InvertLevel = 7.8, ControlTypeNo = 0, Diameter = 0.3, Opening = 50.0, FlapNo = 0, RatingCurveID = "T1" })
                  .Insert("msm_CurbInlet", Inlet, new { MUID = "Sag", TypeNo = 1, Geometry = TestDatabase.Line(0, 0, 50, 10, 100, 0) })
                  .Insert("msm_CurbInlet", Inlet, new { MUID = "Grade", TypeNo = 2, Geometry = TestDatabase.Line(0, 0, 100, 0) })
                  .Insert("msm_OnGradeD", new { CaptureID = "Cap", QQRelationID = "T2", Slope = 0.02 })
                  .Insert("msm_OnGradeD", new { CaptureID = "Cap", QQRelationID = "T1", Slope = 0.01 });

                Mike1DData data = db.Open();

                Assert.Empty(db.Errors);
                IStructure[] structures = data.Network.StructureCollection.Structures.ToArray();
                Assert.Equal(new[] { "OverFlowFormula W", "Valve V", "Pump P", "Orifice O", "StormwaterInlet Sag", "StormwaterInlet Grade" }, structures.Select(s => s.Type + " " + s.ID));
                // Each structure gets its own reach after L1 with ID "kind:MUID"; curb inlets use
                // "CurbInlet" here while their structure type is StormwaterInlet.
                Assert.Equal(new[] { "L1", "Weir:W", "Valve:V", "Pump:P", "Orifice:O", "CurbInlet:Sag", "CurbInlet:Grade" }, data.Network.Reaches.Select(r => r.LocationSpan.ID));
                // Reaches[5] is the Sag inlet's reach, and its three coordinates are the three
                // points of its Geometry line; Grade's line has two.
                Assert.Equal(3, data.Network.Reaches[5].LocationSpan.Coordinates.Count);
                // The valve's table comes from T1: T1's first column 9 and 10 show up as 0.09 and
                // 0.1, divided by 100, while the inlet's DepthQRelation on the next line keeps 9
                // and 10.
                Assert.Equal(new[] { 0.09, 0.1 }, ((Valve)structures[1]).FlowFactorTable.XValues);
                Assert.Equal(new[] { 9.0, 10.0 }, ((StormwaterInlet)structures[4]).DepthQRelation.XValues);
                Assert.Equal(new[] { 0.01, 0.02 }, ((StormwaterInlet)structures[5]).QQRelations.Select(q => q.Key));
            }
        }

        /// <summary>
        /// Rows: weir type, downstream node, expected structure type (null for none) and expected
        /// error. A type 3 weir with a downstream node is rejected with MU_ERR_InternalQHWeir;
        /// without one it becomes a QHStructure.
        /// </summary>
        [Theory]
        [InlineData(1, "N2", "OverFlowFormula", null)]
        [InlineData(1, null, "OverFlowFormula", null)]
        [InlineData(2, "N2", "OverFlowFormula", null)]
        [InlineData(3, "N2", null, "MU_ERR_InternalQHWeir")]
        [InlineData(3, null, "QHStructure", null)]
        [InlineData(4, "N2", "Orifice", null)]
        public void BuildsEachWeirTypeAndTakesQHWeirsOnlyWithoutDownstreamNode(int typeNo, string toNode, string type, string error)
        {
            using (TestDatabase db = Model())
            {
                // One row carries the columns of every weir type (QHID, WeirCrestID, control
                // columns), so each type reads what it needs from the same row.
                db.Insert("msm_Weir", new { MUID = "W", TypeNo = typeNo, _FromNodeID = "N1", _ToNodeID = toNode, CrestLevel = 9.0, CrestWidth = 2.0, Coeff = 1.5, FlapNo = 0, QHID = "T1", WeirCrestID = "XS", ControlTypeNo = 1, MaxCrestLevel = 9.5 });

                Mike1DData data = db.Open();

                IStructure weir = data.Network.StructureCollection.Structures.SingleOrDefault();
                Assert.Equal(type, weir?.Type);
                Assert.Equal(error == null ? new string[0] : new[] { error }, db.Errors);
                // Only L1 remains when the weir is rejected; a built weir adds exactly one reach.
                Assert.Equal(type == null ? 1 : 2, data.Network.Reaches.Count);
                if (weir is OverFlowFormula formula)
                {
                    Assert.Equal(toNode == null, formula.Outlet);
                    // Coeff 1.5 is kept only for type 1; type 2 gets 0 from the same row.
                    Assert.Equal(typeNo == 1 ? 1.5 : 0, formula.WeirCoefficient);
                    Assert.Equal(9.5, formula.MaxCrestLevel);
                }
                if (weir is QHStructure qh)
                {
                    Assert.Equal(new[] { 9.0, 10.0 }, qh.HQRelation.XValues);
                }
                if (weir is Orifice orifice)
                {
                    // A type 4 weir comes out as an Orifice with exactly one polygon; only its
                    // first point is checked.
                    XYPair top = Assert.Single(orifice.OrificePolygons).Points[0];
                    Assert.Equal(-0.51, top.X, 9);
                    Assert.Equal(14.5, top.Y, 9);
                }
            }
        }

        /// <summary>
        /// Rows: capacity type, speed, QMax table, duty point, and the expected pump type name or
        /// last error id. Null values replace the base row's columns with NULL. This gives no table
        /// for type 1, a table id "None" with no rows, no duty point for type 3, and speed 2
        /// without a QMinSetID.
        /// </summary>
        [Theory]
        [InlineData(1, 1, "T1", null, "HQRelation")]
        [InlineData(2, 1, "T1", null, "ReciprocatingRelation")]
        [InlineData(3, 1, null, 0.1, "ConstantFlow")]
        [InlineData(1, 1, null, null, "MU_ERR_NoCapacityCurve")]
        [InlineData(1, 1, "None", null, "MU_ERR_NoCapacityCurveData")]
        [InlineData(3, 1, null, null, "MU_ERR_NoConstantFlowValue")]
        [InlineData(3, 2, null, 0.1, "MU_ERR_NoMinCapacityCurve")]
        public void BuildsPumpsByCapacityTypeAndRejectsPumpsWithoutCapacity(int capTypeNo, int speedNo, string qMax, double? dutyPoint, string expected)
        {
            using (TestDatabase db = Model())
            {
                db.Insert("msm_Pump", Pump, new { CapTypeNo = capTypeNo, SpeedNo = speedNo, QMaxSetID = qMax, DutyPoint = dutyPoint });

                Mike1DData data = db.Open();

                var pump = (Pump)data.Network.StructureCollection.Structures.SingleOrDefault();
                // A rejected pump is checked through the last error id, a built one through its
                // pump type name.
                Assert.Equal(expected, pump == null ? db.Errors.Last() : pump.PumpType.ToString());
                Assert.Equal(pump == null ? 1 : 2, data.Network.Reaches.Count);
                // Errors are reported exactly when the pump is rejected.
                Assert.Equal(pump == null, db.Errors.Any());
            }
        }

        /// <summary>
        /// Rows: control type, speed and expected machine count. With RegNo 1 and a wet-well set
        /// point, control type 2 gives a machine at speed 1, and control type 1 gives none at speed
        /// 1 but one at speed 2.
        /// </summary>
        [Theory]
        [InlineData(2, 1, 1)]
        [InlineData(1, 1, 0)]
        [InlineData(1, 2, 1)]
        public void TurnsWetWellSetPointPumpsIntoNumberedPIDStateMachines(int controlTypeNo, int speedNo, int machines)
        {
            using (TestDatabase db = Model())
            {
                db.Insert("msm_Pump", Pump, new { RegNo = 1, ControlTypeNo = controlTypeNo, SpeedNo = speedNo, QMinSetID = "T2", WetWellSetPoint = 8.5 });

                Mike1DData data = db.Open();

                Assert.Equal(machines, data.ControlData.ControlStateMachines.Count);
                // The control module is switched on exactly when a machine exists.
                Assert.Equal(machines == 1, data.UseControlModule);
                if (machines == 1)
                {
                    // The single state, with strategy 1, runs action "P_PIDControl" with sensor
                    // "s:hUS:P"; both ids contain the pump MUID P.
                    State state = Assert.Single(data.ControlData.ControlStateMachines[0].States);
                    Assert.Equal(1, state.StrategyId);
                    Assert.Equal("P_PIDControl", state.Action.Id);
                    Assert.Equal("s:hUS:P", Assert.Single(data.ControlData.Sensors).Id);
                }
            }
        }

        [Fact]
        public void ShapesOrificesAndGoesOnAfterACrossSectionThatIsNotClosed()
        {
            using (TestDatabase db = Model())
            {
                // Four orifices from the base row: Circle (type 1, diameter 0.4), Bad (type 2 on
                // the open section), Good (type 2 on the closed XS) and Box (base type 3 with
                // control type 0).
                db.Insert("msm_Orifice", Orifice, new { MUID = "Circle", TypeNo = 1, Diameter = 0.4 })
                  .Insert("msm_Orifice", Orifice, new { MUID = "Bad", TypeNo = 2, CrsID = "Open" })
                  .Insert("msm_Orifice", Orifice, new { MUID = "Good", TypeNo = 2, CrsID = "XS" })
                  .Insert("msm_Orifice", Orifice, new { MUID = "Box", ControlTypeNo = 0 });

                Mike1DData data = db.Open();

                Assert.Equal(new[] { "MU_ERR_OnlyXZClosedInOrifice" }, db.Errors);
                Orifice[] orifices = data.Network.StructureCollection.Structures.Cast<Orifice>().ToArray();
                Assert.Equal(new[] { 1, 0, 1, 1 }, orifices.Select(o => o.OrificePolygons.Count));
                // The circle outline has 51 points, and its first point's y of 8.0 equals invert
                // 7.8 plus half the 0.4 diameter.
                Assert.Equal(51, orifices[0].OrificePolygons[0].Points.Count);
                Assert.Equal(8.0, orifices[0].OrificePolygons[0].Points[0].Y, 9);
                // Good's second point is XS's lowest point (z 0.2), and it sits at 7.8, the invert
                // level.
                Assert.Equal(7.8, orifices[2].OrificePolygons[0].Points[1].Y, 9);
                // Box has ControlTypeNo 0 and gets a max gate level of 0 instead of the row's 9.0.
                Assert.Equal(new[] { 9.0, 9.0, 9.0, 0.0 }, orifices.Select(o => o.MaxGateLevel));
            }
        }

        [Theory]
        [InlineData("msm_Weir", "Weir")]
        [InlineData("msm_Pump", "Pump")]
        [InlineData("msm_Orifice", "Orifice")]
        public void GivesExternalStructuresAnOutletWithAnOpenBoundary(string table, string kind)
        {
            using (TestDatabase db = Model())
            {
                // The weir and orifice cases both start from the Orifice base row; the override
                // clears the downstream node and adds the weir columns.
                db.Insert(table, kind == "Pump" ? Pump : Orifice, new { MUID = "X", _ToNodeID = (string)null, TypeNo = 1, Diameter = 0.4, CrestLevel = 9.0, CrestWidth = 2.0, Coeff = 1.5, FlapNo = 0 });

                Mike1DData data = db.Open();

                Assert.Empty(db.Errors);
                // An Outlet node is appended, and the structure's reach ends at it with id "kind
                // Outlet:X".
                Assert.IsType<Outlet>(data.Network.Nodes.Last());
                Assert.Equal(kind + " Outlet:X", data.Network.Reaches.Last().EndConnection.NodeId);
                // One open-source boundary sits at the structure location "kind:X" with a single
                // item of value 3.0.
                OpenSourceBoundary boundary = Assert.Single(data.BoundaryData.OpenSourceBoundaries);
                Assert.Equal(kind + ":X", Assert.Single(boundary.PointLocations).ID);
                Assert.Equal(3.0, Assert.Single(boundary.Items).Value);
            }
        }

        [Fact]
        public void ExternalStructuresWithAnUnknownUpstreamNodeAreReportedWithoutAnOutlet()
        {
            using (TestDatabase db = Model())
            {
                // NX is not a network node; the same override supplies weir columns and replaces
                // _FromNodeID in the pump and orifice rows.
                var external = new { MUID = "X", _FromNodeID = "NX", _ToNodeID = (string)null, TypeNo = 1, Diameter = 0.4, CrestLevel = 9.0, CrestWidth = 2.0, Coeff = 1.5, FlapNo = 0 };
                db.Insert("msm_Weir", external).Insert("msm_Pump", Pump, external).Insert("msm_Orifice", Orifice, external);

                Mike1DData data = db.Open();

                // Each of the three rows reports both an upstream and a downstream error, weir
                // then pump then orifice, and adds no outlet node or structure.
                Assert.Equal(new[] { "MU_ERR_NoUpstreamNodeIDForWeir", "MU_ERR_NoDownstreamNodeIDForWeir", "MU_ERR_PumpNoUpstreamNodeID", "MU_ERR_PumpNoDownstreamNodeID",
                                     "MU_ERR_OrificeNoUpstreamNodeID", "MU_ERR_OrificeNoDownstreamNodeID" }, db.Errors);
                Assert.Equal(new[] { "N1", "N2" }, data.Network.Nodes.Select(n => n.Id));
                Assert.Empty(data.Network.StructureCollection.Structures);
            }
        }

        /// <summary>
        /// Type 1 senses L2's flow and N1's level; type 2 also senses N2, control node B.
        /// </summary>
        [Theory]
        [InlineData(1, new[] { "L2Q", "N1WaterLevel" })]
        [InlineData(2, new[] { "L2Q", "N1WaterLevel", "N2WaterLevel" })]
        public void RegulatesLinkFlowWithAStateMachineAndARemovableStructure(int regulationTypeNo, string[] sensors)
        {
            using (TestDatabase db = Model())
            {
                // A second link L2 parallel to L1, with flow regulated by function T1 and control
                // nodes N1 and N2.
                db.Insert("msm_Link", Link("L2", "N1", "N2", 0, 100), new { FlowRegNo = 1, RegulationTypeNo = regulationTypeNo, FunctionID = "T1", ControlNodeAID = "N1", ControlNodeBID = "N2" });

                Mike1DData data = db.Open();

                Assert.Empty(db.Errors);
                // Regulation yields a structure named "L2Regulated", a machine with two actions
                // and strategies 1 and 2, a table keyed "a:" plus that id, and L2 as a removable
                // structure location.
                Assert.Equal("L2Regulated", Assert.Single(data.Network.StructureCollection.Structures).ID);
                ControlStateMachine machine = Assert.Single(data.ControlData.ControlStateMachines);
                Assert.Equal(new[] { "L2RegulationSetQ", "L2UseQPoint" }, machine.Actions.Select(a => a.Id));
                Assert.Equal(new[] { 1, 2 }, machine.States.Select(s => s.StrategyId));
                Assert.Equal(sensors, data.ControlData.Sensors.Select(s => s.Id));
                Assert.Equal("a:L2Regulated", Assert.Single(data.ControlData.TableInfos.Tables).Key);
                Assert.Equal("L2", Assert.Single(data.Network.StructureCollection.RemovableStructureLocations).ID);
            }
        }
    }
}
