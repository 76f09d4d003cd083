/*
 * Checks how link cross sections, flow resistance and topography are built when the test database
 * is opened. Model adds link L2 with overridable columns, Crs adds a raw section from (HX, WZ)
 * pairs, and Global fetches the section stored for a link without a topography id. ErrorItems
 * walks the diagnostics tree to reach the arguments of an error, which the list of ids in
 * db.Errors does not show. The tests cover section types per link type, checks on height-width and
 * open tables, stored processed tables, where resistance comes from, topography chainages and
 * maximum dx.
 */
using System.Collections.Generic;
using System.Linq;
using LANNOLOR.Mike1D.CrossSectionModule;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Mike1D.Mike1DDataAccess;
using Xunit;

namespace LANNOLOR.Mike1D.AmeliaBridge.Tests
{
    public class CrossSectionTests
    {
        /// <summary>
        /// The network of <see cref="OpenTests.Network"/>, the material "Steel" and a rectangular,
        /// non-pressure link L2 from N1 to N2 with Manning friction of its own; the properties of
        /// <paramref name="link"/> add or replace columns of L2.
        /// </summary>
        private static TestDatabase Model(object link)
        {
            // L2's own resistance columns (Manning 0.013, Rough 0.25, HWCoef 120, ManBott and
            // ManTop 0.02) differ from Steel's (80, 0.5, 130), so each resistance test can tell
            // which source was used.
            return OpenTests.Network(OpenTests.HDModel())
                .Insert("ms_Material", new { MUID = "Steel", Manning = 80.0, EQRough = 0.5, HWCoef = 130.0 })
                .Insert("msm_Link", OpenTests.Link("L2", "N1", "N2", 0, 100), new { TypeNo = 3, Width = 1.0, Height = 0.8, PMApprNo = 0, FricNo = 2, MaterialID = "Steel", Manning = 0.013, Rough = 0.25, HWCoef = 120.0, ManBott = 0.02, ManTop = 0.02 }, link);
        }

        /// <summary>
        /// An ms_CRS row and its ms_CRSD rows from (HX, WZ) pairs in Sqn order.
        /// </summary>
        private static TestDatabase Crs(TestDatabase db, string id, int typeNo, params double[] hxwz)
        {
            // AllowRecalculation 1 makes the section come from these raw points. The processed
            // rows used when it is 0 are shown in
            // StoredProcessedTablesAreUsedWithoutRecalculation.
            db.Insert("ms_CRS", new { MUID = id, TypeNo = typeNo, AllowRecalculation = 1, Description = "text" });
            // An odd count leaves the last value unused, because the division rounds down: five
            // values give two rows.
            for (int i = 0; i < hxwz.Length / 2; i++)
            {
                db.Insert("ms_CRSD", new { CrsId = id, Sqn = i + 1, HX = hxwz[2 * i], WZ = hxwz[2 * i + 1] });
            }
            return db;
        }

        private static XSBase Global(Mike1DData data, string linkId)
        {
            // The empty string asks for the section without a topography id. Null comes back when
            // the link has no such section, as for the topography link L6.
            return data.CrossSections.FindGlobalCrossSection(linkId, "")?.BaseCrossSection;
        }

        private static IEnumerable<DiagnosticItemID> ErrorItems(IDiagnostics diagnostics)
        {
            // The cast relies on the concrete Diagnostics type, which exposes Children.
            var node = (Diagnostics)diagnostics;
            // Errors of this node come before those of its children, depth first, and only items
            // with an id are kept.
            return node.Errors.OfType<DiagnosticItemID>().Concat(node.Children.SelectMany(ErrorItems));
        }

        [Fact]
        public void EveryLinkTypeGetsItsSection()
        {
            // L2 is switched to type 2 with the height-width section HW.
            using (TestDatabase db = Model(new { TypeNo = 2, CrsID = "HW" }))
            {
                // The points (0, 0) and (1, 2) give zero width at height 0 and width 2 at height
                // 1.
                Crs(db, "HW", 1, 0, 0, 1, 2);
                Crs(db, "XZ", 4, 0, 2, 2, 0, 4, 2);
                // L6, of type 6, takes its sections from topography T1 instead of from a single
                // section.
                db.Insert("msm_Link", OpenTests.Link("L3", "N1", "N2", 0, 100), new { TypeNo = 3, Width = 1.0, Height = 0.8, FricNo = 1 })
                  .Insert("msm_Link", OpenTests.Link("L4", "N1", "N2", 0, 100), new { TypeNo = 4 })
                  .Insert("msm_Link", OpenTests.Link("L5", "N1", "N2", 0, 100), new { TypeNo = 5 })
                  .Insert("msm_Link", OpenTests.Link("L6", "N1", "N2", 0, 100), new { TypeNo = 6, TopographyID = "T1", MaxDx = 10.0, FricNo = 1 })
                  .Insert("ms_TopoD", new { TopoId = "T1", CrsID = "XZ", Chainage = 0.0, BottomLevel = 7.9, VarManNo = 1, ManningBottom = 0.02, ManningTop = 0.04, ManningExp = 1.0 })
                  .Insert("ms_TopoD", new { TopoId = "T1", CrsID = "XZ", Chainage = 100.0, BottomLevel = 7.4, VarManNo = 0 });

                Mike1DData data = db.Open();

                Assert.Empty(db.Errors);
                Assert.Empty(db.Warnings);
                // Link types 1, 4 and 5 all become preprocessed circular sections; type 2 becomes
                // a polygon and type 3 a rectangle.
                Assert.Equal(new[] { "XSCircularPreprocessed", "XSPolygon", "XSRectangular", "XSCircularPreprocessed", "XSCircularPreprocessed" },
                    new[] { "L1", "L2", "L3", "L4", "L5" }.Select(id => Global(data, id).GetType().Name));
                Assert.Equal(StandardCrossSectionType.Eggshape, ((XSCircularPreprocessed)Global(data, "L5")).StandardType);
                // Width 2 at height 1 splits into x -1 and 1 on either side of a bottom point at
                // 0.
                Assert.Equal(new[] { (-1.0, 1.0), (0.0, 0.0), (1.0, 1.0) }, Global(data, "L2").RawPoints.Select(p => (p.X, p.Z)));
                Assert.Null(Global(data, "L6"));
                List<ICrossSection> located = data.CrossSections.Where(x => x.Location.ID == "L6").ToList();
                // The topography rows set each section's chainage and bottom level.
                Assert.Equal(new[] { (0.0, 7.9), (100.0, 7.4) }, located.Select(x => (x.Location.Chainage, ((ZLocation)x.Location).Z)));
                FlowResistance topography = located[0].BaseCrossSection.FlowResistance;
                // VarManNo 1 interpolates Manning vertically between ManningBottom and ManningTop.
                Assert.Equal((ResistanceDistribution.VerticalInterpolation, 0.02, 0.04), (topography.ResistanceDistribution, topography.BottomValue, topography.TopValue));
                // The row with VarManNo 0 gets the single value 75.
                Assert.Equal(75.0, located[1].BaseCrossSection.FlowResistance.ResistanceValue);
            }
        }

        [Theory]
        [InlineData(new[] { 0.0, 1.0 }, new[] { "MU_ERR_CRSHWToFewPoints" })]
        [InlineData(new[] { 0.0, 1.0, 0.0, 2.0 }, new[] { "MU_ERR_CouldNotFindXS", "MU_ERR_CRSHWNonIncreasingH" })]
        [InlineData(new[] { 0.0, 1.0, 1.0, -2.0 }, new[] { "MU_ERR_CouldNotFindXS", "MU_ERR_WidthOfHWXSMustBePositive" })]
        public void HWTablesAreChecked(double[] hw, string[] errors)
        {
            // The values are (H, W) pairs. A single pair has too few points, (0, 1) and (0, 2)
            // repeat the height, and (0, 1) and (1, -2) give a negative width. The last two cases
            // also leave L2 without a section.
            using (TestDatabase db = Crs(Model(new { TypeNo = 2, CrsID = "HW" }), "HW", 2, hw))
            {
                db.Open();

                Assert.Equal(errors, db.Errors);
            }
        }

        [Theory]
        [InlineData(4, new[] { "MU_ERR_OpenXSReversed" }, RadiusType.RadiusBetweenLimits, 1.5)]
        [InlineData(7, new string[0], RadiusType.LateralExtension, 2.0)]
        public void OpenXZSectionsAreNamedByTheirId(int typeNo, string[] errors, RadiusType radius, double topLevel)
        {
            // The points run from x 4 down to 0, with level 2 at the first point and 1.5 at the
            // last.
            using (TestDatabase db = Crs(Model(new { TypeNo = 2, CrsID = "X" }), "X", typeNo, 4, 2, 2, 0, 0, 1.5))
            {
                XSBase xs = Global(db.Open(), "L2");

                Assert.Equal(errors, db.Errors);
                // Type 4 reports the reversal, uses radius between limits and processes up to 1.5.
                // Type 7 raises no error, uses lateral extension and processes up to 2.0.
                Assert.Equal(("X", radius, topLevel), (xs.Name, xs.RadiusType.Value, xs.ProcessingLevelMax));
            }
        }

        [Theory]
        [InlineData(5, "XSPolygon", 0.0)]
        [InlineData(6, "XSOpen", 1.2)]
        [InlineData(1, "XSPolygon", 1.2)]
        public void StoredProcessedTablesAreUsedWithoutRecalculation(int typeNo, string type, double topWidth)
        {
            using (TestDatabase db = Model(new { TypeNo = 2, CrsID = "P" }))
            {
                // AllowRecalculation 0 makes Open use the ms_ProcessedCRSD rows, which are
                // inserted here in reverse Sqn order.
                db.Insert("ms_CRS", new { MUID = "P", TypeNo = typeNo, AllowRecalculation = 0 })
                  .Insert("ms_ProcessedCRSD", new { CrsId = "P", Sqn = 2, Level = 1.0, StorageWidth = 1.2, FlowArea = 1.0, Radii = 0.3, AdditionalSurfaceArea = 0.0, ResistanceFactor = 1.0 })
                  .Insert("ms_ProcessedCRSD", new { CrsId = "P", Sqn = 1, Level = 0.0, StorageWidth = 1.0, FlowArea = 0.0, Radii = 0.0, AdditionalSurfaceArea = 0.0, ResistanceFactor = 1.0 });

                XSBase xs = Global(db.Open(), "L2");

                Assert.Empty(db.Errors);
                Assert.Equal((type, "P"), (xs.GetType().Name, xs.Name));
                // Levels come back in Sqn order, 0 then 1.
                Assert.Equal(new[] { 0.0, 1.0 }, xs.ProcessedLevels);
                // Type 5 ends with width 0 in place of the stored 1.2, while types 6 and 1 keep
                // 1.2; type 6 also gives an open section.
                Assert.Equal(new[] { 1.0, topWidth }, xs.ProcessedWidths);
            }
        }

        [Theory]
        [InlineData(3, 2, 1, ResistanceFormulation.ManningN, 0.013)]
        [InlineData(3, 2, 3, ResistanceFormulation.StricklerKs, 0.25)]
        [InlineData(3, 2, 4, ResistanceFormulation.HazenWilliamsC, 120.0)]
        [InlineData(3, 3, 1, ResistanceFormulation.ManningN, 0.02)]
        [InlineData(3, 1, 1, ResistanceFormulation.ManningN, 80.0)]
        [InlineData(3, 1, 3, ResistanceFormulation.StricklerKs, 0.5)]
        [InlineData(3, 1, 4, ResistanceFormulation.HazenWilliamsC, 130.0)]
        [InlineData(1, 2, 1, ResistanceFormulation.ManningK, 80.0)]
        public void ResistanceComesFromTheLinkOrTheMaterial(int typeNo, int fricNo, int fricTypeNo, ResistanceFormulation formulation, double value)
        {
            // FricNo 2 takes L2's own values, 3 takes its ManBott, and 1 takes the material Steel.
            // FricTypeNo picks Manning (1), Strickler (3) or Hazen-Williams (4).
            using (TestDatabase db = Model(new { TypeNo = typeNo, FricNo = fricNo, FricTypeNo = fricTypeNo }))
            {
                FlowResistance resistance = Global(db.Open(), "L2").FlowResistance;

                Assert.Empty(db.Errors);
                // On a type 1 link, the link's own Manning setting yields ManningK with Steel's
                // value of 80.
                Assert.Equal((formulation, value), (resistance.Formulation, resistance.ResistanceValue));
            }
        }

        [Theory]
        [InlineData(3, 1, 4, "Concrete", "MU_ERR_MUDMValueNotDefined", "Material 'Concrete'")]
        [InlineData(1, 2, 1, null, "MU_ERR_XSWithoutMaterialID", "L2")]
        [InlineData(1, 2, 1, "Wood", "MU_ERR_MaterialNotFound", "L2")]
        [InlineData(3, 1, 1, "Wood", "MU_ERR_UnableToSeResistanceForReach", "L2")]
        public void MissingResistanceIsReported(int typeNo, int fricNo, int fricTypeNo, string material, string error, string subject)
        {
            // Concrete and Wood are not in ms_Material, and a null MaterialID leaves the link with
            // no material at all.
            using (TestDatabase db = Model(new { TypeNo = typeNo, FricNo = fricNo, FricTypeNo = fricTypeNo, MaterialID = material }))
            {
                db.Open();

                // Only the first error with the given id is checked, through its first argument.
                Assert.Equal(subject, ErrorItems(db.Diagnostics).First(e => e.Id == error).Arguments[0]);
            }
        }

        [Fact]
        public void AFailingLinkIsReportedAndTheOthersGoOn()
        {
            // CrsID "None" names no ms_CRS row.
            using (TestDatabase db = Model(new { TypeNo = 2, CrsID = "None" }))
            {
                // A second row for L1 raises the already-defined error. L1 still ends up with a
                // circular section, and L3 still gets its own.
                db.Insert("msm_Link", OpenTests.Link("L1", "N1", "N2", 0, 100), new { TypeNo = 4 })
                  .Insert("msm_Link", OpenTests.Link("L3", "N1", "N2", 0, 100), new { TypeNo = 5 });

                Mike1DData data = db.Open();

                Assert.Equal(new[] { "MU_ERR_CouldNotFindXS", "MU_ERR_CouldNotReachXSForLink", "MU_ERR_GlobalCrossSectionAlreadyDefined" }, db.Errors);
                Assert.Equal(StandardCrossSectionType.Circular, ((XSCircularPreprocessed)Global(data, "L1")).StandardType);
                Assert.NotNull(Global(data, "L3"));
            }
        }

        [Theory]
        [InlineData("T1", new[] { 20.0, 60.0 }, new[] { 20.0, 60.0, 0.0, 100.0 }, new[] { "MU_WAR_NoXSAtStart", "MU_WAR_NoXSAtEnd" })]
        [InlineData("T1", new[] { -5.0, 105.0 }, new[] { -5.0, 105.0 }, new[] { "MU_WAR_XSAtStartInterpolated", "MU_WAR_XSAtEndInterpolated" })]
        [InlineData(null, new[] { 20.0 }, new double[0], new[] { "MU_ERR_CouldNotFindXS", "MU_ERR_NoXSDefinedOnLink" })]
        public void ReachEndsWithoutASectionAreFilledOrReported(string topographyId, double[] topography, double[] chainages, string[] diagnostics)
        {
            // L2 becomes a type 6 link on topography T1 with maximum dx 10, and its only raw
            // section is XZ.
            using (TestDatabase db = Crs(Model(new { TypeNo = 6, TopographyID = topographyId, MaxDx = 10.0 }), "XZ", 4, 0, 2, 2, 0, 4, 2))
            {
                // Each chainage adds a topography row that uses section XZ.
                foreach (double chainage in topography)
                {
                    db.Insert("ms_TopoD", new { TopoId = "T1", CrsID = "XZ", Chainage = chainage, BottomLevel = 7.0 });
                }

                Mike1DData data = db.Open();

                // Errors are listed before warnings.
                Assert.Equal(diagnostics, db.Errors.Concat(db.Warnings));
                // Sections at 20 and 60 leave both ends open, so copies at 0 and 100 are appended
                // after them. Sections at -5 and 105 lie beyond the ends and are kept, with
                // warnings that the ends are interpolated. Without a topography id, L2 gets no
                // section at all.
                Assert.Equal(chainages, data.CrossSections.Where(x => x.Location.ID == "L2").Select(x => x.Location.Chainage));
            }
        }

        [Fact]
        public void TopographyRowWithoutManningValuesIsReportedAndTheOtherRowsKept()
        {
            using (TestDatabase db = Crs(Model(new { TypeNo = 6, TopographyID = "T1", MaxDx = 10.0 }), "XZ", 4, 0, 2, 2, 0, 4, 2))
            {
                // The first row asks for varying Manning but gives no values.
                db.Insert("ms_TopoD", new { TopoId = "T1", CrsID = "XZ", Chainage = 0.0, BottomLevel = 7.0, VarManNo = 1 })
                  .Insert("ms_TopoD", new { TopoId = "T1", CrsID = "XZ", Chainage = 100.0, BottomLevel = 7.0, VarManNo = 1, ManningBottom = 0.03, ManningTop = 0.03 });

                Mike1DData data = db.Open();

                Assert.Equal(new[] { "MU_ERR_MUDMValueNotDefined", "MU_WAR_NoXSAtStart" }, db.Errors.Concat(db.Warnings));
                // The faulty row at 0 is dropped, and the start section at 0 is then added after
                // the row at 100.
                Assert.Equal(new[] { 100.0, 0.0 }, data.CrossSections.Where(x => x.Location.ID == "L2").Select(x => x.Location.Chainage));
                // The kept section reports 0.03 as its resistance value.
                Assert.Equal(0.03, data.CrossSections.First(x => x.Location.ID == "L2").BaseCrossSection.FlowResistance.ResistanceValue);
            }
        }

        [Theory]
        [InlineData(1, 0, 50.000025)]
        [InlineData(3, 0, 60.00003)]
        [InlineData(1, 1, 300.000001)]
        public void MaximumDxFollowsTheSection(int typeNo, int pressure, double maximumDx)
        {
            // Only the link type and the pressure switch vary between cases; the length is 300 in
            // each.
            using (TestDatabase db = Model(new { TypeNo = typeNo, PMApprNo = pressure, Length = 300.0 }))
            {
                Mike1DData data = db.Open();

                // Values are compared to six decimals. Without pressure, type 1 gives 50.000025
                // and type 3 gives 60.00003; with pressure the result is 300.000001, just over the
                // link length.
                Assert.Equal(maximumDx, data.Network.Reaches.Single(r => r.LocationSpan.ID == "L2").MaximumDx, 6);
            }
        }
    }
}
