/*
 * Checks how RTC tables become ControlData when the test database is opened: msm_RTC controls,
 * msm_RTCRule rules, msm_RTCSensor sensors, msm_RTCPID settings and ms_Tab tables. Model builds
 * the shared network with the RTC computation switch, and Control inserts a control with one rule.
 * Each test inserts structures from StructureTests, or the Weir row, before calling Open. The
 * asserts compare state machines, their states and actions, sensor descriptions flattened by
 * Describe, structure flags changed by control, and the collected errors.
 */
using System;
using System.Globalization;
using System.Linq;
using LANNOLOR.Mike1D.ControlModule;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Mike1D.Mike1DDataAccess;
using LANNOLOR.Mike1D.StructureModule;
using Xunit;
using static LANNOLOR.Mike1D.AmeliaBridge.Tests.OpenTests;

namespace LANNOLOR.Mike1D.AmeliaBridge.Tests
{
    public class ControlTests
    {
        /// <summary>
        /// A weir W between N1 and N2 with crest level 9.0. Tests that control it pass
        /// ControlTypeNo and crest limits as override columns.
        /// </summary>
        private static readonly object Weir = new { MUID = "W", TypeNo = 1, _FromNodeID = "N1", _ToNodeID = "N2", CrestLevel = 9.0, CrestWidth = 2.0, Coeff = 1.5, FlapNo = 0 };

        /// <summary>
        /// The shared network; the project's RTCComputationNo is 1 unless given.
        /// </summary>
        private static TestDatabase Model(int rtcComputationNo = 1)
        {
            return Network(HDModel(new { RTCComputationNo = rtcComputationNo }));
        }

        /// <summary>
        /// A control "C" + id on the structure named in its id column, with one unconditional rule "R" + id.
        /// </summary>
        private static void Control(TestDatabase db, string id, int structureTypeNo, object structure, object rule)
        {
            // The structure object supplies the id column that matches the structure type, such as
            // PumpID or WeirID. The rule object can replace any rule column, including MUID,
            // SequenceNo or RTCMUID.
            db.Insert("msm_RTC", new { MUID = "C" + id, StructureTypeNo = structureTypeNo }, structure)
              .Insert("msm_RTCRule", new { MUID = "R" + id, RTCMUID = "C" + id, SequenceNo = 1, Condition = "" }, rule);
        }

        private static string Describe(SensorDescription d)
        {
            // A missing Location falls back to LocationId, and a missing Quantity leaves a
            // trailing space. For example, a date sensor on the action RP_Action_onPump_P gives
            // "DateTime RP_Action_onPump_P ".
            return d.LocationType + " " + (d.Location?.ID ?? d.LocationId) + " " + d.Quantity?.Id;
        }

        [Fact]
        public void OpensAPumpStartStopRuleAndAWeirPIDRuleWithTheirSensors()
        {
            using (TestDatabase db = Model())
            {
                db.Insert("msm_Pump", StructureTests.Pump).Insert("msm_Weir", Weir)
                  .Insert("msm_RTCPID", new { MUID = "PID", PFactor = 2.0, ITime = 100.0 })
                  .Insert("msm_RTCSensor", new { MUID = "SH", LocationNo = 1, TypeNo = 1, NodeLocationID = "N1" })
                  .Insert("msm_RTCSensor", new { MUID = "SQ", LocationNo = 3, TypeNo = 2, WeirLocationID = "W" });
                // The rule inserted through Control is renamed Low and given sequence 2.
                Control(db, "P", 1, new { PumpID = "P" }, new { MUID = "Low", SequenceNo = 2, ControlTypeNo = 1, StartLevel = "9.5", StopLevel = "8.5", BlockTime = 60.0 });
                // High is inserted after Low but has sequence 1 and comes first among the states,
                // so states follow SequenceNo, not row order.
                db.Insert("msm_RTCRule", new { MUID = "High", RTCMUID = "CP", SequenceNo = 1, ControlTypeNo = 1, StartLevel = "9.1", StopLevel = "8.3", Condition = "SH > 9" });
                // PIDInput names the sensor SH, which becomes the PID's regulated expression.
                Control(db, "W", 2, new { WeirID = "W" }, new { ControlTypeNo = 2, PID = "PID", PIDInput = "SH", PIDSetPoint = "8.4" });

                Mike1DData data = db.Open();

                Assert.Empty(db.Errors);
                Assert.True(data.UseControlModule);
                ControlData control = data.ControlData;
                ControlStateMachine pump = control.ControlStateMachines[0];
                // Each state pairs the rule's SequenceNo, as strategy id, with an action named
                // rule_Action_onPump_structure.
                Assert.Equal(new[] { "1 High_Action_onPump_P", "2 Low_Action_onPump_P" }, pump.States.Select(s => s.StrategyId + " " + s.Action.Id));
                // An empty Condition gives a transition with no condition object.
                Assert.Equal(new[] { "SH > 9", null }, pump.GlobalStateTransitionTable.Transitions.Select(t => t.Condition?.Condition));
                // BlockTime is read in seconds: 60.0 becomes one minute.
                Assert.Equal(TimeSpan.FromMinutes(1), pump.States[1].BlockTime);
                var startStop = (ActionWith2Setters)pump.States[0].Action;
                // The start and stop levels are kept as expression strings, in that order.
                Assert.Equal("9.1 8.3", startStop.ValueExpression.Expression + " " + startStop.ValueExpression2.Expression);
                State weir = Assert.Single(control.ControlStateMachines[1].States);
                Assert.Equal(1, weir.StrategyId);
                var pid = (ActionPID)weir.Action;
                // ITime 100 becomes an integration period of 100 seconds, while PFactor 2 passes
                // through unchanged.
                Assert.Equal("2 100 SH 8.4", $"{pid.ProportionalityFactor} {pid.IntegrationPeriod.TotalSeconds} {pid.RegulatedExpression.Expression} {pid.ReferenceExpression.Expression}");
                // Both pump rules target StartStopLevel on P, so the pump has two entries and the
                // weir one.
                Assert.Equal(new[] { "StartStopLevel P", "StartStopLevel P", "Set W" }, control.ActionTargetDescriptions.Values.Select(d => d.TargetControl + " " + d.TargetId));
                // A start/stop rule switches on the pump's own start/stop flag.
                Assert.True(((Pump)data.Network.StructureCollection.Structures.Single(s => s.ID == "P")).StartStopLevelControlActive);
                Assert.Equal(new[] { "SH", "SQ" }, control.Sensors.Select(s => s.Id));
                Assert.Equal(new[] { "SH NodeWithId N1 WaterLevel", "SQ StructureWithId W DischargeAtStructureReach" },
                    control.SensorDescriptions.Select(d => d.Key + " " + Describe(d.Value)));
            }
        }

        [Theory]
        [InlineData(1, 9, 1, "P", "CX", "MU_ERR_UnknownStructureType", 1)]
        [InlineData(1, 1, 9, "P", "CX", "MU_ERR_ControlTypeNotSet", 1)]
        [InlineData(1, 1, 1, "", "CX", "Control:{0}Target structure ID is null.", 1)]
        [InlineData(1, 1, 1, "P", "Other", "MU_ERR_NoLogicalConditions", 0)]
        [InlineData(0, 1, 1, "P", "Other", null, 0)]
        public void ReportsRulesThatGiveNoStateAndControlsWithoutRules(int rtcComputationNo, int structureTypeNo, int controlTypeNo, string pumpId, string ruleControl, string error, int machines)
        {
            // RTCComputationNo 0 turns the control module off, and then no error is raised even
            // for a control without rules.
            using (TestDatabase db = Model(rtcComputationNo))
            {
                db.Insert("msm_Pump", StructureTests.Pump);
                // Structure type 9 and control type 9 are unknown, and an empty PumpID gives the
                // null-target error. RTCMUID "Other" moves the rule away from control CX, leaving
                // CX without rules.
                Control(db, "X", structureTypeNo, new { PumpID = pumpId }, new { RTCMUID = ruleControl, ControlTypeNo = controlTypeNo });

                Mike1DData data = db.Open();

                Assert.Equal(error == null ? new string[0] : new[] { error }, db.Errors);
                // The first three cases keep one machine with no states; the last two have no
                // machine.
                Assert.Equal(machines, data.ControlData.ControlStateMachines.Count);
                Assert.All(data.ControlData.ControlStateMachines, m => Assert.Empty(m.States));
                Assert.Empty(data.ControlData.ActionTargetDescriptions);
                Assert.Equal(rtcComputationNo == 1, data.UseControlModule);
            }
        }

        [Fact]
        public void SwitchesPumpsToDischargeControlAndClampsOrShapesTheOtherStructures()
        {
            using (TestDatabase db = Model())
            {
                // The rating table T1 is referenced by valve V.
                db.Insert("ms_TabD", new { TabID = "T1", Sqn = 1, Value1 = 100.0, Value2 = 1.0 })
                  .Insert("msm_Pump", StructureTests.Pump).Insert("msm_Weir", Weir, new { ControlTypeNo = 1, MinCrestLevel = 9.5, MaxCrestLevel = 10.0 })
                  .Insert("msm_Orifice", StructureTests.Orifice, new { MUID = "G", MinGateLevel = 8.5 })
                  .Insert("msm_Orifice", StructureTests.Orifice, new { MUID = "OW", MinGateLevel = 8.5 })
                  .Insert("msm_Valve", new { MUID = "V", _FromNodeID = "N1", _ToNodeID = "N2", InvertLevel = 7.8, ControlTypeNo = 1, Diameter = 0.3, Opening = 50.0, FlapNo = 0, RatingCurveID = "T1", MinValveOpening = 0.6, MaxValveOpening = 0.9 })
                  .Insert("msm_RTCPID", new { MUID = "PID", PFactor = 50.0 });
                // PID "None" has no msm_RTCPID row.
                Control(db, "P", 1, new { PumpID = "P" }, new { ControlTypeNo = 2, PID = "None" });
                // ControlTypeNo 3 on the weir sets its level from WeirLevel.
                Control(db, "W", 2, new { WeirID = "W" }, new { ControlTypeNo = 3, WeirLevel = "9.7" });
                // Control type 5 is put on gate G and orifice weir OW, and rules of type 6 with
                // sequence 2 follow for both.
                Control(db, "G", 3, new { OrifriceGateID = "G" }, new { ControlTypeNo = 5 });
                Control(db, "OW", 4, new { OrificeWeirID = "OW" }, new { ControlTypeNo = 5 });
                Control(db, "V", 5, new { ValveID = "V" }, new { ControlTypeNo = 2, PID = "PID" });
                db.Insert("msm_RTCRule", new { MUID = "RG6", RTCMUID = "CG", SequenceNo = 2, ControlTypeNo = 6, Condition = "" })
                  .Insert("msm_RTCRule", new { MUID = "ROW6", RTCMUID = "COW", SequenceNo = 2, ControlTypeNo = 6, Condition = "" });

                // Gate levels are written into expressions with a decimal point in any culture.
                CultureInfo culture = CultureInfo.CurrentCulture;
                // Restoring the culture in the finally block keeps de-DE from leaking into later
                // tests even when Open throws.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                Mike1DData data;
                try
                {
                    data = db.Open();
                }
                finally
                {
                    CultureInfo.CurrentCulture = culture;
                }

                // The PID rules give exactly these two errors, in this order.
                Assert.Equal(new[] { "{0} of {1} PID control ID not found.", "CT_ERR_PIDControlAttachedToNonVarSpeedPump" }, db.Errors);
                IStructure Find(string id) => data.Network.StructureCollection.Structures.Single(s => s.ID == id);
                var pump = (Pump)Find("P");
                // A PID rule on the pump turns discharge control on and turns start/stop control
                // and Implicit off.
                Assert.True(pump.DischargeControlActive && !pump.StartStopLevelControlActive && !pump.Implicit);
                // The crest level 9.0 from Weir is raised to MinCrestLevel 9.5.
                Assert.Equal(9.5, ((OverFlowFormula)Find("W")).CrestLevel);
                // The expected opening equals MinValveOpening 0.6, although the row's Opening is
                // 50.0.
                Assert.Equal(0.6, ((Valve)Find("V")).ValveOpening);
                IAction[] actions = data.ControlData.ControlStateMachines.Select(m => m.States[0].Action).ToArray();
                // Machines follow control insertion order P, W, G, OW, V. Skipping P, the first
                // actions are the weir's WeirLevel 9.7, then 9 for G and 8.5 for OW under control
                // type 5.
                Assert.Equal(new[] { "9.7", "9", "8.5" }, actions.Skip(1).Take(3).Select(a => ((ActionSet)a).ValueExpression.Expression));
                // A second max or min rule on a gate gets its level too.
                Assert.Equal(new[] { "8.5", "9" }, data.ControlData.ControlStateMachines.Skip(2).Take(2).Select(m => ((ActionSet)m.States[1].Action).ValueExpression.Expression));
                // The valve's PFactor of 50 comes out as 0.5.
                Assert.Equal(0.5, ((ActionPID)actions[4]).ProportionalityFactor);
                // Gate G starts at level 9 and the third point of its polygon lies at 10000;
                // orifice weir OW starts at 8.5 with -10000.
                Assert.Equal(new[] { "9 10000", "8.5 -10000" }, new[] { "G", "OW" }.Select(id => (Orifice)Find(id)).Select(o => o.InitialGateLevel + " " + Assert.Single(o.GatePolygons).Points[2].Y));
            }
        }

        [Fact]
        public void DescribesSensorsForEachLocationAndTypeAndReportsAmbiguousOnes()
        {
            using (TestDatabase db = Model())
            {
                var locations = new { NodeLocationID = "N1", LinkLocationID = "L1", WeirLocationID = "W", OrificeLocationID = "O", PumpLocationID = "P", ValveLocationID = "V", ComponentID = "C" };
                // The array holds pairs of LocationNo and TypeNo. Each pair becomes a sensor whose
                // MUID joins the two with a dash, such as "3-2".
                int[] sensors = { 1, 1, 2, 2, 3, 2, 4, 3, 5, 6, 7, 7, 1, 14, 1, 4, 2, 5, 3, 5, 4, 5, 5, 5, 7, 5, 1, 2, 3, 4, 1, 5 };
                for (int i = 0; i < sensors.Length; i += 2)
                {
                    // Every sensor gets all the location columns, so LocationNo alone decides
                    // which one is read.
                    db.Insert("msm_RTCSensor", locations, new { MUID = sensors[i] + "-" + sensors[i + 1], LocationNo = sensors[i], TypeNo = sensors[i + 1] });
                }

                Mike1DData data = db.Open();

                // Three of the sixteen sensors raise the generic error, yet all sixteen still get
                // a description.
                Assert.Equal(Enumerable.Repeat("GE_ERR_Generic", 3), db.Errors);
                // Only the valve sensor 7-7 and the node sensor 1-14 are boolean sensors.
                Assert.Equal(new[] { "7-7", "1-14" }, data.ControlData.Sensors.OfType<ISensor<bool>>().Select(s => s.Id));
                // Type 5 sensors are described as transport of component C. On structures their
                // location is the structure reach, prefixed with its kind, as in "Weir:W".
                Assert.Equal(new[]
                {
                    "1-1 NodeWithId N1 WaterLevel", "2-2 GlobalLocation L1 Discharge", "3-2 StructureWithId W DischargeAtStructureReach",
                    "4-3 StructureWithId O WaterDepth", "5-6 StructureWithId P Pump", "7-7 StructureWithId V Valve", "1-14 NodeWithId N1 ",
                    "1-4 NodeWithId N1 C", "2-5 GlobalLocation L1 C Transport", "3-5 StructureReachWithId Weir:W C Transport",
                    "4-5 StructureReachWithId Orifice:O C Transport", "5-5 StructureReachWithId Pump:P C Transport",
                    "7-5 StructureReachWithId Valve:V C Transport", "1-2 NodeWithId N1 ", "3-4 StructureWithId W C", "1-5 NodeWithId N1 C Transport",
                }, data.ControlData.SensorDescriptions.Select(d => d.Key + " " + Describe(d.Value)));
            }
        }

        [Theory]
        [InlineData(8, 1, "DateTime RP_Action_onPump_P ")]
        [InlineData(9, 1, "TimeSpan RP_Action_onPump_P ")]
        [InlineData(8, 9, null)]
        public void GivesDateAndTimeSensorsTheActionOfTheirRuleAndDropsThemWithoutOne(int typeNo, int structureTypeNo, string expected)
        {
            using (TestDatabase db = Model())
            {
                // LocationNo 8 ties the sensor to the rule named in RuleID instead of to a network
                // location. TypeNo 8 and 9 give date and time-span sensors.
                db.Insert("msm_Pump", StructureTests.Pump).Insert("msm_RTCSensor", new { MUID = "S", LocationNo = 8, TypeNo = typeNo, RuleID = "RP" });
                // The rule's condition consists of the sensor S.
                Control(db, "P", structureTypeNo, new { PumpID = "P" }, new { ControlTypeNo = 1, Condition = "S" });

                Mike1DData data = db.Open();

                // With structure type 9 the control is rejected, and the sensor is dropped along
                // with its rule.
                Assert.Equal(expected == null ? new[] { "MU_ERR_UnknownStructureType" } : new string[0], db.Errors);
                Assert.Equal(expected == null ? new string[0] : new[] { "S" }, data.ControlData.Sensors.OfType<ISensor<bool>>().Select(s => s.Id));
                Assert.Equal(expected, data.ControlData.SensorDescriptions.Select(d => Describe(d.Value)).SingleOrDefault());
            }
        }

        [Fact]
        public void KeepsXYTablesSortedAndDateTablesInRowOrder()
        {
            using (TestDatabase db = Model())
            {
                // Types 50 and 51 become XY and date tables, while type 1 is left out of
                // TableInfos.
                db.Insert("ms_Tab", new { MUID = "XY", TypeNo = 50 }).Insert("ms_Tab", new { MUID = "Date", TypeNo = 51 }).Insert("ms_Tab", new { MUID = "Other", TypeNo = 1 });
                foreach (string tab in new[] { "XY", "Date", "Other" })
                {
                    // The larger values come first in Sqn order.
                    db.Insert("ms_TabD", new { TabID = tab, Sqn = 1, Value1 = 3.0, Value2 = 30.0, DateTime = new DateTime(2020, 1, 1, 6, 0, 0) })
                      .Insert("ms_TabD", new { TabID = tab, Sqn = 2, Value1 = 1.0, Value2 = 10.0, DateTime = new DateTime(2020, 1, 1, 3, 0, 0) });
                }

                Mike1DData data = db.Open();

                Assert.Equal(new[] { "XY", "Date" }, data.ControlData.TableInfos.Tables.Keys);
                var xy = (XYTable)data.ControlData.TableInfos.Tables["XY"];
                // The XY table is sorted by x: rows (3, 30) and (1, 10) become x 1, 3 and y 10,
                // 30.
                Assert.Equal(new[] { 1.0, 3.0, 10.0, 30.0 }, xy.XValues.Concat(xy.YValues));
                var date = (DateTimeYTable)data.ControlData.TableInfos.Tables["Date"];
                // The date table keeps Sqn order, 06:00 before 03:00, without sorting.
                Assert.Equal(new[] { 6, 3 }, date.XValues.Select(d => d.Hour));
                Assert.Equal(new[] { 30.0, 10.0 }, date.YValues);
            }
        }
    }
}
