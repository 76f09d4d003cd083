/*
 * Reads the long-term statistics tables of a data source and turns them into one
 * LongTermStatisticsData: hot-start initial conditions, job start and stop conditions, grouped
 * runtime stop conditions and the result specification. CreateLongTermStatisticsData stores the
 * data source, base path and a new diagnostics node in fields, then calls
 * PopulateLongTermStatisticsData, which reads each table in turn and maps numeric code columns
 * onto enum values. Most unrecognised codes throw NotImplementedException; some result-location
 * codes are left unset instead. The runtime stop rows must be read before the rows that group
 * them, because AddRuntimeStopCondition looks conditions up by Id in the list built from the first
 * table. FlexibleLoad only has an effect if it is set before the create call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using LANNOLOR.Amelia.DataModule.Services.DataSource;
using DataTypes = LANNOLOR.Amelia.DataModule.Services.DataSource.DataTypes;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Mike1D.Mike1DDataAccess;
using LANNOLOR.Mike1D.CrossSectionModule;
using LANNOLOR.Mike1D.AmeliaBridge;
using static LANNOLOR.Mike1D.AmeliaBridge.DataValidator;

namespace LANNOLOR.Mike1D.Amelia
{
    /// <summary>
    /// Builds long-term statistics input from a data source, using the _dataSource and _diagnostics
    /// fields it inherits from DataFactoryBase.
    /// </summary>
    class DataFactoryLTS : DataFactoryBase
    {
        /// <summary>
        /// Holds the object from the latest CreateLongTermStatisticsData call; each call replaces
        /// it with a new instance.
        /// </summary>
        LongTermStatisticsData _longTermStatisticsData;
        /// <summary>
        /// When true, hot-start files with a .prf extension are switched to .res1d instead of being
        /// used as given.
        /// </summary>
        private bool _flexibleLoad;
        /// <summary>
        /// Base path passed with each hot-start file name when the FilePath is built.
        /// </summary>
        private IFilePath _filePath;

        /// <summary>
        /// Returns the object built by the last create call, or whatever was assigned here; it is
        /// null until one of these happens.
        /// </summary>
        public LongTermStatisticsData LongTermStatisticsData
        {
            get { return _longTermStatisticsData; }
            set { _longTermStatisticsData = value; }
        }

        /// <summary>
        /// Entry point: parentDiagnostics may be null, in which case the new diagnostics node is
        /// not attached to anything. Exceptions from unknown codes or missing references propagate
        /// out of this method, and _longTermStatisticsData then holds a partly filled object.
        /// </summary>
        public LongTermStatisticsData CreateLongTermStatisticsData(BaseDataSource dataSource, IDiagnostics parentDiagnostics, IFilePath filePath)
        {
            // These fields must be set before PopulateLongTermStatisticsData runs, because it
            // reads all of its input through them.
            _dataSource = dataSource;
            _filePath = filePath;
            // A fresh diagnostics node per call, so warnings from one build are not mixed with
            // those of an earlier one.
            _diagnostics = new Diagnostics("AmeliaBridgeLTS", this);
            if (parentDiagnostics != null)
                parentDiagnostics.AddChild(_diagnostics);

            // Created before population because every region of PopulateLongTermStatisticsData
            // adds straight into its collections.
            _longTermStatisticsData = new LongTermStatisticsData();
            PopulateLongTermStatisticsData();
            new Checker(_diagnostics);
            return _longTermStatisticsData;
        }

        /// <summary>
        /// Write-only switch; it is read only while hot-start rows are processed, so set it before
        /// calling CreateLongTermStatisticsData.
        /// </summary>
        public bool FlexibleLoad
        {
            set { _flexibleLoad = value; }
        }
        
        /// <summary>
        /// Fills _longTermStatisticsData region by region. The order matters only between LTSRunS
        /// and LTSRunM; the other regions are independent. The result specification is assigned
        /// last, after all local result rows have been added.
        /// </summary>
        private void PopulateLongTermStatisticsData()
        {   
            #region LTSInit

            // Only the first msm_LTSInito row is consulted; any further rows are ignored.
            IEnumerable<DataTypes.msm_LTSInito> ltsInitoCollection = _dataSource.GetAllRows<DataTypes.msm_LTSInito>();
            DataTypes.msm_LTSInito ltsInito = null;
            if (ltsInitoCollection.Any())
                ltsInito = ltsInitoCollection.First();

            // Hot-start rows are read only when that first row exists and its InitCondNo is
            // exactly 1; a null code, any other value or an empty table leaves InitialConditions
            // empty.
            if (ltsInito != null && (ltsInito.InitCondNo == 1 && ltsInito.InitCondNo.HasValue))
            {
                IEnumerable<DataTypes.msm_LTSInit> ltsInitCollection = _dataSource.GetAllRows<DataTypes.msm_LTSInit>();
                foreach (DataTypes.msm_LTSInit ltsInit in ltsInitCollection)
                {
                    // The file name from the row is combined with the base path given to the
                    // create call.
                    FilePath hotStartFile = new FilePath(ltsInit.HotStartFilename, _filePath);

                    // Without flexible load a .prf name is kept unchanged; with it, the extension
                    // is replaced and a warning naming the file is logged, so the run continues
                    // with a .res1d file.
                    if (_flexibleLoad)
                    {
                        if (hotStartFile.ExtensionIs(".prf"))
                        {
                            hotStartFile.Extension = ".res1d";
                            _diagnostics.Warning(new DiagnosticItemID("MU_WAR_HotstartFileTypeChangedToRes1d", hotStartFile.FileName));
                        }
                    }


                    // InitDate, InitFrom and InitTo are read through Value, so each hot-start row
                    // is expected to have all three filled.
                    LTSInitialCondition initialCondition = new LTSInitialCondition()
                                                                              {
                                                                                  DateToUseInHotStartFile = ltsInit.InitDate.Value,
                                                                                  StartInflow = ltsInit.InitFrom.Value,
                                                                                  EndInflow = ltsInit.InitTo.Value,
                                                                                  HotStartFile = hotStartFile
                                                                              };

                    _longTermStatisticsData.InitialConditions.Add(initialCondition);
                }
            }

            #endregion

            #region LTSJobStartCondition 

            // Each msm_LTSJobStart row becomes one job start condition, in table order.
            IEnumerable<DataTypes.msm_LTSJobStart> ltsJobStartCollection = _dataSource.GetAllRows<DataTypes.msm_LTSJobStart>();
            foreach (DataTypes.msm_LTSJobStart ltsJobStart in ltsJobStartCollection)
            {
                LTSJobStartCondition jobStartCondition = new LTSJobStartCondition();
                // A null ConditionNo becomes 0 and so reaches the default branch; only code 1,
                // flow above a value, is supported, and anything else stops the whole build with
                // an exception.
                switch (ltsJobStart.ConditionNo ?? 0)
                {
                    case 1:
                        jobStartCondition.ConditionType = LTSConditionTypes.FlowAbove;
                        break;
                    default:
                        throw new NotImplementedException(string.Format("muDMJobStart.ConditionNo = {0}", ltsJobStart.ConditionNo));
                }

                jobStartCondition.Value = ltsJobStart.StartValue.Value;
                // StartTime is in hours; for example 1.5 gives a TimeSpan of 1 hour 30 minutes.
                jobStartCondition.Time = TimeSpan.FromHours(ltsJobStart.StartTime.Value);

                // Location codes 1, 2 and 3 map to a single node, a node selection and node
                // spatial discretization; null or any other code throws.
                switch (ltsJobStart.LocationNo ?? 0)
                {
                    case 1:
                        jobStartCondition.LocationType = LTSNetworkLocationTypes.Node;
                        break;
                    case 2:
                        jobStartCondition.LocationType = LTSNetworkLocationTypes.NodeSelection;
                        break;
                    case 3:
                        jobStartCondition.LocationType = LTSNetworkLocationTypes.NodeSpatialDiscretization;
                        break;
                    default:
                        throw new NotImplementedException(string.Format("muDMJobStart.LocationNo = {0}", ltsJobStart.LocationNo));
                }

                jobStartCondition.LocationId = ltsJobStart.LocationID;
                jobStartCondition.Id = ltsJobStart.MUID;
                
                _longTermStatisticsData.JobStartConditions.Add(jobStartCondition);
            }

            #endregion 

            #region LTSJobStopCondition 

            // Stop conditions carry only a time in hours and a value; no location or condition
            // type is read from this table.
            IEnumerable<DataTypes.msm_LTSJobStop> ltsJobStopCollection = _dataSource.GetAllRows<DataTypes.msm_LTSJobStop>();
            foreach (DataTypes.msm_LTSJobStop ltsJobStop in ltsJobStopCollection)
            {
                LTSJobStopCondition jobStopCondition = new LTSJobStopCondition
                                                           {
                                                               Time = TimeSpan.FromHours(ltsJobStop.StopTime.Value),
                                                               Value = ltsJobStop.StopValue.Value
                                                           };
                _longTermStatisticsData.JobStopConditions.Add(jobStopCondition);
            }

            #endregion 
            
            #region LTSRunS 

            // Runtime stop rows are not added to the output directly; they are kept in a local
            // list that the LTSRunM region draws on by Id.
            IEnumerable<DataTypes.msm_LTSRunS> ltsRunSCollection = _dataSource.GetAllRows<DataTypes.msm_LTSRunS>();
            List<LTSRuntimeStopCondition> ltsRuntimeStopConditions = new List<LTSRuntimeStopCondition>();
            foreach (DataTypes.msm_LTSRunS ltsRunS in ltsRunSCollection)
            {
                LTSRuntimeStopCondition jobRuntimeStopCondition = new LTSRuntimeStopCondition();

                // The location code is mapped first, and a code outside 1 to 3 throws even when
                // the condition switch below would overwrite the location.
                switch (ltsRunS.LocationNo ?? 0)
                {
                    case 1:
                        jobRuntimeStopCondition.LocationType = LTSNetworkLocationTypes.Node;
                        break;
                    case 2:
                        jobRuntimeStopCondition.LocationType = LTSNetworkLocationTypes.NodeSelection;
                        break;
                    case 3:
                        jobRuntimeStopCondition.LocationType = LTSNetworkLocationTypes.NodeSpatialDiscretization;
                        break;
                    default:
                        throw new NotImplementedException(string.Format("muDMJobStart.LocationNo = {0}", ltsRunS.LocationNo));
                }
                
                // Order matters here: conditions 1, 3 and 4 (max water level, average flow, min
                // water level) force the location type back to Node after the switch above, so
                // only run time (2) keeps the location from LocationNo. For example LocationNo 2
                // with ConditionNo 3 ends as Node, not NodeSelection.
                switch (ltsRunS.ConditionNo ?? 0)
                {
                    case 1:
                        jobRuntimeStopCondition.ConditionType = LTSConditionTypes.MaxWaterLevel;
                        jobRuntimeStopCondition.LocationType = LTSNetworkLocationTypes.Node;
                        break;
                    case 2:
                        jobRuntimeStopCondition.ConditionType = LTSConditionTypes.RunTime;
                        break;
                    case 3:
                        jobRuntimeStopCondition.ConditionType = LTSConditionTypes.AverageFlow;
                        jobRuntimeStopCondition.LocationType = LTSNetworkLocationTypes.Node;
                        break;
                    case 4:
                        jobRuntimeStopCondition.ConditionType = LTSConditionTypes.MinWaterLevel;
                        jobRuntimeStopCondition.LocationType = LTSNetworkLocationTypes.Node;
                        break;
                    default:
                        throw new NotImplementedException(string.Format("muDMLTSRunStopCriteria.ConditionNo = {0}", ltsRunS.ConditionNo));
                }

                // StopValue and StopTime are read through Value, so both must be filled; StopTime
                // is in hours like the job start time.
                jobRuntimeStopCondition.Value = ltsRunS.StopValue.Value;
                jobRuntimeStopCondition.Time = TimeSpan.FromHours(ltsRunS.StopTime.Value);
                jobRuntimeStopCondition.LocationId = ltsRunS.LocationID;
                jobRuntimeStopCondition.Id = ltsRunS.MUID;
                // Id is kept so the group rows below can refer to this condition by MUID.
                ltsRuntimeStopConditions.Add(jobRuntimeStopCondition);
            }

            #endregion 

            #region LTSRunM 

            // Each msm_LTSRunM row forms one group from up to five referenced conditions; empty
            // slots are skipped and an unknown Id throws inside AddRuntimeStopCondition.
            IEnumerable<DataTypes.msm_LTSRunM> ltsRunMCollection = _dataSource.GetAllRows<DataTypes.msm_LTSRunM>();
            foreach (DataTypes.msm_LTSRunM ltsRunM in ltsRunMCollection)
            {
                LTSRuntimeStopConditionCollection ltsRuntimeStopConditionCollection = new LTSRuntimeStopConditionCollection();
                AddRuntimeStopCondition(ltsRunM.Condition1, ltsRuntimeStopConditions, ltsRuntimeStopConditionCollection);
                AddRuntimeStopCondition(ltsRunM.Condition2, ltsRuntimeStopConditions, ltsRuntimeStopConditionCollection);
                AddRuntimeStopCondition(ltsRunM.Condition3, ltsRuntimeStopConditions, ltsRuntimeStopConditionCollection);
                AddRuntimeStopCondition(ltsRunM.Condition4, ltsRuntimeStopConditions, ltsRuntimeStopConditionCollection);
                AddRuntimeStopCondition(ltsRunM.Condition5, ltsRuntimeStopConditions, ltsRuntimeStopConditionCollection);
              
                // A group whose five slots are all empty is not added; a warning with the row's
                // MUID is logged instead.
                if (ltsRuntimeStopConditionCollection.Count == 0)
                {
                    _diagnostics.Warning(new DiagnosticItemID("MU_WAR_LTSRuntimeStopConditionIsEmpty", ltsRunM.MUID));
                }
                else 
                {
                    _longTermStatisticsData.JobRuntimeStopConditionCollections.Add(ltsRuntimeStopConditionCollection);
                }
            }

            #endregion 

            #region LTSResult 

            // The first msm_LTSResult row supplies the global settings; First throws
            // InvalidOperationException if the table has no rows, so this table must not be empty.
            IEnumerable<DataTypes.msm_LTSResult> ltsResultCollection = _dataSource.GetAllRows<DataTypes.msm_LTSResult>();
            DataTypes.msm_LTSResult ltsResult = ltsResultCollection.First();

            // The three time steps are stored in the table as hours and converted to TimeSpan
            // values.
            LTSResultSpecification resultSpecification = new LTSResultSpecification()
                                                                             {
                                                                                 Dth = TimeSpan.FromHours((double)ltsResult.Dth), 
                                                                                 DtQV = TimeSpan.FromHours((double)ltsResult.DtQV), 
                                                                                 DtQTn = TimeSpan.FromHours((double)ltsResult.DtQTn)
                                                                             };

            // An emissions item for all outlets is added first, only when EmissionsNo is exactly
            // 1.
            if (ltsResult.EmissionsNo == 1 && ltsResult.EmissionsNo.HasValue)
            {
                // StatFrequencyNo 1 selects flux at discretization points; any other value,
                // including null, selects emission volume.
                LTSResultType resultType = ltsResult.StatFrequencyNo == 1 && ltsResult.StatFrequencyNo.HasValue ? LTSResultType.FluxDiscretizationPoints : LTSResultType.EmissionVolume;
                LTSResultSpecificationItem resultSpecificationItem = new LTSResultSpecificationItem()
                                                                         {
                                                                             ResultType = resultType, 
                                                                             LocationType = LTSNetworkLocationTypes.AllOutlets 
                                                                         };
                resultSpecification.ResultSpecificationItems.Add(resultSpecificationItem);
            }

            // Each local result row adds one item, and flow, flux or energy results at node
            // locations add further items after it.
            IEnumerable<DataTypes.msm_LTSResultLocal> ltsResultLocalCollection = _dataSource.GetAllRows<DataTypes.msm_LTSResultLocal>();
            foreach (DataTypes.msm_LTSResultLocal ltsResultLocal in ltsResultLocalCollection)
            {
                LTSResultSpecificationItem resultSpecificationItem = new LTSResultSpecificationItem();

                // Set only for level results (ResultNo 1); it chooses the unsaved variant of the
                // reach location type in the SaveNo switch below.
                bool discardFile = false;
                // ResultNo 1 to 9 map to the result types below; null or any other value throws.
                switch (ltsResultLocal.ResultNo ?? 0)
                {
                    case 1:
                        resultSpecificationItem.ResultType = LTSResultType.Level;
                        discardFile = true;
                        break;
                    case 2:
                        resultSpecificationItem.ResultType = LTSResultType.Flow;
                        break;
                    case 3:
                        resultSpecificationItem.ResultType = LTSResultType.Energy;
                        break;
                    case 4:
                        resultSpecificationItem.ResultType = LTSResultType.FluxDiscretizationPoints;
                        break;
                    case 5:
                        resultSpecificationItem.ResultType = LTSResultType.FrictionModifierDiscretizationPoints;
                        break;
                    case 6:
                        resultSpecificationItem.ResultType = LTSResultType.CoefficientModifierDiscretizationPoints;
                        break;
                    case 7:
                        resultSpecificationItem.ResultType = LTSResultType.MaximumWaterLevelDiscretizationPoints;
                        break;
                    case 8:
                        resultSpecificationItem.ResultType = LTSResultType.InundatedArea;
                        break;
                    case 9:
                        resultSpecificationItem.ResultType = LTSResultType.InundatedVolume;
                        break;
                    default:
                        throw new NotImplementedException();
                }


                // ElementTypeNo 1 means node locations; null or any other value takes the link
                // branch.
                if (ltsResultLocal.ElementTypeNo == 1 && ltsResultLocal.ElementTypeNo.HasValue)
                {
                    // This switch has no default, so a StatLocationNo outside 1 to 3 leaves
                    // LocationType at its default. The node branch does not read SaveNo at all.
                    switch (ltsResultLocal.StatLocationNo ?? 0)
                    {
                        case 1:
                            resultSpecificationItem.LocationType = LTSNetworkLocationTypes.Node;
                            break;
                        case 2:
                            resultSpecificationItem.LocationType = LTSNetworkLocationTypes.NodeSelection;
                            resultSpecificationItem.LocationId = ltsResultLocal.StatLocation;
                            // For a selection, both the selection name and the node ids it
                            // resolves to from the msm_Node table are stored.
                            resultSpecificationItem.LocationIdList = LANNOLOR.Mike1D.AmeliaBridge.AmeliaBridge.GetSelectionForTable(_dataSource, resultSpecificationItem.LocationId, "msm_Node");
                            break;
                        case 3:
                            resultSpecificationItem.LocationType = LTSNetworkLocationTypes.NodeSpatialDiscretization;                            
                            resultSpecificationItem.LocationId = ltsResultLocal.StatLocation;
                            break;
                    }
                }
                else
                {
                    // Link locations: 1 means all links, 2 a named link selection resolved against
                    // msm_Link, 3 spatial discretization; other codes leave the location unset.
                    switch (ltsResultLocal.StatLocationNo ?? 0)
                    {
                        case 1:
                            resultSpecificationItem.LocationType = LTSNetworkLocationTypes.AllLinks;
                            break;
                        case 2:
                            resultSpecificationItem.LocationType = LTSNetworkLocationTypes.Link;
                            resultSpecificationItem.LocationId = ltsResultLocal.StatLocation;
                            resultSpecificationItem.LocationIdList = LANNOLOR.Mike1D.AmeliaBridge.AmeliaBridge.GetSelectionForTable(_dataSource, resultSpecificationItem.LocationId, "msm_Link");
                            break;
                        case 3:
                            resultSpecificationItem.LocationType = LTSNetworkLocationTypes.SpatialDiscretization;                            
                            resultSpecificationItem.LocationId = ltsResultLocal.StatLocation;
                            break;
                        default:
                            break;
                    }

                    // SaveNo 1, null or an unknown code leaves ReachLocationType unset. For codes
                    // 2 to 5 the level flag picks the variant: ResultNo 1 with SaveNo 2 gives
                    // AllUnsavedAtJobEnd, while ResultNo 2 with SaveNo 2 gives
                    // WholeDesignTimeAtJobEnd.
                    switch (ltsResultLocal.SaveNo ?? 0)
                    {
                        case 1:
                            break;
                        case 2:
                            resultSpecificationItem.ReachLocationType = discardFile ? LTSReachLocationTypes.AllUnsavedAtJobEnd : LTSReachLocationTypes.WholeDesignTimeAtJobEnd;
                            break;
                        case 3:
                            resultSpecificationItem.ReachLocationType = discardFile ? LTSReachLocationTypes.AllUnsavedAtJobEndControl : LTSReachLocationTypes.AllControlPointsAtJobEnd;
                            break;
                        case 4:
                            resultSpecificationItem.ReachLocationType = discardFile ? LTSReachLocationTypes.AllUnsavedBranchPointsAtJobEnd : LTSReachLocationTypes.AllBranchPointsAtJobEnd;
                            break;
                        case 5:
                            resultSpecificationItem.ReachLocationType = discardFile ? LTSReachLocationTypes.AllUnsaved : LTSReachLocationTypes.DischargePointsAtJobEnd;
                            break;
                    }
                }

                // EventLimit is read through Value, so every local result row needs it filled.
                resultSpecificationItem.MaxNumberOfResults = ltsResultLocal.EventLimit.Value;

                // The item is added before any derived items, so derived ones always follow the
                // item they come from.
                resultSpecification.ResultSpecificationItems.Add(resultSpecificationItem);

                // Flow, flux and energy results at node locations also get items for the
                // discretization points, with discharge points at job end and the same result
                // limit; link locations and other result types add nothing more.
                if (resultSpecificationItem.ResultType == LTSResultType.Flow ||
                    resultSpecificationItem.ResultType == LTSResultType.FluxDiscretizationPoints ||
                    resultSpecificationItem.ResultType == LTSResultType.Energy)
                {
                    switch (resultSpecificationItem.LocationType)
                    {
                        // A single node location adds one item covering all discretization points.
                        case LTSNetworkLocationTypes.Node:
                            LTSResultSpecificationItem energyResultSpecificationItem = new LTSResultSpecificationItem
                                                                                           {
                                                                                               ResultType = resultSpecificationItem.ResultType, 
                                                                                               LocationType = LTSNetworkLocationTypes.AllDiscretizationPoints,
                                                                                               ReachLocationType = LTSReachLocationTypes.DischargePointsAtJobEnd,
                                                                                               MaxNumberOfResults = resultSpecificationItem.MaxNumberOfResults
                                                                                           };
                            resultSpecification.ResultSpecificationItems.Add(energyResultSpecificationItem);
                            break;
                        // Node spatial discretization adds one item limited to the discretization
                        // points at the named node.
                        case LTSNetworkLocationTypes.NodeSpatialDiscretization:
                            LTSResultSpecificationItem energyResultSpecificationItem2 = new LTSResultSpecificationItem
                                                                                            {
                                                                                                ResultType = resultSpecificationItem.ResultType,
                                                                                                LocationType = LTSNetworkLocationTypes.AllDiscretizationPointsAtNode,
                                                                                                LocationId = resultSpecificationItem.LocationId,
                                                                                                ReachLocationType = LTSReachLocationTypes.DischargePointsAtJobEnd,
                                                                                                MaxNumberOfResults = resultSpecificationItem.MaxNumberOfResults
                                                                                            };

                            resultSpecification.ResultSpecificationItems.Add(energyResultSpecificationItem2);
                            break;
                        // A node selection is resolved against msm_Node and adds one item per node
                        // id in it; for example a selection of three nodes adds three items after
                        // the original one, and an empty selection adds none.
                        case LTSNetworkLocationTypes.NodeSelection:
                            var selection = LANNOLOR.Mike1D.AmeliaBridge.AmeliaBridge.GetSelectionForTable(_dataSource, resultSpecificationItem.LocationId, "msm_Node");
                            foreach (string sel in selection)
                            {
                                LTSResultSpecificationItem energyResultSpecificationItem3 = new LTSResultSpecificationItem
                                                                                                {
                                                                                                    ResultType = resultSpecificationItem.ResultType, 
                                                                                                    LocationType = LTSNetworkLocationTypes.AllDiscretizationPointsAtNode, 
                                                                                                    LocationId = sel, 
                                                                                                    ReachLocationType = LTSReachLocationTypes.DischargePointsAtJobEnd, 
                                                                                                    MaxNumberOfResults = resultSpecificationItem.MaxNumberOfResults
                                                                                                };
                                resultSpecification.ResultSpecificationItems.Add(energyResultSpecificationItem3);
                            }
                            break;
                    }
                }
            }

            // Assigned only after every local row has been processed, so an exception above leaves
            // the previous result specification in place.
            _longTermStatisticsData.ResultSpecification = resultSpecification;
            #endregion 
        }

        /// <summary>
        /// Adds one referenced runtime stop condition to a group. A null or empty Id means the slot
        /// is unused and adds nothing. The same condition object can end up in several groups, because
        /// it is found, not copied here.
        /// </summary>
        private static void AddRuntimeStopCondition(string id, List<LTSRuntimeStopCondition> ltsRuntimeStopConditions, LTSRuntimeStopConditionCollection ltsRuntimeStopConditionCollection)
        {
            if (string.IsNullOrEmpty(id))
                return;

            LTSRuntimeStopCondition ltsRuntimeStopCondition = ltsRuntimeStopConditions.Find(c => c.Id == id);
            if (ltsRuntimeStopCondition == null)
                throw new NotImplementedException("to diagnostics");

            ltsRuntimeStopConditionCollection.Add(ltsRuntimeStopCondition);
        }
    }
}
