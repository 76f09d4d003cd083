/*
 * Rainfall-runoff models, alone or together with HD, are opened here, and the catchments,
 * parameters and result files built from the RR project and catchment rows are checked. RRModel
 * inserts the active project with a distinct time step for each model kind, plus the run mode and
 * configuration rows. Catchment adds a 100 m square polygon, which fixes the area at 10000 m² and
 * the centre 50 m in from the corner. Single picks the one catchment of a given type. Each test
 * inserts its rows, opens once and checks the result.
 */
using System;
using System.IO;
using System.Linq;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Mike1D.HDParameterDataAccess;
using LANNOLOR.Mike1D.Mike1DDataAccess;
using LANNOLOR.Mike1D.RainfallRunoffModule;
using LANNOLOR.Mike1D.RainfallRunoffModule.LID;
using Xunit;

namespace LANNOLOR.Mike1D.AmeliaBridge.Tests
{
    public class RainfallRunoffTests
    {
        /// <summary>
        /// The active RR project "Rain" (time-area 60 s, kinematic wave 30 s, linear reservoir
        /// 120 s, UHM 300 s, RDI 4 h, fast step 60 s), the run mode and the configuration rows
        /// the catchment models index.
        /// </summary>
        private static TestDatabase RRModel(TestDatabase db, int runEngineMode = 1, object project = null)
        {
            // The distinct step values let a test tell from TimeStep which project setting a
            // catchment used. project adds further columns to this row, such as hotstart or output
            // settings.
            return db.Insert("msm_RRProject", new { MUID = "Rain", ScenarioID = "Base", ActiveProject = 1, ComputationBegin = new DateTime(2020, 1, 1), ComputationEnd = new DateTime(2020, 1, 3),
                         TADt = 60.0, KWDt = 30.0, DtWetPeriodSec = 120, UHMDt = 300.0, RDIIDtSRCHour = 4.0, RDIIDtFRCSec = 60.0 }, project)
                     .Insert("m_Configuration", new { MUID = "RunEngineMode", ValueInt = runEngineMode })
                     .Insert("m_Configuration", new { MUID = "RUNOFF_A_INITLOSS_RECOVER", ValueDouble = 3.6 })
                     .Insert("m_Configuration", new { MUID = "RUNOFF_C_INITLOSS_RECOVER", ValueDouble = 3.6 })
                     .Insert("m_Configuration", new { MUID = "NL_CONCEPT_DRYDEPTH", ValueDouble = 0.001 });
        }

        /// <summary>
        /// A catchment row on the 100 m square at (x, 0); <paramref name="more"/> adds columns.
        /// </summary>
        private static TestDatabase Catchment(TestDatabase db, string id, int modelNo, double x = 0, object more = null)
        {
            // The polygon lists four corners; the opened geometry has five points, so it comes
            // back closed.
            return db.Insert("msm_Catchment", new { MUID = id, HydrologicalModelNo = modelNo, Geometry = TestDatabase.Polygon(x, 0, x + 100, 0, x + 100, 100, x, 100) }, more);
        }

        private static T Single<T>(Mike1DData data)
        {
            return Assert.Single(data.RainfallRunoffData.Catchments.OfType<T>());
        }

        [Fact]
        public void OpensAnRROnlyModelWithACatchmentOfEachPlainModel()
        {
            using (var db = RRModel(new TestDatabase(), 1, new { RDIHotstartNo = 1, RDIHotstartFileName = "hotstart/rdi.res1d" }))
            {
                // Model 0 is not opened and gives the CatchmentNotActive warning.
                Catchment(db, "Foul", 0);
                // An Area column of 0.5 overrides the 10000 m² polygon area and comes out as
                // 500000.
                Catchment(db, "TA", 1, 0, new { Area = 0.5, Persons = 12.0, AddFlowNo = 1, AddFlow = 0.02 });
                Catchment(db, "KW", 3, 200);
                Catchment(db, "C", 5, 400);
                Catchment(db, "C2", 6, 600);
                Catchment(db, "UHM", 7, 800, new { ModelUHMMethodNo = 1, ModelUHMLossModelNo = 2, ModelUHMLagTimeMethodNo = 1 });
                // RdiiArea 50 is a percentage of the polygon: 50 × 10000 / 100 = 5000 m².
                Catchment(db, "RDI", 9, 1000, new { RdiiArea = 50.0 });

                Mike1DData data = db.Open();

                Assert.Empty(db.Errors);
                Assert.Equal(new[] { "MU_WAR_CatchmentNotActive" }, db.Warnings);
                Assert.True(data.UseRR && !data.UseHD);
                ICatchmentData[] catchments = data.RainfallRunoffData.Catchments.Cast<ICatchmentData>().ToArray();
                Assert.Equal(new[] { "TimeArea TA", "KinematicWave KW", "LinearReservoir C", "LinearReservoir C2", "UHM UHM", "NAM RDI" }, catchments.Select(c => c.Type() + " " + c.Name));
                // Each model takes its own project step: time-area 60, kinematic wave 30, both
                // linear reservoir kinds 120 from DtWetPeriodSec, UHM 300, and RDI 4 hours.
                Assert.Equal(new[] { 60.0, 30, 120, 120, 300, 4 * 3600 }, catchments.Select(c => c.TimeStep.TotalSeconds));
                Assert.Equal(new[] { 500000.0, 10000, 10000, 10000, 10000, 5000 }, catchments.Select(c => c.Area));
                Assert.Equal(new[] { 50.0, 50 }, new[] { catchments[0].CenterPoint.X, catchments[0].CenterPoint.Y });
                Assert.Equal(5, catchments[0].CatchmentGeometry.Count);
                Assert.Equal(new[] { 12.0, 0.02 }, new[] { catchments[0].Persons, catchments[0].AdditionalFlow });
                Assert.All(catchments, c => Assert.Equal(new DateTime(2020, 1, 3), c.EndTime));
                // Model 5 gives reservoir model C and model 6 gives C2.
                Assert.Equal(new[] { CatchmentLinearReservoir.ModelType.ModelC, CatchmentLinearReservoir.ModelType.ModelC2 },
                             catchments.OfType<CatchmentLinearReservoir>().Select(c => c.Model));
                // The RDI hotstart has no time of its own, so it starts at ComputationBegin, and
                // its path is resolved under the database folder.
                HotstartInfo hotstart = Assert.Single(data.RainfallRunoffData.Parameters.HotstartInfos);
                Assert.Equal(new DateTime(2020, 1, 1), hotstart.Time);
                Assert.Equal(Path.Combine(db.Folder, "hotstart", "rdi.res1d"), hotstart.FilePath.FullFilePath);
            }
        }

        /// <summary>
        /// A row with RdiiArea and one of these model numbers opens as three catchments. These are
        /// the RDI part, the runoff part named with the model suffix, and a combined catchment
        /// under the original id that holds both.
        /// </summary>
        [Theory]
        [InlineData(2, " - Time-Area (A)")]
        [InlineData(4, " - Kinematic wave (B)")]
        [InlineData(8, " - UHM")]
        [InlineData(10, " - Linear reservoir (C)")]
        [InlineData(11, " - Linear reservoir (C)")]
        public void CombinesRDIWithARunoffPartAtTheFastTimeStep(int modelNo, string suffix)
        {
            using (var db = RRModel(new TestDatabase()))
            {
                Catchment(db, "X", modelNo, 0, new { RdiiArea = 20.0 });

                Mike1DData data = db.Open();

                ICatchmentData[] parts = data.RainfallRunoffData.Catchments.Cast<ICatchmentData>().ToArray();
                Assert.Equal(new[] { "X - RDI", "X" + suffix, "X" }, parts.Select(c => c.Name));
                // The runoff part runs at the 60 s fast step from RDIIDtFRCSec rather than its own
                // model step, while the RDI part keeps 4 hours.
                Assert.Equal(new[] { 4 * 3600.0, 60, 60 }, parts.Select(c => c.TimeStep.TotalSeconds));
                // RdiiArea 20 of the 10000 m² square gives 2000 m².
                Assert.Equal(2000, parts[0].Area);
                Assert.Equal(new[] { "X - RDI", "X" + suffix }, ((CatchmentCombined)parts[2]).CombinedCatchments.Select(p => p.Key));
            }
        }

        /// <summary>
        /// LocalNo 1 takes the initial loss from the named parameter set and 2 from the row's own
        /// value. For model 5, set P1 gives 0.3 and the row gives 0.1. Models 5 and 10 read the C1
        /// columns; 6 and 11 read the C2 columns.
        /// </summary>
        [Theory]
        [InlineData(5, 1, 2, CatchmentLinearReservoir.ModelType.ModelC, 0.3)]
        [InlineData(5, 2, 1, CatchmentLinearReservoir.ModelType.ModelC, 0.1)]
        [InlineData(6, 2, 1, CatchmentLinearReservoir.ModelType.ModelC2, 0.4)]
        [InlineData(6, 1, 2, CatchmentLinearReservoir.ModelType.ModelC2, 0.2)]
        [InlineData(10, 1, 2, CatchmentLinearReservoir.ModelType.ModelC, 0.3)]
        [InlineData(11, 2, 1, CatchmentLinearReservoir.ModelType.ModelC2, 0.4)]
        public void TakesLinearReservoirParametersFromTheSetOrTheRow(int modelNo, int c1LocalNo, int c2LocalNo, CatchmentLinearReservoir.ModelType model, double initialLoss)
        {
            using (var db = RRModel(new TestDatabase()))
            {
                db.Insert("msm_HParC", new { MUID = "P1", Iloss = 0.3 }).Insert("msm_HParC", new { MUID = "P2", Iloss = 0.4 });
                Catchment(db, "X", modelNo, 0, new { ModelC1LocalNo = c1LocalNo, ModelC1ParCID = "P1", ModelC1ILoss = 0.1, ModelC2LocalNo = c2LocalNo, ModelC2ParCID = "P2", ModelC2ILoss = 0.2 });

                var catchment = Single<CatchmentLinearReservoir>(db.Open());

                Assert.Equal(model, catchment.Model);
                Assert.Equal(initialLoss, catchment.InitialLossMax);
            }
        }

        [Fact]
        public void SizesLIDsOnKinematicWaveCatchmentsAndRejectsTheRest()
        {
            using (var db = RRModel(new TestDatabase()))
            {
                Catchment(db, "KW", 3);
                Catchment(db, "TA", 1, 200);
                db.Insert("msm_LIDcontrol", new { MUID = "Trench", LIDTypeNo = (int)LidTypes.InfiltrationTrench, Height = 0.5, DrainCapacityTypeNo = 1, DrainCapacityArea = 40.0 })
                  .Insert("msm_LIDusage", new { MUID = "Absolute", CatchmentID = "KW", LidID = "Trench", CollectingNo = 0, UnitArea = 5.0, CollectingArea = 100.0, ReplicateNumber = 2 })
                  .Insert("msm_LIDusage", new { MUID = "Percent", CatchmentID = "KW", LidID = "Trench", CollectingNo = 1, UnitAreaPercent = 1.0, CollectingAreaPercent = 10.0, ReplicateNumber = 3 })
                  .Insert("msm_LIDusage", new { MUID = "OnTimeArea", CatchmentID = "TA", LidID = "Trench", CollectingNo = 0, UnitArea = 5.0, CollectingArea = 100.0, ReplicateNumber = 1 })
                  .Insert("msm_LIDusage", new { MUID = "TooSmall", CatchmentID = "KW", LidID = "Trench", CollectingNo = 0, UnitArea = 5.0, CollectingArea = 4.0, ReplicateNumber = 1 });

                Mike1DData data = db.Open();

                InfiltrationTrench[] lids = Single<CatchmentKinematicWave>(data).StormWaterLIDs.Cast<InfiltrationTrench>().ToArray();
                Assert.Equal(new[] { "Absolute", "Percent" }, lids.Select(l => l.Name));
                // Absolute sizes are multiplied by ReplicateNumber: 5 × 2 = 10. Percentages are of
                // the 10000 m² catchment: 1% is 100, × 3 = 300.
                Assert.Equal(new[] { 10.0, 300 }, lids.Select(l => l.Area));
                // Collecting areas work the same way: 100 × 2 = 200, and 10% of 10000 is 1000, × 3
                // = 3000.
                Assert.Equal(new[] { 200.0, 3000 }, lids.Select(l => l.TotalCollectingArea));
                // Drainage capacity is DrainCapacityArea 40 divided by the total collecting area:
                // 40 / 200 = 0.2 and 40 / 3000.
                Assert.Equal(new[] { 0.2, 40.0 / 3000 }, lids.Select(l => l.Storage.DrainageCapacity));
                Assert.Empty(Single<CatchmentTimeArea>(data).StormWaterLIDs);
                // The usage on the time-area catchment, and the one whose collecting area 4 is
                // below its unit area 5, are each dropped with a generic error.
                Assert.Equal(new[] { "GE_ERR_Generic", "GE_ERR_Generic" }, db.Errors);
            }
        }

        /// <summary>
        /// RROutputNo 1 or none names the file from project Rain, scenario Base and RR. 2 places it
        /// under RRFolderPath and 3 uses RRName; the HTML log and summary follow that stem. The
        /// extra StandardCatchment file keeps the project-based name even with RRName. It appears
        /// for a kinematic wave catchment only when RUNOFF_B_ExtraOutput is 1, and for the model 9
        /// catchment even at 0.
        /// </summary>
        [Theory]
        [InlineData(1, 3, 1, "RainBaseRR.res1d", "RainBaseRR_ErrorLog.html", "RainBaseRRAdd.res1d")]
        [InlineData(null, 3, 0, "RainBaseRR.res1d", "RainBaseRR_ErrorLog.html", null)]
        [InlineData(2, 3, 0, @"res\RainBaseRR.res1d", @"res\RainBaseRR_ErrorLog.html", null)]
        [InlineData(3, 9, 0, "out/Mine.res1d", "out/Mine_ErrorLog.html", "RainBaseRRAdd.res1d")]
        public void NamesTheRRResultFiles(int? outputNo, int modelNo, int extraOutput, string results, string errorLog, string additional)
        {
            using (var db = RRModel(new TestDatabase(), 1, new { RROutputNo = outputNo, RRFolderPath = "res", RRName = "out/Mine.res1d" }))
            {
                db.Insert("m_Configuration", new { MUID = "RUNOFF_B_ExtraOutput", ValueInt = extraOutput });
                Catchment(db, "X", modelNo);

                Mike1DData data = db.Open();

                Assert.Equal(results, data.ResultSpecifications.Single(r => r.Id == "StandardRainfallRunoff").Connection.FilePath.Path);
                Assert.Equal(errorLog, data.FilePathHtmlErrorLog.Path);
                Assert.Equal(errorLog.Replace("ErrorLog", "Summary"), data.FilePathHtmlSummary.Path);
                Assert.Equal(additional, data.ResultSpecifications.SingleOrDefault(r => r.Id == "StandardCatchment")?.Connection.FilePath.Path);
            }
        }

        [Fact]
        public void RunsHDWithRRAtAFixedTimeStep()
        {
            using (var db = RRModel(OpenTests.HDModel(new { TimeStepType = 2 }), 2))
            {
                // Adds the HD network to a database that already holds both projects.
                OpenTests.Network(db);
                Catchment(db, "KW", 3);

                // Run mode 2 with HD TimeStepType 2 forces fixed time stepping and warns. The HTML
                // logs are named after the HD project, and catchments end at the RR project's
                // ComputationEnd.
                Mike1DData data = db.Open();

                Assert.True(data.UseHD && data.UseRR);
                Assert.Equal(TimeSteppingType.FixedTimestep, data.TimeStepping.Type);
                Assert.Contains(db.Warnings, w => w.StartsWith("Run HD and RR"));
                Assert.Equal("SimBase_ErrorLog.html", data.FilePathHtmlErrorLog.FileName);
                Assert.Equal(new DateTime(2020, 1, 3), Single<CatchmentKinematicWave>(data).EndTime);
            }
        }
    }
}
