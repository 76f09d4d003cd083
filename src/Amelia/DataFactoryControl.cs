/*
 * Builds a ControlData object (state machines, sensors, sensor descriptions, lookup tables and
 * action targets) from rows read out of a data source. CreateControlModule reads the sensor rows
 * first, which fills _actionSensorDescriptions. It then builds one state machine for each msm_RTC
 * row, with one state for each of its rules; CreateAction makes each state's action, targets it at
 * a structure and may adjust that structure's settings and write the action ID back into
 * _actionSensorDescriptions. StoreSensorDescriptions and StoreRTCTableInfos then finish the data.
 * AddLinkRegulationControls is a separate entry point that adds a two-state machine for each
 * regulated link to the same _controlData and records the link locations in
 * RemovableStructureLocations.
 */
using System;
using System.Collections.Generic;
using LANNOLOR.Amelia.DataModule.Services.DataSource;
using LANNOLOR.Amelia.DataModule.Services.DataSource.DataTypes;
using LANNOLOR.Amelia.DataModule.Services.DataSource.Interfaces;
using LANNOLOR.Mike1D.AmeliaBridge;
using static LANNOLOR.Mike1D.AmeliaBridge.DataValidator;
using LANNOLOR.Mike1D.ADDataAccess;
using LANNOLOR.Mike1D.ControlModule;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Mike1D.HDParameterDataAccess;
using LANNOLOR.Mike1D.Mike1DDataAccess;
using LANNOLOR.Mike1D.StructureModule;
using LANNOLOR.Generic.MikeZero;
using LANNOLOR.Math.Expression;
using LANNOLOR.Mike1D.ControlModule.ControlMatrixSimulator;
using LANNOLOR.Mike1D.ControlModule.FunctionObjects;
using LANNOLOR.Mike1D.HDParameterDataAccess.Initializer;

namespace LANNOLOR.Mike1D.Amelia
{
    /// <summary>
    /// Amelia 
    /// </summary>
    internal class DataFactoryControl : DataFactoryBase    
    {
        #region Methods

        /// <summary>
        /// The control data that CreateControlModule builds and AddLinkRegulationControls extends;
        /// AddLinkRegulationControls creates one only when this is still null.
        /// </summary>
        public ControlData ControlData { get => _controlData; set => _controlData = value; }

        /// <summary>
        /// Filled only by CreateControlsFromLinkRegulation, with one link-relative location for
        /// each link that received a regulation state machine.
        /// </summary>
        public IEnumerable<ILocation> RemovableStructureLocations => _removableStructureLocations;

        private readonly List<ILocation> _removableStructureLocations = new List<ILocation>();
        private ControlData _controlData;

        /// <summary>
        /// Holds the network whose structure collection CreateAction looks controlled structures up
        /// in; it is set only by CreateControlModule.
        /// </summary>
        private Mike1DData _mike1DData;

        /// <summary>
        /// Create an <see cref="ControlData"/> object from an Amelia datasource.
        /// </summary>        
        /// <param name="dataSource">The data source containing the MIKE URBAN model</param>
        /// <param name="mike1DData">The MIKE 1D data</param>
        /// <param name="parentDiagnostics">The diagnostics object that the new diagnostics object will be added as child to. It can contain diagnostics of details of the loading of the input data</param>
        /// <returns>A filled <see cref="ControlData"/> object</returns>
        public ControlData CreateControlModule(BaseDataSource dataSource, Mike1DData mike1DData, IDiagnostics parentDiagnostics)
        {
            // These fields are shared by every private method below, so they must be set before
            // PopulateControlData runs.
            _dataSource = dataSource;
            _mike1DData = mike1DData;
            // A fresh diagnostics node is made on each call; it is attached under the parent only
            // when a parent is given, and otherwise errors stay on this node alone.
            _diagnostics = new Diagnostics("AmeliaBridgeControl", this);
            if (parentDiagnostics != null)
                parentDiagnostics.AddChild(_diagnostics);

            // Each call starts from an empty ControlData, so anything built by an earlier call is
            // no longer referenced by this factory.
            _controlData = new ControlData();

            PopulateControlData(mike1DData.SimulationStart);

            return _controlData;
        }

        /// <summary>
        /// Groups rule rows by the MUID of the control they belong to (RTCMUID) and orders each
        /// group by sequence number, which becomes the order of the states and transition rows.
        /// </summary>
        private Dictionary<string, List<msm_RTCRule>> GetControlIDToRuleData(IEnumerable<msm_RTCRule> msmRTCRules)
        {
            var controlIDToRuleData = new Dictionary<string, List<msm_RTCRule>>();

            foreach (var value in msmRTCRules)
            {
                // The first rule seen for a control creates its list, so every list in the result
                // has at least one rule.
                if (!controlIDToRuleData.ContainsKey(value.RTCMUID))
                    controlIDToRuleData.Add(value.RTCMUID, new List<msm_RTCRule>());

                controlIDToRuleData[value.RTCMUID].Add(value);
            }

            foreach (var keyValuePair in controlIDToRuleData)
            {
                // Sorts ascending by SequenceNo; rule A with sequence 2 and rule B with sequence 1
                // end up as B then A. The left operand uses .Value, so a rule with no sequence
                // number makes the sort throw.
                keyValuePair.Value.Sort((msm_RTCRule c1, msm_RTCRule c2) => c1.SequenceNo.Value.CompareTo(c2.SequenceNo));
            }

            return controlIDToRuleData;
        }

        /// <summary>
        /// Indexes PID rows by MUID; the indexer assignment means that when two rows share an MUID,
        /// the later row wins and no exception is raised.
        /// </summary>
        private Dictionary<string, msm_RTCPID> GetPIDToPIDData(IEnumerable<msm_RTCPID> msmRTCPIDs)
        {
            var pidIDToPIDData = new Dictionary<string, msm_RTCPID>();
            foreach (var value in msmRTCPIDs)            
                pidIDToPIDData[value.MUID] = value;            

            return pidIDToPIDData;
        }        

        /// <summary>
        /// Order matters here: sensor descriptions are built first because CreateAction, called in
        /// the loop, writes action IDs into the time-sensor entries that CreateSensorDescriptions
        /// creates and StoreSensorDescriptions later reads.
        /// </summary>
        private void PopulateControlData(DateTime simulationStart)
        {
            var allRTCs = _dataSource.GetAllRows<msm_RTC>();
            var allRTCRules = _dataSource.GetAllRows<msm_RTCRule>();
            var allPIDs = _dataSource.GetAllRows<msm_RTCPID>();
            var controlIDToRuleData = GetControlIDToRuleData(allRTCRules);
            var pidIDToPIDData = GetPIDToPIDData(allPIDs);                       

            // Also registers each non-time sensor in _controlData and resets
            // _actionSensorDescriptions.
            var sensorDescriptions = CreateSensorDescriptions();

            foreach (msm_RTC control in allRTCs)
            {
                // A control with no rule rows gets an error and no state machine.
                if (!controlIDToRuleData.ContainsKey(control.MUID))
                    _diagnostics.Error(new DiagnosticItemID("MU_ERR_NoLogicalConditions", control.MUID));
                else
                {                    
                    // Maps structure IDs to controllable structures; CreateAction uses it to find
                    // the pump, weir, orifice or valve that a control targets.
                    Dictionary<string, IControllable> structureDictionary = Mike1DControlDataFactory.CreateControllableStructureDictionary(_mike1DData.Network.StructureCollection, null);

                    // One state machine and one transition table for each control, shared by all
                    // of its rules.
                    var stateMachine = new ControlStateMachine();
                    var tab = new StateTransitionTable();

                    foreach (msm_RTCRule rtcRule in controlIDToRuleData[control.MUID])
                    {
                        // A null action means the rule was rejected and already reported, so it
                        // adds no state and no table row.
                        IAction action = CreateAction(stateMachine, control, rtcRule, pidIDToPIDData, structureDictionary, simulationStart);                        
                        if (action == null)
                            continue;

                        State state = stateMachine.CreateState(action);
                        // BlockTime is read as seconds; a missing value becomes zero seconds.
                        state.BlockTime = TimeSpan.FromSeconds(rtcRule.BlockTime.GetValueOrDefault());
                        state.UseBlockTimeStep = true;
                        
                        // A rule with condition text gets a parsed LogicalCondition; a rule
                        // without one is added with a null condition. Rows are added in
                        // sequence-number order.
                        if (!string.IsNullOrEmpty(rtcRule.Condition))
                        {                            
                            LogicalCondition condition = new LogicalCondition(rtcRule.Condition);
                            tab.Add(condition, state);
                        }
                        else
                            tab.Add(null, state);
                    }

                    // The machine is added to the control data even if every rule was skipped and
                    // the table is empty.
                    stateMachine.SetGlobalStateTransitionTable(tab);
                    _controlData.ControlStateMachines.Add(stateMachine);
                }
            }

            StoreSensorDescriptions(sensorDescriptions);
            StoreRTCTableInfos();
        }

        /// <summary>
        /// Turns curve tables of type number 50 into sorted XY tables and those of type number 51
        /// into date-time tables, keyed by the curve table MUID in TableInfos. Curve tables with no
        /// rows in CurveTableIDToTableData are skipped.
        /// </summary>
        private void StoreRTCTableInfos()
        {
            if(TypeNoToCurveTable.ContainsKey(50))
            {
                foreach (var curveTable in TypeNoToCurveTable[50])
                {
                    if (CurveTableIDToTableData.ContainsKey(curveTable.MUID))
                    {
                        var tableData = CurveTableIDToTableData[curveTable.MUID];

                        XYTable xyTable = new XYTable(tableData.Count);
                        for (int i = 0; i < tableData.Count; i++)
                        {
                            var row = tableData[i];
                            // Missing X or Y values become 0, so a row with only Y = 4 is stored
                            // as the pair (0, 4).
                            xyTable.Set(i, new XYPair(row.Value1.GetValueOrDefault(), row.Value2.GetValueOrDefault()));
                        }
                        // Rows are sorted after loading, so the stored table does not depend on
                        // the row order in the source.
                        xyTable.Sort();

                        _controlData.TableInfos.Add(curveTable.MUID, xyTable);
                    }
                }
            }

            if (TypeNoToCurveTable.ContainsKey(51))
            {
                foreach (var curveTable in TypeNoToCurveTable[51])
                {
                    if (CurveTableIDToTableData.ContainsKey(curveTable.MUID))
                    {
                        var tableData = CurveTableIDToTableData[curveTable.MUID];

                        // Date tables are filled in row order and not sorted; a missing date
                        // becomes DateTime's default value and a missing Y becomes 0.
                        var dateTable = new DateTimeYTable(tableData.Count);
                        for (int i = 0; i < tableData.Count; i++)
                        {
                            var row = tableData[i];
                            dateTable.XValues[i] = row.DateTime.GetValueOrDefault();
                            dateTable.YValues[i] = row.Value2.GetValueOrDefault();
                        }
                        _controlData.TableInfos.Add(curveTable.MUID, dateTable);
                    }
                }
            }
        }

        /// <summary>
        /// Copies PID tuning from a PID row onto a PID action; integration and derivation times are
        /// read as seconds, and any missing value becomes zero.
        /// </summary>
        private void SetPIDControls(msm_RTCPID pidData, ActionPID actionPID)
        {
            if (pidData == null)
                throw new Mike1DException("PID not found");

            actionPID.IntegrationPeriod = TimeSpan.FromSeconds(pidData.ITime.GetValueOrDefault());
            actionPID.DerivationPeriod = TimeSpan.FromSeconds(pidData.DTime.GetValueOrDefault());
            actionPID.ProportionalityFactor = pidData.PFactor.GetValueOrDefault();
            actionPID.WeightTimeStep1 = pidData.Alpha1.GetValueOrDefault();
            actionPID.WeightTimeStep2 = pidData.Alpha2.GetValueOrDefault();
            actionPID.WeightTimeStep3 = pidData.Alpha3.GetValueOrDefault();
        }

        /// <summary>
        /// Turns one rule of one control into an action. It picks the target structure ID from the
        /// structure type, reuses an action with the same ID if the state machine already has one,
        /// and otherwise creates the action, sets its value expressions, adjusts the target
        /// structure and records an ActionTargetDescription. A null return means the rule is
        /// skipped by PopulateControlData.
        /// </summary>
        private IAction CreateAction(ControlStateMachine stateMachine, msm_RTC rtcControl, msm_RTCRule rtcRule, Dictionary<string, msm_RTCPID> pidToPIDData, Dictionary<string, IControllable> structureDictionary, DateTime simulationStartTime)
        {
            string structureID;
            // Structure type numbers 1 to 5 select the pump, weir, orifice gate, orifice weir or
            // valve ID field; any other number is reported and the rule is skipped.
            switch (rtcControl.StructureTypeNo)
            {
                case 1:
                    structureID = rtcControl.PumpID;
                    break;

                case 2:
                    structureID = rtcControl.WeirID;
                    break;

                case 3:
                    structureID = rtcControl.OrifriceGateID;
                    break;

                case 4:
                    structureID = rtcControl.OrificeWeirID;
                    break;

                case 5:
                    structureID = rtcControl.ValveID;
                    break;

                default:
                    _diagnostics.Error(new DiagnosticItemID("MU_ERR_UnknownStructureType", rtcRule.MUID, rtcControl.MUID));
                    return null;
            }

            // The ID combines rule and structure, for example "R1_Action_onPump_P7", so the same
            // rule on different structures gives different actions.
            var actionIdOn = CreateActionId(rtcRule.MUID, rtcControl);
            // A date or time sensor row can name this rule; its stored description gets the action
            // ID as LocationId, which StoreSensorDescriptions needs before it will register that
            // sensor.
            if(_actionSensorDescriptions.ContainsKey(rtcRule.MUID))
            {
                var origValue = _actionSensorDescriptions[rtcRule.MUID];
                origValue.Value.LocationId =  actionIdOn;
            }
            

            // When an action with this ID already exists, it is returned before any expression,
            // structure or target description is set again.
            IAction action = stateMachine.Actions.Find(a => a.Id == actionIdOn);
            if (action != null)
                return action;

            string targetControl;
            // Control type 1 makes a start/stop action with two setters, 2 makes a PID action, 3
            // to 7 make a simple set action, and anything else is reported and the rule is
            // skipped.
            switch (rtcRule.ControlTypeNo)
            {
                case 1:
                    targetControl = "StartStopLevel";
                    action = stateMachine.GetOrCreateAction(actionIdOn, ActionTypes.SimpleSetOperatorAction);
                    break;

                case 2:
                    targetControl = "Set";
                    var pid = (ActionPID)stateMachine.GetOrCreateAction(actionIdOn, ActionTypes.PIDSetOperatorAction);
                    // When the PID ID is empty or unknown, an error is logged but the action is
                    // still kept with its default tuning, and its input and set-point expressions
                    // are still assigned.
                    if (!string.IsNullOrEmpty(rtcRule.PID) && pidToPIDData.ContainsKey(rtcRule.PID))
                    {
                        var pidValue = pidToPIDData[rtcRule.PID];
                        SetPIDControls(pidValue, pid);
                    }
                    else
                    {
                        _diagnostics.Error(new DiagnosticItemID("{0} of {1} PID control ID not found.", rtcRule.MUID, rtcControl.MUID));
                    }
                    // The PID action regulates the PIDInput expression towards the PIDSetPoint
                    // expression, both taken as expression text from the rule.
                    pid.RegulatedExpression.Expression = rtcRule.PIDInput;
                    pid.ReferenceExpression.Expression = rtcRule.PIDSetPoint;
                    action = pid;
                    
                    break;

                case 3:
                case 4:
                case 5:
                case 6:
                case 7:
                    targetControl = "Set";
                    action = stateMachine.GetOrCreateAction(actionIdOn, ActionTypes.SimpleSetAction);
                    break;

                default:
                    _diagnostics.Error(new DiagnosticItemID("MU_ERR_ControlTypeNotSet", rtcRule.MUID, rtcControl.MUID));
                    return null;
            }

            // Fills value expressions from the rule's own fields. Types 2, 5 and 6 set nothing
            // here: PID expressions were set above, and types 5 and 6 take their values from the
            // orifice in the structure switch below.
            switch (rtcRule.ControlTypeNo)
            {
                case 2:
                case 5:
                case 6:
                    break;

                case 1:
                    ((ActionSet)action).ValueExpression.Expression = rtcRule.StartLevel;
                    ((ActionWith2Setters)action).ValueExpression2.Expression = rtcRule.StopLevel;
                    break;

                case 3:
                    ((ActionSet)action).ValueExpression.Expression = rtcRule.WeirLevel;
                    break;

                case 4:
                    ((ActionSet)action).ValueExpression.Expression = rtcRule.GatePosition;
                    break;

                case 7:
                    ((ActionSet)action).ValueExpression.Expression = rtcRule.ValveOpening;
                    break;
            }

            // TargetControl is "StartStopLevel" for type 1 and "Set" for every other accepted
            // type.
            var actionTargetDescription = new ActionTargetDescription {TargetControl = targetControl};
            // The action was already created in the state machine before this check, but returning
            // null here means no state and no target description are made for it.
            if (string.IsNullOrEmpty(structureID))
            {
                _diagnostics.Error(new DiagnosticItemID("Control:{0}Target structure ID is null.", rtcControl.MUID));
                return null;
            }
            // An unknown ID leaves structure null, so the type checks below fail. For types 1 to 4
            // this means nothing is adjusted; for a valve it leads to the exception below.
            structureDictionary.TryGetValue(structureID, out var structure);

            switch (rtcControl.StructureTypeNo)
            {
                case 1:
                    if (structure is IPump p)
                    {
                        // A PID rule switches the pump to discharge control and turns off implicit
                        // mode. Any other rule switches it to start/stop level control. A PID rule
                        // on a pump that is not variable speed is reported but still applied.
                        if (rtcRule.ControlTypeNo == 2)
                        {
                            if (!p.IsVariableSpeed)
                                _diagnostics.Error(new DiagnosticItemID("CT_ERR_PIDControlAttachedToNonVarSpeedPump", action.Id, p.ID));

                            p.DischargeControlActive = true;
                            p.StartStopLevelControlActive = false;

                            p.Implicit = false;
                        }
                        else
                        {
                            p.DischargeControlActive = false;
                            p.StartStopLevelControlActive = true;
                        }
                    }
                    break;

                case 2:
                    if (structure is IOverFlowFormula w)
                    {
                        // Clamps the crest level into the range from MinCrestLevel to
                        // MaxCrestLevel. With min 1.0, max 2.0 and crest 2.5, the result is 2.0.
                        // If min is above max, the second step leaves the crest at the minimum.
                        w.CrestLevel = System.Math.Min(w.MaxCrestLevel, w.CrestLevel);
                        w.CrestLevel = System.Math.Max(w.MinCrestLevel, w.CrestLevel);
                    }
                    break;

                case 3:
                    if (structure is IOrifice o)
                    {
                        // Control types 5 and 6 are set here, for every rule on the gate, not
                        // in the earlier switch, because their values come from the structure.
                        switch (rtcRule.ControlTypeNo)
                        {
                            // An orifice-gate rule of type 5 drives the gate to MaxGateLevel; the
                            // invariant culture gives the expression a '.' decimal point, so 1.5
                            // becomes "1.5".
                            case 5:
                                ((ActionSet)action).ValueExpression.Expression = o.MaxGateLevel.ToString(System.Globalization.CultureInfo.InvariantCulture);
                                break;

                            case 6:
                                ((ActionSet)action).ValueExpression.Expression = o.MinGateLevel.ToString(System.Globalization.CultureInfo.InvariantCulture);
                                break;
                        }

                        // A gate with no polygon gets one broad rectangle, from x -10000 to 10000
                        // and y 0 to 10000, so the gate has a geometry to move. The start gate
                        // level is taken as the maximum.
                        if (o.GatePolygons.Count == 0)
                        {
                            var gatePol = new Polygon();
                            gatePol.AddPoint(new XYPair(-10000, 0));
                            gatePol.AddPoint(new XYPair(10000, 0));
                            gatePol.AddPoint(new XYPair(10000, 10000));
                            gatePol.AddPoint(new XYPair(-10000, 10000));
                            o.GatePolygons.Add(gatePol);
                            o.InitialGateLevel = o.MaxGateLevel;
                        }
                    }
                    break;

                case 4:
                    if (structure is IOrifice oW)
                    {
                        // The mapping of control types 5 and 6 to minimum and maximum is the
                        // reverse of the gate case; it is set for every rule, as there.
                        switch (rtcRule.ControlTypeNo)
                        {
                            case 5:
                                ((ActionSet)action).ValueExpression.Expression = oW.MinGateLevel.ToString(System.Globalization.CultureInfo.InvariantCulture);
                                break;

                            case 6:
                                ((ActionSet)action).ValueExpression.Expression = oW.MaxGateLevel.ToString(System.Globalization.CultureInfo.InvariantCulture);
                                break;
                        }

                        // Same fallback as the gate case, but the rectangle lies below y = 0 and
                        // the start level is the minimum.
                        if (oW.GatePolygons.Count == 0)
                        {
                            var gatePol = new Polygon();
                            gatePol.AddPoint(new XYPair(-10000, 0));
                            gatePol.AddPoint(new XYPair(10000, 0));
                            gatePol.AddPoint(new XYPair(10000, -10000));
                            gatePol.AddPoint(new XYPair(-10000, -10000));
                            oW.GatePolygons.Add(gatePol);
                            oW.InitialGateLevel = oW.MinGateLevel;
                        }
                    }
                    break;

                case 5:
                    // Unlike the other structure types, a valve target that is missing or of the
                    // wrong kind throws instead of being passed over.
                    if (!(structure is IValve valve))
                        throw new Mike1DException("Valve type not supported");

                    // Clamps the opening into the range from MinValveOpening to MaxValveOpening in
                    // the same way as the weir crest level.
                    valve.ValveOpening = System.Math.Min(valve.MaxValveOpening, valve.ValveOpening);
                    valve.ValveOpening = System.Math.Max(valve.MinValveOpening, valve.ValveOpening);

                    // For PID control of a valve, the proportionality factor set by SetPIDControls
                    // is scaled by 0.01, so 50 becomes 0.5.
                    if (action is ActionPID pidAction)
                        pidAction.ProportionalityFactor *= 0.01;
                    break;
            }

            actionTargetDescription.TargetId = structureID;
            // Target descriptions are keyed by action ID, and every accepted rule that reaches
            // this line has its own ID.
            _controlData.ActionTargetDescriptions.Add(action.Id, actionTargetDescription);

            return action;
        }

        /// <summary>
        /// Builds an ID of the form rule ID, "_Action_on", structure type, "_", structure ID.
        /// For rule R1 on pump P7 this gives "R1_Action_onPump_P7". Structure types 3 and 4 both
        /// produce "Orifice".
        /// </summary>
        private string CreateActionId(string ruleId, msm_RTC msmRTC)
        {
            // Mirrors the structure-ID choice in CreateAction but also gives a type word; gate and
            // weir orifices share the word "Orifice" and differ only by ID.
            string structureType;
            string structureId;
            switch (msmRTC.StructureTypeNo)
            {
                case 1:
                    structureType = "Pump";
                    structureId = msmRTC.PumpID;
                    break;

                case 2:
                    structureType = "Weir";
                    structureId = msmRTC.WeirID;
                    break;

                case 3:
                    structureType = "Orifice";
                    structureId = msmRTC.OrifriceGateID;
                    break;

                case 4:
                    structureType = "Orifice";
                    structureId = msmRTC.OrificeWeirID;
                    break;

                case 5:
                    structureType = "Valve";
                    structureId = msmRTC.ValveID;
                    break;

                default:
                     // CreateAction rejects unknown structure types before it calls this method,
                     // so for callers in this class the null return is never reached from there.
                     _diagnostics.Error(new DiagnosticItemID("MU_ERR_UnknownStructureType", msmRTC.MUID, msmRTC.StructureTypeNo));
                    return null;
            }

            return ruleId + "_Action_on" + structureType + "_" + structureId;
        }

        /// <summary>
        /// Reads every sensor row and builds its description in two steps: the location number sets
        /// where it is measured, then the type number sets or overrides the quantity and sometimes
        /// the location. Date sensors (type 8) and time-span sensors (type 9) are kept apart in
        /// _actionSensorDescriptions under their rule ID. All other sensors are returned and
        /// registered in _controlData.
        /// </summary>
        private Dictionary<string, SensorDescription> CreateSensorDescriptions()
        {
            var allsmSensors = _dataSource.GetAllRows<msm_RTCSensor>();
            var sensorDescriptions = new Dictionary<string, SensorDescription>();

            // Reset on each call, so only sensors from the current source can be updated by
            // CreateAction.
            _actionSensorDescriptions = new Dictionary<string, KeyValuePair<string, SensorDescription>>();
            foreach (var smSensor in allsmSensors)
            {
                var id = smSensor.MUID;

                SensorDescription sensorDescription = new SensorDescription();
                // Location number 8 leaves the description empty; numbers 1, 2, 3, 4, 5 and 7 are
                // handled; any other number throws and stops the whole build.
                switch (smSensor.LocationNo)
                {
                    case 8:
                        break;
                    
                    case 1: //Node
                        sensorDescription.LocationType = SensorLocationType.NodeWithId;
                        sensorDescription.LocationId = smSensor.NodeLocationID;
                        break;

                    case 2: //Link
                        sensorDescription.LocationType = SensorLocationType.GlobalLocation;
                        // A link sensor uses a global Location built from the link ID and 0
                        // instead of a location ID.
                        sensorDescription.Location = new Location(smSensor.LinkLocationID, 0);
                        break;

                    case 3: //Weir
                        sensorDescription.LocationType = SensorLocationType.StructureWithId;
                        sensorDescription.LocationId = smSensor.WeirLocationID;
                        // Structure locations set a structure quantity here; the type switch below
                        // may replace it, as water level or discharge does.
                        sensorDescription.Quantity = Quantity.Create(PredefinedQuantity.Weir);
                        break;

                    case 4: //Orifice
                        sensorDescription.LocationType = SensorLocationType.StructureWithId;
                        sensorDescription.LocationId = smSensor.OrificeLocationID;
                        sensorDescription.Quantity = Quantity.Create(PredefinedQuantity.Orifice);
                        break;

                    case 5: //Pump
                        sensorDescription.LocationType = SensorLocationType.StructureWithId;
                        sensorDescription.LocationId = smSensor.PumpLocationID;
                        sensorDescription.Quantity = Quantity.Create(PredefinedQuantity.Pump);
                        break;

                    case 7: //Valve
                        sensorDescription.LocationType = SensorLocationType.StructureWithId;
                        sensorDescription.LocationId = smSensor.ValveLocationID;
                        sensorDescription.Quantity = Quantity.Create(PredefinedQuantity.Valve);
                        break;

                    default:
                        throw new NotImplementedException("Sensor location number " + smSensor.LocationNo +  " not supported");
                }

                // Types 6, 7 and 14 keep whatever the location step set; types 1 to 5 set the
                // measured quantity; 8 and 9 are time sensors; any other type throws.
                switch (smSensor.TypeNo)
                {
                    case 6:
                    case 7:
                    case 14:
                        break;

                    case 1: //WaterLevel
                        sensorDescription.Quantity = Quantity.Create(PredefinedQuantity.WaterLevel);
                        break;

                    case 2: //Discharge
                        switch (smSensor.LocationNo)
                        {
                            case 1:
                                // Discharge at a node is reported as an error, but the sensor is
                                // still registered below with the quantity from the location step.
                                _diagnostics.Error("GE_ERR_Generic", $"Discharge sensor on a node is not unique. Create a sensor on one of the connecting links. Sensor id: {smSensor.MUID}");
                                break;
                            case 2:
                                sensorDescription.Quantity = Quantity.Create(PredefinedQuantity.Discharge);
                                break;
                            case 3:
                            case 4:
                            case 5:
                            case 7:
                                // Discharge at any structure location uses the structure-reach
                                // quantity instead of the structure quantity set earlier.
                                sensorDescription.Quantity = Quantity.Create(PredefinedQuantity.DischargeAtStructureReach);
                                break;
                        }
                        break;

                    case 3: //WaterDepth
                        sensorDescription.Quantity = Quantity.Create(PredefinedQuantity.WaterDepth);
                        break;

                    case 4: //Concentration
                        // Concentration in mg/L of the component named by ComponentID; node and
                        // link locations are accepted, while structure locations are reported but
                        // still registered.
                        sensorDescription.Quantity = new Quantity(smSensor.ComponentID, smSensor.ComponentID, eumItem.eumIConcentration, eumUnit.eumUmgPerL);

                        switch (smSensor.LocationNo)
                        {
                            case 1:
                                break;

                            case 2:
                                break;

                            case 3:
                            case 4:
                            case 5:
                            case 7:
                                _diagnostics.Error("GE_ERR_Generic", $"Concentration sensor on a structure is not unique. Create a sensor on the Location node (upstream) or the To node (downstream). Sensor id: {smSensor.MUID}");
                                break;
                        }
                        break;

                    case 5: //Mass flux
                        // Mass flux is the face transport of the component's concentration; at
                        // structures the location becomes a structure reach ID such as "Weir:W1"
                        // from the helpers below.
                        sensorDescription.Quantity = ADComponentQuantities.FaceTransport(new Quantity(smSensor.ComponentID, smSensor.ComponentID, eumItem.eumIConcentration, eumUnit.eumUmgPerL));
                        switch (smSensor.LocationNo)
                        {
                            case 1:
                                _diagnostics.Error("GE_ERR_Generic", $"Mass flux sensor on a node is not unique. Create a sensor on one of the connecting links. Sensor id: {smSensor.MUID}");
                                break;
                            case 2:
                                break;
                            case 3:
                                sensorDescription.LocationType = SensorLocationType.StructureReachWithId;
                                sensorDescription.Location = new Location(StructureReachIdWeir(smSensor.WeirLocationID), 0);
                                break;
                            case 4:
                                sensorDescription.LocationType = SensorLocationType.StructureReachWithId;
                                sensorDescription.Location = new Location(StructureReachIdOrifice(smSensor.OrificeLocationID), 0);
                                break;
                            case 5:
                                sensorDescription.LocationType = SensorLocationType.StructureReachWithId;
                                sensorDescription.Location = new Location(StructureReachIdPump(smSensor.PumpLocationID), 0);
                                break;
                            case 7:
                                sensorDescription.LocationType = SensorLocationType.StructureReachWithId;
                                sensorDescription.Location = new Location(StructureReachIdValve(smSensor.ValveLocationID), 0);
                                break;
                        }
                        break;

                    case 8:
                        sensorDescription.LocationType = SensorLocationType.DateTime;
                        // Keyed by rule ID, so a second time sensor for the same rule makes
                        // Dictionary.Add throw. The entry pairs the sensor MUID with its
                        // description.
                        _actionSensorDescriptions.Add(smSensor.RuleID, new KeyValuePair<string, SensorDescription>(id, sensorDescription));
                        break;

                    case 9:
                        sensorDescription.LocationType = SensorLocationType.TimeSpan;
                        _actionSensorDescriptions.Add(smSensor.RuleID, new KeyValuePair<string, SensorDescription>(id, sensorDescription));
                        break;

                    default:
                        throw new NotImplementedException("Sensor type " + smSensor.TypeNo + " not implemented");
                }

                // Time sensors are neither returned nor registered here; StoreSensorDescriptions
                // adds them later, once CreateAction has given them a LocationId.
                if(smSensor.TypeNo != 8 && smSensor.TypeNo != 9)
                {
                    sensorDescriptions.Add(id, sensorDescription);

                    // Types 7 and 14 become boolean sensors; every other non-time type becomes a
                    // numeric one.
                    if (smSensor.TypeNo != 7 && smSensor.TypeNo != 14)
                        _controlData.GetOrCreateSensor<double>(id, sensorDescription.LocationType, sensorDescription.Quantity);
                    else
                        _controlData.GetOrCreateSensor<bool>(id, sensorDescription.LocationType, sensorDescription.Quantity);                    
                }               
            }
            return sensorDescriptions;
        }

        /// <summary>
        /// Builds the structure-reach location ID for a pump, for example "Pump:P1"; the other
        /// helpers below differ only in their prefix.
        /// </summary>
        public static string StructureReachIdPump(string pumpMUID)
        {
            return "Pump:" + pumpMUID;
        }

        public static string StructureReachIdWeir(string weirMUID)
        {
            return "Weir:" + weirMUID;
        }

        public static string StructureReachIdOrifice(string orificeMUID)
        {
            return "Orifice:" + orificeMUID;
        }
        
        public static string StructureReachIdValve(string valveMUID)
        {
            return "Valve:" + valveMUID;
        }

        /// <summary>
        /// Completes the sensor descriptions, then copies a description into _controlData for every
        /// registered sensor. A sensor registered without a matching description is reported and
        /// skipped.
        /// </summary>
        private void StoreSensorDescriptions(Dictionary<string, SensorDescription> sensorDescriptions)
        {
            foreach (var keyValuePair in _actionSensorDescriptions)
            {
                var content = keyValuePair.Value;
                // A time sensor whose rule never produced an action still has no LocationId, so it
                // is left out; each one that is added becomes a boolean sensor under its own
                // sensor MUID.
                if(!string.IsNullOrEmpty(content.Value.LocationId))
                {
                    sensorDescriptions.Add(keyValuePair.Value.Key, keyValuePair.Value.Value);
                    _controlData.GetOrCreateSensor<bool>(keyValuePair.Value.Key, keyValuePair.Value.Value.LocationType, keyValuePair.Value.Value.Quantity);
                }
            }

            // This covers every sensor in _controlData, including any that were added before this
            // method ran, so each needs a description in the dictionary.
            foreach (var sm in _controlData.Sensors)
            {
                if(!sensorDescriptions.TryGetValue(sm.Id, out var sd))
                {
                    _diagnostics.Error(new DiagnosticItemID("MU_ERR_SensorNotFound", sm.Id));
                    continue;
                }

                _controlData.SensorDescriptions.Add(sm.Id, sd);
            }
        }        

        private Dictionary<string, KeyValuePair<string, SensorDescription>> _actionSensorDescriptions = new Dictionary<string,KeyValuePair<string,SensorDescription>>();

        /// <summary>
        /// Can run after CreateControlModule and adds to the same control data; when called first,
        /// it creates the ControlData itself. It replaces the data source and diagnostics node held
        /// by this factory.
        /// </summary>
        public void AddLinkRegulationControls(BaseDataSource dataSource, Diagnostics parentDiagnostics)
        {
            _dataSource = dataSource;
            _diagnostics = new Diagnostics("muDMControlModule", this);
            if (parentDiagnostics != null)
                parentDiagnostics.AddChild(_diagnostics);

            if (_controlData == null)
                _controlData = new ControlData();
            CreateControlsFromLinkRegulation();
        }

        /// <summary>
        /// For each link with a nonzero flow regulation number and a nonzero regulation type,
        /// builds a state machine with two actions on the target "&lt;link MUID&gt;Regulated": one
        /// sets a discharge from a table lookup, the other switches to the Q-point mode. It also
        /// records the link's location in _removableStructureLocations.
        /// </summary>
        private void CreateControlsFromLinkRegulation()
        {                        
            var expressionFactory = _controlData.ExpressionFactory;
            var tableDataDict = CurveTableIDToTableData;

            var links = _dataSource.GetAllRows<msm_Link>();
            foreach (var msmLink in links)
            {
                if (!msmLink.FlowRegNo.HasValue)
                    continue;
                if (msmLink.FlowRegNo.Value == 0)
                    continue;
                if (!msmLink.RegulationTypeNo.HasValue)
                    continue;
                if (msmLink.RegulationTypeNo.Value == 0)
                    continue;

                // add controls
                var controlStateMachine = new ControlStateMachine(true);

                // IDs are the link MUID plus a suffix, so link L1 gives "L1RegulationSetQ",
                // "L1Regulated" and "L1UseQPoint"; two links with the same MUID would make the Add
                // calls throw on the duplicate key.
                var idSetQ = msmLink.MUID + "RegulationSetQ";
                var idRegulated = msmLink.MUID + "Regulated";
                var actionSetQ = controlStateMachine.GetOrCreateAction(idSetQ, ActionTypes.SimpleSetAction);
                _controlData.ActionTargetDescriptions.Add(idSetQ, new ActionTargetDescription { TargetControl = "set", TargetId = idRegulated });

                var idUseQPoint = msmLink.MUID + "UseQPoint";
                var actionUseQPoint = controlStateMachine.GetOrCreateAction(idUseQPoint, ActionTypes.CreateUseQPointAction);
                _controlData.ActionTargetDescriptions.Add(idUseQPoint, new ActionTargetDescription { TargetId = idRegulated, TargetControl = "UseQPoint" });

                // The link's FunctionID must name a curve table with rows, and every row needs
                // both values, because the indexer and .Value throw otherwise.
                var tableData = tableDataDict[msmLink.FunctionID];
                XYTable tableInfo = new XYTable(tableData.Count);
                for (int j = 0; j < tableData.Count; j++)
                {
                    var curveTableData = tableData[j];
                    tableInfo.Set(j, curveTableData.Value1.Value, curveTableData.Value2.Value);
                }
                // The table is sorted stably by X before it is stored, so lookups do not depend on
                // row order.
                tableInfo.SortStable();

                var idQ = msmLink.MUID + "Q";
                // Measured discharge on the link; its description is added only once, so several
                // links sharing an ID reuse the first description.
                ISensor<double> qTableSensor = _controlData.GetOrCreateSensor<double>(idQ, SensorLocationType.Unknown);
                if (!_controlData.SensorDescriptions.ContainsKey(idQ))
                {
                    var sensorDescription = new SensorDescription
                    {
                        LocationType = SensorLocationType.ByQuantity,
                        Quantity = new Quantity(eumItem.eumIDischarge, "UnderlyingHDQGridPointDischarge"),
                        Location = new Location(msmLink.MUID, 0)
                    };
                    _controlData.SensorDescriptions.Add(idQ, sensorDescription);
                }

                // Water level at control node A, keyed as the node ID plus "WaterLevel", for
                // example "N5WaterLevel"; the same key is shared with any other link using that
                // node.
                var idControlNodeA = msmLink.ControlNodeAID + "WaterLevel";
                var topLevelSensor = _controlData.GetOrCreateSensor<double>(idControlNodeA, SensorLocationType.Unknown);
                if (!_controlData.SensorDescriptions.ContainsKey(idControlNodeA))
                {
                    var sensorDescription = new SensorDescription
                    {
                        LocationType = SensorLocationType.NodeWithId,
                        LocationId = msmLink.ControlNodeAID,
                        Quantity = Quantity.Create(PredefinedQuantity.WaterLevel)
                    };
                    _controlData.SensorDescriptions.Add(idControlNodeA, sensorDescription);
                }

                IExpression<double> QSetExpression = null;

                // Type 1 looks up the set discharge from node A's level; type 2 looks it up from
                // the level at A minus the level at B. With A at 3.2 and B at 2.7, the lookup
                // input is 0.5. Any other type leaves QSetExpression null.
                switch (msmLink.RegulationTypeNo)
                {
                    case 1:
                        // The stored table gets a unique ID derived from "a:L1Regulated" for link
                        // L1, and the lookup function receives that ID as a constant.
                        string idTable1 = _controlData.TableInfos.CreateUniqueId(string.Format("a:{0}", idRegulated));
                        _controlData.TableInfos.Add(idTable1, tableInfo);
                        var idC1 = expressionFactory.CreateConstant(idTable1);
                        QSetExpression = (IExpression<double>)expressionFactory.CreateFunction("TableLookup", idC1, topLevelSensor);
                        break;

                    case 2:
                        var idControlNodeB = msmLink.ControlNodeBID + "WaterLevel";
                        var bottomLevelSensor = _controlData.GetOrCreateSensor<double>(idControlNodeB, SensorLocationType.Unknown);
                        if (!_controlData.SensorDescriptions.ContainsKey(idControlNodeB))
                        {
                            var sensorDescription = new SensorDescription
                            {
                                LocationType = SensorLocationType.NodeWithId,
                                LocationId = msmLink.ControlNodeBID,
                                Quantity = Quantity.Create(PredefinedQuantity.WaterLevel)
                            };
                            _controlData.SensorDescriptions.Add(idControlNodeB, sensorDescription);
                        }
                        var diff = Operations.DoubleOp.Sub(topLevelSensor, bottomLevelSensor);

                        string idTable2 = _controlData.TableInfos.CreateUniqueId(string.Format("a:{0}", idRegulated));
                        _controlData.TableInfos.Add(idTable2, tableInfo);
                        var idC2 = expressionFactory.CreateConstant(idTable2);
                        QSetExpression = (IExpression<double>)expressionFactory.CreateFunction("TableLookup", idC2, diff);
                        break;
                }

                ((ActionSet)actionSetQ).ValueExpression.Evaluator = QSetExpression;

                //add state transition table
                var tab = new StateTransitionTable();

                // The condition is measured Q greater than the looked-up set Q; for example, 3.0
                // against 2.0 makes it true.
                var condition = new LogicalCondition();
                var stateRegulated = controlStateMachine.CreateState(actionSetQ);
                var stateUseQPoint = controlStateMachine.CreateState(actionUseQPoint);

                IExpression<bool> logicalExpression = Operations.DoubleOp.Greater(qTableSensor, QSetExpression);
                condition.Add(logicalExpression, expressionFactory);
                // The regulated state gets the conditional row and the UseQPoint state gets a row
                // with no condition.
                tab.Add(condition, stateRegulated);
                tab.Add(null, stateUseQPoint);
                controlStateMachine.SetGlobalStateTransitionTable(tab);
                _controlData.ControlStateMachines.Add(controlStateMachine);

                //remove regulation to make sure it does not do anything
                var locationLocal = new LocationRelative(msmLink.MUID, LocationRelativeType.LinkRelativeLocalCoord);
                // Callers can read these locations through RemovableStructureLocations; each is
                // relative to the link in local coordinates.
                _removableStructureLocations.Add(locationLocal);
            }
        }
        #endregion
    }
}
