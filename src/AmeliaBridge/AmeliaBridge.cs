/*
 * Builds a complete Mike1DData simulation setup from a project database: either an sqlite file
 * opened directly, or a project file read through a project reader whose module data backs the
 * data source. Open chooses the HD and RR project rows and reads configuration items into
 * parameter objects and instance fields. It then passes the open data source to a chain of
 * factories for boundaries, network, cross sections, rainfall-runoff, long-term statistics and
 * controls, and finishes with result specifications and solver defaults. Curve tables and
 * selection lists are placed in static members of DataFactoryBase before those factories are
 * created. The instance fields set by MUReadIniParameters are read later in the same Open call.
 * The database is closed in a finally block, so it is released on every return path, including the
 * early null returns when no usable project exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using LANNOLOR.Amelia.ProjectLoaderPFS.Interface.Service;
using LANNOLOR.Amelia.ProjectLoaderPFS.Interface.Services;
using LANNOLOR.Amelia.ProjectNodeData;
using LANNOLOR.Amelia.ProjectNodeData.Interface;
using LANNOLOR.Amelia.ProjectNodeData.SetupCommon;
using System.Data;
using LANNOLOR.Amelia.DataModule.Interface.DataType;
using LANNOLOR.Mike1D.RainfallRunoffModule;
using System.ComponentModel;
using LANNOLOR.Amelia.DataModule.Services.DataSource;
using LANNOLOR.Amelia.DataModule.Services.DataSource.DataTypes;
using LANNOLOR.Mike1D.ADDataAccess;
using LANNOLOR.Mike1D.Amelia;
using LANNOLOR.Mike1D.BoundaryModule;
using LANNOLOR.Mike1D.CrossSectionModule;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Mike1D.Mike1DDataAccess;
using LANNOLOR.Mike1D.NetworkDataAccess;
using LANNOLOR.Mike1D.ResultDataAccess;
using LANNOLOR.Mike1D.StructureModule;
using LANNOLOR.PFS;
using DataColumn = System.Data.DataColumn;
using DataRow = System.Data.DataRow;
using DataTable = System.Data.DataTable;
using DateTime = System.DateTime;
using Path = System.IO.Path;
using TimeSpan = System.TimeSpan;
using LANNOLOR.Mike1D.HDParameterDataAccess;
using LANNOLOR.Mike1D.ControlModule;
using LANNOLOR.Math.Expression;
using LANNOLOR.Amelia.DataModule;
using TimeSteppingType = LANNOLOR.Mike1D.HDParameterDataAccess.TimeSteppingType;
using BottomSlotType = LANNOLOR.Mike1D.HDParameterDataAccess.BottomSlotType;
using WaveApproximationType = LANNOLOR.Mike1D.HDParameterDataAccess.WaveApproximationType;
using System.Reflection;

namespace LANNOLOR.Mike1D.AmeliaBridge
{
    /// <summary>
    /// MIKE URBAN Bridge datafactory.
    /// </summary>
    public class AmeliaBridge : IMike1DBridge
    {
        /// <summary>
        /// Defines the options for generating job list files (mjl) for Long term statistics.
        /// </summary>
        public enum GenerateJobListOption
        {
            /// <summary>
            /// Setting from sqlite is used
            /// </summary>
            NotSet = 0,

            /// <summary>
            /// Job list file will be generated
            /// </summary>
            Generate = 1,

            /// <summary>
            /// Job list file will not be generated
            /// </summary>
            Skip = 2,
        }

        #region IMike1DBridge Members

        /// <summary>
        /// Open a Mike1DBridge source.
        /// </summary>
        /// <param name="connection">Connection parameters.</param>
        /// <param name="parentDiagnostics">Parent diagnostics.</param>
        /// <returns>Mike 1D datastore.</returns>
        public Mike1DData Open(IConnection connection, IDiagnostics parentDiagnostics)
        {
            // Errors and warnings for the whole build go to this node, which is attached under the
            // caller's diagnostics when one is given, so an empty return can still be explained
            // through the parent.
            var diagnostics = new Diagnostics("AmeliaBridge", this);
            if (parentDiagnostics != null)
            {
                parentDiagnostics.AddChild(diagnostics);
            }

            // Simulation
            string simID = null;
            // simID stays null when the option is absent or holds a non-string value; the project
            // finders then fall back to the row flagged as active.
            if (connection.Options.ContainsKey("SimulationID"))
            {
                simID = connection.Options["SimulationID"] as string;
            }

            // read options (SimulationOption, GenerateJobListOption, etc)
            object flexibleLoadObject;
            // Flexible loading is on only when the option exists and is a boxed bool equal to
            // true; any other type or a missing key leaves it off. It later enables the
            // crf-to-res1d and prf-to-res1d file renames.
            _flexibleLoad = connection.Options.TryGetValue("FlexibleLoad", out flexibleLoadObject) && flexibleLoadObject is bool && (bool) flexibleLoadObject;

            object generateJobListObject;
            var generateJobList = GenerateJobListOption.NotSet;
            // With no LTSJobList option the value stays NotSet, which defers the decision to the
            // project's GenerateJobListNo column when generateMjlLts is computed.
            if (connection.Options.TryGetValue("LTSJobList", out generateJobListObject))
            {
                if (generateJobListObject is bool)
                {
                    // A boolean option maps to Generate or Skip, an option given as the enum keeps
                    // its own value, and any other value that is present means Generate.
                    generateJobList = (bool) generateJobListObject ? GenerateJobListOption.Generate : GenerateJobListOption.Skip;
                }
                else if (generateJobListObject is GenerateJobListOption)
                {
                    generateJobList = (GenerateJobListOption) generateJobListObject;
                }
                else
                {
                    generateJobList = GenerateJobListOption.Generate;
                }
            }

            // Open connection to database
            BaseDataSource dataSource;
            var projectReader = (IProjectFileOperations) null;
            // The bridge name is compared without regard to case, so "SQLite" also opens the file
            // as an sqlite database; any other name treats the path as a project file.
            if (connection.BridgeName.Equals("sqlite", StringComparison.OrdinalIgnoreCase))
            {
                dataSource = BaseDataSource.Create(connection.FilePath.FullFilePath);
            }
            else
            {
                // The SetupCommon loader is registered before Read, and the reader is kept in
                // projectReader because the natural channel file path is taken from its module
                // readers later. It stays null on the sqlite path.
                projectReader = ServicesFactory.CreateProjectFileOper();
                projectReader.AddModuleLoader(ProjectFileReaderEnum.SetupCommon);
                projectReader.Read(connection.FilePath.FullFilePath);
                dataSource = BaseDataSource.Create(projectReader.ProjectRootNodeData.ModuleData);
            }

            IFilePath filePath = connection.FilePath; // assume result data is saved in same file

            // HDParameters is created up front because MUReadIniParameters writes solver and
            // additional-output settings into it before any project data is read.
            var mike1DData = new Mike1DData(); // data class to store and return
            mike1DData.HDParameters = new HDParameterData();
            mike1DData.Connection.FilePath = filePath;
            mike1DData.ProjectionString = "";

            // Everything after OpenDatabase runs inside this try, so the finally closes the
            // database even on the early null returns and on exceptions.
            try
            {
                dataSource.OpenDatabase();

                IEnumerable<msm_HDProject> hdProjects = dataSource.GetAllRows<msm_HDProject>();
                // Both finders receive the same simID, so one simulation ID selects the HD and the
                // RR project by MUID. Either result can be null when its table has no rows.
                msm_HDProject project = FindActiveHDProject(hdProjects, simID, diagnostics);

                IEnumerable<msm_RRProject> rrProjects = dataSource.GetAllRows<msm_RRProject>();
                msm_RRProject rainfallProject = FindActiveRRProject(rrProjects, simID, diagnostics);

                // Only when both tables are empty does Open give up at this point; the run engine
                // mode below decides which of the two is actually required.
                if (project == null && rainfallProject == null)
                {
                    diagnostics.Errors.Add(new DiagnosticItemID("MU_ERR_NoProjectInDB"));
                    return null;
                }

                // All configuration items are loaded once here and then queried by key with
                // defaults, both for the run mode and inside MUReadIniParameters.
                var configurationItems = new ConfigurationItems();
                configurationItems.ReadAll(dataSource);

                // A missing RunEngineMode item defaults to HD only.
                int runEngineMode = configurationItems.GetInteger("RunEngineMode", (int) MUSimulationOption.HD);
                var dataFactoryNetwork = new DataFactoryNetwork();
                // This must run before the network factory is configured, because it sets the
                // _implicit* fields copied into DataFactoryNetwork later and the LTS fields used
                // when long-term statistics are built.
                MUReadIniParameters(mike1DData, dataFactoryNetwork, configurationItems, diagnostics);

                // SetMUOptions
                mike1DData.HDParameters.SetMUOptions();
                // Handling of storage nodes in MU gives that water level is up tp 10 m above terrain, which is huge. New MIKE URBAN 2014 default is 0
                mike1DData.HDParameters.SolverSettings.MaximumWaterDepthAboveXSFactor = 0.0;

                // Each mode checks that the projects it needs were found and sets UseHD and UseRR;
                // ReadMike1DData below depends on these flags already being set.
                switch (runEngineMode)
                {
                    case (int) MUSimulationOption.HD:
                        if (project == null)
                        {
                            diagnostics.Errors.Add(new DiagnosticItemID("MU_ERR_NoProjectInDB"));
                            return null;
                        }

                        mike1DData.UseHD = true;
                        mike1DData.UseRR = false;

                        break;
                    case (int) MUSimulationOption.RR:
                        if (rainfallProject == null)
                        {
                            diagnostics.Errors.Add(new DiagnosticItemID("MU_ERR_NoProjectInDB"));
                            return null;
                        }

                        mike1DData.UseHD = false;
                        mike1DData.UseRR = true;

                        break;
                    case (int) MUSimulationOption.HDwithRR:
                        if (project == null || rainfallProject == null)
                        {
                            diagnostics.Errors.Add(new DiagnosticItemID("MU_ERR_NoProjectInDB"));
                            return null;
                        }

                        mike1DData.UseHD = true;
                        mike1DData.UseRR = true;
                        break;
                    // An unknown mode only records an error and carries on without setting UseHD
                    // or UseRR here.
                    default:
                        diagnostics.Errors.Add(new DiagnosticItemID("Error: Not supported run engine mode."));
                        break;
                }

                // When HD is used, identity, description and timing come from the HD project even
                // if RR is also used; the RR project supplies them only in RR-only runs. An empty
                // description is stored as null.
                if (mike1DData.UseHD)
                {
                    mike1DData.Id = project.MUID;
                    mike1DData.ScenarioId = project.ScenarioID;
                    mike1DData.Description = string.IsNullOrEmpty(project.Description) ? null : project.Description;
                    // Runs after the mode switch, so in an HD-with-RR run with an adaptive
                    // timestep it switches the timestep to fixed and warns.
                    ReadMike1DData(project, mike1DData, diagnostics);

                    IFilePath hdFilePath = filePath; // assume data files are saved with sqlite
                    HotstartInfo adHotstart;
                    // adHotstart is filled only when both HD and AD hotstarts are enabled; it is
                    // attached to the AD component data once that exists.
                    ReadHotstart(project, mike1DData, hdFilePath, out adHotstart, diagnostics);

                    // Any non-zero ADComputationNo turns on advection-dispersion; the AD factory
                    // also builds EcoLab data when the EL computation number is defined and
                    // non-zero.
                    if (project.ADComputationNo.Value != 0)
                    {
                        mike1DData.UseAD = true;

                        var adDataFactory = new DataFactoryAD();
                        adDataFactory.FilePath = filePath;
                        // ELIntegrationNo falls back to 0 when null.
                        bool includeEL = DataFactoryBase.IsDefined(project.ELComputationNo) && project.ELComputationNo != 0;
                        adDataFactory.CreateAdvectionDispersionData(diagnostics, dataSource, includeEL, project.ELIntegrationNo ?? 0);
                        mike1DData.ADComponentData = adDataFactory.ADComponentData;

                        if (includeEL)
                        {
                            mike1DData.UseEL = true;
                            mike1DData.EcoLabData = adDataFactory.EcoLabData;
                        }

                        // The AD hotstart can only be added here, after ADComponentData has been
                        // created by the AD factory.
                        if (adHotstart != null)
                        {
                            mike1DData.ADComponentData.HotstartInfos.Add(adHotstart);
                        }
                    }
                }
                else if (mike1DData.UseRR)
                {
                    // RR-only branch: the RR project provides the ID, scenario and simulation
                    // period; HD timestep values are not read.
                    mike1DData.Id = rainfallProject.MUID;
                    mike1DData.ScenarioId = rainfallProject.ScenarioID;
                    mike1DData.Description = string.IsNullOrEmpty(rainfallProject.Description) ? null : rainfallProject.Description;
                    ReadMike1DData(rainfallProject, mike1DData, diagnostics);
                }

                // Set RRResults
                if (mike1DData.UseHD)
                {
                    // CRFFileNo equal to 1 means runoff results are read from a file. Combining
                    // this with a live RR model is reported as an error, but the file path is
                    // still set when a name is present.
                    if (project.CRFFileNo == 1)
                    {
                        if (mike1DData.UseRR)
                        {
                            diagnostics.Error(new DiagnosticItemID("BR_ERR_CannotUseBothRRModelAndRRResults"));
                        }

                        if (string.IsNullOrEmpty(project.CRFFileName))
                        {
                            diagnostics.Error(new DiagnosticItemID("BR_ERR_RRResultFilenameMissing"));
                        }
                        else
                        {
                            mike1DData.UseRRResults = true;
                            var fileName = new FilePath(project.CRFFileName, filePath);

                            // convert ".crf" to ".res1d" and add scenario id to CRF file name
                            if (fileName.Extension != null &&
                                _flexibleLoad &&
                                fileName.Extension.Equals(".crf", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // Example with flexible load on and scenario "Base": "runoff.crf"
                                // becomes "runoffBaseRR.res1d", and "runoffBase.crf" also becomes
                                // "runoffBaseRR.res1d" because the scenario suffix is not
                                // repeated. The original name is kept for the warning.
                                var oriFileNameAndExt = fileName.FileName;

                                if (!fileName.FileNameWithoutExtension.EndsWith(project.ScenarioID, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    fileName.FileNameWithoutExtension += project.ScenarioID;
                                }

                                fileName.FileNameWithoutExtension += "RR";
                                fileName.Extension = ".res1d";

                                diagnostics.Warning(new DiagnosticItemID("MU_WAR_ChangingCRFtoRes1d", oriFileNameAndExt, fileName.FileName));
                            }

                            // The path is built relative to the database file path, so relative
                            // names in the project resolve next to the database.
                            mike1DData.RainfallRunoffResultDataFilePath = fileName;
                        }
                    }
                }

                // Any non-zero RTC computation number turns the control module on. It can also be
                // turned on later, after the fact, when control state machines exist.
                if (mike1DData.UseHD && project.RTCComputationNo != 0)
                {
                    mike1DData.UseControlModule = true;
                }

                // generate job list for lts
                bool generateMjlLts = (generateJobList == GenerateJobListOption.Generate) ||
                                      (generateJobList == GenerateJobListOption.NotSet && project != null && project.GenerateJobListNo == 1);

                // generateMjlLts, computed just above, is true when the caller asked for Generate,
                // or when the option was left NotSet and the HD project has GenerateJobListNo
                // equal to 1. Skip always wins over the project setting. Long-term statistics
                // themselves depend only on a non-zero LTSNo.
                if (mike1DData.UseHD && (project.LTSNo != 0))
                {
                    mike1DData.UseHDLongTermStatistics = true;
                }

                // One checker is shared by the curve-table reading below; its Description is reset
                // for each table so messages name the offending row.
                var checker = new DataValidator.Checker(diagnostics);

                Dictionary<int, List<ms_Tab>> typeToCurveTables;
                Dictionary<string, List<ms_TabD>> tableIDToTableData;

                // Curve tables are grouped by type number and table rows by table ID. Both
                // dictionaries are then placed on static members of DataFactoryBase, so they are
                // in place before any factory below is created.
                GetCurveTableData(dataSource, checker, out typeToCurveTables, out tableIDToTableData);

                DataFactoryBase.TypeNoToCurveTable = typeToCurveTables;
                DataFactoryBase.CurveTableIDToTableData = tableIDToTableData;

                // Selection lists are also stored statically and are passed again to
                // ApplyUserDefinedResult for the HD results filter.
                DataFactoryBase.SelectionList = GetSelectionLists(dataSource);

                var boundaryDataFactory = new DataFactoryBoundary(connection.FilePath, mike1DData);
                // The RR flag passed to the boundary factory is also true when an LTS job list is
                // to be generated, even in an HD-only run.
                mike1DData.BoundaryData = boundaryDataFactory.CreateBoundaryData(mike1DData.TsBuffer, dataSource, mike1DData.UseHD, mike1DData.UseRR || generateMjlLts, diagnostics);

                if (mike1DData.UseHD)
                {
                    // The implicit-structure flags come from the configuration read in
                    // MUReadIniParameters and must be on the factory before CreateNetworkData
                    // runs.
                    dataFactoryNetwork.ImplicitOrifices = _implicitOrifices;
                    dataFactoryNetwork.ImplicitPumps = _implicitPumps;
                    dataFactoryNetwork.ImplicitWeirs = _implicitWeirs;
                    dataFactoryNetwork.ImplicitValves = _implicitValves;

                    mike1DData.Network = dataFactoryNetwork.CreateNetworkData(mike1DData.HDParameters, dataSource, diagnostics);

                    var crossSectionDataFactory = new DataFactoryCrossSections();
                    string naturalChannelFilePath = null;
                    // A natural channel file path exists only on the project-file path; with
                    // sqlite it stays null and cross sections come from the database alone.
                    if (projectReader != null)
                    {
                        IDictionary<ProjectFileReaderEnum, IProjectReadDataDataStore> readDataDataStore = projectReader.ProjectModulesReaders;
                        IProjectReadDataDataStore setupCommonReaderDataStore = readDataDataStore[ProjectFileReaderEnum.SetupCommon];
                        var modelReadDatas = setupCommonReaderDataStore.GetActiveModelReadDatas();
                        var commonReadData = (ProjectNaturalChannelData) modelReadDatas["NaturalChannelName"];
                        naturalChannelFilePath = commonReadData.FilePath;
                    }

                    // Cross sections are built after the network, and orifice shapes are assigned
                    // from the cross-section factory afterwards. Point-source boundaries are then
                    // checked against the finished node list.
                    mike1DData.CrossSections = crossSectionDataFactory.CreateCrossSectionData(dataSource, naturalChannelFilePath, diagnostics);

                    dataFactoryNetwork.AssignOrificeShape(crossSectionDataFactory, mike1DData.Network.StructureCollection.Structures);

                    // add point boundaries for nodes that should be deleted
                    // and look for external structures requiring these pseudo-boundaries
                    EnsureNodesExistForPointSourceBoundaries(mike1DData.Network, mike1DData.BoundaryData, diagnostics);
                }

                // rainfall
                DataFactoryRainfallRunoff rainfallDataFactory = null;
                // rainfallDataFactory stays null unless RR is used; MUInitializeSetup checks it
                // before adding catchment-discharge catchments.
                if (mike1DData.UseRR)
                {
                    rainfallDataFactory = new DataFactoryRainfallRunoff();
                    rainfallDataFactory.FilePath = filePath;
                    mike1DData.RainfallRunoffData = rainfallDataFactory.CreateRainfallRunoffData(rainfallProject, dataSource, diagnostics);
                }

                // Check for warning RR on connections, but no RR in system
                if (mike1DData.UseHD
                    && mike1DData.Network.CatchmentConnections.Count > 0
                    && !mike1DData.UseRR
                    && !mike1DData.UseRRResults
                    && !mike1DData.UseCatchmentDischargeResults
                    && !boundaryDataFactory.RainfallRunoffResultsIncludedInBoundaries)
                {
                    // Warns when the HD network has catchment connections but no runoff source
                    // feeds them: no RR model, no RR result file, no catchment discharge results
                    // and no runoff results in the boundaries.
                    diagnostics.Warning(new DiagnosticItemID("MU_WAR_RRConnectionsButNoData"));
                }

                // Builds the standard HD result file. HDOutputNo 1 puts it next to the database, 2
                // in HDFolderPath, and 3 uses HDName as given.
                if (mike1DData.UseHD)
                {
                    // Create result specifications
                    var hdDefaultResults = mike1DData.GetDefaultResultSpecification(ResultSpecificationTypes.StandardHD);
                    if (project.HDOutputNo == 1)
                    {
                        hdDefaultResults.Connection.FilePath = new FilePath(filePath.FileName);
                    }
                    else if (project.HDOutputNo == 2)
                    {
                        hdDefaultResults.Connection.FilePath = new FilePath(project.HDFolderPath + @"\");
                    }
                    else if (project.HDOutputNo == 3)
                    {
                        hdDefaultResults.Connection.FilePath = new FilePath(project.HDName);
                    }

                    // For options 1 and 2 the file is named from MUID and ScenarioID, for example
                    // MUID "Sim1" and scenario "Base" give "Sim1Base.res1d"; option 3 keeps the
                    // base name of HDName and forces the res1d extension.
                    if (project.HDOutputNo <= 2)
                    {
                        hdDefaultResults.Connection.FilePath.FileNameWithoutExtension = project.MUID + project.ScenarioID;
                        hdDefaultResults.Connection.FilePath.Extension = ".res1d";
                    }
                    else
                    {
                        hdDefaultResults.Connection.FilePath.FileNameWithoutExtension = Path.GetFileNameWithoutExtension(project.HDName);
                        hdDefaultResults.Connection.FilePath.Extension = ".res1d";
                    }

                    // The HTML error log and summary sit beside the HD result file with suffixed
                    // names, for example "Sim1Base_ErrorLog" and "Sim1Base_Summary".
                    mike1DData.FilePathHtmlErrorLog = new FilePath(hdDefaultResults.Connection.FilePath) { Extension = "html", FileNameWithoutExtension = hdDefaultResults.Connection.FilePath.FileNameWithoutExtension + "_ErrorLog" };
                    mike1DData.FilePathHtmlSummary = new FilePath(hdDefaultResults.Connection.FilePath) { Extension = "html", FileNameWithoutExtension = hdDefaultResults.Connection.FilePath.FileNameWithoutExtension + "_Summary" };

                    // ResultSaveDt
                    if (ResultSaveDtTotalSec(project) > 0)
                    {
                        // The save interval in seconds becomes a time-step storing frequency, for
                        // example 0 h 5 min 30 s gives 330. With no interval set, results are
                        // stored with frequency 1 of date type.
                        hdDefaultResults.StoringFrequency = Convert.ToInt32(ResultSaveDtTotalSec(project));
                        hdDefaultResults.StoringFrequencyType = StoringFrequencyUnitTypes.TimeStep;
                    }
                    else
                    {
                        hdDefaultResults.StoringFrequency = 1;
                        hdDefaultResults.StoringFrequencyType = StoringFrequencyUnitTypes.Date;
                    }

                    // With an adaptive timestep, the recommended timestep and the instability flag
                    // are added to the stored HD quantities.
                    if (mike1DData.TimeStepping.Type == TimeSteppingType.AdaptiveTimestep)
                    {
                        hdDefaultResults.What.Add(Quantity.Create(PredefinedQuantity.HDTimeStepRecommended));
                        hdDefaultResults.What.Add(Quantity.Create(PredefinedQuantity.HDProblemIsUnstable));
                    }

                    // Applied after the defaults above, so a user result selection can replace the
                    // storing frequency, the simulation period and the spatial filters.
                    ApplyUserDefinedResult(dataSource, project, mike1DData, hdDefaultResults, DataFactoryBase.SelectionList);

                    mike1DData.ResultSpecifications.Add(hdDefaultResults);

                    // additional output results
                    var additionalHDResultSpecification = Mike1DResultDataFactory.CreateAdditionalOutputSpecification(mike1DData.HDParameters, hdDefaultResults);
                    // The additional-output specification is derived from HDParameters and the HD
                    // results, and is added only when the factory returns one.
                    if (additionalHDResultSpecification != null)
                    {
                        mike1DData.ResultSpecifications.Add(additionalHDResultSpecification);
                    }

                    // AD results
                    if (mike1DData.UseAD)
                    {
                        // AD results are derived from the HD result specification. Accumulated
                        // transport and total mass balance output are switched on so the
                        // accumulated quantities added below are available.
                        var adHDResultSpecification = Mike1DResultDataFactory.CreateADOutputSpecification("DefaultADResults",
                                                                                                          mike1DData.ADComponentData,
                                                                                                          hdDefaultResults);
                        if (adHDResultSpecification != null)
                        {
                            mike1DData.ADComponentData.AdditionalOutput.TransportAccumulated = true;
                            mike1DData.ADComponentData.AdditionalOutput.MassBalanceTotalAccumulated = true;

                            // Each AD component contributes its concentration quantity, face
                            // transport and accumulated transport, plus mass, source, sink,
                            // boundary, decay and mass-error totals.
                            foreach (ADComponent component in mike1DData.ADComponentData.Components)
                            {
                                adHDResultSpecification.What.Add(component.Quantity);
                                adHDResultSpecification.What.Add(ADComponentQuantities.FaceTransport(component, null));
                                adHDResultSpecification.What.Add(ADComponentQuantities.FaceTransportAccumulated(component));

                                // Additional mass balance
                                adHDResultSpecification.What.Add(ADComponentQuantities.MassQuantity(component, "Total"));
                                adHDResultSpecification.What.Add(ADComponentQuantities.MassQuantity(component, "Sources, Accumulated, Total"));
                                adHDResultSpecification.What.Add(ADComponentQuantities.MassQuantity(component, "Sinks, Accumulated, Total"));
                                adHDResultSpecification.What.Add(ADComponentQuantities.MassQuantity(component, "Boundary Inflow, Accumulated, Total"));
                                adHDResultSpecification.What.Add(ADComponentQuantities.MassQuantity(component, "Boundary Outflow, Accumulated, Total"));
                                adHDResultSpecification.What.Add(ADComponentQuantities.DecayAccQuantity(component, "Total"));
                                adHDResultSpecification.What.Add(ADComponentQuantities.MassErrorQuantity(component, "Accumulated, Total"));
                            }

                            mike1DData.ResultSpecifications.Add(adHDResultSpecification);
                        }
                    }
                }

                // RR results follow the same placement rules as HD results, except that a null
                // RROutputNo counts as option 1 and the generated name ends in "RR", for example
                // "Sim1BaseRR.res1d".
                if (mike1DData.UseRR)
                {
                    // Create result specifications
                    var rainfallRunoffResults = mike1DData.GetDefaultResultSpecification(ResultSpecificationTypes.StandardRainfallRunoff);
                    if (rainfallProject.RROutputNo == null || rainfallProject.RROutputNo == 1)
                    {
                        rainfallRunoffResults.Connection.FilePath = new FilePath(filePath.FileName);
                    }
                    else if (rainfallProject.RROutputNo == 2)
                    {
                        rainfallRunoffResults.Connection.FilePath = new FilePath(rainfallProject.RRFolderPath + @"\");
                    }
                    else if (rainfallProject.RROutputNo == 3)
                    {
                        rainfallRunoffResults.Connection.FilePath = new FilePath(rainfallProject.RRName);
                    }

                    if (rainfallProject.RROutputNo == null || rainfallProject.RROutputNo <= 2)
                    {
                        rainfallRunoffResults.Connection.FilePath.FileNameWithoutExtension = rainfallProject.MUID + rainfallProject.ScenarioID + "RR";
                        rainfallRunoffResults.Connection.FilePath.Extension = ".res1d";
                    }
                    else
                    {
                        rainfallRunoffResults.Connection.FilePath.FileNameWithoutExtension = Path.GetFileNameWithoutExtension(rainfallProject.RRName);
                        rainfallRunoffResults.Connection.FilePath.Extension = ".res1d";
                    }

                    // In an RR-only run the HTML log and summary are named after the RR result
                    // file instead of the HD one.
                    if (!mike1DData.UseHD)
                    {
                        mike1DData.FilePathHtmlErrorLog = new FilePath(rainfallRunoffResults.Connection.FilePath) { Extension = "html", FileNameWithoutExtension = rainfallRunoffResults.Connection.FilePath.FileNameWithoutExtension + "_ErrorLog" };
                        mike1DData.FilePathHtmlSummary = new FilePath(rainfallRunoffResults.Connection.FilePath) { Extension = "html", FileNameWithoutExtension = rainfallRunoffResults.Connection.FilePath.FileNameWithoutExtension + "_Summary" };
                    }

                    // mu doesn't use save Dt, set 1 sec by default
                    rainfallRunoffResults.StoringFrequency = 1;
                    rainfallRunoffResults.StoringFrequencyType = StoringFrequencyUnitTypes.Date;

                    mike1DData.ResultSpecifications.Add(rainfallRunoffResults);
                }

                // longterm statistics
                if (mike1DData.UseHDLongTermStatistics)
                {
                    // The LTS data receives the flexible-load flag and the rain settings read from
                    // configuration. The job list is either a generated MUID+ScenarioID file with
                    // MJL extension, or the project's MJLFileName when no list is generated.
                    var dataFactoryLTS = new DataFactoryLTS();
                    dataFactoryLTS.FlexibleLoad = _flexibleLoad;
                    mike1DData.LongTermStatistics = dataFactoryLTS.CreateLongTermStatisticsData(dataSource, diagnostics, filePath);
                    mike1DData.LongTermStatistics.GenerateLTSJobList = generateMjlLts;
                    mike1DData.LongTermStatistics.MinimumTimeBetweenRain = _ltsMinimumTimeBetweenRain;
                    mike1DData.LongTermStatistics.EpsilonRain = _ltsEpsilonRain;
                    mike1DData.LongTermStatistics.IncludeDtMinMaxInJoblistFile = _ltsIncludeDtMinMaxInJoblistFile;

                    if (mike1DData.LongTermStatistics.GenerateLTSJobList)
                    {
                        mike1DData.LongTermStatistics.JobListFilePath = new FilePath(project.MUID + project.ScenarioID, filePath) { Extension = "MJL" };
                    }
                    else
                    {
                        mike1DData.LongTermStatistics.JobListFilePath = new FilePath(project.MJLFileName, filePath);
                    }

                    // The long-term statistics result file is always named from MUID and
                    // ScenarioID with the ERF extension, next to the database.
                    mike1DData.LongTermStatistics.ResultFilePath = new FilePath(project.MUID + project.ScenarioID, filePath) { Extension = "ERF" };
                }

                // Create regulation control modules from control module defintion in Amelia
                var dataFactoryControl = new DataFactoryControl();

                // The project-level control module is created only when RTC is on, but link
                // regulation controls are read in every mode, HD or not.
                if (mike1DData.UseControlModule)
                {
                    dataFactoryControl.CreateControlModule(dataSource, mike1DData, diagnostics);
                }

                dataFactoryControl.AddLinkRegulationControls(dataSource, diagnostics);

                // Pump PID controls are appended to this ControlData afterwards, so strategy
                // numbering in the loop below also covers them.
                mike1DData.ControlData = dataFactoryControl.ControlData;
                if (mike1DData.UseHD)
                {
                    AddControlsFromPumpsWithWellSetPoint(mike1DData, dataFactoryNetwork.PumpsWithWetWellSetPoint);
                }
                if (mike1DData.ControlData != null)
                {
                    foreach (var stateMachine in mike1DData.ControlData.ControlStateMachines)
                    {
                        for (int i = 0; i < stateMachine.States.Count; i++)
                        {
                            // State strategy ids are numbered from 1 in state order. This also
                            // covers the PID controls added above.
                            stateMachine.States[i].StrategyId = i + 1;
                        }
                    }
                }
                // Structure locations marked removable by the control factory are copied into the
                // network's structure collection; this only applies when a network exists.
                if (mike1DData.UseHD)
                {
                    foreach (var removableStructureLocation in dataFactoryControl.RemovableStructureLocations)
                    {
                        mike1DData.Network.StructureCollection.RemovableStructureLocations.Add(removableStructureLocation);
                    }
                }

                // Any state machine, including those from link regulations or pump set points,
                // turns the control module on even when RTC was off.
                if (mike1DData.ControlData.ControlStateMachines.Count > 0)
                    mike1DData.UseControlModule = true;
                
                // Top slot handling depends on the cross-section type: size tables, tabulated and
                // sediment-height sections use the momentum slot, and user-defined sections use
                // the conservative slot.
                mike1DData.HDParameters.SolverSettings.TopSlotType = TopSlotType.CrossSectionTypeDependent;
                var topSlotTypeForCrossSectionTypes = mike1DData.HDParameters.SolverSettings.TopSlotTypeForCrossSectionTypes;
                topSlotTypeForCrossSectionTypes.Add(CrossSectionType.SizeTable, TopSlotType.TopSlotMomentum);
                topSlotTypeForCrossSectionTypes.Add(CrossSectionType.TabulatedCrossSection, TopSlotType.TopSlotMomentum);
                topSlotTypeForCrossSectionTypes.Add(CrossSectionType.SedimentHeightTable, TopSlotType.TopSlotMomentum);
                topSlotTypeForCrossSectionTypes.Add(CrossSectionType.UserDefinedCrossSections, TopSlotType.TopSlotConservative);
                
                // These solver settings are fixed values applied after configuration, so they
                // override anything set earlier by SetMUOptions or the configuration items.
                mike1DData.HDParameters.SolverSettings.BottomSlotType = BottomSlotType.BottomSlotIgnored;
                mike1DData.HDParameters.WaveApproximation.GlobalValue = WaveApproximationType.WaveStructureStorage;
                mike1DData.HDParameters.SolverSettings.NumberOfTimeStepIterations = 0;
                mike1DData.HDParameters.SolverSettings.Alpha = 1.1;
                mike1DData.HDParameters.SolverSettings.UseQZeroMethod = false;
                // MU2011
                mike1DData.HDParameters.SolverSettings.GlobalDelta = 1;
                mike1DData.HDParameters.SolverSettings.MinWaterDepth = 0.005;

                // The HTML summary settings are read only for an HD project, and only when its
                // SummaryID row exists.
                if (project != null)
                {
                    msm_HtmlSummary summary = dataSource.Get<msm_HtmlSummary>(project.SummaryID);
                    if (summary != null)
                    {
                        // Each per-item statistics switch follows its own summary column, with any
                        // non-zero value meaning on.
                        mike1DData.HDParameters.CalculateStatistics = true;
                        mike1DData.HDParameters.ShowStatisticsPerReach = false;

                        // only supporting case only link selection are defined and used
                        mike1DData.HDParameters.ShowStatisticsPerReach = summary.SummaryLinkNo != 0;
                        mike1DData.HDParameters.ShowStatisticsPerReachInput = summary.SummaryLinkInputNo != 0;
                        mike1DData.HDParameters.ShowStatisticsPerGridPointWaterLevel = summary.SummaryLinkLevelNo != 0;
                        mike1DData.HDParameters.ShowStatisticsPerGridPointDischarge = summary.SummaryLinkDischargeNo != 0;
                        mike1DData.HDParameters.ShowStatisticsPerGridPointVelocity = summary.SummaryLinkVelocityNo != 0;
                        mike1DData.HDParameters.ShowStatisticsPerNode = summary.SummaryNodeNo != 0;
                        mike1DData.HDParameters.ShowStatisticsPerPump = summary.SummaryPumpNo != 0;
                        mike1DData.HDParameters.ShowStatisticsPerWeir = summary.SummaryWeirNo != 0;

                        // Selection files are resolved relative to the database path and read for
                        // link IDs or node IDs respectively, with named diagnostics for problems.
                        if (summary.LinkSelectionNo != 0)
                        {
                            var linkSelectionPath = new FilePath(summary.LinkSelectionName, filePath);
                            mike1DData.HDParameters.ShowStatisticsReachSelection = Util.ReadSelectionFile(linkSelectionPath, "msm_Link",
                                                                                                          new DiagnosticsValue("statistics link selection"),
                                                                                                          diagnostics);
                        }

                        if (summary.NodeSelectionNo != 0)
                        {
                            var nodeSelectionPath = new FilePath(summary.NodeSelectionName, filePath);
                            mike1DData.HDParameters.ShowStatisticsNodeSelection = Util.ReadSelectionFile(nodeSelectionPath, "msm_Node",
                                                                                                         new DiagnosticsValue("statistics node selection"),
                                                                                                         diagnostics);
                        }
                    }
                }

                // MU special options - FlexibleLoad
                mike1DData.HDParameters.InitialConditions.WaterLevelDepth.GlobalValue = new HDWaterLevelDepth(false, 0);
                // Initial water level is set globally as a depth of 0 relative to the bottom
                // before MUInitializeSetup adjusts the network and catchments.
                mike1DData.HDParameters.InitialConditions.EnforceMinimumNodeWaterLevelFromReaches = true;
                mike1DData.HDParameters.InitialConditions.EnforceNaturalFlow = true;

                // Needs the finished network, cross sections and boundary data: it fixes cross
                // sections at reach ends, sets MaximumDx, adds outlet boundaries for external
                // structures and adds catchment-discharge catchments.
                MUInitializeSetup(dataFactoryNetwork, rainfallDataFactory, mike1DData, diagnostics);

                // update catchments for when crf file contain catchments defined in HD engine
                if (mike1DData.UseRR)
                {
                    // Every catchment that implements ICatchmentData is given the RR project's
                    // computation period, including those added by MUInitializeSetup just before.
                    foreach (ICatchment catchment in mike1DData.RainfallRunoffData.Catchments)
                    {
                        var cCatchment = catchment as ICatchmentData;
                        if (cCatchment != null)
                        {
                            cCatchment.StartTime = rainfallProject.ComputationBegin.Value;
                            cCatchment.EndTime = rainfallProject.ComputationEnd.Value;
                        }
                    }
                }

                // Both helpers return at once unless RR is used; the catchment-discharge one also
                // needs a CatchmentDischarge catchment.
                AddCatchmentDischargeResultSpecification(diagnostics, mike1DData, rainfallProject, filePath);
                AddAdditionalNAMResultSpecification(diagnostics, mike1DData, rainfallProject, filePath);

                mike1DData.SetAdditionalData("SaveFullRunningDischarge", true);
            }
            finally
            {
                // Runs on every exit from the try, including the early returns of null.
                dataSource.CloseDatabase();
            }
            // The data is returned even when errors were recorded in diagnostics; only the
            // missing-project cases return null.
            return mike1DData;
        }

        /// <summary>
        /// Applies the HD project's user result selection: optional simulation period, storing
        /// interval, a global node and link filter from a selection list, and per-quantity filters.
        /// Nothing happens unless UserOutputNo is 1 and the selection row exists.
        /// </summary>
        private void ApplyUserDefinedResult(BaseDataSource dataSource, msm_HDProject projectHD, Mike1DData mike1DData, ResultSpecification hdDefaultResults, Dictionary<string, Dictionary<string, List<string>>> selectionList)
        {
            var resultSelections = dataSource.GetAllRows<msm_RS>();
            
            // Execute only I "SelectionApply" is defined
            if (projectHD.UserOutputNo == 1)
            {
                // The result selection row is matched to the project's UserOutputSelectionID by
                // exact MUID equality.
                var apply = resultSelections.FirstOrDefault(rs => projectHD.UserOutputSelectionID == rs.MUID);
                if (apply != null)
                {
                    // A non-zero SimPeriodNo replaces the simulation start and end taken from the
                    // project.
                    if (apply.SimPeriodNo != 0)
                    {
                        mike1DData.SimulationStart = apply.BeginTime.Value;
                        mike1DData.SimulationEnd = apply.EndTime.Value;
                    }

                    // Example: SaveHr 0, SaveMin 15, SaveSec 0 give 900 seconds. A total of 0
                    // keeps the storing frequency set in Open.
                    int storingFrequencyTotalSec = 3600 * apply.SaveHr.Value + 60 * apply.SaveMin.Value + apply.SaveSec.Value;
                    if (storingFrequencyTotalSec > 0)
                    {
                        hdDefaultResults.StoringFrequency = storingFrequencyTotalSec;
                        hdDefaultResults.StoringFrequencyType = StoringFrequencyUnitTypes.TimeStep;
                    }

                    var isGlobalFilter = false;
                    Res1DSpatialFilterSet filterSetGlobal = null;

                    // ApplyNo 1 marks a global spatial filter. isGlobalFilter is set even when the
                    // selection ID is not in the lists, in which case filterSetGlobal stays null
                    // and no default filter is set.
                    if (apply.ApplyNo == 1)
                    {
                        isGlobalFilter = true;
                        // The selection's msm_Node items become filter nodes and its msm_Link
                        // items become reaches; other table names in the same selection are
                        // ignored.
                        if (selectionList.ContainsKey(apply.SelectionID))
                        {
                            filterSetGlobal = new Res1DSpatialFilterSet();
                            var tableNameWithList = selectionList[apply.SelectionID];
                            if (tableNameWithList.ContainsKey("msm_Node"))
                            {
                                var nodeList = tableNameWithList["msm_Node"];
                                foreach (var nodeId in nodeList)
                                {
                                    filterSetGlobal.Nodes.Add(nodeId);
                                }
                            }

                            if (tableNameWithList.ContainsKey("msm_Link"))
                            {
                                var linkList = tableNameWithList["msm_Link"];
                                foreach (var linkId in linkList)
                                {
                                    filterSetGlobal.Reaches.Add(linkId);
                                }
                            }

                            hdDefaultResults.DefaultFilter = filterSetGlobal;
                        }
                    }

                    // With ApplyQuantityNo 1, the per-quantity rows are grouped by predefined
                    // quantity, each holding the list of feature type numbers given for it.
                    if (apply.ApplyQuantityNo == 1)
                    {
                        var applicableTypes = new Dictionary<PredefinedQuantity, List<int>>();
                        // The selection MUID has its quotes doubled before it is placed in the
                        // quoted where clause.
                        var applyQuantities = dataSource.GetRowsWhere<msm_ResultSelectionQuantity>(string.Format("{0} = '{1}'", "ResultSelectionID", EscapeSqlString(apply.MUID)));
                        foreach (var applyQ in applyQuantities)
                        {
                            // there is not one column in the table for all existing predefined quantities, need to check default ones
                            PredefinedQuantity key;
                            // Quantity IDs that do not parse, ignoring case, as a
                            // PredefinedQuantity are skipped. A null FeatureTypeNo counts as 0.
                            if (!Enum.TryParse(applyQ.QuantityID, true, out key)) continue;
                            if (applicableTypes.ContainsKey(key))
                            {
                                applicableTypes[key].Add(applyQ.FeatureTypeNo.GetValueOrDefault());
                            }
                            else
                            {
                                applicableTypes.Add(key, new List<int>() { applyQ.FeatureTypeNo.GetValueOrDefault() });
                            }
                        }

                        // When no row names a known quantity, the default filter is replaced by
                        // one with every flag false and the method ends.
                        if (applicableTypes.Count == 0)
                        {
                            hdDefaultResults.DefaultFilter = new Res1DSpatialFilterAll(false, false, false, false);
                            return;
                        }

                        // In the global case each quantity gets its own filter built from the
                        // global selection: type 1 copies nodes, 2 copies reaches, and 3 copies
                        // the node IDs as catchments. Any other type code throws
                        // NotSupportedException.
                        if (isGlobalFilter)
                        {
                            foreach (var applicableType in applicableTypes)
                            {
                                var quantity = PredefinedQuantityData.Table[applicableType.Key];
                                var filter = new Res1DSpatialFilterSet();
                                foreach (var type in applicableType.Value)
                                {
                                    switch (type)
                                    {
                                        case 1:
                                            if (filterSetGlobal != null)
                                            {
                                                foreach (var nodeId in filterSetGlobal.Nodes)
                                                {
                                                    filter.Nodes.Add(nodeId);
                                                }
                                            }

                                            break;
                                        case 2:
                                            if (filterSetGlobal != null)
                                            {
                                                foreach (var reachId in filterSetGlobal.Reaches)
                                                {
                                                    filter.Reaches.Add(reachId);
                                                }
                                            }

                                            break;
                                        case 3:
                                            if (filterSetGlobal != null)
                                            {
                                                foreach (var nodeId in filterSetGlobal.Nodes)
                                                {
                                                    filter.Catchments.Add(nodeId);
                                                }
                                            }

                                            break;
                                        default:
                                            throw new NotSupportedException("Not support global quantity filter together with other spatial filter");
                                    }

                                    // SetFilter is called after each type, with the same filter
                                    // object that gathers all types of the quantity.
                                    hdDefaultResults.SetFilter(quantity, filter);
                                }
                            }
                        }
                        else
                        {
                            // Without a global filter, type codes only switch flags: 0 stream grid
                            // points, 1 reach grid points, 2 catchments, 3 nodes; other codes are
                            // ignored. Example: types {1, 3} give reach grid points and nodes.
                            foreach (var applicableType in applicableTypes)
                            {
                                var quantity = PredefinedQuantityData.Table[applicableType.Key];
                                var isStreamGridPoint = false;
                                var isReachGridPoint = false;
                                var isCatchment = false;
                                var isNode = false;

                                foreach (var type in applicableType.Value)
                                {
                                    switch (type)
                                    {
                                        case 0:
                                            isStreamGridPoint = true;
                                            break;
                                        case 1:
                                            isReachGridPoint = true;
                                            break;
                                        case 2:
                                            isCatchment = true;
                                            break;
                                        case 3:
                                            isNode = true;
                                            break;
                                    }
                                }

                                var filter = new Res1DSpatialFilterAll(isReachGridPoint, isCatchment, isNode, isStreamGridPoint);
                                hdDefaultResults.SetFilter(quantity, filter);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads all curve tables and their data rows into two lookups that Open stores statically
        /// on DataFactoryBase.
        /// </summary>
        private void GetCurveTableData(BaseDataSource dataSource,
                                       DataValidator.Checker checker,
                                       out Dictionary<int, List<ms_Tab>> typeToCurveTables,
                                       out Dictionary<string, List<ms_TabD>> tableIDToTableData)
        {
            IEnumerable<ms_Tab> curveTables = dataSource.GetAllRows<ms_Tab>();
            typeToCurveTables = new Dictionary<int, List<ms_Tab>>();
            foreach (var curveTable in curveTables)
            {
                string currDescr = "Curve table '" + curveTable.MUID + "'";
                checker.Description = currDescr;

                // TypeNo is validated under the current table's description before .Value is read.
                checker.Check(curveTable.TypeNo, "TypeNo");
                int type = curveTable.TypeNo.Value;
                if (!typeToCurveTables.ContainsKey(type))
                {
                    typeToCurveTables.Add(type, new List<ms_Tab>());
                }

                typeToCurveTables[type].Add(curveTable);
            }

            // Data rows with a null or empty TabID are dropped; the others are gathered under
            // their TabID, keeping duplicates.
            IEnumerable<ms_TabD> curveTableData = dataSource.GetAllRows<ms_TabD>();
            tableIDToTableData = new Dictionary<string, List<ms_TabD>>();
            foreach (var data in curveTableData)
            {
                if (!string.IsNullOrEmpty(data.TabID))
                {
                    if (!tableIDToTableData.ContainsKey(data.TabID))
                    {
                        tableIDToTableData.Add(data.TabID, new List<ms_TabD>());
                    }

                    tableIDToTableData[data.TabID].Add(data);
                }
            }

            // ensure data is sorted correctly
            foreach (var pair in tableIDToTableData)
            {
                // Each table's rows are sorted by Sqn, since row order from the database is not
                // relied on.
                pair.Value.Sort(delegate(ms_TabD c1, ms_TabD c2)
                                {
                                    return c1.Sqn.Value.CompareTo(c2.Sqn);
                                });
            }
        }

        /// <summary>
        /// Get selection list data
        /// </summary>
        /// <param name="dataSource"></param>
        /// <returns>SelectionID, {TableName, ItemMUIDs}.</returns>
        private Dictionary<string, Dictionary<string, List<string>>> GetSelectionLists(BaseDataSource dataSource)
        {
            // Example: rows (S1, msm_Node, N1), (S1, msm_Node, N2), (S1, msm_Link, L1) give {S1:
            // {msm_Node: [N1, N2], msm_Link: [L1]}}. Keys use the default case-sensitive string
            // comparison and duplicate items are kept.
            var selectionList = new Dictionary<string, Dictionary<string, List<string>>>();
            var allSelection = dataSource.GetAllRows<m_Selection>();
            foreach (var row in allSelection)
            {
                var selectionId = row.SelectionID;
                var tableName = row.TableName;
                var itemMUID = row.ItemMUID;

                if (selectionList.ContainsKey(selectionId))
                {
                    if (selectionList[selectionId].ContainsKey(tableName))
                    {
                        selectionList[selectionId][tableName].Add(itemMUID);
                    }
                    else
                    {
                        selectionList[selectionId].Add(tableName, new List<string>() { itemMUID });
                    }
                }
                else
                {
                    selectionList.Add(selectionId, new Dictionary<string, List<string>>
                                                   {
                                                       { tableName, new List<string>() { itemMUID } }
                                                   });
                }
            }

            return selectionList;
        }

        /// <summary>
        /// Returns true as soon as one RR catchment is a CatchmentDischarge; a catchment list with
        /// none gives false.
        /// </summary>
        private static bool HasCatchmentDischarge(Mike1DData mike1DData)
        {
            bool hasCatchmentDischarge = false;
            foreach (var catchment in mike1DData.RainfallRunoffData.Catchments)
            {
                if (catchment is CatchmentDischarge)
                {
                    hasCatchmentDischarge = true;
                    break;
                }
            }

            return hasCatchmentDischarge;
        }

        /// <summary>
        /// Adds a catchment-discharge result file, for example "Sim1BaseCatchmentDischarge.res1d"
        /// next to the database. An AD version is added as well when some source boundary feeds a
        /// discharge catchment with components.
        /// </summary>
        private void AddCatchmentDischargeResultSpecification(IDiagnostics diagnostics, Mike1DData mike1DData, msm_RRProject muProject, IFilePath filePath)
        {
            if (!mike1DData.UseRR)
            {
                return;
            }

            bool hasCatchmentDischarge = HasCatchmentDischarge(mike1DData);
            if (!hasCatchmentDischarge)
            {
                return;
            }

            var catchmentDischargeResults = mike1DData.GetDefaultResultSpecification(ResultSpecificationTypes.CatchmentDischargeRainfallRunoff);
            catchmentDischargeResults.Connection.FilePath = new FilePath(filePath.FileName);
            catchmentDischargeResults.Connection.FilePath.FileNameWithoutExtension = muProject.MUID + muProject.ScenarioID + "CatchmentDischarge";
            catchmentDischargeResults.Connection.FilePath.Extension = ".res1d";

            catchmentDischargeResults.StoringFrequency = 1;
            catchmentDischargeResults.StoringFrequencyType = StoringFrequencyUnitTypes.Date;

            mike1DData.ResultSpecifications.Add(catchmentDischargeResults);

            // AD results need a source: either a catchment source boundary of a
            // catchment-discharge type with at least one component, or a component source boundary
            // listing a CatchmentDischarge catchment.
            if (mike1DData.UseAD)
            {
                var hasSource = false;
                foreach (var catchmentSourceBoundary in mike1DData.BoundaryData.CatchmentSourceBoundaries)
                {
                    var cSourceBoundary = catchmentSourceBoundary as CatchmentSourceBoundary;
                    if (cSourceBoundary != null && cSourceBoundary.CatchmentSourceBoundaryType.IsCatchmentDischargeType() &&
                        cSourceBoundary.Components.Count > 0)
                    {
                        hasSource = true;
                        break;
                    }
                }

                foreach (var catchmentComponentSourceBoundary in mike1DData.BoundaryData.CatchmentComponentSourceBoundaries)
                {
                    foreach (string catchmentId in catchmentComponentSourceBoundary.CatchmentIds)
                    {
                        var catchment = mike1DData.RainfallRunoffData.Catchments.Find(catchmentId);
                        if (catchment is CatchmentDischarge)
                        {
                            hasSource = true;
                            break;
                        }
                    }
                }

                // The AD specification is derived from the discharge specification just added and
                // is stored only when the factory returns one.
                if (hasSource)
                {
                    var adCatchmentDischargeResultSpecification = Mike1DResultDataFactory.CreateADRROutputSpecification("CatchmentDischargeADResults",
                                                                                                                         mike1DData.ADComponentData,
                                                                                                                         catchmentDischargeResults);
                    if (adCatchmentDischargeResultSpecification != null)
                    {
                        mike1DData.ResultSpecifications.Add(adCatchmentDischargeResultSpecification);
                    }
                }
            }
        }

        /// <summary>
        /// Adds the "RRAdd" catchment result file when a NAM catchment exists, or when the extra
        /// runoff output option is on and a kinematic wave catchment exists.
        /// </summary>
        private void AddAdditionalNAMResultSpecification(IDiagnostics diagnostics, Mike1DData mike1DData, msm_RRProject muProject, IFilePath filePath)
        {
            if (!mike1DData.UseRR)
            {
                return;
            }

            bool containsCatchmentNAM = false;
            bool containsCatchmentKinematicWave = false;

            // Finding a NAM catchment ends the scan at once. The kinematic wave flag is only set
            // for kinematic wave catchments met before any NAM catchment, which is enough because
            // a NAM catchment already decides the outcome.
            foreach (var catchment in mike1DData.RainfallRunoffData.Catchments)
            {
                if (catchment is CatchmentNam)
                {
                    containsCatchmentNAM = true;
                    break;
                }

                if (catchment is CatchmentKinematicWave)
                {
                    containsCatchmentKinematicWave = true;
                }
            }
            if (_runoffBExtraOutput)
            {
                if (containsCatchmentKinematicWave)
                {
                    containsCatchmentNAM = true;
                }
            }

            if (containsCatchmentNAM)
            {
                var defaultCatchmentResults = mike1DData.GetDefaultResultSpecification(ResultSpecificationTypes.StandardCatchment);
                defaultCatchmentResults.Connection.FilePath = new FilePath(filePath.FileName);
                // Example name: MUID "Sim1" with scenario "Base" gives "Sim1BaseRRAdd.res1d",
                // stored with frequency 1 of date type.
                defaultCatchmentResults.Connection.FilePath.FileNameWithoutExtension = muProject.MUID + muProject.ScenarioID + "RRAdd";
                defaultCatchmentResults.Connection.FilePath.Extension = ".res1d";
                defaultCatchmentResults.StoringFrequency = 1;
                defaultCatchmentResults.StoringFrequencyType = StoringFrequencyUnitTypes.Date;

                mike1DData.ResultSpecifications.Add(defaultCatchmentResults);
            }
        }

        /// <summary>
        /// Each pump found in pumpsWithWetWellSetPoint gets its own one-state control state
        /// machine, running a PID action that drives the pump's discharge toward the wet-well
        /// set-point level.
        /// </summary>
        private void AddControlsFromPumpsWithWellSetPoint(Mike1DData mike1DData, Dictionary<IPump,double> pumpsWithWetWellSetPoint)
        {
            var controlData = mike1DData.ControlData;
            var expressionFactory = controlData.ExpressionFactory;
            
            foreach (var structure in mike1DData.Network.StructureCollection.Structures)
            {
                var pump = structure as Pump;
                double wetWellSetPointLevel;
                // Only structures that are Pump instances and appear in the factory's dictionary
                // are handled; other pumps keep their normal operation.
                if (pump != null && pumpsWithWetWellSetPoint.TryGetValue(pump, out wetWellSetPointLevel))
                {
                    // create component for pump control
                    var controlStateMachine = new ControlStateMachine(true);
                    // The action is named after the pump, for example "P1_PIDControl", so the ID
                    // is unique per pump.
                    var actionPID = (ActionPID)controlStateMachine.GetOrCreateAction(pump.ID + "_PIDControl", ActionTypes.PID);
                    // The pump ID is inserted into the sensor ID format, for example "s:hUS:P1".
                    // The sensor is reused if it already exists, and a description measuring water
                    // level upstream of the pump is added only once.
                    var locationID = string.Format("s:hUS:{0}", pump.ID);
                    actionPID.RegulatedExpression.Evaluator = controlData.GetOrCreateSensor<double>(locationID, SensorLocationType.Structure, null);
                    if (!controlData.SensorDescriptions.ContainsKey(locationID))
                    {
                        var sensorDescr = new SensorDescription()
                                          {
                                              Location = pump.Location,
                                              LocationId = pump.ID,
                                              LocationType = SensorLocationType.HeadUpstreamOfPump,
                                              Quantity = Quantity.Create(PredefinedQuantity.WaterLevel)
                                          };
                        controlData.SensorDescriptions.Add(locationID, sensorDescr);
                    }
                    // The reference is a constant equal to the set-point level from the network
                    // factory.
                    actionPID.ReferenceExpression.Evaluator = expressionFactory.CreateConstant(wetWellSetPointLevel);
                    // The integration and derivation periods are 300 s and 0.8 s; the negative
                    // proportionality factor reverses the sign of the correction, and all three
                    // time-step weights are 1.
                    actionPID.IntegrationPeriod = TimeSpan.FromSeconds(300);
                    actionPID.DerivationPeriod = TimeSpan.FromSeconds(0.8);
                    actionPID.ProportionalityFactor = -1;
                    actionPID.WeightTimeStep1 = 1;
                    actionPID.WeightTimeStep2 = 1;
                    actionPID.WeightTimeStep3 = 1;

                    // The action targets the pump's "set" control, and DischargeControlActive is
                    // set on the pump.
                    var descr = new ActionTargetDescription() { TargetControl = "set", TargetId = pump.ID };
                    controlData.ActionTargetDescriptions.Add(actionPID.Id, descr);
                    pump.DischargeControlActive = true;

                    var state1 = controlStateMachine.CreateState(actionPID);

                    // default table (necessary at least to add now...)
                    var table = new StateTransitionTable();
                    // A transition with no condition makes the single PID state the one that is
                    // always selected.
                    table.Add(condition: null, finalState: state1);
                    controlStateMachine.SetGlobalStateTransitionTable(table);

                    controlData.ControlStateMachines.Add(controlStateMachine);
                }
            }
        }

        /// <summary>
        /// Fills HD hotstart data into the initial conditions and returns an AD hotstart through
        /// the out parameter, which is null unless both HD and AD hotstarts are enabled.
        /// </summary>
        private void ReadHotstart(msm_HDProject project, Mike1DData mike1DData, IFilePath filePath, out HotstartInfo adHotstart, IDiagnostics diagnostics)
        {
            adHotstart = null;
            // The hotstart time starts as the computation begin. It changes only when an HD
            // hotstart file is given together with a defined hotstart time, and the AD hotstart
            // reuses it.
            DateTime hotstartDateTime = project.ComputationBegin.Value;
            if (project.HDHotStartNo == 1)
            {
                mike1DData.HDParameters.InitialConditions.UseHotStartSolution = true;

                // A missing file name is reported as an error, while UseHotStartSolution stays
                // true.
                if (!DataFactoryBase.IsDefined(project.HDHotStartFileName))
                {
                    diagnostics.Error(new DiagnosticItemID("MU_ERR_NoHotStartFile"));
                }
                else
                {
                    if (DataFactoryBase.IsDefined(project.HDHotStartDateTime))
                    {
                        hotstartDateTime = project.HDHotStartDateTime.Value;
                    }
                    else
                    {
                        hotstartDateTime = project.ComputationBegin.Value;
                        diagnostics.Warning(new DiagnosticItemID("MU_WAR_HotstartTimeNotSpecified"));
                    }

                    // The file name is resolved against the database path through BaseFilePath.
                    var hdHotStartFn = new FilePath(project.HDHotStartFileName) { BaseFilePath = filePath };

                    // take care of old model setups, where user has specified a prf as hotstart
                    if (_flexibleLoad && hdHotStartFn.ExtensionIs(".prf"))
                    {
                        // With flexible load on, a prf hotstart file name is switched to res1d and
                        // a warning names the new file.
                        hdHotStartFn.Extension = ".res1d";
                        diagnostics.Warning(new DiagnosticItemID("MU_WAR_HotstartFileTypeChangedToRes1d", hdHotStartFn.FileName));
                    }

                    var hdHotstart = new HotstartInfo(hdHotStartFn, hotstartDateTime);
                    mike1DData.HDParameters.InitialConditions.HotstartInfos.Add(hdHotstart);
                }
            }

            if (project.ADHotStartNo == 1)
            {
                // An AD hotstart without an HD hotstart is ignored with a warning, and adHotstart
                // stays null.
                if (project.HDHotStartNo != 1)
                {
                    diagnostics.Warning(new DiagnosticItemID("GE_ERR_Generic", "AD hotstart enabled, while HD hotstart was not. AD hotstart ignored"));
                    return;
                }

                var adHotStartFn = new FilePath(project.ADHotStartFileName) { BaseFilePath = filePath };
                adHotstart = new HotstartInfo(adHotStartFn, hotstartDateTime);
            }
        }

        /// <summary>
        /// Removes point-source boundary locations whose node is not in the network, compared
        /// without regard to case, and drops boundaries left with no location, with a warning for
        /// each removal.
        /// </summary>
        private void EnsureNodesExistForPointSourceBoundaries(Network network, BoundaryData boundaryData, Diagnostics diagnostics)
        {
            if (boundaryData == null)
            {
                return;
            }

            // Removals are collected first and applied after each loop, so no collection is
            // changed while it is being enumerated.
            var boundariesToDelete = new List<IPointSourceBoundary>();
            foreach (var pointSourceBoundary in boundaryData.PointSourceBoundaries)
            {
                var nodesToDelete = new List<string>();
                foreach (var nodeLocation in pointSourceBoundary.NodeLocations)
                {
                    // nodesToDelete also prevents the same missing node ID from being listed twice
                    // for one boundary.
                    var node = network.Nodes.Find(n => string.Compare(n.Id, nodeLocation, true) == 0);
                    if (node == null && !nodesToDelete.Contains(nodeLocation))
                    {
                        nodesToDelete.Add(nodeLocation);
                    }
                }

                foreach (string nodeToDelete in nodesToDelete)
                {
                    pointSourceBoundary.NodeLocations.Remove(nodeToDelete);
                    diagnostics.Warning(new DiagnosticItemID("MU_WAR_BoundaryLocationDeleted", nodeToDelete, pointSourceBoundary.BoundaryID));
                }

                if (pointSourceBoundary.NodeLocations.Count == 0)
                {
                    boundariesToDelete.Add(pointSourceBoundary);
                }
            }

            foreach (var boundaryToDelete in boundariesToDelete)
            {
                boundaryData.PointSourceBoundaries.Remove(boundaryToDelete);
                diagnostics.Warning(new DiagnosticItemID("MU_WAR_BoundaryDeleted", boundaryToDelete.BoundaryID));
            }
        }

        #endregion IMike1DBridge Members

        /// <summary>
        /// These fields carry configuration values from MUReadIniParameters to later steps of Open.
        /// The initializers are overwritten on each Open because MUReadIniParameters assigns every
        /// implicit flag.
        /// </summary>
        private bool _implicitPumps;
        private bool _implicitWeirs = true;
        private bool _implicitOrifices = true;
        private bool _implicitValves = true;
        private double _ltsEpsilonRain;
        private TimeSpan _ltsMinimumTimeBetweenRain;
        private bool _ltsIncludeDtMinMaxInJoblistFile;
        /// <summary>
        /// Set from the FlexibleLoad connection option at the start of every Open.
        /// </summary>
        private bool _flexibleLoad;
        /// <summary>
        /// Set from RUNOFF_B_ExtraOutput and read by AddAdditionalNAMResultSpecification.
        /// </summary>
        private bool _runoffBExtraOutput;

        /// <summary>
        /// Runs network fixes when a network exists, then adds catchment-discharge catchments built
        /// by the rainfall factory to the RR catchments when their groundwater or interflow sources
        /// exist.
        /// </summary>
        private void MUInitializeSetup(DataFactoryNetwork dataFactoryNetwork, DataFactoryRainfallRunoff rainfallDataFactory, Mike1DData mike1DData, IDiagnostics diagnostics)
        {
            #region Network
            if (mike1DData.Network != null)
            {
                MUInitializeSetupNetwork(dataFactoryNetwork, mike1DData, diagnostics);
            }
            #endregion Network

            #region Rainfall
            // The rainfall part is skipped in HD-only runs, where rainfallDataFactory is null, and
            // when there are no catchment source boundaries.
            ICatchmentSourceBoundaries csbs = mike1DData.BoundaryData.CatchmentSourceBoundaries;
            if (rainfallDataFactory != null && csbs != null)
            {
                foreach (ICatchment catchment in rainfallDataFactory.CatchmentDischargeCatchments)
                {
                    CatchmentDischarge catchmentDischarge = catchment as CatchmentDischarge;
                    if (catchmentDischarge != null)
                    {
                        bool addCatchment = false;
                        // A catchment is added when a catchment source boundary listing its name
                        // has a groundwater recharge or interflow type; failing that, when any
                        // global source of these three types exists.
                        ICatchmentSourceBoundary bnd = csbs.Find(c => c.CatchmentIds.IndexOf(catchment.Name) >= 0 && (
                                                                  c.CatchmentSourceBoundaryType.Equals(CatchmentSourceBoundaryTypes.GroundWaterRecharge)
                                                                  || c.CatchmentSourceBoundaryType.Equals(CatchmentSourceBoundaryTypes.InterFlowToGround)
                                                                  || c.CatchmentSourceBoundaryType.Equals(CatchmentSourceBoundaryTypes.InterFlowToSurface)));

                        if (bnd != null)
                        {
                            addCatchment = true;
                        }
                        else
                        {
                            IGlobalSourceBoundary gsb = mike1DData.BoundaryData.GetGlobalSource(GlobalSourceBoundaryTypes.GroundWaterRecharge);
                            if (gsb != null)
                            {
                                addCatchment = true;
                            }
                            gsb = mike1DData.BoundaryData.GetGlobalSource(GlobalSourceBoundaryTypes.InterFlowToGround);
                            if (gsb != null)
                            {
                                addCatchment = true;
                            }
                            gsb = mike1DData.BoundaryData.GetGlobalSource(GlobalSourceBoundaryTypes.InterFlowToSurface);
                            if (gsb != null)
                            {
                                addCatchment = true;
                            }
                        }

                        if (addCatchment)
                        {
                            mike1DData.RainfallRunoffData.Catchments.Add(catchmentDischarge);
                        }
                    }
                }
            }
            #endregion Rainfall
        }
        /// <summary>
        /// Runs in two passes over the reaches: the first checks cross-section coverage and sets
        /// MaximumDx, the second adds open source boundaries at external structure outlets.
        /// </summary>
        private void MUInitializeSetupNetwork(DataFactoryNetwork dataFactoryNetwork, Mike1DData mike1DData, IDiagnostics diagnostics)
        {
            Network network = mike1DData.Network;
            CrossSectionData xsData = mike1DData.CrossSections;
            // 01 - verify xs extents
            foreach (IReach reach in network.Reaches)
            {
                if (xsData == null)
                    break;
                // Structure reaches are skipped in the first pass because they need no cross
                // section.
                if (reach is IStructureReach)
                    continue; // may not require XS (orifices etc.)
                // With no global cross section, the closest sections to the reach start and end
                // are looked up; if either is missing the reach gets an error and is skipped.
                CrossSectionModule.ICrossSection xs = xsData.FindGlobalCrossSection(reach.LocationSpan.ID, reach.TopoID);
                bool reachHasGlobalXS = (xs != null);
                if (!reachHasGlobalXS)
                {
                    ILocation locEnd = reach.LocationSpan.GetEndLocation();
                    ILocation locStart = reach.LocationSpan.GetStartLocation();
                    ICrossSection xsLeftMost = xsData.FindClosestCrossSection(locStart, reach.TopoID);
                    ICrossSection xsRightMost = xsData.FindClosestCrossSection(locEnd, reach.TopoID);
                    // Fatal error : No XS at all
                    if (xsLeftMost == null)
                    {
                        diagnostics.Error(new DiagnosticItemID("MU_ERR_CouldNotFindXS", reach.LocationSpan.ID, reach.TopoID));
                        continue;
                    }
                    if (xsRightMost == null)
                    {
                        diagnostics.Error(new DiagnosticItemID("MU_ERR_CouldNotFindXS", reach.LocationSpan.ID, reach.TopoID));
                        continue;
                    }
                    // Warning : No XS at startlocation
                    double chainagedifLeft = xsLeftMost.Location.Chainage - locStart.Chainage;
                    // A section more than 0.01 chainage units from the start counts as missing
                    // there. Without a neighbour on the left, the right neighbour is cloned and
                    // placed at the start chainage; with one, only a warning about interpolation
                    // is issued.
                    if (System.Math.Abs(chainagedifLeft) > 0.01)
                    {
                        ICrossSection xsLeft = null, xsRight = null;
                        xsData.FindNeighborCrossSections(locStart, reach.TopoID, true, ref xsLeft, ref xsRight);
                        if(xsLeft == null)
                        {
                            diagnostics.Warning(new DiagnosticItemID("MU_WAR_NoXSAtStart", reach.LocationSpan.ID));
                            ICrossSection newXS = (ICrossSection)xsRight.Clone();
                            newXS.Location.Chainage = locStart.Chainage;
                            xsData.Add(newXS);
                        }
                        else
                        { 
                            diagnostics.Warning(new DiagnosticItemID("MU_WAR_XSAtStartInterpolated", reach.LocationSpan.ID));
                        }
                    }
                    // Warning : No XS at endlocation
                    double chainagedifRight = xsRightMost.Location.Chainage - locEnd.Chainage;
                    // The same rule applies at the end of the reach, mirrored: without a right
                    // neighbour, the left neighbour is cloned and placed at the end chainage.
                    if (System.Math.Abs(chainagedifRight) > 0.01)
                    {
                        ICrossSection xsLeft = null, xsRight = null;
                        xsData.FindNeighborCrossSections(locEnd, reach.TopoID, true, ref xsLeft, ref xsRight);
                        if(xsRight == null)
                        {
                            diagnostics.Warning(new DiagnosticItemID("MU_WAR_NoXSAtEnd", reach.LocationSpan.ID));
                            ICrossSection newXS = (ICrossSection)xsLeft.Clone();
                            newXS.Location.Chainage = locEnd.Chainage;
                            xsData.Add(newXS);
                        }
                        else
                        {
                            diagnostics.Warning(new DiagnosticItemID("MU_WAR_XSAtEndInterpolated", reach.LocationSpan.ID));
                        }
                    }
                }
                // Update (or set) the maximum dx, based on approx. wave celerity (mike urban assumes: "xx=2*x")
                double diameter = 1;
                // The diameter used for the wave speed is 1 unless the reach has a global circular
                // preprocessed cross section, which supplies its own diameter.
                if(reachHasGlobalXS && xs.BaseCrossSection != null)
                {
                    if (xs.BaseCrossSection is XSCircularPreprocessed)
                    {
                        XSCircularPreprocessed circularXS = (XSCircularPreprocessed)xs.BaseCrossSection;
                        diameter = circularXS.Diameter;
                    }
                }
                // A pressure reach gets a MaximumDx just longer than the reach, giving no interior
                // grid points unless many grid points are allowed by configuration.
                if (reach.IsPressureReach && !mike1DData.HDParameters.PressureReachAllowManyGridpoints)
                {
                    reach.MaximumDx = reach.LocationSpan.Length() + 0.000001;
                }
                // Only a still-unset MaximumDx, equal to Double.MaxValue, is derived. Reaches
                // without a global section keep theirs.
                if (reachHasGlobalXS && reach.MaximumDx == Double.MaxValue)
                {
                    // Example with diameter 1: 5 × (√9.81 + 3) ≈ 5 × 6.13 ≈ 30.66.
                    double pipecelerity = 5 * (System.Math.Sqrt(9.81 * diameter) + 3) / 1;
                    // The segment count is length divided by that value, rounded down, at least 2,
                    // and raised to the next even number if odd. Example: 200/30.66 gives 6;
                    // 100/30.66 gives 3, raised to 4.
                    int segments = System.Math.Max((int)(reach.LocationSpan.Length() / pipecelerity), 2);
                    if (segments%2 == 1)
                    {
                        segments++;
                    }
                    // Example: length 200 with 6 segments gives 2.000001 × 200 / 6 ≈ 66.67, so
                    // each dx covers two segments; the factor just above 2 keeps rounding from
                    // adding a grid point.
                    reach.MaximumDx = 2.000001 * reach.LocationSpan.Length() / segments; // round up!
                }
            }
            // 02 - external structure requires open source boundary at outlet
            foreach (IReach reach in network.Reaches)
            {
                // A structure reach whose end node is an external structure outlet gets a
                // tabulated open source boundary at the reach's end chainage.
                if (reach is IStructureReach && dataFactoryNetwork.ExternalStructureOutlets.Contains(reach.EndConnection.NodeId))
                {
                    OpenSourceBoundary oSourceBoundary = new OpenSourceBoundary();
                    oSourceBoundary.OpenSourceBoundaryType = OpenSourceBoundaryTypes.Tabulated;
                    oSourceBoundary.PointLocations.Add(new Generic.Location(reach.LocationSpan.ID, reach.LocationSpan.EndChainage));
                    mike1DData.BoundaryData.OpenSourceBoundaries.Add(oSourceBoundary);
                    string upstreamNodeId = reach.StartConnection.NodeId;
                    // The upstream node is found without regard to case; if it is not a SewerNode
                    // an error is recorded and the boundary stays without items.
                    INode upstreamNode = network.Nodes.Find(n => string.Compare(n.Id, upstreamNodeId, true) == 0);
                    var upstreamNodeSewer = upstreamNode as SewerNode;
                    if (upstreamNodeSewer == null)
                    {
                        diagnostics.Error(new DiagnosticItemID("MU_ERR_NoSewerNodeUpstreamOfExternalStructure", reach.LocationSpan.ID));
                    }
                    else
                    { 
                        // Example: an upstream bottom level of 12.3 gives a constant boundary
                        // value of 7.3 with scale factor 1.
                        BoundaryItemConstant constant = BoundaryItemConstant.create(upstreamNodeSewer.BottomLevel - 5.0);
                        constant.ScaleFactor = 1;
                        oSourceBoundary.Items.Add(constant);
                    }
                }               
            }
        }
        /// <summary>
        /// Copies the HD project's period and timestep settings into Mike1DData; all used nullable
        /// columns are read with .Value.
        /// </summary>
        private void ReadMike1DData(msm_HDProject project, Mike1DData mike1DData, IDiagnostics diagnostics)
        {
            mike1DData.SimulationStart = project.ComputationBegin.Value;
            mike1DData.SimulationEnd = project.ComputationEnd.Value;
            mike1DData.TimeStepping.TimeStepIncreaseMax = project.DtIncreaseFactor.Value;
            mike1DData.TimeStepping.DtMin = TimeSpan.FromSeconds(project.DtMinSec.Value);
            mike1DData.TimeStepping.DtMax = TimeSpan.FromSeconds(project.DtMaxSec.Value);
            // TimeStepType 1 means a fixed step starting at DtFixedSec; any other value means
            // adaptive, starting at DtMinSec.
            mike1DData.TimeStepping.Type = project.TimeStepType == 1 ? TimeSteppingType.FixedTimestep : TimeSteppingType.AdaptiveTimestep;
            mike1DData.TimeStepping.InitialTimeStep = project.TimeStepType == 1 ? TimeSpan.FromSeconds(project.DtFixedSec.Value) : TimeSpan.FromSeconds(project.DtMinSec.Value);

            // All four timestep checks are switched on for every HD project.
            mike1DData.TimeStepping.PerformStructureCheck = true;
            mike1DData.TimeStepping.PerformBoundaryCheck = true;
            mike1DData.TimeStepping.PerformCourantADCheck = true;
            mike1DData.TimeStepping.PerformDepthRelativeCheck = true;

            // Depends on UseHD and UseRR being set before the call, as the mode switch in Open
            // does.
            if (mike1DData.UseHD && mike1DData.UseRR && mike1DData.TimeStepping.Type == TimeSteppingType.AdaptiveTimestep)
            {
                mike1DData.TimeStepping.Type = TimeSteppingType.FixedTimestep;
                diagnostics.Warning(new DiagnosticItem("Run HD and RR simutaneously requires fixed timestep. The adaptive timestep setting will be set to fixed automatically."));
            }
        }

        /// <summary>
        /// The RR overload takes only the period and the same four checks; timestep sizes are left
        /// as they are.
        /// </summary>
        private void ReadMike1DData(msm_RRProject project, Mike1DData mike1DData, IDiagnostics diagnostics)
        {
            mike1DData.SimulationStart = project.ComputationBegin.Value;
            mike1DData.SimulationEnd = project.ComputationEnd.Value;

            mike1DData.TimeStepping.PerformStructureCheck = true;
            mike1DData.TimeStepping.PerformBoundaryCheck = true;
            mike1DData.TimeStepping.PerformCourantADCheck = true;
            mike1DData.TimeStepping.PerformDepthRelativeCheck = true;
        }

        /// <summary>
        /// Example: 1 h, 0 min, 30 s give 3600 + 0 + 30 = 3630 seconds.
        /// </summary>
        private double ResultSaveDtTotalSec(msm_HDProject msmProject)
        {
            return 3600 * msmProject.DtSaveHour.Value + 60 * msmProject.DtSaveMin.Value + msmProject.DtSaveSec.Value;
        }

        /// <summary>
        /// Find a msm_HDProject from an IEnumerable based on the simID input.
        /// If simID is null or empty, use the active HD Project.
        /// If no project matches, the first project is returned; null if there are no projects.
        /// </summary>
        /// <param name="projects">Enumerable of msm_HDProject entries.</param>
        /// <param name="simID">Simulation ID to search for.</param>
        /// <param name="diagnostics">Diagnostics object for errors/warnings.</param>
        /// <returns>Found project or null.</returns>
        private msm_HDProject FindActiveHDProject(IEnumerable<msm_HDProject> projects, string simID, IDiagnostics diagnostics)
        {
            // An empty or null sequence returns null at once, which is how Open sees that a
            // project table has no rows.
            msm_HDProject returnValue = null;

            if (projects == null || !projects.Any())
            {
                return null;
            }

            // Without simID, the first row with ActiveProject 1 wins; each later active row adds a
            // warning naming the first one.
            if (string.IsNullOrEmpty(simID))
            {
                foreach (var rowHD in projects)
                {
                    if (rowHD.ActiveProject == 1)
                    {
                        if (returnValue != null)
                        {
                            diagnostics.Warning(new DiagnosticItemID("MU_WAR_MoreThanOneActiveHDProject", returnValue.MUID));
                        }
                        else
                        {
                            returnValue = rowHD;
                        }
                    }
                }

                if (returnValue == null)
                {
                    diagnostics.Warning(new DiagnosticItemID("MU_WAR_NoActiveProject"));
                }
            }
            else
            {
                // With simID, the first row whose MUID equals it, ignoring case, is used; no match
                // reports a runtime error through diagnostics.
                foreach (var rowHD in projects)
                {
                    if (StringComparer.OrdinalIgnoreCase.Equals(rowHD.MUID, simID))
                    {
                        returnValue = rowHD;
                        break;
                    }
                }
                if (returnValue == null)
                {
                    diagnostics.RuntimeError("MU_ERR_ProjNotFound", simID);
                }
            }

            // When nothing matched in either branch, the first row is used, so a non-empty table
            // always gives a project.
            if (returnValue == null)
            {
                returnValue = projects.FirstOrDefault();
            }

            return returnValue;
        }

        /// <summary>
        /// Find a msm_RRProject from an IEnumerable based on the simID input.
        /// If simID is null or empty, use the active RR Project.
        /// If no project matches, the first project is returned; null if there are no projects.
        /// </summary>
        /// <param name="projects">Enumerable of msm_RRProject entries.</param>
        /// <param name="simID">Simulation ID to search for.</param>
        /// <param name="diagnostics">Diagnostics object for errors/warnings.</param>
        /// <returns>Found project or null.</returns>
        private msm_RRProject FindActiveRRProject(IEnumerable<msm_RRProject> projects, string simID, IDiagnostics diagnostics)
        {
            // Same selection rules as FindActiveHDProject, applied to RR projects.
            msm_RRProject returnValue = null;

            if (projects == null || !projects.Any())
            {
                return null;
            }

            // Without simID, only the first active row is kept and later ones are reported.
            if (string.IsNullOrEmpty(simID))
            {
                foreach (var rowRR in projects)
                {
                    if (rowRR.ActiveProject == 1)
                    {
                        if (returnValue != null)
                        {
                            diagnostics.Warning(new DiagnosticItemID("MU_WAR_MoreThanOneActiveHDProject", returnValue.MUID));
                        }
                        else
                        {
                            returnValue = rowRR;
                        }
                    }
                }

                if (returnValue == null)
                {
                    diagnostics.Warning(new DiagnosticItemID("MU_WAR_NoActiveProject"));
                }
            }
            else
            {
                // The MUID match ignores case and stops at the first hit.
                foreach (var rowRR in projects)
                {
                    if (StringComparer.OrdinalIgnoreCase.Equals(rowRR.MUID, simID))
                    {
                        returnValue = rowRR;
                        break;
                    }
                }

                if (returnValue == null)
                {
                    diagnostics.RuntimeError("MU_ERR_ProjNotFound", simID);
                }
            }

            // The fallback to the first row applies after an unmatched ID as well as when no row
            // is active.
            if (returnValue == null)
            {
                returnValue = projects.FirstOrDefault();
            }

            return returnValue;
        }

        /// <summary>
        /// Read all items from the cfg file and put it into fields and properties
        /// </summary>
        /// <param name="mike1DData"></param>
        /// <param name="dataFactoryNetwork"></param>
        /// <param name="configurationItems"></param>
        /// <param name="parentDiagnostics"></param>
        private void MUReadIniParameters(Mike1DData mike1DData,
                                         DataFactoryNetwork dataFactoryNetwork,
                                         ConfigurationItems configurationItems,
                                         IDiagnostics parentDiagnostics)
        {
            // A child diagnostics node collects messages from reading configuration; the parent
            // must not be null here.
            var diagnostics = new Diagnostics("Amelia bridge read ini parameters");
            parentDiagnostics.AddChild(diagnostics);

            // Each item is read with a default used when the key is absent, for example a minimum
            // reach length of 10.0 and a node slot width of 0.01.
            mike1DData.HDParameters.MinimumReachLength = configurationItems.GetDouble("BRANCH_MIN_L", 10.0);
            dataFactoryNetwork.NodeSlotWidth = configurationItems.GetDouble("NODE_SLOT_WIDTH", 0.01);
            dataFactoryNetwork.CoverStartCorrection = configurationItems.GetDouble("RESERVOIRHEIGHT", 0.25);
            dataFactoryNetwork.CoverExpansionCoefficient = configurationItems.GetDouble("RESERVOIRWIDTHFACTOR", 1000.0);
            mike1DData.HDParameters.SolverSettings.MaximumWaterLevelAboveGroundInNodes = configurationItems.GetDouble("FLOODLIMIT", 10.0);
            mike1DData.HDParameters.SolverSettings.NonReturnValveReopenTimeInSeconds = configurationItems.GetDouble("NON_RETURN_VALVE_STARTUP_PERIOD", 60);
            mike1DData.MaxNumberOfErrorLogFileBackups = configurationItems.GetInteger("MAX_LOG_FILE", 3);
            // The implicit structure flags are true only for the value 1, which is also the
            // default, and are passed to the network factory later in Open.
            _implicitPumps = configurationItems.GetInteger("IMPLICIT_PUMP", 1) == 1;
            _implicitOrifices = configurationItems.GetInteger("IMPLICIT_ORIFICE", 1) == 1;
            _implicitWeirs = configurationItems.GetInteger("IMPLICIT_WEIR", 1) == 1;
            _implicitValves = configurationItems.GetInteger("IMPLICIT_VALVE", 1) == 1;
            mike1DData.HDParameters.PressureReachAllowManyGridpoints = configurationItems.GetInteger("ALLOW_MANY_GP_IN_RM", 0) == 1;
            // The configured factor is divided by 100; the default 0.001 gives a pressure-reach
            // top slot width of 0.00001.
            mike1DData.HDParameters.PressureReachTopSlotWidth = configurationItems.GetDouble("RM_CONV_FACTOR", 0.001) / 100.0;
            _ltsEpsilonRain = configurationItems.GetDouble("VRAINZERO", 0.00000001);
            // The configured minimum gap between rain events is in hours, default 1 hour.
            _ltsMinimumTimeBetweenRain = TimeSpan.FromHours(configurationItems.GetDouble("MINHOURSBETWEENRAINS", 1));
            _ltsIncludeDtMinMaxInJoblistFile = configurationItems.GetInteger("INCLUDE_DTMINMAX_IN_JOBLIST", 0) == 1;

            // extra output
            bool printExtraInfo = configurationItems.GetInteger("PRINT_EXTRA_INFO", 0) == 1;
            // Extra info adds velocity, volume, Froude numbers and the recommended timestep to
            // additional HD output.
            if (printExtraInfo)
            {
                mike1DData.HDParameters.AdditionalOutput.VelocityQPoints = true;
                mike1DData.HDParameters.AdditionalOutput.Volume = true;
                mike1DData.HDParameters.AdditionalOutput.FroudeHPoints = true;
                mike1DData.HDParameters.AdditionalOutput.FroudeQPoints = true;
                mike1DData.HDParameters.AdditionalOutput.Quantities.Add(Quantity.Create(PredefinedQuantity.HDTimeStepRecommended));
            }

            // Surface flood results add above-ground volume, flow rate and spill discharge output,
            // plus flood duration.
            bool writeSurfaceFloodResults = configurationItems.GetInteger("WRITESURFACEFLOODRESULTS", 0) == 1;
            if (writeSurfaceFloodResults)
            {
                mike1DData.HDParameters.AdditionalOutput.VolumeInNodesAboveGround = true;
                mike1DData.HDParameters.AdditionalOutput.WaterFlowRateAboveGround = true;
                mike1DData.HDParameters.AdditionalOutput.WaterSpillDischarge = true;
                mike1DData.HDParameters.WriteSurfaceFloodDuration = true;
            }

            // Adds the volume retained by inflow limitation to the additional output.
            bool writeInflowLimitationStorageInfo = configurationItems.GetInteger("WRITEINFLOWLIMITATIONSTORAGEVOLUME", 0) == 1;
            if (writeInflowLimitationStorageInfo)
            {
                mike1DData.HDParameters.AdditionalOutput.VolumeRetainedInMaxInflow = true;
            }

            _runoffBExtraOutput = configurationItems.GetBoolean("RUNOFF_B_ExtraOutput", false);
            configurationItems.GetBoolean("WRITE_TIMESTEPCONDITIONS_SUMMARY", true);

            // configuration items for timestep condition check
            mike1DData.TimeStepping.BoundaryMaxRelativeChange = configurationItems.GetDouble("QacceptLimitRel", 0.1);
            mike1DData.TimeStepping.BoundaryMaxRelativeChangeLimit = configurationItems.GetDouble("QlowLimitM3s", 0.01);
            mike1DData.TimeStepping.DepthMaxRelativeChange = configurationItems.GetDouble("WaterLevDiffMaxRel", 0.1);
            mike1DData.TimeStepping.CrossSectionMaxRelativeVariation = configurationItems.GetDouble("MaxVarCrossConstant", 0.1);
            mike1DData.TimeStepping.CrossSectionRelativeDepthLimit = configurationItems.GetDouble("CrossLowDepthLimit", 0.04);
            // Crosscheck 0 turns cross-section checks off, 1 turns them on relative to maximum
            // values, and any other value turns them on without that relation.
            int teststatus = configurationItems.GetInteger("Crosscheck", 1);
            if (teststatus == 0)
            {
                mike1DData.TimeStepping.PerformCrossSectionChecks = false;
                mike1DData.TimeStepping.CrossSectionChecksRelativeToMaximumValues = false;
            }
            else if (teststatus == 1)
            {
                mike1DData.TimeStepping.PerformCrossSectionChecks = true;
                mike1DData.TimeStepping.CrossSectionChecksRelativeToMaximumValues = true;
            }
            else
            {
                mike1DData.TimeStepping.PerformCrossSectionChecks = true;
                mike1DData.TimeStepping.CrossSectionChecksRelativeToMaximumValues = false;
            }
            // MaxCourant sets both the HD and AD Courant limits, default 20.0.
            mike1DData.TimeStepping.CourantHDMax = configurationItems.GetDouble("MaxCourant", 20.0);
            mike1DData.TimeStepping.CourantADMax = configurationItems.GetDouble("MaxCourant", 20.0);
            mike1DData.TimeStepping.PumpAccDecVarDtRel = configurationItems.GetDouble("PumpAccDecVarDtRel", 0);
        }
        /// <summary>
        /// Get a string list from a selection, typically used men ms_Tab selection should be retrieved.
        /// </summary>
        /// <param name="dataSource">AMELIA data source.</param>
        /// <param name="selectionID">SelectionID to query.</param>
        /// <param name="tableName">Tablename. Limits selection to only the specified tables entries. Use "msm_Link" fo curve tables.</param>
        /// <returns>Selection list</returns>
        public static List<string> GetSelectionForTable(BaseDataSource dataSource, string selectionID, string tableName)
        {
            // Both values have single quotes doubled before being placed in quoted literals, and
            // the format uses the invariant culture; the item MUIDs for that selection and table
            // are returned through an ordered query.
            string whereString = string.Format(CultureInfo.InvariantCulture, "SelectionID = '{0}' AND TableName = '{1}'", EscapeSqlString(selectionID), EscapeSqlString(tableName));
            return dataSource.GetStringsWhereAndOrdered("m_Selection", "ItemMUID", whereString, null, true, false, null);
        }

        private static string EscapeSqlString(string value)
        {
            // A null value stays null; otherwise each single quote becomes two, for example O'Hara
            // becomes O''Hara.
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
