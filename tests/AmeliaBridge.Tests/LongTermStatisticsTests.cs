/*
 * HD models with long-term statistics switched on are opened here, and the LongTermStatisticsData
 * built from the LTS tables is checked. LtsModel gives each test the shared network, the job list
 * name "jobs.MJL" and the msm_LTSResult row. Tests then add condition, result and selection rows
 * and call Open, sometimes with an options dictionary. Items flattens the result items into one
 * string so whole result specifications compare as text. Rows with unsupported numbers make Open
 * throw rather than report a diagnostic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LANNOLOR.Mike1D.Mike1DDataAccess;
using Xunit;

namespace LANNOLOR.Mike1D.AmeliaBridge.Tests
{
    public class LongTermStatisticsTests
    {
        /// <summary>
        /// The shared network under an HD project with long-term statistics on, the job list
        /// "jobs.MJL" and the one result row every such model needs.
        /// </summary>
        private static TestDatabase LtsModel(int generateJobListNo = 0)
        {
            // GenerateJobListNo is the database's own choice, which the LTSJobList open option can
            // override.
            TestDatabase db = OpenTests.HDModel(new { LTSNo = 1, GenerateJobListNo = generateJobListNo, MJLFileName = "jobs.MJL" });
            return OpenTests.Network(db).Insert("msm_LTSResult", new { Dth = 1.0, DtQV = 0.5, DtQTn = 0.25, EmissionsNo = 0 });
        }

        /// <summary>
        /// Each result item as "type location id list".
        /// </summary>
        private static string Items(Mike1DData data)
        {
            // Fields are joined with spaces and trimmed, so an item with no location id or list
            // ends at its location type, as in "Level AllLinks".
            return string.Join("; ", data.LongTermStatistics.ResultSpecification.ResultSpecificationItems
                .Select(i => string.Join(" ", i.ResultType, i.LocationType, i.LocationId, string.Join(",", i.LocationIdList)).Trim()));
        }

        [Fact]
        public void OpensStatisticsWithConditionsAndResults()
        {
            using (TestDatabase db = LtsModel(1))
            {
                // MINHOURSBETWEENRAINS is read in hours, as are the start and stop times below:
                // 1.5 becomes 90 minutes and 2.0 two hours.
                db.Insert("m_Configuration", new { MUID = "MINHOURSBETWEENRAINS", ValueDouble = 2.0 })
                  .Insert("m_Configuration", new { MUID = "INCLUDE_DTMINMAX_IN_JOBLIST", ValueInt = 1 })
                  .Insert("msm_LTSInito", new { InitCondNo = 1 })
                  .Insert("msm_LTSInit", new { HotStartFilename = "hot.prf", InitDate = new DateTime(2020, 1, 1, 6, 0, 0), InitFrom = 0.0, InitTo = 1.0 })
                  .Insert("msm_LTSJobStart", new { MUID = "S1", ConditionNo = 1, LocationNo = 1, LocationID = "N1", StartTime = 1.5, StartValue = 0.2 })
                  .Insert("msm_LTSJobStop", new { StopTime = 2.0, StopValue = 0.1 })
                  .Insert("msm_LTSRunS", new { MUID = "R1", ConditionNo = 1, LocationNo = 2, LocationID = "N1", StopTime = 1.0, StopValue = 9.0 })
                  .Insert("msm_LTSRunS", new { MUID = "R2", ConditionNo = 2, LocationNo = 2, LocationID = "N2", StopTime = 48.0, StopValue = 0.0 })
                  .Insert("msm_LTSRunM", new { MUID = "G1", Condition1 = "R1", Condition3 = "R2" })
                  .Insert("msm_LTSResultLocal", new { ElementTypeNo = 1, ResultNo = 3, StatLocationNo = 1, EventLimit = 10 })
                  .Insert("msm_LTSResultLocal", new { ElementTypeNo = 2, ResultNo = 1, StatLocationNo = 1, SaveNo = 2, EventLimit = 5 });

                Mike1DData data = db.Open();

                Assert.Empty(db.Errors);
                LongTermStatisticsData lts = data.LongTermStatistics;
                Assert.True(lts.GenerateLTSJobList);
                // With job list generation on, both file names come from the project and scenario,
                // giving SimBase, instead of the stored "jobs.MJL".
                Assert.Equal("SimBase.MJL", lts.JobListFilePath.FileName);
                Assert.Equal("SimBase.ERF", lts.ResultFilePath.FileName);
                Assert.Equal(TimeSpan.FromHours(2), lts.MinimumTimeBetweenRain);
                Assert.True(lts.IncludeDtMinMaxInJoblistFile);
                LTSInitialCondition init = Assert.Single(lts.InitialConditions);
                Assert.Equal(("hot.prf", new DateTime(2020, 1, 1, 6, 0, 0), 1.0), (init.HotStartFile.FileName, init.DateToUseInHotStartFile, init.EndInflow));
                LTSJobStartCondition start = Assert.Single(lts.JobStartConditions);
                // ConditionNo 1 gives FlowAbove at location N1.
                Assert.Equal((LTSConditionTypes.FlowAbove, "N1", TimeSpan.FromMinutes(90)), (start.ConditionType, start.LocationId, start.Time));
                Assert.Equal(TimeSpan.FromHours(2), Assert.Single(lts.JobStopConditions).Time);
                // A water-level condition is always at a node; a run time keeps its location.
                LTSRuntimeStopConditionCollection group = Assert.Single(lts.JobRuntimeStopConditionCollections);
                // The group lists R1 then R2 from Condition1 and Condition3 and skips the missing
                // Condition2. R2, with ConditionNo 2 and LocationNo 2, keeps NodeSelection.
                Assert.Equal(new[] { "R1 MaxWaterLevel Node", "R2 RunTime NodeSelection" }, group.Select(c => c.Id + " " + c.ConditionType + " " + c.LocationType));
                // The node row with ResultNo 3 and StatLocationNo 1 yields two Energy items, one
                // at nodes and one at all discretization points. The link row with ResultNo 1
                // yields Level AllLinks.
                Assert.Equal("Energy Node; Energy AllDiscretizationPoints; Level AllLinks", Items(data));
                // SaveNo 2 on the link row sets AllUnsavedAtJobEnd on its item, the third in the
                // list.
                Assert.Equal(LTSReachLocationTypes.AllUnsavedAtJobEnd, lts.ResultSpecification.ResultSpecificationItems[2].ReachLocationType);
            }
        }

        /// <summary>
        /// With no option the database value decides; true, false, Generate and Skip override it.
        /// NotSet with a stored 0 stays off, and the string "yes" turns generation on.
        /// </summary>
        [Theory]
        [InlineData(null, 1, true)]
        [InlineData(null, 0, false)]
        [InlineData(true, 0, true)]
        [InlineData(false, 1, false)]
        [InlineData(AmeliaBridge.GenerateJobListOption.Skip, 1, false)]
        [InlineData(AmeliaBridge.GenerateJobListOption.NotSet, 0, false)]
        [InlineData(AmeliaBridge.GenerateJobListOption.Generate, 0, true)]
        [InlineData("yes", 0, true)]
        public void JobListOptionOverridesDatabaseChoice(object option, int generateJobListNo, bool generate)
        {
            using (TestDatabase db = LtsModel(generateJobListNo))
            {
                var options = new Dictionary<string, object>();
                // A null option adds no LTSJobList key at all, so the stored GenerateJobListNo
                // decides.
                if (option != null)
                {
                    options["LTSJobList"] = option;
                }

                LongTermStatisticsData lts = db.Open(null, options).LongTermStatistics;

                Assert.Equal(generate, lts.GenerateLTSJobList);
                // Only a generated job list is renamed after the project; otherwise the stored
                // MJLFileName is kept.
                Assert.Equal(generate ? "SimBase.MJL" : "jobs.MJL", lts.JobListFilePath.FileName);
            }
        }

        /// <summary>
        /// FlexibleLoad swaps a .prf hotstart extension for .res1d and warns; without it the name
        /// is kept and no warning is raised.
        /// </summary>
        [Theory]
        [InlineData(false, "hot.prf")]
        [InlineData(true, "hot.res1d")]
        public void FlexibleLoadRenamesAPrfHotstart(bool flexibleLoad, string fileName)
        {
            using (TestDatabase db = LtsModel())
            {
                db.Insert("msm_LTSInito", new { InitCondNo = 1 })
                  .Insert("msm_LTSInit", new { HotStartFilename = "hot.prf", InitDate = new DateTime(2020, 1, 1), InitFrom = 0.0, InitTo = 1.0 });

                LongTermStatisticsData lts = db.Open(null, new Dictionary<string, object> { { "FlexibleLoad", flexibleLoad } }).LongTermStatistics;

                Assert.Equal(fileName, Assert.Single(lts.InitialConditions).HotStartFile.FileName);
                Assert.Equal(flexibleLoad, db.Warnings.Contains("MU_WAR_HotstartFileTypeChangedToRes1d"));
            }
        }

        /// <summary>
        /// Element type 1 reads only the msm_Node entries of "Sel" and adds one
        /// AllDiscretizationPointsAtNode item per node. Element type 2 reads only the msm_Link
        /// entry and adds no extra items.
        /// </summary>
        [Theory]
        [InlineData(1, "Flow NodeSelection Sel N1,N2; Flow AllDiscretizationPointsAtNode N1; Flow AllDiscretizationPointsAtNode N2")]
        [InlineData(2, "Flow Link Sel L1")]
        public void ResultSelectionListsItsOwnTable(int elementTypeNo, string items)
        {
            using (TestDatabase db = LtsModel())
            {
                db.Insert("m_Selection", new { SelectionID = "Sel", TableName = "msm_Node", ItemMUID = "N1" })
                  .Insert("m_Selection", new { SelectionID = "Sel", TableName = "msm_Node", ItemMUID = "N2" })
                  .Insert("m_Selection", new { SelectionID = "Sel", TableName = "msm_Link", ItemMUID = "L1" })
                  .Insert("msm_LTSResultLocal", new { ElementTypeNo = elementTypeNo, ResultNo = 2, StatLocationNo = 2, StatLocation = "Sel", EventLimit = 3 });

                Assert.Equal(items, Items(db.Open()));
            }
        }

        [Fact]
        public void EmptyRuntimeGroupIsWarnedAndLeftOut()
        {
            using (TestDatabase db = LtsModel())
            {
                // Blank condition names are skipped: G1 keeps only R1, and G2, with all five
                // blank, is left out with a warning.
                db.Insert("msm_LTSRunS", new { MUID = "R1", ConditionNo = 3, LocationNo = 1, LocationID = "N1", StopTime = 1.0, StopValue = 0.5 })
                  .Insert("msm_LTSRunM", new { MUID = "G1", Condition1 = "", Condition2 = "R1", Condition3 = "" })
                  .Insert("msm_LTSRunM", new { MUID = "G2", Condition1 = "", Condition2 = "", Condition3 = "", Condition4 = "", Condition5 = "" });

                Mike1DData data = db.Open();

                // Other warnings may be raised while opening, so only the ones mentioning LTS are
                // compared.
                Assert.Equal(new[] { "MU_WAR_LTSRuntimeStopConditionIsEmpty" }, db.Warnings.Where(w => w.Contains("LTS")));
                Assert.Equal("R1", Assert.Single(Assert.Single(data.LongTermStatistics.JobRuntimeStopConditionCollections)).Id);
            }
        }

        /// <summary>
        /// Each row carries a code that Open does not support; the msm_LTSRunM row instead names a
        /// condition, R9, that no msm_LTSRunS row defines.
        /// </summary>
        public static TheoryData<string, object> UnsupportedRows => new TheoryData<string, object>
        {
            { "msm_LTSJobStart", new { MUID = "S1", ConditionNo = 2, LocationNo = 1, StartTime = 1.0, StartValue = 1.0 } },
            { "msm_LTSJobStart", new { MUID = "S1", ConditionNo = 1, LocationNo = 4, StartTime = 1.0, StartValue = 1.0 } },
            { "msm_LTSRunS", new { MUID = "R1", ConditionNo = 5, LocationNo = 1, StopTime = 1.0, StopValue = 1.0 } },
            { "msm_LTSRunM", new { MUID = "G1", Condition1 = "R9" } },
            { "msm_LTSResultLocal", new { ElementTypeNo = 1, ResultNo = 10, StatLocationNo = 1, EventLimit = 1 } },
        };

        [Theory]
        [MemberData(nameof(UnsupportedRows))]
        public void UnsupportedNumberOrUnknownConditionThrows(string table, object row)
        {
            using (TestDatabase db = LtsModel())
            {
                db.Insert(table, row);

                // Open throws NotImplementedException instead of recording an error, so these
                // cases never reach db.Errors.
                Assert.Throws<NotImplementedException>(() => db.Open());
            }
        }
    }
}
