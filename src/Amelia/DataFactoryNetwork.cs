/*
 * Builds an engine network from model tables read through a data source: head-loss parameter sets,
 * nodes, catchment connections, links, and a reach plus a structure for each weir, valve, pump,
 * orifice and curb inlet. CreateNetworkData runs these steps in a fixed order. Parameter sets come
 * first because nodes look them up. Nodes come before links and structures, which find their end
 * nodes through _engineNodeIdDictionary. A weir, pump or orifice without a downstream node gets a
 * generated outlet node, which is added to that dictionary and to _outletBottomLevels. Orifice
 * shapes that come from cross sections are only recorded here; AssignOrificeShape builds their
 * polygons later.
 */
using System;
using System.Collections.Generic;
using LANNOLOR.Amelia.DataModule.Services;
using LANNOLOR.Amelia.DataModule.Services.DataSource.DataTypes;
using LANNOLOR.Generic.MikeZero;
using LANNOLOR.Mike1D.AmeliaBridge;
using static LANNOLOR.Mike1D.AmeliaBridge.DataValidator;
using LANNOLOR.Mike1D.CrossSectionModule;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Mike1D.HDParameterDataAccess;
using LANNOLOR.Mike1D.NetworkDataAccess;
using LANNOLOR.Mike1D.StructureModule;
using LANNOLOR.Amelia.SharedComponents;
using LANNOLOR.Mike1D.Generic.Spatial.Geometry;
using GeoAPI.Geometries;
using Coordinate = LANNOLOR.Mike1D.Generic.Spatial.Geometry.Coordinate;
using ICoordinate = GeoAPI.Geometries.ICoordinate;
using ILineString = GeoAPI.Geometries.ILineString;
using IPoint = GeoAPI.Geometries.IPoint;
using DataSource = LANNOLOR.Amelia.DataModule.Services.DataSource;

namespace LANNOLOR.Mike1D.Amelia
{
    using Math = System.Math;

    class DataFactoryNetwork : DataFactoryBase
    {
        #region properties

        /// <summary>
        /// Maps the ID of an orifice, or of a type 4 weir, to the cross-section ID that defines its
        /// shape. CreateOrifices (type 2) and CreateWeirs (type 4) fill it, and AssignOrificeShape
        /// reads it. Both fill the same map, so an ID added twice makes Add throw an
        /// ArgumentException.
        /// </summary>
        private Dictionary<string, string> _orificeIdToXSIdMap = new Dictionary<string, string>();
        /// <summary>
        /// Level that AssignOrificeShape moves the lowest cross-section point to, keyed like
        /// _orificeIdToXSIdMap: the orifice invert level or the weir crest level.
        /// </summary>
        private Dictionary<string, double> _orificeIdToInvertLevel = new Dictionary<string, double>();
        /// <summary>
        /// IDs in _orificeIdToXSIdMap that came from weirs. For these, AssignOrificeShape skips the
        /// closed-section check and raises both ends of the polygon.
        /// </summary>
        private List<string> _orificeIsWeir = new List<string>();
        /// <summary>
        /// Pumps that need a wet-well set point, with the set point (0 when missing). CreatePump
        /// adds a pump here when RegNo is 1 and either the control type is 2, or the control type
        /// is 1 and the pump has variable speed.
        /// </summary>
        internal Dictionary<IPump, double> PumpsWithWetWellSetPoint = new Dictionary<IPump, double>();

        /// <summary>
        /// Node ID to engine node. It is null until CreateNetworkData fills it after CreateNodes,
        /// so every method that resolves node IDs has to run after that point.
        /// CreateOutletForExternalStructure adds generated outlets through
        /// EngineNodeIdDictionaryAdd.
        /// </summary>
        private Dictionary<string, INode> _engineNodeIdDictionary;
        /// <summary>
        /// Subtracted from ground level to get the water level where a cover starts to act.
        /// Example: ground level 10.0 with the default 0.25 gives 9.75.
        /// </summary>
        private double _coverStartCorrection = 0.25;
        /// <summary>
        /// Expansion coefficient given to normal and spilling covers built by CreateCover.
        /// </summary>
        private double _coverExpansionCoefficient = 1000;
        /// <summary>
        /// Slot width of every sealed cover, both the ones made in CreateCover and the ones added
        /// for pressure reaches. It stays 0 unless NodeSlotWidth is set.
        /// </summary>
        private double _nodeSlotWidth;
        /// <summary>
        /// Value copied to the Implicit flag of each pump created. Pumps default to false; the
        /// weir, orifice and valve flags below default to true.
        /// </summary>
        private bool _implicitPumps;
        private bool _implicitWeirs = true;
        private bool _implicitOrifices = true;
        private bool _implicitValves = true;
        /// <summary>
        /// Bottom levels of nodes that have no bottom level of their own: outlets read in
        /// CreateNodes (their invert level) and generated outlets (10 below the upstream bottom).
        /// CreateNodes replaces this dictionary each time it runs.
        /// </summary>
        private Dictionary<INode, double> _outletBottomLevels;

        /// <summary>
        /// The setters below are write-only and are read while the network is built, so they must
        /// be set before CreateNetworkData is called to have any effect.
        /// </summary>
        public double CoverStartCorrection { set { _coverStartCorrection = value; } }

        public double CoverExpansionCoefficient { set { _coverExpansionCoefficient = value; } }

        public double NodeSlotWidth { set { _nodeSlotWidth = value; } }

        public bool ImplicitPumps { set { _implicitPumps = value; } }

        public bool ImplicitWeirs { set { _implicitWeirs = value; } }

        public bool ImplicitOrifices { set { _implicitOrifices = value; } }

        public bool ImplicitValves { set { _implicitValves = value; } }

        /// <summary>
        /// IDs of outlets generated for structures that have no downstream node.
        /// ExternalStructureOutlets exposes the set itself, not a copy.
        /// </summary>
        readonly HashSet<string> _externalStructureOutlets = new HashSet<string>();

        /// <summary>
        /// Got external structure outlet ID's
        /// </summary>
        internal ICollection<string> ExternalStructureOutlets { get { return _externalStructureOutlets; } }
        #endregion

        /// <summary>
        /// Create Network data.
        /// 
        /// Reads data from databases needed to create network data. The reaches of the network are 
        /// also build. 
        /// dataSource is representing data connection to project in MikeManager
        /// </summary>
        /// 
        public Network CreateNetworkData(HDParameterData hdParameters, DataSource.BaseDataSource dataSource, Diagnostics parentDiagnostics)
        {
            // Kept in fields because every Create method reads the data source and reports to the
            // same diagnostics node.
            _dataSource = dataSource;
            _diagnostics = new Diagnostics("muDMStorageNetwork", this);
            if (parentDiagnostics != null)
            {
                parentDiagnostics.AddChild(_diagnostics);
            }

            var network = new Network();

            // Parameter sets are keyed by MUID. They must exist before CreateNodes, which finds a
            // node's set by its LossParID.
            foreach (var lossPar in _dataSource.GetAllRows<msm_LossPar>())
            {
                network.HeadLossParameterTable.Add(lossPar.MUID, CreateParameterSet(lossPar));
            }

            // One checker is shared by all steps. Each step sets Description before its checks so
            // that messages name the row being read.
            var dataValidator = new Checker(_diagnostics);

            CreateNodes(network, hdParameters, dataValidator);

            // Curve tables filed under type number 13 become XY tables in DQTable, keyed by table
            // MUID. A missing value in a row becomes 0.
            if (TypeNoToCurveTable.ContainsKey(13))
            {
                foreach (var tab in TypeNoToCurveTable[13])
                {
                    var rows = GetTableDataRows(tab.MUID);
                    var xyTable = new XYTable(rows.Count);
                    for (int j = 0; j < rows.Count; j++)
                    {
                        ms_TabD row = rows[j];
                        var value1 = row.Value1 ?? 0;
                        var value2 = row.Value2 ?? 0;
                        xyTable.Set(j, value1, value2);
                    }
                    // Sorted before storing, so rows entered in any order still give an ordered
                    // table.
                    xyTable.Sort();
                    network.DQTable.Add(tab.MUID, xyTable);
                }
            }

            CreateCatchmentConnections(network, dataValidator);

            // Built only after nodes are created. Add throws if two nodes read from the table
            // share an ID.
            _engineNodeIdDictionary = new Dictionary<string, INode>();

            foreach (var node in network.Nodes)
            {
                _engineNodeIdDictionary.Add(node.Id, node);
            }

            // Links run before the structures, and weirs, pumps and orifices may append generated
            // outlets to network.Nodes while they run.
            CreateLinks(network, hdParameters, dataValidator);

            network.StructureCollection.Parameters.UseGlobalDelhs = true;

            CreateWeirs(network, hdParameters, dataValidator);

            CreateValves(network, hdParameters, dataValidator);

            CreatePumps(network, hdParameters, dataValidator);

            CreateOrifices(network, hdParameters, dataValidator);

            CreateCurbInlets(network, hdParameters, dataValidator);

            return network;
        }

        /// <summary>
        /// Turns each curb inlet row into a stormwater inlet structure placed on its own reach
        /// between two existing nodes. The reach follows the stored line geometry. Rows with no ID,
        /// or whose nodes cannot be found, are reported and skipped.
        /// </summary>
        private void CreateCurbInlets(Network network, HDParameterData hdParameterData, Checker checker)
        {
            var msm_OnGradeDs = _dataSource.GetAllRows<msm_OnGradeD>();

            foreach (var inlet in _dataSource.GetAllRows<msm_CurbInlet>())
            {
                // A row without an ID is reported and skipped before the checker description is
                // set.
                if (!IsDefined(inlet.MUID))
                {
                    _diagnostics.Error(new DiagnosticItemID("MU_ERR_StormwaterInletWithoutId"));
                    continue;
                }
                checker.Description = "Curb Inlet '" + inlet.MUID + "'";

                // The results of these checks are not used, so a failed check does not stop the
                // inlet from being built.
                checker.Check(inlet._FromNodeID, "StartNodeID");
                checker.Check(inlet._ToNodeID, "EndNodeID");
                checker.Check(inlet.BlockageNo, "BlockageNo");
                checker.Check(inlet.Freeboard, "Freeboard");
                checker.Check(inlet.InvertLevel, "InvertLevel");
                checker.Check(inlet.OriHeight, "OriHeight");
                checker.Check(inlet.OriWidth, "OriWidth");
                checker.Check(inlet.SlopeNo, "SlopeNo");
                checker.Check(inlet.TypeNo, "TypeNo");
                checker.Check(inlet.NoOfCurbInlets, "NoOfCurbInlets");


                IStormwaterInlet curbInlet = new StormwaterInlet
                {
                    ID = inlet.MUID,
                    Freeboard = inlet.Freeboard ?? 0.0d,
                    InvertLevel = inlet.InvertLevel ?? 0.0d,
                    NumberOfInlets = inlet.NoOfCurbInlets ?? 0,
                    Height = inlet.OriHeight ?? 0.0d,
                    Width = inlet.OriWidth ?? 0.0d,

                };
                // Slope and blockage are stored as percentages and converted to fractions.
                // Example: Slope 2.5 gives 0.025. When SlopeNo or BlockageNo is not 1, the
                // property is not set.
                if (inlet.SlopeNo == 1 && inlet.SlopeNo != null) curbInlet.UserDefinedSlope = inlet.Slope.Value / 100.0;

                if (inlet.BlockageNo == 1 && inlet.BlockageNo != null) curbInlet.Blockage = inlet.Blockage.Value / 100.0;

                // TypeNo 1 builds a sag inlet from one depth-discharge table. TypeNo 2 builds an
                // on-grade inlet from one table per slope. Any other value, including null, throws
                // and stops the whole network build.
                switch (inlet.TypeNo)
                {
                    case 1: //SagInlet
                        curbInlet.OnGradeInlet = false;
                        List<ms_TabD> dqrows = GetTableDataRows(inlet.DQrelationID);

                        // With no rows, the error is reported and the switch is left. The inlet is
                        // still built and added, without a depth-discharge table.
                        if (dqrows.Count == 0)
                        {
                            _diagnostics.Error(new DiagnosticItemID("MU_ERR_StormwaterInletHasNoDQRelation", inlet.MUID));
                            break;
                        }
                        // The table is filled in row order and not sorted. A row with a missing
                        // value makes Nullable.Value throw.
                        int j = 0;
                        var table = new XYTable(dqrows.Count);
                        foreach (ms_TabD row in dqrows)
                        {
                            double value1 = row.Value1.Value;
                            double value2 = row.Value2.Value;
                            table.Set(j++, value1, value2);
                        }

                        curbInlet.DepthQRelation = table;

                        break;
                    case 2: //OnGradeInlet
                        curbInlet.OnGradeInlet = true;

                        checker.Check(inlet.CaptureID, "CaptureID");

                        var slopeTable = new List<KeyValuePair<double, XYTable>>();

                        // Every on-grade row whose CaptureID matches this inlet adds one table,
                        // keyed by that row's slope. A matching row whose table has no data is
                        // reported and skipped.
                        foreach (var tab in msm_OnGradeDs)
                        {
                            if (inlet.CaptureID != tab.CaptureID) continue;

                            List<ms_TabD> qqrows = GetTableDataRows(tab.QQRelationID);

                            if (qqrows.Count == 0)
                            {
                                _diagnostics.Error(new DiagnosticItemID("MU_ERR_StormwaterInletHasNoQQRelations", inlet.MUID));
                                continue;
                            }

                            j = 0;
                            table = new XYTable(qqrows.Count);
                            foreach (ms_TabD row in qqrows)
                            {
                                double value1 = row.Value1.Value;
                                double value2 = row.Value2.Value;
                                table.Set(j++, value1, value2);
                            }


                            slopeTable.Add(new KeyValuePair<double, XYTable>(tab.Slope.Value, table)); //cannot go straight to curbInlet-object, since it must be sorted.
                        }

                        // Stable sort by slope. Example: slopes 0.04, 0.01, 0.02 are added as
                        // 0.01, 0.02, 0.04, and equal slopes keep their source order.
                        slopeTable.SortStable((l1, l2) => l1.Key.CompareTo(l2.Key));

                        foreach (var s in slopeTable)
                        {
                            curbInlet.AddQQRelation(s.Key, s.Value);
                        }
                        break;
                    default:
                        throw new Mike1DException("Unknown type number in stormwater inlet.");
                }

                // The "CurbInlet:" prefix keeps this reach ID apart from link reaches, whose IDs
                // are the bare link MUID.
                IStructureReach reach = new StructureReach
                {
                    LocationSpan = new XYZLocationSpan("CurbInlet:" + inlet.MUID),
                    StartConnection = NetworkFactory.Instance.CreateReachConnection(inlet._FromNodeID),
                    EndConnection = NetworkFactory.Instance.CreateReachConnection(inlet._ToNodeID),
                    TopoID = string.Empty,
                    Description = "Curb inlet reach: " + inlet.MUID
                };

                INode startnode, endnode;

                _engineNodeIdDictionary.TryGetValue(reach.StartConnection.NodeId, out startnode);
                _engineNodeIdDictionary.TryGetValue(reach.EndConnection.NodeId, out endnode);

                // Both missing ends are reported before the row is skipped, so one row can give
                // two errors. Nothing is added to the network for it.
                if (startnode == null || endnode == null)
                {
                    if (startnode == null)
                    {
                        _diagnostics.Error(new DiagnosticItemID("MU_ERR_StormwaterInletNoUpstreamNodeID", reach.StartConnection.NodeId, inlet.MUID));
                    }

                    if (endnode == null)
                    {
                        _diagnostics.Error(new DiagnosticItemID("MU_ERR_StormwaterInletNoDownstreamNodeID", reach.EndConnection.NodeId, inlet.MUID));
                    }
                    continue;
                }

                // The straight-line distance between the nodes is raised to at least
                // MinimumReachLength. Example: nodes 3 apart in x and 4 apart in y give 5; with a
                // minimum of 10 the length becomes 10. MaximumDx is set to this whole length.
                double startToEndDx = startnode.XCoordinate - endnode.XCoordinate;
                double startToEndDy = startnode.YCoordinate - endnode.YCoordinate;

                double length = Math.Sqrt(startToEndDx * startToEndDx + startToEndDy * startToEndDy);
                length = Math.Max(length, hdParameterData.MinimumReachLength);

                reach.MaximumDx = length;
                // Points are ordered by M, the chainage. The start node sits at M 0 and every
                // point has Z 0.
                var coordinateList = CoordinateList.SetSortByM(CoordinateList.Create(CoordinateType.XYZM));
                coordinateList.Add(Coordinate.CreateXYZM(startnode.XCoordinate, startnode.YCoordinate, 0.0, 0.0));

                //Get points of linestring:
                byte[] wkb = _dataSource.GetGeometry("msm_CurbInlet", inlet.MUID);
                ILineString lineString = GeoAPIHelper.GetILineStringFromWKB(wkb, false);

                //Use linestring points, if any, but first and last are connections to startnode and endnode, so these are skipped
                double prevx = startnode.XCoordinate;
                double prevy = startnode.YCoordinate;
                double m = 0.0;
                // Starting at 1 and stopping before the last index skips the line's end points,
                // because the node positions are used in their place. A two-point line adds no
                // inner vertices.
                for (int i = 1; i < lineString.Coordinates.Length - 1; i++)
                {
                    ICoordinate c = lineString.Coordinates[i];
                    m += CalculateLength(prevx, prevy, c.X, c.Y);
                    prevx = c.X;
                    prevy = c.Y;
                    coordinateList.Add(Coordinate.CreateXYZM(prevx, prevy, 0.0, m));
                }
                // The end point takes the straight-line length computed above as its M, not the
                // distance summed along the vertices.
                coordinateList.Add(Coordinate.CreateXYZM(endnode.XCoordinate, endnode.YCoordinate, 0.0, length));

                reach.LocationSpan.Coordinates = coordinateList;

                network.Reaches.Add(reach);
                // The structure is placed at the midpoint of its reach.
                curbInlet.Location = reach.LocationSpan.MidPoint();

                network.StructureCollection.Structures.Add(curbInlet);
            }
        }

        /// <summary>
        /// Builds an orifice structure and a two-point straight reach for each orifice row.
        /// Circular and rectangular shapes become polygons here. Shapes taken from a cross section
        /// are recorded for AssignOrificeShape.
        /// </summary>
        private void CreateOrifices(Network network, HDParameterData hdParameterData, Checker checker)
        {
            foreach (var msmOrifice in _dataSource.GetAllRows<msm_Orifice>())
            {
                checker.Check(msmOrifice.MUID, "MUID");
                checker.Check(msmOrifice.InvertLevel, "InvertLevel");

                // An empty downstream ID gets a generated outlet. The row's _ToNodeID is
                // overwritten with the outlet ID before the reach below reads it.
                if (string.IsNullOrEmpty(msmOrifice._ToNodeID))
                {
                    CreateAdditionalNodeForExternalStructure(network, msmOrifice);
                }

                var orifice = new Orifice();
                var polygon = new Polygon();

                // TypeNo 1 is a circle, 2 a cross-section shape filled in later, and 3 a
                // rectangle. Any other value leaves the orifice with no polygon and does not
                // throw.
                switch (msmOrifice.TypeNo)
                {
                    case 1:
                        checker.Check(msmOrifice.Diameter, "Diameter");

                        // Points for i = 0..50 at angle 2πi/50, so the last point repeats the
                        // first and closes the ring. The circle is centred on x 0 and spans from
                        // the invert to invert + diameter. Example: diameter 1 and invert 10 give
                        // (0.5, 10.5) at i = 0 and (0, 10) at the bottom.
                        for (int i = 0; i < 51; i++)
                        {
                            polygon.AddPoint(
                                0.5 * msmOrifice.Diameter.Value * Math.Cos(2 * i * Math.PI / 50),
                                msmOrifice.InvertLevel.Value + 0.5 * msmOrifice.Diameter.Value * (1 + Math.Sin(2 * i * Math.PI / 50)));
                        }
                        orifice.OrificePolygons.Add(polygon);
                        break;
                    case 2:
                        checker.Check(msmOrifice.CrsID, "CrossSectionID");

                        // The polygon is built by AssignOrificeShape once cross sections are
                        // available. The invert level stored here is where the lowest
                        // cross-section point will end up.
                        _orificeIdToXSIdMap.Add(msmOrifice.MUID, msmOrifice.CrsID);
                        _orificeIdToInvertLevel.Add(msmOrifice.MUID, msmOrifice.InvertLevel.Value);
                        break;

                    case 3: //Rectangular
                        checker.Check(msmOrifice.Height, "Height");
                        checker.Check(msmOrifice.Width, "Width");

                        // Corners in the order top-left, bottom-left, bottom-right, top-right,
                        // centred on x 0. Example: width 2, height 1, invert 5 give (-1,6),
                        // (-1,5), (1,5), (1,6).
                        polygon.AddPoint(-msmOrifice.Width.Value / 2, msmOrifice.InvertLevel.Value + msmOrifice.Height.Value);
                        polygon.AddPoint(-msmOrifice.Width.Value / 2, msmOrifice.InvertLevel.Value);
                        polygon.AddPoint(msmOrifice.Width.Value / 2, msmOrifice.InvertLevel.Value);
                        polygon.AddPoint(msmOrifice.Width.Value / 2, msmOrifice.InvertLevel.Value + msmOrifice.Height.Value);

                        orifice.OrificePolygons.Add(polygon);
                        break;

                }

                orifice.ID = msmOrifice.MUID;
                // FlapNo 1 maps to BackflowAllowed. Any other value, including null, maps to
                // NoBackflow.
                orifice.Valve = msmOrifice.FlapNo == 1 && msmOrifice.FlapNo != null ? ValveType.BackflowAllowed : ValveType.NoBackflow;
                orifice.DischargeCoefficient = msmOrifice.DischargeCoeff.Value;

                IStructureReach reach = new StructureReach
                {
                    LocationSpan = new XYZLocationSpan("Orifice:" + msmOrifice.MUID),
                    StartConnection = NetworkFactory.Instance.CreateReachConnection(msmOrifice._FromNodeID),
                    EndConnection = NetworkFactory.Instance.CreateReachConnection(msmOrifice._ToNodeID),
                    TopoID = string.Empty,
                    Description = "Orifice link: " + msmOrifice.MUID
                };

                INode startNode, endNode;

                _engineNodeIdDictionary.TryGetValue(reach.StartConnection.NodeId, out startNode);
                _engineNodeIdDictionary.TryGetValue(reach.EndConnection.NodeId, out endNode);

                // A missing end node is reported and the row is skipped. The orifice is then never
                // added, even if its cross-section ID was already recorded above.
                if (startNode == null || endNode == null)
                {
                    if (startNode == null)
                    {
                        _diagnostics.Error(new DiagnosticItemID("MU_ERR_OrificeNoUpstreamNodeID", new DiagnosticsValue(reach.StartConnection.NodeId), new DiagnosticsValue(msmOrifice.MUID)));
                    }

                    if (endNode == null)
                    {
                        _diagnostics.Error(new DiagnosticItemID("MU_ERR_OrificeNoDownstreamNodeID", new DiagnosticsValue(reach.EndConnection.NodeId), new DiagnosticsValue(msmOrifice.MUID)));
                    }
                    continue;
                }

                // The length is raised to at least MinimumReachLength and used as both MaximumDx
                // and the end chainage. Both points have Z 0.
                double startToEndDx = startNode.XCoordinate - endNode.XCoordinate;
                double startToEndDy = startNode.YCoordinate - endNode.YCoordinate;
                double length = Math.Sqrt(startToEndDx * startToEndDx + startToEndDy * startToEndDy);

                length = Math.Max(length, hdParameterData.MinimumReachLength);
                reach.MaximumDx = length;

                CoordinateList coordinateList = CoordinateList.SetSortByM(CoordinateList.Create(CoordinateType.XYZM));
                coordinateList.Add(Coordinate.CreateXYZM(startNode.XCoordinate, startNode.YCoordinate, 0.0, 0.0));
                coordinateList.Add(Coordinate.CreateXYZM(endNode.XCoordinate, endNode.YCoordinate, 0.0, length));

                reach.LocationSpan.Coordinates = coordinateList;

                network.Reaches.Add(reach);
                orifice.Location = reach.LocationSpan.MidPoint();
                orifice.Implicit = _implicitOrifices;

                // The condition is true for any control type other than 0, including null. Missing
                // gate limits and speeds then default to 0.
                if (msmOrifice.ControlTypeNo != 0 || msmOrifice.ControlTypeNo == null) //If control type is no control, there is no need to read the rule information.
                {
                    orifice.MaxGateLevel = msmOrifice.MaxGateLevel ?? 0.0;
                    orifice.MinGateLevel = msmOrifice.MinGateLevel ?? 0.0;
                    orifice.MaxGateLevelIncreaseSpeed = msmOrifice.MaxGateLevelIncreaseSpeed ?? 0.0;
                    orifice.MaxGateLevelDecreaseSpeed = msmOrifice.MaxGateLevelDecreaseSpeed ?? 0.0;
                }

                network.StructureCollection.Structures.Add(orifice);
            }
        }

        /// <summary>
        /// Builds a valve structure and a straight reach for each valve row. The flow factor table
        /// comes from the rating curve, with the opening converted from percent to fraction.
        /// </summary>
        private void CreateValves(Network network, HDParameterData hdParameterData, Checker checker)
        {
            foreach (var msmValve in _dataSource.GetAllRows<msm_Valve>())
            {
                if (!IsDefined(msmValve.MUID))
                {
                    _diagnostics.Error(new DiagnosticItemID("MU_ERR_ValveWithoutId"));
                    continue;
                }
                // Rows without an ID are reported and skipped; the remaining rows are described by
                // their MUID in checker messages.
                checker.Description = "Valve \'" + msmValve.MUID + "\'";

                checker.Check(msmValve._FromNodeID, "StartNodeId");
                checker.Check(msmValve._ToNodeID, "EndNodeId");

                IStructureReach reach = new StructureReach
                {
                    LocationSpan = new XYZLocationSpan("Valve:" + msmValve.MUID),
                    StartConnection = NetworkFactory.Instance.CreateReachConnection(msmValve._FromNodeID),
                    EndConnection = NetworkFactory.Instance.CreateReachConnection(msmValve._ToNodeID),
                    TopoID = string.Empty,
                    Description = "Valve link: " + msmValve.MUID
                };

                INode startNode, endNode;

                _engineNodeIdDictionary.TryGetValue(reach.StartConnection.NodeId, out startNode);
                _engineNodeIdDictionary.TryGetValue(reach.EndConnection.NodeId, out endNode);

                if (startNode == null || endNode == null)
                {
                    if (startNode == null)
                    {
                        _diagnostics.Error(new DiagnosticItemID("MU_ERR_CouldNotFindValveStartNode", reach.StartConnection.NodeId, msmValve.MUID));
                    }

                    if (endNode == null)
                    {
                        _diagnostics.Error(new DiagnosticItemID("MU_ERR_CouldNotFindValveEndNode", reach.EndConnection.NodeId, msmValve.MUID));
                    }
                    continue;
                }

                // The length is raised to at least MinimumReachLength and used as MaximumDx and as
                // the end chainage.
                double startToEndDx = startNode.XCoordinate - endNode.XCoordinate;
                double startToEndDy = startNode.YCoordinate - endNode.YCoordinate;
                double length = Math.Sqrt(startToEndDx * startToEndDx + startToEndDy * startToEndDy);

                length = Math.Max(length, hdParameterData.MinimumReachLength);
                reach.MaximumDx = length;

                // The invert level is checked only after the end nodes resolve. It is used as Z at
                // both ends of the reach.
                checker.Check(msmValve.InvertLevel, "InvertLevel");

                CoordinateList coordinateList = CoordinateList.SetSortByM(CoordinateList.Create(CoordinateType.XYZM));
                coordinateList.Add(Coordinate.CreateXYZM(startNode.XCoordinate, startNode.YCoordinate, msmValve.InvertLevel.Value, 0.0));
                coordinateList.Add(Coordinate.CreateXYZM(endNode.XCoordinate, endNode.YCoordinate, msmValve.InvertLevel.Value, length));

                reach.LocationSpan.Coordinates = coordinateList;

                network.Reaches.Add(reach);

                var valve = new Valve();

                checker.Check(msmValve.ControlTypeNo, "ControlTypeNumber");
                checker.Check(msmValve.Diameter, "Diameter");
                checker.Check(msmValve.Opening, "Opening");
                checker.Check(msmValve.FlapNo, "FlapNo");

                valve.Diameter = msmValve.Diameter.Value;
                // When no area is given, the circle area π/4·D² is used. Example: diameter 0.5
                // gives about 0.19635.
                valve.FlowArea = !IsDefined(msmValve.Area) ? 0.25 * Math.PI * msmValve.Diameter.Value * msmValve.Diameter.Value : msmValve.Area.Value;
                valve.InvertLevel = msmValve.InvertLevel.Value;
                // Opening is given in percent. Example: 80 becomes 0.8.
                valve.ValveOpening = msmValve.Opening.Value / 100.0;
                valve.ID = msmValve.MUID;
                valve.Valve = msmValve.FlapNo == 1 && msmValve.FlapNo != null ? ValveType.BackflowAllowed : ValveType.NoBackflow;
                valve.Location = reach.LocationSpan.MidPoint();
                valve.Implicit = _implicitValves;


                // Runs for any control type other than 0, including null. Opening limits are
                // copied as given, while the speed is multiplied by 0.01. Missing values become 0.
                if (msmValve.ControlTypeNo != 0 || msmValve.ControlTypeNo == null)   //If control type is no control, there is no need to read the rule information.
                {
                    valve.MaxValveOpening = msmValve.MaxValveOpening.GetValueOrDefault();
                    valve.MinValveOpening = msmValve.MinValveOpening.GetValueOrDefault();
                    valve.MaxValveSpeed = 0.01 * msmValve.MaxValveSpeed.GetValueOrDefault();
                }
                checker.Check(msmValve.RatingCurveID, "RatingCurveID");

                // A missing or unknown curve ID gives an empty list. The error is reported and the
                // valve is still added without a flow factor table.
                List<ms_TabD> rows = GetTableDataRows(msmValve.RatingCurveID);

                if (rows.Count == 0)
                {
                    _diagnostics.Error(new DiagnosticItemID("MU_ERR_ValveWithoutRatingCurve", valve.ID));
                }
                else
                {
                    int j = 0;
                    // A warning is raised each time a first-column value is not above the previous
                    // one; a repeated value also triggers it. Every row is still stored, with the
                    // first column divided by 100. Example: 50 becomes 0.5.
                    double lastScValue = double.MinValue;

                    valve.FlowFactorTable = new XYTable(rows.Count);

                    foreach (ms_TabD row in rows)
                    {
                        double sc = row.Value1.Value;

                        if (sc <= lastScValue)
                        {
                            _diagnostics.Warning(new DiagnosticItemID("MU_WAR_ValveRatingCurveRatingNotIncreasing", msmValve.MUID, msmValve.RatingCurveID));
                        }
                        valve.FlowFactorTable.Set(j++, new XYPair(row.Value1.Value / 100.0, row.Value2.Value));
                        lastScValue = sc;
                    }
                }

                network.StructureCollection.Structures.Add(valve);
            }
        }

        /// <summary>
        /// Creates each pump through CreatePump and adds it with a straight reach between its
        /// nodes. Rows that CreatePump rejects, or whose nodes cannot be found, get no reach.
        /// </summary>
        private void CreatePumps(Network network, HDParameterData hdParameterData, Checker checker)
        {
            var pumps = _dataSource.GetAllRows<msm_Pump>();
            foreach (var msmPump in pumps)
            {
                //msmPump is converted to an external structure when _toNodeId cant be found. 
                //Create an outlet node for it.
                if (!IsDefined(msmPump._ToNodeID))
                {
                    // Like the other structures, the generated outlet's ID is written back into
                    // the row's _ToNodeID before the reach is built.
                    CreateAdditionalNodeForExternalStructure(network, msmPump);
                }

                // CreatePump has already reported why a row is rejected, so a null result is
                // skipped without a further message.
                var pump = CreatePump(msmPump, checker, _diagnostics);
               
                if (pump == null)
                {
                    continue;
                }

                pump.Implicit = _implicitPumps;

                IStructureReach reach = new StructureReach
                {
                    LocationSpan = new XYZLocationSpan("Pump:" + msmPump.MUID),
                    StartConnection = NetworkFactory.Instance.CreateReachConnection(msmPump._FromNodeID),
                    EndConnection = NetworkFactory.Instance.CreateReachConnection(msmPump._ToNodeID),
                    TopoID = string.Empty,
                    Description = "Pump reach: " + msmPump.MUID
                };

                INode startNode, endNode;

                _engineNodeIdDictionary.TryGetValue(reach.StartConnection.NodeId, out startNode);
                _engineNodeIdDictionary.TryGetValue(reach.EndConnection.NodeId, out endNode);

                if (startNode == null || endNode == null)
                {
                    if (startNode == null)
                    {
                        _diagnostics.Error(new DiagnosticItemID("MU_ERR_PumpNoUpstreamNodeID", new DiagnosticsValue(reach.StartConnection.NodeId), new DiagnosticsValue(msmPump.MUID)));
                    }

                    if (endNode == null)
                    {
                        _diagnostics.Error(new DiagnosticItemID("MU_ERR_PumpNoDownstreamNodeID", new DiagnosticsValue(reach.EndConnection.NodeId), new DiagnosticsValue(msmPump.MUID)));
                    }
                    continue;
                }

                double startToEndDx = startNode.XCoordinate - endNode.XCoordinate;
                double startToEndDy = startNode.YCoordinate - endNode.YCoordinate;
                double length = Math.Sqrt(startToEndDx * startToEndDx + startToEndDy * startToEndDy);

                // MaximumDx uses the MinimumReachLength floor. The reach points come from
                // CreateStructureReachDigiPoints, which applies its own floor of 0.01 to the end
                // chainage.
                reach.MaximumDx = Math.Max(length, hdParameterData.MinimumReachLength);

                reach.LocationSpan.Coordinates = CreateStructureReachDigiPoints(startNode, endNode);

                network.Reaches.Add(reach);

                pump.Location = reach.LocationSpan.MidPoint();
                network.StructureCollection.Structures.Add(pump);
            }
        }

        /// <summary>
        /// From the msm_Pump data row of the legacy model a pump object is created. 
        /// 
        /// Returns null if the pump data is not valid.
        /// </summary>
        public IPump CreatePump(msm_Pump msmPump, Checker checker, IDiagnostics diagnostics)
        {
            // Rejected rows return null. The caller skips these, so a pump without an ID or curves
            // never gets a reach.
            if (!IsDefined(msmPump.MUID))
            {
                diagnostics.Error(new DiagnosticItemID("PumpWithoutId"));
                return null;
            }

            checker.Description = "Pump '" + msmPump.MUID +"'";

            // Only the DutyPoint check below uses its result. A failed check here is reported but
            // does not stop the pump.
            checker.Check(msmPump._FromNodeID, "StartNodeID");
            checker.Check(msmPump.AccTime, "AccTime");
            checker.Check(msmPump.DecTime, "DecTime");
            checker.Check(msmPump.OffSet1, "Offset");
            checker.Check(msmPump.SpeedNo, "SpeedNo");
            checker.Check(msmPump.ControlTypeNo, "ControlTypeNo");
            checker.Check(msmPump.CapTypeNo, "CapTypeNo");
            checker.Check(msmPump.StartLevel, "StartLevel");
            checker.Check(msmPump.StopLevel, "StopLevel");


            XYTable minSCVelocityTable = null;
            // SpeedNo 2 means variable speed, which needs a minimum-capacity curve. A missing
            // curve ID or an empty curve rejects the pump.
            bool isVariableSpeed = msmPump.SpeedNo == 2;
            if (isVariableSpeed)
            {
                if (!IsDefined(msmPump.QMinSetID))
                {
                    diagnostics.Error(new DiagnosticItemID("MU_ERR_NoMinCapacityCurve", msmPump.MUID));
                    return null;
                }
                List<ms_TabD> qminrows = GetTableDataRows(msmPump.QMinSetID);
                if (qminrows.Count == 0)
                {
                    diagnostics.Error(new DiagnosticItemID("MU_ERR_NoCapacityCurveData", msmPump.MUID, msmPump.QMinSetID));
                    return null;
                }

                // Rows are stored in order. A first-column value not above the previous one gives
                // a warning, and the warning wording depends on CapTypeNo 1 or 2. Example: first
                // column 1, 2, 2 warns at the third row.
                int k = 0;
                minSCVelocityTable = new XYTable(qminrows.Count);
                double lastScValue = double.MinValue;
                foreach (ms_TabD row in qminrows)
                {
                    var sc = row.Value1.Value;
                    var value = row.Value2.Value;
                    if (sc <= lastScValue)
                    {
                        if (msmPump.CapTypeNo == 1 && msmPump.CapTypeNo != null)
                        {
                            diagnostics.Warning(new DiagnosticItemID("MU_WAR_PumpQHRelationNotIncreasing", msmPump.MUID));
                        }
                        if (msmPump.CapTypeNo == 2 && msmPump.CapTypeNo != null)
                        {
                            diagnostics.Warning(new DiagnosticItemID("MU_WAR_PumpQdHRelationNotIncreasing", msmPump.MUID));
                        }
                    }
                    minSCVelocityTable.Set(k++, sc, value);
                    lastScValue = sc;
                }
            }

            XYTable hqTable = null;
            // CapTypeNo 1 and 2 need a maximum-capacity curve, built the same way as the minimum
            // curve. A missing curve ID or no rows rejects the pump.
            if (msmPump.CapTypeNo == 1 || msmPump.CapTypeNo == 2)
            {
                if (!IsDefined(msmPump.QMaxSetID))
                {
                    diagnostics.Error(new DiagnosticItemID("MU_ERR_NoCapacityCurve", msmPump.MUID));
                    return null;
                }
                List<ms_TabD> rows = GetTableDataRows(msmPump.QMaxSetID);

                if (rows.Count == 0)
                {
                    diagnostics.Error(new DiagnosticItemID("MU_ERR_NoCapacityCurveData", msmPump.MUID, msmPump.QMaxSetID));
                    return null;
                }

                int j = 0;
                hqTable = new XYTable(rows.Count);
                double lastScValue = double.MinValue;

                foreach (ms_TabD row in rows)
                {
                    var sc = row.Value1.Value;
                    var value = row.Value2.Value;
                    if (sc <= lastScValue)
                    {
                        if (msmPump.CapTypeNo == 1 && msmPump.CapTypeNo != null)
                        {
                            diagnostics.Warning(new DiagnosticItemID("MU_WAR_PumpQHRelationNotIncreasing", msmPump.MUID));
                        }
                        if (msmPump.CapTypeNo == 2 && msmPump.CapTypeNo != null)
                        {
                            diagnostics.Warning(new DiagnosticItemID("MU_WAR_PumpQdHRelationNotIncreasing", msmPump.MUID));
                        }
                    }
                    hqTable.Set(j++, sc, value);
                    lastScValue = sc;
                }
            }

            // A constant-flow pump (type 3) is rejected when its duty point check fails.
            if (msmPump.CapTypeNo == 3 && !checker.Check(msmPump.DutyPoint ,"DutyPoint"))
            {
                diagnostics.Error(new DiagnosticItemID("MU_ERR_NoConstantFlowValue", msmPump.MUID));
                return null;
            }

            IPump pump;
            // Types 1 and 2 share the offsets and both tables; Offset2 defaults to 0. The minimum
            // table stays null for fixed-speed pumps. Type 3 uses only the duty point, and any
            // other type throws.
            switch (msmPump.CapTypeNo)
            {
                case 1:
                    pump = new Pump(PumpType.HQRelation) { Offset = msmPump.OffSet1.Value, OffsetMinDischarge = IsDefined(msmPump.OffSet2) ? msmPump.OffSet2.Value : 0, HQRelation = hqTable, HQRelationMinimumCapacity = minSCVelocityTable };
                    break;
                case 2:
                    pump = new Pump(PumpType.ReciprocatingRelation) { Offset = msmPump.OffSet1.Value, OffsetMinDischarge = IsDefined(msmPump.OffSet2) ? msmPump.OffSet2.Value : 0, HQRelation = hqTable, HQRelationMinimumCapacity = minSCVelocityTable };
                    break;
                case 3:
                    pump = new Pump(PumpType.ConstantFlow) { ConstantFlow = msmPump.DutyPoint.Value };
                    break;
                default:
                    throw new Mike1DException("Pump type " + msmPump.CapTypeNo + " not supported");

            }
            // Acceleration and deceleration times are read as seconds.
            pump.AccelerationTime = TimeSpan.FromSeconds(msmPump.AccTime.Value);
            pump.DecelerationTime = TimeSpan.FromSeconds(msmPump.DecTime.Value);

            pump.UseMaximumDischarge = true;
            pump.StartLevel = msmPump.StartLevel.Value;
            pump.StopLevel = msmPump.StopLevel.Value;

            pump.IsVariableSpeed = isVariableSpeed;

            pump.ID = msmPump.MUID;

            // Control settings are applied only when RegNo is 1. Control type 1 sets stop and
            // start limits and minimum on and off times (missing values become 0), and also
            // registers variable-speed pumps for a wet-well set point. Control type 2 always
            // registers the pump. Other control types set nothing.
            if (msmPump.RegNo == 1 && msmPump.RegNo != null)
            {
                switch (msmPump.ControlTypeNo)
                {
                    case 1:
                        if (msmPump.SpeedNo == 2)
                        {
                            PumpsWithWetWellSetPoint.Add(pump, msmPump.WetWellSetPoint.GetValueOrDefault());
                        }
                        pump.MinStopLevel = msmPump.MinStopLevel.GetValueOrDefault();
                        pump.MaxStartLevel = msmPump.MaxStartLevel.GetValueOrDefault();
                        pump.MinTimeOn = TimeSpan.FromSeconds(msmPump.MinTimeOn.GetValueOrDefault());
                        pump.MinTimeOff = TimeSpan.FromSeconds(msmPump.MinTimeOff.GetValueOrDefault());
                        break;
                    case 2:
                        PumpsWithWetWellSetPoint.Add(pump, msmPump.WetWellSetPoint.GetValueOrDefault());
                        break;
                }
            }

            return pump;
        }

        /// <summary>
        /// Builds a weir structure and reach for each weir row, choosing the structure class by
        /// TypeNo. A weir without a downstream node gets a generated outlet. Rows that fail their
        /// type rules are reported, and their reach is removed again.
        /// </summary>
        private void CreateWeirs(Network network, HDParameterData hdParameterData, Checker checker)
        {
            foreach (var msmWeir in _dataSource.GetAllRows<msm_Weir>())
            {
                if (!IsDefined(msmWeir.MUID))
                {
                    _diagnostics.Error(new DiagnosticItemID("MU_ERR_WeirWithoutID"));
                    continue;
                }

                checker.Description = "Weir '" + msmWeir.MUID + "'";
                // Taken before the generated outlet fills _ToNodeID, so later steps can still tell
                // an external weir from an internal one.
                bool hasDownstreamNode = IsDefined(msmWeir._ToNodeID);

                if (!hasDownstreamNode)
                {
                    CreateAdditionalNodeForExternalStructure(network, msmWeir);
                }

                checker.Check(msmWeir._FromNodeID, "StartNodeID");
                checker.Check(msmWeir.CrestLevel, "CrestLevel");

                IStructureReach reach = new StructureReach
                {
                    LocationSpan = new XYZLocationSpan("Weir:" + msmWeir.MUID),
                    StartConnection = NetworkFactory.Instance.CreateReachConnection(msmWeir._FromNodeID),
                    EndConnection = NetworkFactory.Instance.CreateReachConnection(msmWeir._ToNodeID),
                    TopoID = string.Empty,
                    Description = "Weir reach: " + msmWeir.MUID
                };

                INode startNode, endNode;

                _engineNodeIdDictionary.TryGetValue(reach.StartConnection.NodeId, out startNode);
                _engineNodeIdDictionary.TryGetValue(reach.EndConnection.NodeId, out endNode);

                if (startNode == null || endNode == null)
                {
                    if (startNode == null)
                    {
                        _diagnostics.Error(new DiagnosticItemID("MU_ERR_NoUpstreamNodeIDForWeir", new DiagnosticsValue(msmWeir.MUID), new DiagnosticsValue(reach.StartConnection.NodeId)));
                    }

                    if (endNode == null)
                    {
                        _diagnostics.Error(new DiagnosticItemID("MU_ERR_NoDownstreamNodeIDForWeir", new DiagnosticsValue(msmWeir.MUID), new DiagnosticsValue(reach.EndConnection.NodeId)));
                    }
                    continue;
                }

                // The length is raised to at least MinimumReachLength and becomes MaximumDx. The
                // reach points use the node bottom levels as Z.
                var deltax = startNode.XCoordinate - endNode.XCoordinate;
                var deltay = startNode.YCoordinate - endNode.YCoordinate;
                var startToEndDistance = Math.Sqrt(deltax * deltax + deltay * deltay);
                startToEndDistance = Math.Max(startToEndDistance, hdParameterData.MinimumReachLength);
                reach.MaximumDx = startToEndDistance;
                reach.LocationSpan.Coordinates = CreateStructureReachDigiPoints(startNode, endNode);
                network.Reaches.Add(reach);


                IStructure weir;

                // Types 1 and 2 give an overflow formula, 3 a QH relation, and 4 an orifice shaped
                // from a cross section. Any other value throws NotImplementedException and stops
                // the build.
                switch (msmWeir.TypeNo)
                {
                    case 1:
                    case 2:
                        checker.Check(msmWeir.TypeNo, "TypeNo");
                        checker.Check(msmWeir.FlapNo, "FlapNo");
                        checker.Check(msmWeir.CrestWidth, "CrestWidth");

                        var overflowFormula = new OverFlowFormula();
                        // An empty end node was already replaced by a synthetic outlet id, so the
                        // flag comes from the row.
                        overflowFormula.Outlet = !hasDownstreamNode;
                        overflowFormula.Delhs = 0.0;
                        overflowFormula.CrestType = OverFlowFormulaCrestTypes.BroadCrested;
                        overflowFormula.TransitionCoefficient = 0;
                        overflowFormula.TopoID = String.Empty;
                        overflowFormula.Valve = msmWeir.FlapNo == 1 && msmWeir.FlapNo != null ? ValveType.BackflowAllowed : ValveType.NoBackflow;
                        // AngleNo 0 gives a flow angle of 0. Any other value, including null,
                        // gives 90.
                        overflowFormula.WeirFlowAngle = msmWeir.AngleNo == 0 && msmWeir.AngleNo != null ? 0 : 90;

                        // A missing crest level or width is reported at the start node. The weir
                        // is still built, with that property left unset.
                        if (!IsDefined(msmWeir.CrestLevel))
                        {
                            DiagnosticItemID item = new DiagnosticItemID("MU_WAR_WeirCrestLevelNotDefined", msmWeir.MUID);
                            item.SetLocation(startNode.Id);
                            _diagnostics.Error(item);
                        }
                        else
                        {
                            overflowFormula.CrestLevel = msmWeir.CrestLevel.Value;
                        }

                        if (!IsDefined(msmWeir.CrestWidth))
                        {
                            DiagnosticItemID item = new DiagnosticItemID("MU_WAR_WeirCrestWidthNotDefined", msmWeir.MUID);
                            item.SetLocation(startNode.Id);
                            _diagnostics.Error(item);
                        }
                        else
                        {
                            overflowFormula.CrestWidth = msmWeir.CrestWidth.Value;
                        }

                        // Type 1 requires its own weir coefficient. Type 2 instead takes the loss
                        // coefficient of the start node's head-loss set.
                        if (msmWeir.TypeNo == 1)
                        {
                            if (!IsDefined(msmWeir.Coeff))
                            {
                                _diagnostics.Error(new DiagnosticItemID("MU_ERR_WeirWithoutCoeff"));
                                // The reach has already been added, so it is taken out again.
                                network.Reaches.Remove(reach);
                                continue;
                            }

                            overflowFormula.WeirCoefficient = msmWeir.Coeff.Value;
                        }
                        else //type 2 - lateral weirs
                        {
                            overflowFormula.UseWeirCoeff = false;
                            // KmFromNode returns NaN, and reports an error, when the start node
                            // has no head-loss set.
                            overflowFormula.Kc = KmFromNode(startNode, msmWeir.MUID);
                        }

                        weir = overflowFormula;
                        break;

                    case 3: //QH-weir
                        checker.Check(msmWeir.QHID, "QH id");

                        // A QH weir is accepted only as an external structure. With a real
                        // downstream node it is reported and its reach is removed.
                        if (hasDownstreamNode)
                        {
                            _diagnostics.Error(new DiagnosticItemID("MU_ERR_InternalQHWeir", msmWeir.MUID, startNode.Id, endNode.Id));
                            network.Reaches.Remove(reach);
                            continue;
                        }

                        List<ms_TabD> rows = GetTableDataRows(msmWeir.QHID);
                        // The table has one entry per row. With no rows, an error is reported but
                        // the empty table is still used.
                        var hqTable = new XYTable(rows.Count);
                        if (rows.Count == 0)
                        {
                            _diagnostics.Error(new DiagnosticItemID("MU_ERR_WeirHasNoRatingCurve", msmWeir.MUID));
                        }
                        else
                        {
                            int j = 0;
                            double lastScValue = double.MinValue;
                            foreach (ms_TabD row in rows)
                            {
                                var sc = row.Value1.Value;
                                var value = row.Value2.Value;
                                if (sc <= lastScValue)
                                {
                                    _diagnostics.Warning(new DiagnosticItemID("MU_WAR_WeirQHRelationHNotIncreasing", msmWeir.MUID, msmWeir.QHID));
                                }
                                hqTable.Set(j++, sc, value);
                                lastScValue = sc;
                            }
                        }

                        var weirQh = new QHStructure();
                        weirQh.Offset = 0.0;
                        weirQh.HQRelation = hqTable;
                        
                        // Warns when the crest level differs from the first H of the table by more
                        // than 1e-6. An empty table skips this check.
                        if (hqTable.XValues.Length > 0 && Math.Abs(msmWeir.CrestLevel.Value - hqTable.XValues[0]) > 0.000001)
                        {
                            _diagnostics.Warning(new DiagnosticItemID("MU_WAR_CrestLevelNotQHStart", new DiagnosticsValue(hqTable.XValues[0], eumItem.eumIItemGeometry1D), new DiagnosticsValue(msmWeir.MUID), new DiagnosticsValue(msmWeir.CrestLevel.Value, eumItem.eumIItemGeometry1D)));
                        }

                        weir = weirQh;
                        break;
                    case 4:
                        var orifice = new Orifice();
                        // The discharge coefficient defaults to 1 when Coeff is missing.
                        orifice.DischargeCoefficient = !IsDefined(msmWeir.Coeff) ? 1 : msmWeir.Coeff.Value;
                        orifice.Valve = msmWeir.FlapNo == 1 && msmWeir.FlapNo != null ? ValveType.BackflowAllowed : ValveType.NoBackflow;

                        weir = orifice;

                        checker.Check(msmWeir.WeirCrestID, "CrossSectionID");

                        // Like orifice type 2, the polygon is left to AssignOrificeShape. The
                        // crest level becomes the shape's lowest level, and the ID is flagged as a
                        // weir.
                        _orificeIdToXSIdMap.Add(msmWeir.MUID, msmWeir.WeirCrestID);
                        _orificeIdToInvertLevel.Add(msmWeir.MUID, msmWeir.CrestLevel.Value);
                        _orificeIsWeir.Add(msmWeir.MUID);

                        break;

                    default:
                        throw new NotImplementedException("Weir type not implemented: " + msmWeir.TypeNo);
                }

                // The structure type is appended to the reach description, for example "Weir
                // reach: W1 Type:...".
                reach.Description += " Type:" + weir.Type;
                weir.ID = msmWeir.MUID;
                weir.Location = reach.LocationSpan.MidPoint();
                weir.Implicit = _implicitWeirs;


                // Runs for any control type other than 0, including null. Only overflow formulas
                // receive crest limits and speeds, defaulting to 0. QH and orifice weirs ignore
                // them.
                if (msmWeir.ControlTypeNo != 0 || msmWeir.ControlTypeNo == null)  //If control type is no control, there is no need to read the rule information.
                {
                    var overflowWeir = weir as IOverFlowFormula;
                    if (overflowWeir != null)
                    {
                        overflowWeir.MaxCrestLevel = msmWeir.MaxCrestLevel.GetValueOrDefault();
                        overflowWeir.MinCrestLevel = msmWeir.MinCrestLevel.GetValueOrDefault();
                        overflowWeir.MaxCrestLevelIncreaseSpeed = msmWeir.MaxCrestLevelIncreaseSpeed.GetValueOrDefault();
                        overflowWeir.MaxCrestLevelDecreaseSpeed = msmWeir.MaxCrestLevelDecreaseSpeed.GetValueOrDefault();
                    }
                }

                network.StructureCollection.Structures.Add(weir);
            }
        }

        /// <summary>
        /// Returns the loss coefficient of the node's own head-loss set. Nodes that are not sewer
        /// nodes, or that have no set, give NaN and an error naming the node and weir.
        /// </summary>
        private double KmFromNode(INode node, string weirId)
        {
            var sewerNode = node as ISewerNode;
            if (sewerNode != null && sewerNode.HeadLossParameterSet != null)
            {
                return sewerNode.HeadLossParameterSet.LossCoefficient;
            }
            _diagnostics.Error(new DiagnosticItemID("MU_ERR_WeirLossCoefficientNotFoundInNode", node.Id, weirId));
            return double.NaN;
        }

        /// <summary>
        /// The three overloads differ only in row type and outlet ID prefix. If the from-node
        /// cannot be resolved to a SewerNode, no outlet is made, _ToNodeID becomes empty, and the
        /// caller then reports a missing downstream node.
        /// </summary>
        private void CreateAdditionalNodeForExternalStructure(Network network, msm_Pump msmPump)
        {
            INode upStreamNode;
            _engineNodeIdDictionary.TryGetValue(msmPump._FromNodeID, out upStreamNode);
            Outlet outlet = CreateOutletForExternalStructure(network, "Pump Outlet:" + msmPump.MUID, upStreamNode as SewerNode);
            msmPump._ToNodeID = outlet?.Id ?? string.Empty;
        }

        private void CreateAdditionalNodeForExternalStructure(Network network, msm_Weir msmWeir)
        {
            INode upStreamNode;
            _engineNodeIdDictionary.TryGetValue(msmWeir._FromNodeID, out upStreamNode);

            var outlet = CreateOutletForExternalStructure(network, "Weir Outlet:" + msmWeir.MUID, upStreamNode as SewerNode);
            msmWeir._ToNodeID = outlet?.Id ?? string.Empty;
        }

        private void CreateAdditionalNodeForExternalStructure(Network network, msm_Orifice msmOrifice)
        {
            INode upStreamNode;
            _engineNodeIdDictionary.TryGetValue(msmOrifice._FromNodeID, out upStreamNode);

            var outlet = CreateOutletForExternalStructure(network, "Orifice Outlet:" + msmOrifice.MUID, upStreamNode as SewerNode);
            msmOrifice._ToNodeID = outlet?.Id ?? string.Empty;
        }

        /// <summary>
        /// Throws a plain Exception on duplicates. Example: a model node already named "Weir
        /// Outlet:W1" collides with the outlet generated for weir W1.
        /// </summary>
        private void EngineNodeIdDictionaryAdd(string nodeId, INode node)
        {
            if (_engineNodeIdDictionary.ContainsKey(nodeId))
            {
                throw new Exception("Duplicate node id found: " + nodeId);
            }

            _engineNodeIdDictionary.Add(nodeId, node);
        }

        /// <summary>
        /// Creates an outlet that takes the upstream node's ground level. It registers the outlet
        /// in the network, the ID dictionary and ExternalStructureOutlets.
        /// </summary>
        private Outlet CreateOutletForExternalStructure(Network network, string downstreamNodeId, SewerNode upstreamNode)
        {
            // The outlet is placed 1 unit east of the upstream node so the structure reach does
            // not have zero length. Without a SewerNode that CreateNodes has already built, no
            // outlet is made, and the structure reports its missing nodes.
            if (upstreamNode == null)
            {
                return null;
            }

            Outlet outlet = new Outlet
            {
                Id = downstreamNodeId,
                GroundLevel = upstreamNode.GroundLevel,
                XCoordinate = upstreamNode.XCoordinate + 1,
                YCoordinate = upstreamNode.YCoordinate
            };
            
            network.Nodes.Add(outlet);
            EngineNodeIdDictionaryAdd(downstreamNodeId, outlet);
            _externalStructureOutlets.Add(downstreamNodeId);

            // The bottom level is set 10 below the upstream bottom. Example: an upstream bottom of
            // 12.3 gives 2.3. CreateStructureReachDigiPoints later reads this value through
            // GetBottomLevel.
            _outletBottomLevels.Add(outlet, upstreamNode.BottomLevel - 10.0);
            return outlet;
        }

        /// <summary>
        /// Volume nodes report their own bottom level. Other nodes use _outletBottomLevels. A node
        /// found in neither gives -9999.
        /// </summary>
        private double GetBottomLevel(INode node)
        {
            var volumeNode = node as IVolumeNode;
            if (volumeNode != null)
            {
                return volumeNode.BottomLevel;
            }

            double calcBottomLevel;
            if (_outletBottomLevels.TryGetValue(node, out calcBottomLevel))
            {
                return calcBottomLevel;
            }

            return -9999;
        }

        /// <summary>
        /// Returns two points with the node bottom levels as Z. The end chainage is the node
        /// distance raised to at least 0.01.
        /// </summary>
        private CoordinateList CreateStructureReachDigiPoints(INode startNode, INode endNode)
        {
            var startToEndDx = startNode.XCoordinate - endNode.XCoordinate;
            var startToEndDy = startNode.YCoordinate - endNode.YCoordinate;
            var startToEndDistance = Math.Sqrt(startToEndDx * startToEndDx + startToEndDy * startToEndDy);
            startToEndDistance = Math.Max(startToEndDistance, 0.01);

            var startBottomLevel = GetBottomLevel(startNode);
            var endBottomLevel = GetBottomLevel(endNode);

            var coordinateList = CoordinateList.SetSortByM(CoordinateList.Create(CoordinateType.XYZM));

            coordinateList.Add(Coordinate.CreateXYZM(startNode.XCoordinate, startNode.YCoordinate, startBottomLevel, 0.0));
            coordinateList.Add(Coordinate.CreateXYZM(endNode.XCoordinate, endNode.YCoordinate, endBottomLevel, startToEndDistance));

            // Can't have two digipoint on the same xy-position
            if (Math.Sqrt(startToEndDx * startToEndDx + startToEndDy * startToEndDy) <= 0.01)
            {
                coordinateList[0] = Coordinate.CreateXYZM(startNode.XCoordinate + 0.02, startNode.YCoordinate, startBottomLevel, 0.0);
            }

            return coordinateList;
        }

        /// <summary>
        /// Maps the link cross-section type numbers 1 to 6. A value that IsDefined rejects throws
        /// Mike1DException; any other unknown number throws a plain Exception.
        /// </summary>
        internal static muDMLinkCrossSectionType GetLinkType(int typeNo)
        {
            if (!IsDefined(typeNo))
            {
                throw new Mike1DException("Link Cross section type undefined");
            }
            switch (typeNo)
            {
                case 1:
                    return muDMLinkCrossSectionType.Circular;
                case 2:
                    return muDMLinkCrossSectionType.CRS;
                case 3:
                    return muDMLinkCrossSectionType.Rectangular;
                case 4:
                    return muDMLinkCrossSectionType.Oshape;
                case 5:
                    return muDMLinkCrossSectionType.EggShape;
                case 6:
                    return muDMLinkCrossSectionType.CRSIrregular;
                default:
                    throw new Exception("Link CrossSection TypeNo " + typeNo + " Not known");
            }
        }

        /// <summary>
        /// Plain Euclidean distance in the XY plane; Z is ignored.
        /// </summary>
        private double CalculateLength(double x1, double y1, double x2, double y2)
        {
            return Math.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2));
        }

        /// <summary>
        /// Builds one reach for each enabled link. Levels come from the row or from the end nodes,
        /// and the route from the stored line geometry. The method also writes per-reach settings
        /// into the HD parameters (wave approximation, slot width) and adds a discharge structure
        /// for regulated links.
        /// </summary>
        private void CreateLinks(Network network, HDParameterData hdParameterData, Checker checker)
        {
            var msmLinks = _dataSource.GetAllRows<msm_Link>();

            foreach (var msmLink in msmLinks)
            {
                // Links are read only when Enabled is non-null and non-zero; other rows produce
                // nothing and no message.
                if (msmLink.Enabled == null || msmLink.Enabled == 0)//Dont read non enabled links
                {
                    continue;
                }
                checker.Description = "Link '" + msmLink.MUID + "'";
                checker.Check(msmLink.MUID, "Id");
                checker.Check(msmLink._FromNodeID, "StartNodeId");
                checker.Check(msmLink._ToNodeID, "EndNodeId");
                checker.Check(msmLink.FricTypeNo, "FricTypeNo");

                // A friction type outside 1..4 is reported, but the link is still built.
                if (msmLink.FricTypeNo < 1 || msmLink.FricTypeNo > 4)
                {
                    _diagnostics.Error(new DiagnosticItemID("MU_ERR_UnknownFrictionType", msmLink.FricTypeNo, msmLink.MUID));
                }

                // Friction types 2 to 4 switch this reach to the Preissmann finite-difference
                // scheme. Type 1 keeps the global setting.
                switch (msmLink.FricTypeNo)
                {
                    case 2:
                    case 3:
                    case 4:
                        hdParameterData.WaveApproximation.AddGlobalReachValue(msmLink.MUID, WaveApproximationType.FiniteDifference_Preissmann);
                        break;
                }

                // NonReturnNo null compares unequal to 0, so a missing value also marks the reach
                // as non-return.
                var reach = new Reach
                {
                    LocationSpan = new XYZLocationSpan(msmLink.MUID),
                    TopoID = msmLink.TopographyID ?? String.Empty,
                    StartConnection = NetworkFactory.Instance.CreateReachConnection(msmLink._FromNodeID),
                    EndConnection = NetworkFactory.Instance.CreateReachConnection(msmLink._ToNodeID),
                    Description = msmLink.Description,
                    NonReturnReach = msmLink.NonReturnNo != 0,
                };

                // TypeNo must be present and known, or this throws. Only irregular cross sections
                // take MaxDx from the row, and the Grid setting below can still overwrite it.
                if (GetLinkType(msmLink.TypeNo.Value) == muDMLinkCrossSectionType.CRSIrregular)
                {
                    checker.Check(msmLink.MaxDx, "Max Dx");
                    reach.MaximumDx = msmLink.MaxDx.Value;
                }

                // SlotNo 1 gives this reach its own top slot width from the row's Slot value.
                if (msmLink.SlotNo == 1 && msmLink.SlotNo != null)
                {
                    hdParameterData.CrossSectionTopSlotWidth.AddGlobalReachValue(msmLink.MUID, msmLink.Slot.Value);
                }

                INode startNode = null;
                var nodeMissing = false;

                // Both ends are looked up before skipping, so a link with two bad IDs gives two
                // errors.
                if (string.IsNullOrEmpty(reach.StartConnection.NodeId) || !_engineNodeIdDictionary.TryGetValue(reach.StartConnection.NodeId, out startNode))
                {
                    var itemId = new DiagnosticItemID("MU_ERROR_StartNodeNotFound", reach.LocationSpan.ID,
                                                      reach.StartConnection.NodeId);

                    if(reach.LocationSpan.Coordinates.Count > 0)
                    {
                        itemId.SetLocation(reach.LocationSpan.ID, reach.LocationSpan.StartChainage );
                    }

                    _diagnostics.Error(itemId);
                    nodeMissing = true;
                }

                INode endNode = null;

                if (string.IsNullOrEmpty(reach.EndConnection.NodeId) || !_engineNodeIdDictionary.TryGetValue(reach.EndConnection.NodeId, out endNode))
                {
                    var itemId = new DiagnosticItemID("MU_ERROR_EndNodeNotFound", reach.LocationSpan.ID, reach.EndConnection.NodeId);

                    if (reach.LocationSpan.Coordinates.Count > 0)
                    {
                        itemId.SetLocation(reach.LocationSpan.ID, reach.LocationSpan.EndChainage);
                    }

                    _diagnostics.Error(itemId);
                    nodeMissing = true;
                }

                if (nodeMissing)
                {
                    continue;
                }

                // The level comes from the row when given, otherwise from the node's bottom level,
                // then from the outlet map. A node in neither throws and stops the build. Example:
                // an outlet read with invert 3.0 gives 3.0.
                double upLevel;
                if (IsDefined(msmLink.UpLevel))
                {
                    upLevel = msmLink.UpLevel.Value;
                }
                else
                {
                    var sewerNode = startNode as ISewerNode;
                    if (sewerNode != null)
                    {
                        upLevel = sewerNode.BottomLevel;
                    }
                    else if (!_outletBottomLevels.TryGetValue(startNode, out upLevel))
                    {
                        throw new Mike1DException("Expected start sewer node, node " + reach.StartConnection.NodeId);
                    }
                }

                double downLevel;
                if (IsDefined(msmLink.DwLevel))
                {
                    downLevel = msmLink.DwLevel.Value;
                }
                else
                {
                    var sewerNode = endNode as ISewerNode;
                    if (sewerNode != null)
                    {
                        downLevel = sewerNode.BottomLevel;
                    }
                    else if (!_outletBottomLevels.TryGetValue(endNode, out downLevel))
                    {
                        throw new Mike1DException("Expected downstream sewer node, node " + reach.EndConnection.NodeId);
                    }
                }

                // Uses the row Length when given, otherwise the length of the stored line
                // geometry.
                double length = IsDefined(msmLink.Length) ? msmLink.Length.Value : _dataSource.GetGeometricLineLength("msm_Link", msmLink.MUID).Value;

                // MaximumDx becomes 2·length/Grid plus 1e-6. Example: length 100 and Grid 4 give
                // 50.000001.
                if (msmLink.GridNo == 1 && msmLink.GridNo != null)
                {
                    reach.MaximumDx = 2 * length / msmLink.Grid.Value + 0.000001;
                }

                // Any PMApprNo other than 0, including null, makes a pressure reach with the
                // pressure slot width. Both end nodes are then pulled into the pressure section.
                if (msmLink.PMApprNo != 0 || msmLink.PMApprNo == null)
                {
                    reach.IsPressureReach = true;
                    hdParameterData.CrossSectionTopSlotWidth.AddGlobalReachValue(msmLink.MUID, hdParameterData.PressureReachTopSlotWidth);

                    var sewerNode = startNode as SewerNode;
                    if (sewerNode != null)
                    {
                        EnsureThatNodeIsPartOfPressureSection(sewerNode);
                    }
                    sewerNode = endNode as SewerNode;
                    if (sewerNode != null)
                    {
                        EnsureThatNodeIsPartOfPressureSection(sewerNode);
                    }
                }

                // Add digipoint coordinates 
                CoordinateList coordinateList = CoordinateList.SetSortByM(CoordinateList.Create(CoordinateType.XYZM));

                // Only the end points carry levels (upLevel, downLevel). Inner vertices get Z 0.
                coordinateList.Add(Coordinate.CreateXYZM(startNode.XCoordinate, startNode.YCoordinate, upLevel, 0.0));

                //Get points of linestring:
                byte[] wkb = _dataSource.GetGeometry("msm_Link", msmLink.MUID);
                ILineString lineString = GeoAPIHelper.GetILineStringFromWKB(wkb, false);

                //Use linestring points, if any, but first and last are connections to startnode and endnode, so these are skipped
                double prevx = startNode.XCoordinate;
                double prevy = startNode.YCoordinate;
                double m = 0.0;
                for (int i = 1; i < lineString.Coordinates.Length - 1; i++)
                {
                    ICoordinate c = lineString.Coordinates[i];
                    m += CalculateLength(prevx, prevy, c.X, c.Y);
                    prevx = c.X;
                    prevy = c.Y;
                    coordinateList.Add(Coordinate.CreateXYZM(prevx, prevy, 0.0, m));
                }

                // The end M is the link length from the row or the geometry, not the distance
                // summed over the vertices.
                coordinateList.Add(Coordinate.CreateXYZM(endNode.XCoordinate, endNode.YCoordinate, downLevel, length));

                reach.LocationSpan.Coordinates = coordinateList; 

                // A two-point reach shorter than MinimumReachLength is warned about and has its
                // end M raised to StartChainage + MinimumReachLength. Example: start 0, minimum
                // 1.0 and length 0.4 give end M 1.0. Reaches with more points are only warned
                // about.
                if (reach.LocationSpan.Length() < hdParameterData.MinimumReachLength)
                {
                    if (reach.LocationSpan.Coordinates.Count != 2)
                    {
                        DiagnosticItemID item = new DiagnosticItemID("MU_WAR_ShortReach", reach.LocationSpan.ID, new DiagnosticsValue(reach.LocationSpan.Length(), eumItem.eumIItemGeometry1D), new DiagnosticsValue(hdParameterData.MinimumReachLength, eumItem.eumIItemGeometry1D));
                        item.SetLocation(reach.LocationSpan.ID, (reach.LocationSpan.StartChainage + reach.LocationSpan.EndChainage) * 0.5);
                        _diagnostics.Warning(item);
                    }
                    else
                    {
                        DiagnosticItemID item = new DiagnosticItemID("MU_WAR_ShortReach", reach.LocationSpan.ID, new DiagnosticsValue(reach.LocationSpan.Length(), eumItem.eumIItemGeometry1D), new DiagnosticsValue(hdParameterData.MinimumReachLength, eumItem.eumIItemGeometry1D));
                        item.SetLocation(reach.LocationSpan.ID, (reach.LocationSpan.StartChainage + reach.LocationSpan.EndChainage) * 0.5);
                        _diagnostics.Warning(item);

                        var copyOfSecondLocationPoint = reach.LocationSpan.Coordinates[1];
                        reach.LocationSpan.Coordinates[1] = Coordinate.CreateXYZM(copyOfSecondLocationPoint.X, copyOfSecondLocationPoint.Y, copyOfSecondLocationPoint.Z, reach.LocationSpan.StartChainage + hdParameterData.MinimumReachLength);
                    }
                }

                // Regulation needs both FlowRegNo and RegulationTypeNo to be non-null and
                // non-zero. The discharge structure is ID'd as the link MUID plus "Regulated" and
                // located on the reach by a relative location.
                if (msmLink.FlowRegNo != null && msmLink.FlowRegNo != 0 && msmLink.RegulationTypeNo != null && msmLink.RegulationTypeNo != 0)
                {
                    reach.IsRegulatedReach = true;

                    var regStruct = new DischargeStructure();
                    regStruct.ID = reach.LocationSpan.ID + "Regulated";
                    regStruct.TopoID = "";
                    regStruct.Location = new LocationRelative(msmLink.MUID, LocationRelativeType.ChainageFromStart);
                    network.StructureCollection.Structures.Add(regStruct);
                }
                // The reach is added last, after any regulating structure.
                network.Reaches.Add(reach);
            }
        }

        /// <summary>
        /// A node with its own lower-tail pressure section is left unchanged. Any other node
        /// becomes part of the pressure section. A sealed cover is added only when the node does
        /// not already have one, with its start level at ground minus _coverStartCorrection.
        /// </summary>
        private void EnsureThatNodeIsPartOfPressureSection(ISewerNode sewerNode)
        {
            if (sewerNode.PressureReachNodeType == PressureReachNodeType.HasPressureSectionWithLowerTail)
            {
                return;
            }
            sewerNode.PressureReachNodeType = PressureReachNodeType.PartOfPressureSection;
            if (!(sewerNode.Cover is SealedCover))
            {
                var coverSealed = new SealedCover();
                coverSealed.WaterLevelStart = sewerNode.GroundLevel - _coverStartCorrection;
                coverSealed.CoverSlotWidth = _nodeSlotWidth;
                sewerNode.Cover = coverSealed;
            }
        }

        /// <summary>
        /// Creates one catchment connection per row. Rows with TypeNo 0 are skipped. A missing
        /// TypeNo is reported, but the connection is still created.
        /// </summary>
        private void CreateCatchmentConnections(Network network, Checker checker)
        {
            var msmCatchCons = _dataSource.GetAllRows<msm_CatchCon>();

            foreach (var msmCatchCon in msmCatchCons)
            {
                checker.Description = "Catchment connection '" + msmCatchCon.MUID + "'";

                if (!IsDefined(msmCatchCon.TypeNo))
                {
                    _diagnostics.Error(new DiagnosticItemID("MU_ERR_ConnectionTypeNoDefined",
                        msmCatchCon.CatchID, msmCatchCon.NodeID));
                }

                if (IsDefined(msmCatchCon.TypeNo) && msmCatchCon.TypeNo == 0)
                {
                    continue;
                }

                checker.Check(msmCatchCon.RRFraction, "RRFraction");

                // A missing fraction is stored as double.MaxValue.
                var catchmentConnection = new CatchmentConnection
                {
                    CatchmentId = msmCatchCon.CatchID,
                    Fraction =
                        IsDefined(msmCatchCon.RRFraction)
                            ? msmCatchCon.RRFraction.Value
                            : double.MaxValue,
                    NodeId = msmCatchCon.NodeID
                };
                network.CatchmentConnections.Add(catchmentConnection);
            }
        }

        /// <summary>
        /// Builds infiltration parameters from the node row, starting from its Kfs values (0 when
        /// missing).
        /// </summary>
        private InfiltrationParameters CreateInfiltrationData(msm_Node msmNode)
        {
            var result = new InfiltrationParameters
            {
                KfsSide = msmNode.KfsSide ?? 0.0,
                KfsBottom = msmNode.KfsBottom ?? 0.0
            };

            // 0 and 1 turn infiltration off. 2 uses a constant inflow, stored in KfsBottom with
            // KfsSide zeroed. 3 uses the Kfs values. Anything else, including null, is reported
            // and turned off.
            switch (msmNode.InfiltrationNo)
            {
                case 0:
                case 1:
                    result.InfiltrationType = InfiltrationTypes.NotUsed;
                    break;
                case 2:
                    result.InfiltrationType = InfiltrationTypes.InFlow;
                    result.KfsBottom = msmNode.InfConstValue ?? 0.0;
                    result.KfsSide = 0.0;
                    break;
                case 3:
                    result.InfiltrationType = InfiltrationTypes.KfsInFlow;
                    break;
                default:
                    result.InfiltrationType = InfiltrationTypes.NotUsed;
                    _diagnostics.Error(new DiagnosticItemID("MU_ERR_UnknownInfiltrationType", msmNode.InfiltrationNo));
                    break;
            }

            return result;
        }

        /// <summary>
        /// Turns each node row into a manhole, basin, outlet or infiltration basin. It sets levels,
        /// cover, head-loss set and position, then adds the node to the network.
        /// </summary>
        private void CreateNodes(Network network, HDParameterData hdParameters, Checker checker)
        {
            // Reset here, so every later step that reads outlet bottom levels depends on
            // CreateNodes having run.
            _outletBottomLevels = new Dictionary<INode, double>();

            foreach (var msmNode in _dataSource.GetAllRows<msm_Node>())
            {
                INode engineNode;
                checker.Description = "Node '" + msmNode.MUID + "'";

                // Type 4 rows are reported and skipped. An unknown or null type throws and stops
                // the build.
                switch (msmNode.TypeNo)
                {
                    case 1:
                        checker.Check(msmNode.Diameter, "Diameter");

                        var manhole = new Manhole();
                        manhole.Diameter = msmNode.Diameter.Value;
                        manhole.Cover = CreateCover(msmNode, checker);
                        engineNode = manhole;
                        // A zero diameter is reported, but the manhole is still added.
                        if (manhole.Diameter == 0.0)
                        {
                            DiagnosticItemID item =
                                new DiagnosticItemID("MU_ERR_ManholeDiameterZero", msmNode.MUID);
                            item.SetLocation(msmNode.MUID);
                            _diagnostics.Error(item);
                        }
                        break;

                    case 2: 
                        var basin = new Basin();

                        basin.Cover = CreateCover(msmNode, checker);
                        basin.Geometry = new BasinGeometry(CreateBasinData(msmNode));
                        engineNode = basin;
                        break;

                    case 3:
                        var outlet = new Outlet();
                        checker.Check(msmNode.InvertLevel, "InvertLevel");
                        // An outlet without a ground level gets invert + 0.01. Example: invert 4.2
                        // gives 4.21.
                        if (!IsDefined(msmNode.GroundLevel))
                        {
                            outlet.GroundLevel = msmNode.InvertLevel.Value + 0.01;
                        }
                        else
                        {
                            outlet.GroundLevel = msmNode.GroundLevel.Value;
                        }
                        // Outlets are the only node type from the table put into
                        // _outletBottomLevels, keyed by the node object.
                        _outletBottomLevels.Add(outlet, msmNode.InvertLevel.Value);
                        engineNode = outlet;
                        break;

                    case 4:
                        _diagnostics.Error(new DiagnosticItemID("MU_ERR_StorageNodesNotSupported", msmNode.MUID));
                        continue;

                    case 5:
                        var infiltrationBasin = new Basin();

                        infiltrationBasin.Cover = CreateCover(msmNode, checker);
                        infiltrationBasin.Geometry = new BasinGeometry(CreateBasinData(msmNode));
                        infiltrationBasin.InfiltrationParameters = CreateInfiltrationData(msmNode);
                        // Infiltration basins get an initial water level depth from InitialWL, 0
                        // when missing.
                        hdParameters.InitialConditions.WaterLevelDepth.AddValue(msmNode.MUID, new HDWaterLevelDepth(true, msmNode.InitialWL.GetValueOrDefault()));
                        engineNode = infiltrationBasin;
                        break;
                    default:
                        throw new Mike1DException("Type No for node unknown");
                }

                // A missing ground level becomes double.MaxValue. Outlets instead get bottom +
                // 0.01, and other node types have the missing value reported.
                var sewerNode = engineNode as ISewerNode;
                if (sewerNode != null)
                {
                    checker.Check(msmNode.InvertLevel, "InvertLevel");
                    sewerNode.BottomLevel = msmNode.InvertLevel.Value;
                    sewerNode.CriticalLevel = !IsDefined(msmNode.CriticalLevel) ? 0 : msmNode.CriticalLevel.Value;
                    sewerNode.GroundLevel = !IsDefined(msmNode.GroundLevel) ? double.MaxValue : msmNode.GroundLevel.Value;
                    if (!IsDefined(msmNode.GroundLevel))
                    {
                        if (engineNode is Outlet)
                        {
                            sewerNode.GroundLevel = sewerNode.BottomLevel + 0.01;
                        }
                        else
                        {
                            checker.Check(msmNode.GroundLevel, "GroundLevel");
                        }
                    }

                    //max inlet er brugerdefineret
                    if (msmNode.InletControlNo != 0 || msmNode.InletControlNo == null)
                    {
                        // MaxInlet must then be given, because it is read with .Value.
                        checker.Check(msmNode.MaxInlet, "MaxInLet");
                        sewerNode.MaxInflowFromSurface = msmNode.MaxInlet.Value;
                    }

                    // PMTypeNo 1 marks a lower-tail pressure section. The tail crest level
                    // defaults to double.MinValue. EnsureThatNodeIsPartOfPressureSection later
                    // leaves these nodes unchanged.
                    if (msmNode.PMTypeNo == 1 && msmNode.PMTypeNo != null)
                    {
                        sewerNode.PressureReachNodeType = PressureReachNodeType.HasPressureSectionWithLowerTail;
                        sewerNode.PressureReachTailCrestLevel = IsDefined(msmNode.PMLevel) ? msmNode.PMLevel.Value : double.MinValue;
                    }
                }

                checker.Check(msmNode.MUID, "Id");

                var volumeNode = engineNode as IVolumeNode;
                if (volumeNode != null)
                {
                    // Assigned after the sewer-node block, so for a node of both kinds this value
                    // is the one kept. It is double.MaxValue when no MaxInlet is given.
                    volumeNode.MaxInflowFromSurface = IsDefined(msmNode.MaxInlet) ? msmNode.MaxInlet.Value : double.MaxValue;

                    IHeadLossParameterSet headLoss;
                    // LossParNo > 0 builds an individual set from the node's own coefficients,
                    // copying only the calculation method from the set named by LossParID.
                    // Otherwise the shared set named by LossParID is used directly.
                    var hasIndividualHeadLossFromNode = msmNode.LossParNo > 0 && msmNode.LossParNo != null;
                    if (!hasIndividualHeadLossFromNode)
                    {
                        if (network.HeadLossParameterTable.TryGetValue(msmNode.LossParID, out headLoss))
                        {
                            volumeNode.HeadLossParameterSet = headLoss;
                        }
                    }
                    else
                    {
                        if (checker.Check(msmNode.LossTypeNo, "LossTypeNo") &&
                            checker.Check(msmNode.LossCoeffKm, "LossCoeffKm") &&
                            checker.Check(msmNode.EffAreaNo, "EffAreaNo"))
                        {
                            // find parent
                            network.HeadLossParameterTable.TryGetValue(msmNode.LossParID, out headLoss);
                            if (headLoss == null)
                            {
                                throw new Mike1DException("debug");

                            }
                            volumeNode.HeadLossParameterSet = new HeadLossParameterSet
                            {
                                ID = string.Empty,
                                HeadLossCalculationMethod = headLoss.HeadLossCalculationMethod,
                                LossCoefficientType = ConvertLossCoeffType(msmNode.LossTypeNo.Value),
                                LossCoefficient = msmNode.LossCoeffKm.Value,
                                EffectiveFlowAreaEstimationType = convertEffectiveNodeAreaEstimationType(msmNode.EffAreaNo.Value)
                            };
                        }
                    }

                    // Reported when neither path produced a set, for example an unknown LossParID
                    // or a failed check.
                    if (volumeNode.HeadLossParameterSet == null)
                    {
                        DiagnosticItemID item = new DiagnosticItemID("MU_ERR_NoHeadlossDefined", msmNode.MUID);
                        item.SetLocation(msmNode.MUID);
                        _diagnostics.Error(item);
                    }
                }

                // The position comes from the node's stored point geometry, and the ID from its
                // MUID.
                IPoint point = GeoAPIHelper.GetIPointFromWKB(_dataSource.GetGeometry("msm_Node", msmNode.MUID), false);

                engineNode.Id = msmNode.MUID;

                checker.Check(point.X, "X");
                checker.Check(point.Y, "Y");

                engineNode.XCoordinate = point.X;
                engineNode.YCoordinate = point.Y;

                network.Nodes.Add(engineNode);
            }
        }


        #region Conversion helpers
        /// <summary>
        /// Maps 1, 2, 3 to Standard, None, Barlow. Any other value throws.
        /// </summary>
        public static HeadLossCalculationMethod ConvertHeadLossType(int headLossType)
        {
            switch (headLossType)
            {
                case 1:
                    return HeadLossCalculationMethod.Standard;
                case 2:
                    return HeadLossCalculationMethod.None;
                case 3:
                    return HeadLossCalculationMethod.Barlow;
            }

            throw new Mike1DException(string.Format("HeadLossType (OutletShapeNo = {0}) unknown, only value", headLossType));
        }

        /// <summary>
        /// Maps 1 to 3; unknown values give Undefined instead of throwing.
        /// </summary>
        public static LossCoefficientTypes ConvertLossCoeffType(int lossCoeffType)
        {
            switch (lossCoeffType)
            {
                case 1:
                    return LossCoefficientTypes.Standard;
                case 2:
                    return LossCoefficientTypes.Krah;
                case 3:
                    return LossCoefficientTypes.Munro;
                default:
                    return LossCoefficientTypes.Undefined;
            }
        }

        /// <summary>
        /// Maps 0 to 3; any other value throws.
        /// </summary>
        public static EffectiveFlowAreaEstimationTypes convertEffectiveNodeAreaEstimationType(int effNodeAreaEstType)
        {
            switch (effNodeAreaEstType)
            {
                case 0:
                    return EffectiveFlowAreaEstimationTypes.EffectiveFlowArea200;
                case 1:
                    return EffectiveFlowAreaEstimationTypes.Full;
                case 2:
                    return EffectiveFlowAreaEstimationTypes.OCF140;
                case 3:
                    return EffectiveFlowAreaEstimationTypes.OCF200;
            }

            throw new Mike1DException(
                string.Format("Headloss EffectiveNodeAreaEstimation type (EffAreaNo) = {0} unknown", effNodeAreaEstType));
        }

        /// <summary>
        /// OutletShapeNo is required. A missing CoeffNo gives Standard, and a missing Coeff gives
        /// negative infinity.
        /// </summary>
        public HeadLossParameterSet CreateParameterSet(msm_LossPar lossPar)
        {
            var parameterSet = new HeadLossParameterSet
            {
                ID = lossPar.MUID,
                HeadLossCalculationMethod = ConvertHeadLossType(lossPar.OutletShapeNo.Value),
                LossCoefficientType = IsDefined(lossPar.CoeffNo) ? ConvertLossCoeffType(lossPar.CoeffNo.Value) : LossCoefficientTypes.Standard,
                LossCoefficient = IsDefined(lossPar.Coeff) ? lossPar.Coeff.Value : double.NegativeInfinity,
            };

            // A missing EffAreaNo leaves the default estimation type. A warning is raised unless
            // the calculation method is None.
            if (IsDefined(lossPar.EffAreaNo))
            {
                parameterSet.EffectiveFlowAreaEstimationType = convertEffectiveNodeAreaEstimationType(lossPar.EffAreaNo.Value);
            
            } else if (ConvertHeadLossType(lossPar.OutletShapeNo.Value) != HeadLossCalculationMethod.None) {
                _diagnostics.Warning(new DiagnosticItemID("undefined"));
            }

            return parameterSet;
        }

        #endregion

        /// <summary>
        /// Returns null when CoverTypeNo fails its check. Types 1, 2 and 3 give normal, sealed and
        /// spilling covers; any other value throws.
        /// </summary>
        private ICover CreateCover(msm_Node msmNode, Checker dbDataValidator)
        {
            if (!dbDataValidator.Check(msmNode.CoverTypeNo, "CoverTypeNo"))
            {
                return null;
            }

            dbDataValidator.Check(msmNode.GroundLevel, "GroundLevel");

            switch (msmNode.CoverTypeNo)
            {
                case 1:
                    var coverNormal = new NormalCover();
                    coverNormal.WaterLevelStart = msmNode.GroundLevel.Value - _coverStartCorrection;
                    coverNormal.ExpansionCoefficient = _coverExpansionCoefficient;
                    return coverNormal;

                case 2:
                    var cover = new SealedCover();
                    cover.WaterLevelStart = msmNode.GroundLevel.Value - _coverStartCorrection;
                    cover.CoverSlotWidth = _nodeSlotWidth;
                    return cover;

                case 3:
                    dbDataValidator.Check(msmNode.BufferPressure, "BufferPressure");
                    dbDataValidator.Check(msmNode.SpillCoef, "SpillCoeff");

                    var spillingCover = new SpillingCover();
                    // Example: ground 10, buffer pressure 0.5 and correction 0.25 give a start
                    // level of 10.25 and a spilling level of 10.5.
                    spillingCover.WaterLevelStart = msmNode.GroundLevel.Value + msmNode.BufferPressure.Value -_coverStartCorrection;
                    spillingCover.ExpansionCoefficient = _coverExpansionCoefficient;
                    spillingCover.SpillingWaterLevel = msmNode.GroundLevel.Value + msmNode.BufferPressure.Value;
                    spillingCover.SpillCoefficient = msmNode.SpillCoef.Value;

                    return spillingCover;
            }

            throw new Mike1DException("Unknown cover type: " + msmNode.CoverTypeNo);
        }

        /// <summary>
        /// Reads the basin table named by GeometryID as rows of level, elevation and area.
        /// Non-positive areas and non-increasing levels are reported, but every row is kept.
        /// </summary>
        private IXYZTable CreateBasinData(msm_Node msmNode)
        {
            var checker = new Checker(_diagnostics) { Description = "Node: '" + msmNode.MUID + "'" };
            checker.Check(msmNode.GeometryID, "GeometryID");

            var basinRows = GetTableDataRows(msmNode.GeometryID);
            var basinData = new XYZTable();
            var lastLevel = double.MinValue;
            foreach (ms_TabD row in basinRows)
            {
                double lvl = row.Value1.Value;
                double elev = row.Value2.Value;
                double area = row.Value3.Value;

                if (area <= 0.0)
                {
                    _diagnostics.Error(new DiagnosticItemID("MU_ERR_SurfaceAreaOfBasinMustBePositive", msmNode.GeometryID));
                }

                if (lvl <= lastLevel)
                {
                    _diagnostics.Warning(new DiagnosticItemID("MU_WAR_WaterLevelOfBasinMustBeIncreasing", msmNode.GeometryID));
                }

                basinData.Add(new XYZTriple(lvl, elev, area));

                lastLevel = lvl;
            }

            // With no rows, the error is reported and the empty table is returned without
            // adjustment.
            if (basinData.XValues.Length == 0)
            {
                _diagnostics.Error(new DiagnosticItemID("MU_ERR_NoGeometryForBasin", msmNode.MUID));
                return basinData;
            }

            if (IsDefined(msmNode.InvertLevel))
                // Adjust levels relative to invert level
            {
                basinData.AdjustX(msmNode.InvertLevel.Value);
            }

            // Compares the last level, after any adjustment, to the ground level. Only when it
            // lies below ground is a row added at ground level with the same area and an elevation
            // raised by sqrt(area/π)·(ground − last level). Example: area 4π, last level 8 and
            // ground 10 give elevation +4.
            if (IsDefined(msmNode.GroundLevel) && (basinData.XValues[basinData.XValues.Length - 1] < (double)msmNode.GroundLevel))
            {
                // Add extra small storage area above ground level, to prevent basin from spilling right at ground level
                var lastArea = basinData.ZValues[basinData.ZValues.Length - 1];
                var lastElev = basinData.YValues[basinData.YValues.Length - 1];
                var newElev = lastElev + Math.Sqrt(lastArea / Math.PI) * (msmNode.GroundLevel.Value - basinData.XValues[basinData.XValues.Length - 1]);
                basinData.Add(new XYZTriple(msmNode.GroundLevel.Value, newElev, lastArea));
            }

            return basinData;
        }

        /// <summary>
        /// A null or unknown ID gives a new empty list. A known ID returns the stored list itself,
        /// so changes made by a caller would show in later calls.
        /// </summary>
        protected List<ms_TabD> GetTableDataRows(string id)
        {
            if (id == null || !CurveTableIDToTableData.ContainsKey(id))
            {
                return new List<ms_TabD>();
            }
            return CurveTableIDToTableData[id];
        }

        /// <summary>
        /// Builds the polygons deferred by CreateOrifices and CreateWeirs, once cross sections are
        /// available. Structures that are not orifices, or whose IDs are not in the map, are passed
        /// over.
        /// </summary>
        public void AssignOrificeShape(DataFactoryCrossSections dataFactoryCrossSections, IStructures structures)
        {
            foreach (IStructure structure in structures)
            {
                var orifice = structure as IOrifice;
                if (orifice == null || !_orificeIdToXSIdMap.ContainsKey(orifice.ID))
                {
                    continue;
                }

                string crossSectionId = _orificeIdToXSIdMap[orifice.ID];
                ms_CRS dbCrossSection = dataFactoryCrossSections.GetDbCrossSection(crossSectionId);
                bool isWeir = _orificeIsWeir.Contains(orifice.ID);

                // Only closed XZ sections are accepted for real orifices. Weirs skip this check.
                if (!isWeir && DataFactoryCrossSections.GetCrossSectionType(dbCrossSection) != muDMCrossSectionRawDataType.XZClosed)
                {
                    _diagnostics.Error(new DiagnosticItemID("MU_ERR_OnlyXZClosedInOrifice", crossSectionId));
                    continue;
                }

                var polygon = new Polygon();
                List<ms_CRSD> rawData = dataFactoryCrossSections.GetCrossSectionRawData(crossSectionId);

                // Finds the lowest level in the raw data. Points with no WZ are skipped by the
                // lifted comparison.
                double minLevel = double.MaxValue;
                foreach (ms_CRSD point in rawData)
                {
                    if (point.WZ < minLevel)
                    {
                        minLevel = point.WZ.Value;
                    }
                }

                // Shifts the section so its lowest point sits at the recorded level. Example:
                // recorded 12, lowest raw WZ 2 give offset 10, so a raw WZ of 3 becomes 13.
                double levelOffset = _orificeIdToInvertLevel[orifice.ID] - minLevel;

                // A weir shape is extended upwards at both ends
                if (isWeir)
                {
                    // For weirs, extra points 0.01 outside the first and last HX and 5 above them
                    // raise both ends of the polygon.
                    polygon.AddPoint(rawData[0].HX.Value - 0.01, levelOffset + rawData[0].WZ.Value + 5);
                }

                foreach (ms_CRSD point in rawData)
                {
                    polygon.AddPoint(point.HX.Value, levelOffset + point.WZ.Value);
                }

                if (isWeir)
                {
                    polygon.AddPoint(rawData[rawData.Count - 1].HX.Value + 0.01, levelOffset + rawData[rawData.Count - 1].WZ.Value + 5);
                }

                // The polygon is added to any polygons the orifice already holds.
                orifice.OrificePolygons.Add(polygon);
            }
        }
    }
}
