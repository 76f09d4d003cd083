/*
 * Checks how opening a model database reads advection-dispersion components, dispersion, initial
 * values, hotstart settings and water-quality template setup. Transport builds on the shared
 * network with transport switched on, one BOD component and a global dispersion row. WaterQuality
 * adds a template over the whole network with one state variable and one forcing, while each test
 * writes the template file itself with WriteFile, so it can refer to a file that does not exist.
 * Each test opens once and compares components, EcoLab models, result specifications and the ids
 * or arguments of reported errors and warnings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LANNOLOR.Generic.MikeZero;
using LANNOLOR.Mike1D.ADDataAccess;
using LANNOLOR.Mike1D.EcoLabDataAccess;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Mike1D.Mike1DDataAccess;
using LANNOLOR.Mike1D.ResultDataAccess;
using Xunit;

namespace LANNOLOR.Mike1D.AmeliaBridge.Tests
{
    public class TransportTests
    {
        /// <summary>
        /// A water-quality template: one output of each kind, the constant k (ID 1) varying in
        /// space and the forcing T (ID 1) global.
        /// </summary>
        private const string Template = @"[ECO_LAB_SETUP]
  [AUXILIARY_VARIABLES]
    [AUXILIARY_VARIABLE_1]
      ID = 1
      Description = 'Rate'
      Unit = '1/d'
      OUTPUT = YES
    EndSect  // AUXILIARY_VARIABLE_1
  EndSect  // AUXILIARY_VARIABLES
  [PROCESSES]
    [PROCESS_1]
      ID = 2
      Description = 'Decay'
      Unit = 'mg/l/d'
      OUTPUT = NO
    EndSect  // PROCESS_1
  EndSect  // PROCESSES
  [DERIVED_OUTPUTS]
    [DERIVED_OUTPUT_1]
      ID = 3
      Description = 'Sum'
      Unit = 'mg/l'
    EndSect  // DERIVED_OUTPUT_1
  EndSect  // DERIVED_OUTPUTS
  [CONSTANTS]
    [CONSTANT_1]
      ID = 1
      SYMBOL = 'k'
      SPATIAL_VARIATION = HORISONTAL
    EndSect  // CONSTANT_1
  EndSect  // CONSTANTS
  [FORCINGS]
    [FORCING_1]
      ID = 1
      SYMBOL = 'T'
      SPATIAL_VARIATION = NONE
    EndSect  // FORCING_1
  EndSect  // FORCINGS
EndSect  // ECO_LAB_SETUP
";

        /// <summary>
        /// The shared network in a model with transport on (and the given project columns), the
        /// pollutant BOD and a global dispersion with factor 1.
        /// </summary>
        private static TestDatabase Transport(object project = null)
        {
            // Without columns the project only sets ADComputationNo 1; a caller passing its own
            // project must include that column, as WaterQuality and the hotstart test do.
            return OpenTests.Network(OpenTests.HDModel(project ?? new { ADComputationNo = 1 }))
                            .Insert("msm_ADComponent", new { MUID = "BOD", TypeNo = 3, DecayConst = 0.2 })
                            .Insert("msm_ADDispersion", Dispersion(1.0));
        }

        /// <summary>
        /// Shared by global and local dispersion rows, so only the factor differs between them.
        /// </summary>
        private static object Dispersion(double factor)
        {
            return new { DispFactor = factor, Exponent = 1.0, MinDispCoef = 0.1, MaxDispCoef = 10.0 };
        }

        /// <summary>
        /// Water quality on: the template WQ on all of the network, read from the given file, with
        /// BOD as its state variable and the forcing T from the series file t.dfs0.
        /// </summary>
        private static TestDatabase WaterQuality(string templateFile)
        {
            // ELIntegrationNo 2 comes out as Runge-Kutta. Component S1 with ID 1 ties BOD to the
            // template, and the forcing's relative TSFileName is resolved against the database
            // folder.
            return Transport(new { ADComputationNo = 1, ELComputationNo = 1, ELIntegrationNo = 2 })
                .Insert("msm_ECOLABTemplate", new { MUID = "WQ", ApplyNo = 1, TypeNo = 1, TemplateFilename = templateFile })
                .Insert("msm_ECOLABComponent", new { MUID = "S1", ADComponentID = "BOD", ECOLABTemplateID = "WQ", ID = 1, ConversionFactor = 1.0 })
                .Insert("msm_ECOLABForcing", new { MUID = "F1", ForcingID = "T", ECOLABTemplateID = "WQ", ID = 1, Value = 20.0, TSFileName = "t.dfs0" });
        }

        /// <summary>
        /// Returns the items themselves rather than ids, unlike db.Errors, so a test can read a
        /// DiagnosticItemID's Arguments; only children that are Diagnostics are searched.
        /// </summary>
        private static IEnumerable<DiagnosticItem> Errors(Diagnostics diagnostics)
        {
            return diagnostics.Errors.Concat(diagnostics.Children.OfType<Diagnostics>().SelectMany(Errors));
        }

        [Fact]
        public void OpensComponentsDispersionInitialValueAndTemplate()
        {
            using (TestDatabase db = WaterQuality("wq.pfs"))
            {
                // Temp (type 4) becomes the second component, BOD gets a global initial value of
                // 5.0, and the coefficient k with ID 1 matches the template's CONSTANT_1, so no
                // error is expected.
                db.Insert("msm_ADComponent", new { MUID = "Temp", TypeNo = 4 })
                  .Insert("msm_ADComponentIni", new { MUID = "I1", ComponentID = "BOD", ConnectionTypeNo = 1, InitCondLocalValue = 5.0 })
                  .Insert("msm_ECOLABCoeff", new { MUID = "C1", CoeffID = "k", ECOLABTemplateID = "WQ", ID = 1, Value = 0.3 })
                  .WriteFile("wq.pfs", Template);

                Mike1DData data = db.Open();

                Assert.Empty(db.Errors);
                ADComponent bod = data.ADComponentData.Components[0];
                Assert.Equal(new[] { "BOD", "Temp" }, data.ADComponentData.Components.Select(c => c.Id));
                Assert.Equal(0.2, bod.DecayCoefficient.GlobalValue);
                // The 5.0 given for concentration type 3 becomes 0.005, a factor of 1000 that the
                // next theory shows for type 3 only.
                Assert.Equal(0.005, bod.InitialValues.GlobalValue, 12);
                Assert.Equal(1.0, data.ADComponentData.DispersionParameters.GlobalValue.Factor);

                EcoLabModel model = Assert.Single(data.EcoLabData.Models);
                // ApplyNo 1 gives the whole network the value 0, with WQ the only model.
                Assert.Equal(0, data.EcoLabData.NetworkModel.GlobalValue);
                Assert.Equal(IntegrationMethods.RungeKutta, model.IntegrationMethod);
                Assert.Equal(0, Assert.Single(model.Components).ADComponentIndex);
                // Each output is the description plus its unit in parentheses and its Select flag:
                // OUTPUT YES gives True, NO gives False, and the derived output, which has no
                // OUTPUT key, gives True.
                Assert.Equal(new[] { "Rate (1/d) True", "Decay (mg/l/d) False", "Sum (mg/l) True" },
                             model.OutputAuxiliary.Concat(model.OutputProcesses).Concat(model.OutputDerived).Select(o => o.Description + " " + o.Select));
                // k is HORISONTAL in the template, so it is not global.
                Assert.False(Assert.Single(model.Constants).IsGlobal);
                Assert.Equal(Path.Combine(db.Folder, "t.dfs0"), Assert.Single(model.Forcings).TsFileName.FullFilePath);

                // The default AD results list Temp in degrees Celsius and BOD as the concentration
                // "BOD Mass, Total".
                ResultSpecification adResults = data.ResultSpecifications.Single(r => r.Id == "DefaultADResults");
                Assert.Contains(adResults.What, q => q.Id == "Temp" && q.EumUnit == eumUnit.eumUdegreeCelsius);
                Assert.Contains(adResults.What, q => q.Id == "BOD Mass, Total" && q.EumItem == eumItem.eumIConcentration);
            }
        }

        /// <summary>
        /// Rows: component type, expected quantity and unit, and the initial value read from 5.0;
        /// only type 3 scales it to 0.005.
        /// </summary>
        [Theory]
        [InlineData(3, eumItem.eumIConcentration, eumUnit.eumUmgPerL, 0.005)]
        [InlineData(4, eumItem.eumITemperature, eumUnit.eumUdegreeCelsius, 5.0)]
        [InlineData(5, eumItem.eumIBacteriaConc, eumUnit.eumUper100ml, 5.0)]
        [InlineData(7, eumItem.eumIResidenceTime, eumUnit.eumUsec, 5.0)]
        [InlineData(8, eumItem.eumIItemUndefined, eumUnit.eumUUnitUndefined, 5.0)]
        public void ComponentTypeGivesQuantityAndInitialValueUnit(int typeNo, eumItem item, eumUnit unit, double initialValue)
        {
            using (TestDatabase db = Transport())
            {
                // ConnectionTypeNo 2 with NodeID sets the value for node N1 rather than the global
                // one.
                db.Insert("msm_ADComponent", new { MUID = "X", TypeNo = typeNo })
                  .Insert("msm_ADComponentIni", new { MUID = "I1", ComponentID = "X", ConnectionTypeNo = 2, NodeID = "N1", InitCondLocalValue = 5.0 });

                // Index 1 is X, because BOD from Transport is index 0.
                ADComponent x = db.Open().ADComponentData.Components[1];

                Assert.Empty(db.Errors);
                Assert.Equal(item, x.EumQuantity.Item);
                Assert.Equal(unit, x.EumQuantity.Unit);
                Assert.Equal(initialValue, x.InitialValues.NodeValues["N1"], 12);
            }
        }

        [Fact]
        public void UnsupportedComponentTypeIsReported()
        {
            using (TestDatabase db = Transport())
            {
                db.Insert("msm_ADComponent", new { MUID = "X", TypeNo = 9 });

                // Type 9 is still kept as a component, with one error.
                Assert.Equal(2, db.Open().ADComponentData.Components.Count);
                Assert.Equal(new[] { "MU_ERR_ComponentTypeNotSupported" }, db.Errors);
            }
        }

        /// <summary>
        /// Connection type 2 names the link directly; type 3 names a selection through
        /// LinkListFile, and the m_Selection row maps Sel to L1 in msm_Link.
        /// </summary>
        [Theory]
        [InlineData(2, "L1", null)]
        [InlineData(3, null, "Sel")]
        public void LocalDispersionTwiceOnALinkIsReportedAndTheLastKept(int connectionTypeNo, string linkId, string selectionId)
        {
            using (TestDatabase db = Transport())
            {
                db.Insert("m_Selection", new { SelectionID = "Sel", TableName = "msm_Link", ItemMUID = "L1" });
                foreach (double factor in new[] { 2.0, 3.0 })
                {
                    db.Insert("msm_ADDispersionLocal", Dispersion(factor), new { ConnectionTypeNo = connectionTypeNo, LinkID = linkId, LinkListFile = selectionId });
                }

                Mike1DData data = db.Open();

                Assert.Equal(new[] { "MU_ERR_ADDispersionDoubleInitValue" }, db.Errors);
                // One error is reported, and L1 keeps factor 3 from the later row.
                Assert.Equal(3.0, ((ADDispersionParameters)data.ADComponentData.DispersionParameters.GetReachData("L1")).Factor);
            }
        }

        /// <summary>
        /// A missing file is reported by name; with the file present but no msm_ECOLABCoeff row for
        /// k, the text names "'k' (1)".
        /// </summary>
        [Theory]
        [InlineData("missing.pfs", "missing.pfs")]
        [InlineData("wq.pfs", "'k' (1)")]
        public void TemplateFileProblemIsReported(string templateFile, string reported)
        {
            using (TestDatabase db = WaterQuality(templateFile))
            {
                // The file is written in both cases; in the first the template names missing.pfs,
                // so this file is not read.
                db.WriteFile("wq.pfs", Template);

                Mike1DData data = db.Open();

                // Exactly one error, a generic id with its text in the first argument; the model
                // is still created.
                DiagnosticItemID error = Assert.IsType<DiagnosticItemID>(Assert.Single(Errors(db.Diagnostics)));
                Assert.Equal("GE_ERR_Generic", error.Id);
                Assert.Contains(reported, (string)error.Arguments[0]);
                Assert.Single(data.EcoLabData.Models);
            }
        }

        [Fact]
        public void ComponentWithoutTemplateIsReportedAndTheOthersKept()
        {
            using (TestDatabase db = WaterQuality("wq.pfs"))
            {
                // S2 has no ECOLABTemplateID; C1 supplies k, so S2 is the only problem.
                db.Insert("msm_ECOLABComponent", new { MUID = "S2", ADComponentID = "BOD", ID = 2, ConversionFactor = 1.0 })
                  .Insert("msm_ECOLABCoeff", new { MUID = "C1", CoeffID = "k", ECOLABTemplateID = "WQ", ID = 1, Value = 0.3 })
                  .WriteFile("wq.pfs", Template);

                Mike1DData data = db.Open();

                DiagnosticItemID error = Assert.IsType<DiagnosticItemID>(Assert.Single(Errors(db.Diagnostics)));
                Assert.Contains("'S2'", (string)error.Arguments[0]);
                // Only S1, with EcoLab id 1, stays in the model.
                Assert.Equal(1, Assert.Single(Assert.Single(data.EcoLabData.Models).Components).EcoLabId);
            }
        }

        /// <summary>
        /// Rows: the HD hotstart flag and the expected AD hotstart file; the AD hotstart flag is 1
        /// in every row.
        /// </summary>
        [Theory]
        [InlineData(1, "ad.res1d")]
        [InlineData(0, null)]
        [InlineData(null, null)]
        public void ADHotstartOnlyWithHDHotstart(int? hdHotStartNo, string adHotstartFile)
        {
            // Insert stores this as invariant text "yyyy-MM-dd HH:mm:ss".
            DateTime time = new DateTime(2020, 1, 1, 6, 0, 0);
            using (TestDatabase db = Transport(new { ADComputationNo = 1, HDHotStartNo = hdHotStartNo, HDHotStartFileName = "hd.res1d", HDHotStartDateTime = time, ADHotStartNo = 1, ADHotStartFileName = "ad.res1d" }))
            {
                Mike1DData data = db.Open();

                // The AD hotstart is kept only when HDHotStartNo is 1; its time is the HD hotstart
                // time, since no AD time column is given, and its file is resolved against the
                // database folder.
                Assert.Equal(adHotstartFile == null ? new string[0] : new[] { Path.Combine(db.Folder, adHotstartFile) + " " + time },
                             data.ADComponentData.HotstartInfos.Select(h => h.FilePath.FullFilePath + " " + h.Time));
                // With the HD hotstart off (0) or NULL, the AD hotstart is dropped with a generic
                // warning.
                Assert.Equal(adHotstartFile == null ? new[] { "GE_ERR_Generic" } : new string[0], db.Warnings);
            }
        }
    }
}
