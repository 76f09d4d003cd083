using System;
using System.Collections.Generic;
using System.Linq;
using LANNOLOR.Amelia.DataModule.Services.DataSource;
using LANNOLOR.Amelia.DataModule.Services.DataSource.DataTypes;
using LANNOLOR.Mike1D.AmeliaBridge;
using LANNOLOR.Mike1D.BoundaryModule;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Mike1D.Mike1DDataAccess;
using static LANNOLOR.Mike1D.AmeliaBridge.DataValidator;

namespace LANNOLOR.Mike1D.Amelia
{
    /// <summary>
    /// Turns the boundary tables of the project database into the boundaries of the setup.
    /// </summary>
    internal class DataFactoryBoundary : DataFactoryBase
    {
        private readonly IFilePath _filePath;
        private readonly Mike1DData _mike1DData;
        private TimeSeriesBuffer _tsBuffer;
        private BoundaryData _boundaryData;
        private Checker _checker;

        /// <summary>
        /// Time series files are resolved relative to <paramref name="filePath"/>.
        /// </summary>
        public DataFactoryBoundary(IFilePath filePath, Mike1DData mike1DData)
        {
            _filePath = filePath;
            _mike1DData = mike1DData;
        }

        /// <summary>
        /// True when a network load takes its discharge from a rainfall-runoff result file.
        /// </summary>
        public bool RainfallRunoffResultsIncludedInBoundaries { get; private set; }

        /// <summary>
        /// Reads network loads when <paramref name="useHD"/> is set and catchment loads when
        /// <paramref name="useRR"/> is set.
        /// </summary>
        public BoundaryData CreateBoundaryData(TimeSeriesBuffer tsBuffer, BaseDataSource dataSource, bool useHD, bool useRR, IDiagnostics parentDiagnostics)
        {
            _dataSource = dataSource;
            _tsBuffer = tsBuffer;
            _diagnostics = new Diagnostics("DataFactoryBoundary", this);
            if (parentDiagnostics != null)
            {
                parentDiagnostics.AddChild(_diagnostics);
            }

            _checker = new Checker(_diagnostics);
            _boundaryData = new BoundaryData();

            // The items of a boundary are those whose BoundaryID is its MUID.
            ILookup<string, msm_BItem> itemsByBoundary = _dataSource.GetAllRows<msm_BItem>().ToLookup(i => i.BoundaryID, StringComparer.OrdinalIgnoreCase);
            foreach (msm_BBoundary boundary in _dataSource.GetAllRows<msm_BBoundary>())
            {
                // Boundaries with ApplyBoundaryNo 0 are switched off.
                if (boundary.ApplyBoundaryNo == 0)
                {
                    continue;
                }

                _checker.Description = "Boundary '" + boundary.MUID + "'";
                if (!_checker.Check(boundary.TypeNo, "TypeNo"))
                {
                    continue;
                }

                switch (boundary.TypeNo)
                {
                    case 1: // Network load
                        if (useHD)
                        {
                            ReadNetworkLoad(boundary, itemsByBoundary[boundary.MUID]);
                        }
                        break;
                    case 2: // Catchment load
                        if (useRR)
                        {
                            ReadCatchmentLoad(boundary, itemsByBoundary[boundary.MUID]);
                        }
                        break;
                    default:
                        _diagnostics.Error(new DiagnosticItemID("MU_ERR_BoundaryTypeNotSupported", boundary.MUID, boundary.TypeNo));
                        break;
                }
            }

            return _boundaryData;
        }

        /// <summary>
        /// A network load becomes a point source boundary on its node or the nodes of its
        /// selection, with its discharge and component items. A load on all nodes is reported.
        /// </summary>
        private void ReadNetworkLoad(msm_BBoundary boundary, IEnumerable<msm_BItem> items)
        {
            if (boundary.ConnectionTypeNo == 1)
            {
                _diagnostics.Error(new DiagnosticItemID("MU_ERR_BoundaryOnAllNodesNotSupported", boundary.MUID));
                return;
            }

            List<string> nodeIds = GetLocationIds(boundary, boundary.NodeID, "NodeID", msm_Node.TableName);
            if (nodeIds == null)
            {
                return;
            }

            var pointSourceBoundary = new PointSourceBoundary { BoundaryID = boundary.MUID };
            foreach (string nodeId in nodeIds)
            {
                pointSourceBoundary.NodeLocations.Add(nodeId);
            }

            foreach (msm_BItem item in items)
            {
                switch (item.TypeNo)
                {
                    case 1: // Discharge
                    case 7: // Discharge from a rainfall-runoff result file
                        object boundaryItem = CreateItem(item);
                        if (boundaryItem != null)
                        {
                            pointSourceBoundary.Items.Add(boundaryItem);
                            RainfallRunoffResultsIncludedInBoundaries |= item.TypeNo == 7;
                        }
                        break;
                    case 8: // Component concentration
                        BoundaryComponent component = CreateComponent(item);
                        if (component != null)
                        {
                            pointSourceBoundary.Components.Add(component);
                        }
                        break;
                    default:
                        _diagnostics.Error(new DiagnosticItemID("MU_ERR_BoundaryItemTypeNotSupported", item.MUID, item.TypeNo, boundary.MUID));
                        break;
                }
            }

            _boundaryData.PointSourceBoundaries.Add(pointSourceBoundary);
        }

        /// <summary>
        /// A catchment load becomes a catchment source boundary per item on its catchment or the
        /// catchments of its selection, or a global source per item when it is on all catchments.
        /// Its component items go onto those sources, or, when it has none, into a catchment
        /// component source boundary for its catchments.
        /// </summary>
        private void ReadCatchmentLoad(msm_BBoundary boundary, IEnumerable<msm_BItem> items)
        {
            // On all catchments (ConnectionTypeNo 1) there are no catchment ids.
            List<string> catchmentIds = null;
            if (boundary.ConnectionTypeNo != 1)
            {
                catchmentIds = GetLocationIds(boundary, boundary.CatchID, "CatchID", "msm_Catchment");
                if (catchmentIds == null)
                {
                    return;
                }
            }

            var componentLists = new List<IList<object>>();
            var components = new List<BoundaryComponent>();
            foreach (msm_BItem item in items)
            {
                switch (item.TypeNo)
                {
                    case 2: // Rainfall
                        AddCatchmentSource(item, CatchmentSourceBoundaryTypes.Rainfall, GlobalSourceBoundaryTypes.Rainfall, catchmentIds, componentLists);
                        break;
                    case 3: // Evaporation
                        AddCatchmentSource(item, CatchmentSourceBoundaryTypes.Evaporation, GlobalSourceBoundaryTypes.Evaporation, catchmentIds, componentLists);
                        break;
                    case 4: // Ground-water recharge
                        AddCatchmentSource(item, CatchmentSourceBoundaryTypes.GroundWaterRecharge, GlobalSourceBoundaryTypes.GroundWaterRecharge, catchmentIds, componentLists);
                        break;
                    case 5: // Interflow to ground
                        AddCatchmentSource(item, CatchmentSourceBoundaryTypes.InterFlowToGround, GlobalSourceBoundaryTypes.InterFlowToGround, catchmentIds, componentLists);
                        break;
                    case 6: // Interflow to surface
                        AddCatchmentSource(item, CatchmentSourceBoundaryTypes.InterFlowToSurface, GlobalSourceBoundaryTypes.InterFlowToSurface, catchmentIds, componentLists);
                        break;
                    case 8: // Component concentration
                        BoundaryComponent component = CreateComponent(item);
                        if (component != null)
                        {
                            components.Add(component);
                        }
                        break;
                    default:
                        _diagnostics.Error(new DiagnosticItemID("MU_ERR_BoundaryItemTypeNotSupported", item.MUID, item.TypeNo, boundary.MUID));
                        break;
                }
            }

            if (components.Count > 0 && componentLists.Count == 0)
            {
                var componentSourceBoundary = new CatchmentComponentSourceBoundary();
                foreach (string catchmentId in catchmentIds ?? _dataSource.GetAllRows<msm_Catchment>().Select(c => c.MUID))
                {
                    componentSourceBoundary.CatchmentIds.Add(catchmentId);
                }

                _boundaryData.CatchmentComponentSourceBoundaries.Add(componentSourceBoundary);
                componentLists.Add(componentSourceBoundary.Components);
            }

            foreach (IList<object> componentList in componentLists)
            {
                foreach (BoundaryComponent component in components)
                {
                    componentList.Add(component);
                }
            }
        }

        /// <summary>
        /// Ground-water recharge and interflow on a catchment apply to its discharge twin,
        /// named like DataFactoryRainfallRunoff names it.
        /// </summary>
        private void AddCatchmentSource(msm_BItem item, CatchmentSourceBoundaryTypes type, GlobalSourceBoundaryTypes globalType, List<string> catchmentIds, List<IList<object>> componentLists)
        {
            object boundaryItem = CreateItem(item);
            if (boundaryItem == null)
            {
                return;
            }

            if (catchmentIds == null)
            {
                var globalSourceBoundary = new GlobalSourceBoundary { GlobalSourceBoundaryType = globalType };
                globalSourceBoundary.Items.Add(boundaryItem);
                _boundaryData.AddGlobalSource(globalSourceBoundary);
                componentLists.Add(globalSourceBoundary.Components);
                return;
            }

            var catchmentSourceBoundary = new CatchmentSourceBoundary { CatchmentSourceBoundaryType = type };
            catchmentSourceBoundary.Items.Add(boundaryItem);
            foreach (string catchmentId in catchmentIds)
            {
                catchmentSourceBoundary.CatchmentIds.Add(type.IsCatchmentDischargeType() ? catchmentId + "CatchmentDischarge" : catchmentId);
            }

            _boundaryData.CatchmentSourceBoundaries.Add(catchmentSourceBoundary);
            componentLists.Add(catchmentSourceBoundary.Components);
        }

        /// <summary>
        /// The id of a boundary's one location (ConnectionTypeNo 2) or the ids of the rows of
        /// <paramref name="tableName"/> in its selection (3); null when they cannot be read,
        /// which is reported.
        /// </summary>
        private List<string> GetLocationIds(msm_BBoundary boundary, string locationId, string locationIdName, string tableName)
        {
            switch (boundary.ConnectionTypeNo)
            {
                case 2: // One
                    return _checker.Check(locationId, locationIdName) ? new List<string> { locationId } : null;
                case 3: // Selection
                    return _checker.Check(boundary.ListID, "ListID") ? AmeliaBridge.AmeliaBridge.GetSelectionForTable(_dataSource, boundary.ListID, tableName) : null;
                default:
                    _diagnostics.Error(new DiagnosticItemID("MU_ERR_BoundaryConnectionTypeNotSupported", boundary.MUID, boundary.ConnectionTypeNo));
                    return null;
            }
        }

        /// <summary>
        /// The value of an item: a constant (VariationNo 1), or a time series (2) whose file,
        /// relative to the database file, and item are registered with the time-series buffer.
        /// Null when it cannot be read, which is reported.
        /// </summary>
        private object CreateItem(msm_BItem item)
        {
            _checker.Description = "Boundary item '" + item.MUID + "'";
            switch (item.VariationNo)
            {
                case 1: // Constant
                    return _checker.Check(item.ConstantValue, "ConstantValue") ? BoundaryItemConstant.create(item.ConstantValue.Value) : null;
                case 2: // Time series
                    bool defined = _checker.Check(item.TSConnection, "TSConnection");
                    defined &= _checker.Check(item.TimeseriesName, "TimeseriesName");
                    if (!defined)
                    {
                        return null;
                    }

                    return new BoundaryItemTimeSeries { TimeSeries = _tsBuffer.Register(new FilePath(item.TSConnection, _filePath), item.TimeseriesName) };
                default:
                    _diagnostics.Error(new DiagnosticItemID("MU_ERR_BoundaryVariationNotSupported", item.MUID, item.VariationNo));
                    return null;
            }
        }

        private BoundaryComponent CreateComponent(msm_BItem item)
        {
            object boundaryItem = CreateItem(item);
            if (!_checker.Check(item.ComponentID, "ComponentID") || boundaryItem == null)
            {
                return null;
            }

            return new BoundaryComponent { ComponentId = item.ComponentID, Item = boundaryItem };
        }
    }
}
