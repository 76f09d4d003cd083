/*
 * Builds the advection-dispersion model input, and optionally ECO Lab model input, from the rows
 * of a data source, logging problems to a diagnostics node instead of stopping at the first one.
 * CreateAdvectionDispersionData resets the state and runs one long population pass in a fixed
 * order. Templates are registered first so their indices exist, then AD components are keyed by
 * MUID. ECO Lab components, constants and forcings are then attached to their templates, global
 * dispersion is set, template files are read and sorted, and finally local initial conditions and
 * local dispersion are applied. Results are read back through ADComponentData and EcoLabData.
 */
namespace LANNOLOR.Mike1D.Amelia
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using LANNOLOR.Amelia.DataModule.Services.DataSource;
    using LANNOLOR.Amelia.DataModule.Services.DataSource.DataTypes;
    using LANNOLOR.Generic.MikeZero;
    using LANNOLOR.Mike1D.ADDataAccess;
    using LANNOLOR.Mike1D.AmeliaBridge;
    using LANNOLOR.Mike1D.EcoLabDataAccess;
    using LANNOLOR.Mike1D.Generic;
    using LANNOLOR.PFS;
    using EcoLabForcing = LANNOLOR.Mike1D.EcoLabDataAccess.EcoLabForcing;

    /// <summary>
    /// Data factory for creating data for Advection Dispersion related components of Mike1D
    /// </summary>
    internal class DataFactoryAD : DataFactoryBase
    {
        /// <summary>
        /// Base for turning relative template and forcing file names into full paths. It is handed
        /// to each FilePath when that object is created, so assigning a new base afterwards does
        /// not change paths already built.
        /// </summary>
        private IFilePath _baseFilePath;

        /// <summary>
        /// Replaced by a new, empty instance on every CreateAdvectionDispersionData call, so data
        /// never accumulates across calls.
        /// </summary>
        private ADComponentData _adData;
        /// <summary>
        /// Created only when a call passes useEL as true. Until such a call it stays null, and
        /// every ECO Lab step below is guarded by the same flag.
        /// </summary>
        private EcoLabData _elData;

        /// <summary>
        /// Gets the AD component data
        /// </summary>
        public ADComponentData ADComponentData
        {
            get { return _adData; }
        }

        /// <summary>
        /// Gets the ECO Lab data
        /// </summary>
        public EcoLabData EcoLabData
        {
            // Null unless CreateAdvectionDispersionData has been called with useEL set to true.
            get { return _elData; }
        }

        /// <summary>
        /// Sets the file path for resolving relative paths to absolute full paths
        /// </summary>
        public IFilePath FilePath
        {
            // Write-only. Set it before CreateAdvectionDispersionData, because that is when file
            // paths capture the base.
            set { _baseFilePath = value; }
        }

        /// <summary>
        /// Creates all advection dispersion data from input and check consistency
        /// </summary>
        public void CreateAdvectionDispersionData(Diagnostics parentDiagnostics, BaseDataSource dataSource, bool useEL, int integrationMethod)
        {
            // A fresh diagnostics node per call, attached under the caller's node when one is
            // given. _diagnostics and _dataSource are inherited fields that every later step uses.
            _diagnostics = new Diagnostics("DataFactoryAD", this);
            if (parentDiagnostics != null) parentDiagnostics.AddChild(_diagnostics);
            _dataSource = dataSource;
            _adData = new ADComponentData();
            if (useEL)
            {
                _elData = new EcoLabData();
            }
            // integrationMethod only affects ECO Lab models, so it is ignored when useEL is false.
            PopulateAdvectionDispersionData(useEL, integrationMethod);
        }

        #region AD

        /// <summary>
        /// Steps depend on earlier ones: templates must exist before ECO Lab items look them up, AD
        /// components before initial conditions and ECO Lab components refer to them, and constants
        /// and forcings before template files adjust their spatial flags.
        /// </summary>
        private void PopulateAdvectionDispersionData(bool useEL, int integrationMethod)
        {
            Dictionary<string, KeyValuePair<int, EcoLabModel>> elIdDictionary = null;
            // Keys ignore letter case, so "C1" and "c1" name the same component. A second
            // component row with such a matching MUID makes Dictionary.Add at the end of the
            // component loop throw ArgumentException.
            Dictionary<string, KeyValuePair<int, ADComponent>> adIdDictionary = new Dictionary<string, KeyValuePair<int, ADComponent>>(StringComparer.OrdinalIgnoreCase);

            // Add ECO Lab models (templates)

            if (useEL)
            {
                // Maps template MUID to its index in _elData.Models plus the model, also ignoring
                // case.
                elIdDictionary = new Dictionary<string, KeyValuePair<int, EcoLabModel>>(StringComparer.OrdinalIgnoreCase);

                IEnumerable<msm_ECOLABTemplate> elTemplates = _dataSource.GetAllRows<msm_ECOLABTemplate>();
                foreach (msm_ECOLABTemplate elTemplate in elTemplates)
                {
                    // Rows with ApplyNo 0 are skipped entirely. Their MUID is never registered, so
                    // components, constants or forcings naming that template later report it as
                    // not found.
                    if (elTemplate.ApplyNo == 0) continue;
                    KeyValuePair<int, EcoLabModel> modelPair;
                    EcoLabModel elModel;
                    int index;
                    // Several rows may share one MUID. The first row creates the model and later
                    // rows only add more network connections for it.
                    if (!elIdDictionary.TryGetValue(elTemplate.MUID, out modelPair))
                    {
                        // The index is the model's position in Models and doubles as LocalId. For
                        // example, the third new template gets index 2, and that number is what
                        // the network model stores.
                        index = _elData.Models.Count;
                        elModel = new EcoLabModel
                                      {
                                          Id = elTemplate.MUID,
                                          EcoLabTemplateFilePath = new FilePath(elTemplate.TemplateFilename, _baseFilePath),
                                          LocalId = index
                                      };
                        elIdDictionary.Add(elModel.Id, new KeyValuePair<int, EcoLabModel>(index, elModel));
                        _elData.Models.Add(elModel);

                        // The same integration method is applied to every model. 0, 1 and 2 select
                        // explicit Euler, implicit Euler and Runge-Kutta. Any other value logs an
                        // error and leaves the model's own default in place.
                        switch (integrationMethod)
                        {
                            case 0:
                                elModel.IntegrationMethod = IntegrationMethods.EulerExplicit;
                                break;
                            case 1:
                                elModel.IntegrationMethod = IntegrationMethods.EulerImplicit;
                                break;
                            case 2:
                                elModel.IntegrationMethod = IntegrationMethods.RungeKutta;
                                break;
                            default:
                                _diagnostics.Error("GE_ERR_Generic", new[] { "Integration_Method integer value is invalid"});
                                break;
                        }
                        // Models are set to update on every time step, with frequency 1.
                        elModel.UpdatePerTimeStep = true;
                        elModel.UpdateTimeStepFrequency = 1;
                    }
                    else
                    {
                        elModel = modelPair.Value;
                        index = modelPair.Key;
                    }

                    // A missing file name is reported, but the model is still registered and later
                    // components can still attach to it.
                    if (elTemplate.TemplateFilename == null)
                    {
                        _diagnostics.Error(new DiagnosticItemID("MU_ERR_NoECOLabTemplate", elTemplate.MUID));
                    }

                    // TypeNo 1 applies the template to the whole network, 2 to nodes and 3 to
                    // links. Within 2 and 3, ConnectionTypeNo 2 means one id and 3 means a
                    // selection list. ConnectionTypeNo 1 throws, and that exception is not caught
                    // here, so it leaves CreateAdvectionDispersionData.
                    switch (elTemplate.TypeNo)
                    {
                        case 1: // All
                            // A second 'All' template logs an error, and then the assignment below
                            // still replaces the earlier index with the later one.
                            if (_elData.NetworkModel.HasGlobalValue)
                            {
                                _diagnostics.Error("GE_ERR_Generic", "More than one ECO Lab template is defined as having Connection type 'All'");
                            }
                            _elData.NetworkModel.GlobalValue = index;
                            break;
                        case 2:
                            switch (elTemplate.ConnectionTypeNo)
                            {
                                case 1:
                                    throw new NotImplementedException("ECO Lab template on all nodes is not supported");
                                case 2:
                                    _elData.NetworkModel.AddValue(elTemplate.NodeID, index);
                                    break;
                                case 3:
                                    // ListID names a selection, which is expanded into node ids
                                    // from the node table.
                                    List<string> selectedNodes = AmeliaBridge.GetSelectionForTable(_dataSource, elTemplate.ListID, msm_Node.TableName);
                                    foreach (string nodeId in selectedNodes)
                                    {
                                        _elData.NetworkModel.AddValue(nodeId, index);
                                    }
                                    break;
                            }
                            break;
                        case 3:
                            switch (elTemplate.ConnectionTypeNo)
                            {
                                case 1:
                                    throw new NotImplementedException("ECO Lab template on all link is not supported");
                                case 2:
                                    // Reach values are stored by link id through the same network
                                    // model used for node values.
                                    _elData.NetworkModel.AddGlobalReachValue(elTemplate.LinkID, index);
                                    break;
                                case 3:
                                    List<string> selectedReaches = AmeliaBridge.GetSelectionForTable(_dataSource, elTemplate.ListID, msm_Link.TableName);
                                    foreach (string reachId in selectedReaches)
                                    {
                                        _elData.NetworkModel.AddGlobalReachValue(reachId, index);
                                    }
                                    break;
                            }
                            break;
                    }
                }
            }

            // Add AD components

            IEnumerable<msm_ADComponent> adComponents = _dataSource.GetAllRows<msm_ADComponent>();
            foreach (msm_ADComponent adComponent in adComponents)
            {
                // A null DecayConst becomes a global decay coefficient of 0.
                ADComponent component = new ADComponent
                {
                    Id = adComponent.MUID,
                    DecayCoefficient = { GlobalValue = adComponent.DecayConst ?? 0 }
                };

                // TypeNo decides the unit of the component's values. Types 1, 2, 3 and 6 are
                // concentrations in mg/L. An unknown type logs an error, leaves EumQuantity unset,
                // and the component is still added.
                switch (adComponent.TypeNo)
                {
                    case 1: // Cohesive sediment
                    case 2: // Non-cohesive sediment
                    case 3: // Pollutant
                    case 6: // Oil
                        component.EumQuantity = new eumQuantity(eumItem.eumIConcentration, eumUnit.eumUmgPerL);
                        break;
                    case 4: // Temperature
                        component.EumQuantity = new eumQuantity(eumItem.eumITemperature, eumUnit.eumUdegreeCelsius);
                        break;
                    case 5: // Bacteria
                        component.EumQuantity = new eumQuantity(eumItem.eumIBacteriaConc, eumUnit.eumUper100ml);
                        break;
                    case 7: // Residence time
                        component.EumQuantity = new eumQuantity(eumItem.eumIResidenceTime, eumUnit.eumUsec);
                        break;
                    case 8: // User defined
                        component.EumQuantity = new eumQuantity(eumItem.eumIItemUndefined, eumUnit.eumUUnitUndefined);
                        break;
                    default:
                        _diagnostics.Error("MU_ERR_ComponentTypeNotSupported", adComponent.TypeNo);
                        break;
                }

                _adData.Components.Add(component);
                // The stored index equals the component's position in Components. For example, the
                // first component gets 0, and ECO Lab components later store that number as
                // ADComponentIndex.
                adIdDictionary.Add(component.Id, new KeyValuePair<int, ADComponent>(_adData.Components.Count - 1, component));
            }

            // Add ECO Lab components based on AD components

            if (useEL)
            {
                IEnumerable<msm_ECOLABComponent> elComponents = _dataSource.GetAllRows<msm_ECOLABComponent>();
                foreach (msm_ECOLABComponent elComponent in elComponents)
                {
                    // A component is built for every row, but it is only attached to a model when
                    // both its AD component and its template resolve. Otherwise it is discarded
                    // after the error is logged.
                    EcoLabComponent component = new EcoLabComponent();

                    string adComponentId = elComponent.ADComponentID;
                    if(adComponentId == null)
                    {
                        _diagnostics.Error("GE_ERR_Generic", string.Format("ECO Lab state variable Id '{0}' is not associated with any AD Component", elComponent.MUID));
                    }
                    else
                    {
                        KeyValuePair<int, ADComponent> adComponentPair;
                        if (!adIdDictionary.TryGetValue(adComponentId, out adComponentPair))
                        {
                            _diagnostics.Error("GE_ERR_Generic", string.Format("ECO Lab state variable Id '{0}' is associated with AD component '{1}', which cannot be found",
                                                                               elComponent.MUID, elComponent.ADComponentID));
                        }
                        else
                        {
                            component.ADComponentIndex = adComponentPair.Key;
                            // A null ID becomes 0. ConversionFactor has no such default:
                            // Nullable.Value throws InvalidOperationException when it is null.
                            component.EcoLabId = elComponent.ID ?? 0;
                            component.ConversionFactor = elComponent.ConversionFactor.Value;

                            KeyValuePair<int, EcoLabModel> elModelPair;
                            // The null test comes first because Dictionary.TryGetValue throws
                            // ArgumentNullException for a null key.
                            if (elComponent.ECOLABTemplateID == null || !elIdDictionary.TryGetValue(elComponent.ECOLABTemplateID, out elModelPair))
                            {
                                _diagnostics.Error("GE_ERR_Generic", string.Format("ECO Lab component Id '{0}' as defined template id '{1}', which cannot be found",
                                                                                   elComponent.MUID, elComponent.ECOLABTemplateID));
                            }
                            else
                            {
                                elModelPair.Value.Components.Add(component);
                            }
                        }
                    }
                }

                IEnumerable<msm_ECOLABCoeff> elCoefficients = _dataSource.GetAllRows<msm_ECOLABCoeff>();
                foreach (msm_ECOLABCoeff elCoefficient in elCoefficients)
                {
                    // Constants start global. Reading the template file later may switch IsGlobal
                    // off.
                    EcoLabConstant constant = new EcoLabConstant();

                    constant.EcoLabId = elCoefficient.ID ?? 0;
                    constant.Description = elCoefficient.CoeffID;
                    // As with the component conversion factor, Value requires a non-null
                    // coefficient value.
                    constant.DefaultValue = elCoefficient.Value.Value;
                    constant.IsGlobal = true;

                    // Constants without a template, or with an unknown one, are only reported and
                    // are dropped.
                    if (elCoefficient.ECOLABTemplateID == null)
                    {
                        _diagnostics.Error("GE_ERR_Generic", string.Format("ECO Lab constant '{0}' has no ECO Lab template defined",
                                                                           elCoefficient.MUID));
                    }
                    else
                    {
                        KeyValuePair<int, EcoLabModel> elModelPair;
                        if (!elIdDictionary.TryGetValue(elCoefficient.ECOLABTemplateID, out elModelPair))
                        {
                            _diagnostics.Error("GE_ERR_Generic", string.Format("ECO Lab constant '{0}' refers to an unknown ECO Lab template ID '{1}'",
                                                                               elCoefficient.MUID, elCoefficient.ECOLABTemplateID));
                        }
                        else
                        {
                            elModelPair.Value.Constants.Add(constant);
                        }
                    }
                }

                IEnumerable<msm_ECOLABForcing> elForcings = _dataSource.GetAllRows<msm_ECOLABForcing>();
                foreach (msm_ECOLABForcing elForcing in elForcings)
                {
                    EcoLabForcing forcing = new EcoLabForcing();

                    forcing.EcoLabId = elForcing.ID ?? 0;
                    forcing.ConstantValue = elForcing.Value.Value;
                    forcing.Description = elForcing.ForcingID;
                    // TSTypeNo 1 gives fixed times. Every other value, including null, gives EPS
                    // times.
                    forcing.Timetype = elForcing.TSTypeNo == 1 ? EcoLabForcing.TimeTypes.FixedTimes : EcoLabForcing.TimeTypes.EpsTimes;
                    // Resolved against the base path, as the template files are.
                    forcing.TsFileName = new FilePath(elForcing.TSFileName, _baseFilePath);
                    // A null item number becomes 0.
                    forcing.TsItemNumber = elForcing.TSItemNo ?? 0;
                    // Forcings also start global, until the template file's spatial variation is
                    // read.
                    forcing.IsGlobal = true;

                    if (elForcing.ECOLABTemplateID == null)
                    {
                        _diagnostics.Error("GE_ERR_Generic", string.Format("ECO Lab forcing '{0}' has no ECO Lab template defined",
                                                                           elForcing.MUID));
                    }
                    else
                    {
                        KeyValuePair<int, EcoLabModel> elModelPair;
                        if (!elIdDictionary.TryGetValue(elForcing.ECOLABTemplateID, out elModelPair))
                        {
                            _diagnostics.Error("GE_ERR_Generic", string.Format("ECO Lab forcing '{0}' refers to an unknown ECO Lab template ID '{1}'",
                                                                               elForcing.MUID, elForcing.ECOLABTemplateID));
                        }
                        else
                        {
                            elModelPair.Value.Forcings.Add(forcing);
                        }
                    }
                }
            }


            // Global Dispersion Factor

            
            IEnumerable<msm_ADDispersion> dispersions = _dataSource.GetAllRows<msm_ADDispersion>();
            // Exactly one global dispersion row is expected. With none an error is logged, and
            // with several only the first is used.
            if(!dispersions.Any())
            {
                _diagnostics.Error("MU_ERR_DispersionFactorNotSet");
            }
            else
            {
                msm_ADDispersion dispersion = dispersions.First();
                // All four values must be non-null, because Nullable.Value throws otherwise.
                _adData.DispersionParameters.GlobalValue = new ADDispersionParameters
                                                               {
                                                                   Factor = dispersion.DispFactor.Value,
                                                                   Exponent = dispersion.Exponent.Value,
                                                                   MinimumCoefficient = dispersion.MinDispCoef.Value,
                                                                   MaximumCoefficient = dispersion.MaxDispCoef.Value
                                                               };
            }


            // Template files are read only after constants and forcings are attached. Reading them
            // matches ids against those lists and overwrites IsGlobal.
            if(useEL)
            {
                // Read templates //

                foreach (EcoLabModel elModel in _elData.Models)
                {
                    // The cast holds because every model's path was created as a FilePath when its
                    // template row was first seen.
                    ReadEcoLabTemplateFile(elModel, (FilePath)elModel.EcoLabTemplateFilePath);

                    // Sort components etc

                    elModel.Components.SortStable((c1, c2) => c1.EcoLabId.CompareTo(c2.EcoLabId));
                    elModel.Constants.SortStable((c1, c2) => c1.EcoLabId.CompareTo(c2.EcoLabId));
                    elModel.Forcings.SortStable((c1, c2) => c1.EcoLabId.CompareTo(c2.EcoLabId));
                }
            }

            // Compartment specific AD initial conditions //

            IEnumerable<msm_ADComponentIni> iniConds = _dataSource.GetAllRows<msm_ADComponentIni>();
            // Each row sets initial values of one AD component, either globally, at one node, or
            // at the nodes of a selection.
            foreach (msm_ADComponentIni iniCond in iniConds)
            {
                // Rows without a component, or naming an unknown one, are reported and skipped, so
                // later rows are still processed.
                if (iniCond.ComponentID == null)
                {
                    _diagnostics.Error("GE_ERR_Generic", string.Format("Local initial condition '{0}' has no AD component defined",
                                                                       iniCond.MUID));
                    continue;
                }

                KeyValuePair<int, ADComponent> adComponentPair;
                if (!adIdDictionary.TryGetValue(iniCond.ComponentID, out adComponentPair))
                {
                    _diagnostics.Error("GE_ERR_Generic", string.Format("Local initial condition '{0}' refers to AD component '{1}', which cannot be found",
                                                                       iniCond.MUID, iniCond.ComponentID));
                    continue;
                }

                ADComponent adComponent = adComponentPair.Value;

                // Take unit conversion into account

                double qMultiplier = 1;
                double qLinIncrease = 0;
                // Only concentration components are converted from their own unit to kg/m3.
                // Util.UnitConversionFactors fills in the multiplier and offset used for that
                // conversion.
                if (adComponent.EumQuantity.Item == eumItem.eumIConcentration)
                {
                    Util.UnitConversionFactors(adComponent.EumQuantity.Unit, eumUnit.eumUkgPerM3, out qMultiplier, out qLinIncrease);
                }
                switch (iniCond.ConnectionTypeNo)
                {
                    case 1:
                        // A later global row for the same component silently replaces an earlier
                        // one. Unlike node values, no error is logged.
                        adComponent.InitialValues.GlobalValue = (qMultiplier * iniCond.InitCondLocalValue.Value) + qLinIncrease;
                        break;
                    case 2:
                        // A false result from AddValue is treated as a duplicate node. The value
                        // already held for that node is read back so the error can show both
                        // values.
                        if (!adComponent.InitialValues.AddValue(iniCond.NodeID, (qMultiplier * iniCond.InitCondLocalValue.Value) + qLinIncrease))
                        {
                            double value;
                            adComponent.InitialValues.GetValue(iniCond.NodeID, out value);
                            _diagnostics.Error("MU_ERR_ADComponentDoubleInitValue", adComponent.Id, iniCond.NodeID, iniCond.InitCondLocalValue, value);
                        }
                        break;
                    case 3:
                        // NodeListFile holds the selection name, which is expanded against the
                        // node table.
                        List<string> selectedNodes = AmeliaBridge.GetSelectionForTable(_dataSource, iniCond.NodeListFile, msm_Node.TableName);
                        foreach (string selectedNode in selectedNodes)
                        {
                            if (!adComponent.InitialValues.AddValue(selectedNode, (qMultiplier * iniCond.InitCondLocalValue.Value) + qLinIncrease))
                            {
                                double value;
                                adComponent.InitialValues.GetValue(selectedNode, out value);
                                _diagnostics.Error("MU_ERR_ADComponentDoubleInitValue", adComponent.Id, selectedNode, iniCond.InitCondLocalValue, value);
                            }
                        }
                        break;
                }
            }


            // Compartment specific dispersion factors //

            IEnumerable<msm_ADDispersionLocal> dispersionLocals = _dataSource.GetAllRows<msm_ADDispersionLocal>();
            // ConnectionTypeNo values other than 2 and 3 match no case, so such rows have no
            // effect.
            foreach (msm_ADDispersionLocal dispersionLocal in dispersionLocals)
            {
                // One parameter object is built per row and shared by every reach that row
                // selects. Each of the four values must be non-null.
                ADDispersionParameters reachPars = new ADDispersionParameters
                                                       {
                                                           Factor = dispersionLocal.DispFactor.Value,
                                                           Exponent = dispersionLocal.Exponent.Value,
                                                           MinimumCoefficient = dispersionLocal.MinDispCoef.Value,
                                                           MaximumCoefficient = dispersionLocal.MaxDispCoef.Value
                                                       };

                switch (dispersionLocal.ConnectionTypeNo)
                {
                    // ConnectionTypeNo 2 is a single link and 3 is a link list, as for initial
                    // conditions.
                    case 2:
                        {
                            // A reach that already has local parameters is reported, and then
                            // AddGlobalReachValue is still called with the new parameters.
                            if (_adData.DispersionParameters.GetReachData(dispersionLocal.LinkID) != null)
                            {
                                _diagnostics.Error("MU_ERR_ADDispersionDoubleInitValue", dispersionLocal.LinkID);
                            }
                            _adData.DispersionParameters.AddGlobalReachValue(dispersionLocal.LinkID, reachPars);
                            break;
                        }
                    case 3:
                        {
                            // LinkListFile names a selection, which is expanded against the link
                            // table.
                            List<string> selectedReaches = AmeliaBridge.GetSelectionForTable(_dataSource, dispersionLocal.LinkListFile, msm_Link.TableName);
                            foreach (string selectedReach in selectedReaches)
                            {
                                if (_adData.DispersionParameters.GetReachData(selectedReach) != null)
                                {
                                    _diagnostics.Error("MU_ERR_ADDispersionDoubleInitValue", selectedReach);
                                }
                                _adData.DispersionParameters.AddGlobalReachValue(selectedReach, reachPars);
                            }
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Fills the model's auxiliary, process and derived output lists from the PFS template and
        /// adjusts IsGlobal on matching constants and forcings. A missing file is reported and
        /// returns with nothing read. Any exception while parsing is caught and reported, and items
        /// already added before it stay in the lists.
        /// </summary>
        private void ReadEcoLabTemplateFile(EcoLabModel elModel, FilePath templateFile)
        {
            if (!File.Exists(templateFile.FullFilePath))
            {
                _diagnostics.Error("GE_ERR_Generic", string.Format("ECO Lab template '{0}' file could not be found '{1}'", elModel.Id, templateFile.Path));
                return;
            }

            try
            {
                PFSFile elFile = new PFSFile(templateFile.FullFilePath);
                // PFS sections and keywords are looked up by name plus a 1-based occurrence index.
                // Index 1 selects the first ECO_LAB_SETUP target.
                PFSSection setupSection = elFile.GetTarget("ECO_LAB_SETUP", 1);

                PFSSection auxVarSection = setupSection.GetSection("AUXILIARY_VARIABLES", 1);
                // All subsections are counted, and they are then expected to be named
                // AUXILIARY_VARIABLE_1 through AUXILIARY_VARIABLE_n. For example, a count of 3
                // looks up _1, _2 and _3. A missing name ends in the catch block below.
                int numberOfAuxVariables = auxVarSection.GetSectionsCount();
                for (int i = 1; i <= numberOfAuxVariables; i++)
                {
                    PFSSection auxVariableSection = auxVarSection.GetSection("AUXILIARY_VARIABLE_" + i, 1);
                    int id = auxVariableSection.GetKeyword("ID").GetParameter(1).ToInt();
                    string description = auxVariableSection.GetKeyword("Description").GetParameter(1).ToString();
                    string unit = auxVariableSection.GetKeyword("Unit").GetParameter(1).ToString();
                    // Only the exact string "YES" selects an output. The comparison is ordinal and
                    // case-sensitive.
                    bool select = auxVariableSection.GetKeyword("OUTPUT").GetParameter(1).ToString() == "YES";

                    // The description appends the unit in parentheses. A description D with unit U
                    // becomes "D (U)".
                    EcoLabOutput output = new EcoLabOutput
                                              {
                                                  EcoLabId = id, 
                                                  Description = description + " (" + unit + ")", 
                                                  Select = select
                                              };
                    elModel.OutputAuxiliary.Add(output);
                }

                PFSSection processSection = setupSection.GetSection("PROCESSES", 1);
                // Processes follow the same counting scheme as auxiliary variables, with sections
                // named PROCESS_1 upward.
                int numberOfProcesses = processSection.GetSectionsCount();
                for (int i = 1; i <= numberOfProcesses; i++)
                {
                    PFSSection processVariableSection = processSection.GetSection("PROCESS_" + i, 1);
                    int id = processVariableSection.GetKeyword("ID").GetParameter(1).ToInt();
                    string description = processVariableSection.GetKeyword("Description").GetParameter(1).ToString();
                    string unit = processVariableSection.GetKeyword("Unit").GetParameter(1).ToString();
                    bool select = processVariableSection.GetKeyword("OUTPUT").GetParameter(1).ToString() == "YES";

                    EcoLabOutput output = new EcoLabOutput
                                              {
                                                  EcoLabId = id, 
                                                  Description = description + " (" + unit + ")", 
                                                  Select = select
                                              };
                    elModel.OutputProcesses.Add(output);
                }

                PFSSection derivedSection = setupSection.GetSection("DERIVED_OUTPUTS", 1);
                // Derived outputs use the same scheme with DERIVED_OUTPUT_ names, but have no
                // OUTPUT keyword.
                int numberOfDerivedOutputs = derivedSection.GetSectionsCount();
                for (int i = 1; i <= numberOfDerivedOutputs; i++)
                {
                    PFSSection derivedOutputSection = derivedSection.GetSection("DERIVED_OUTPUT_" + i, 1);
                    int id = derivedOutputSection.GetKeyword("ID").GetParameter(1).ToInt();
                    string description = derivedOutputSection.GetKeyword("Description").GetParameter(1).ToString();
                    string unit = derivedOutputSection.GetKeyword("Unit").GetParameter(1).ToString();
                    // Derived outputs are always selected, whatever the file says.
                    bool select = true;

                    EcoLabOutput output = new EcoLabOutput
                                              {
                                                  EcoLabId = id, 
                                                  Description = description + " (" + unit + ")", 
                                                  Select = select
                                              };
                    elModel.OutputDerived.Add(output);
                }

                // Compare constants and overwrite spatial variability

                IList<EcoLabConstant> constants = elModel.Constants;
                PFSSection constantsSection = setupSection.GetSection("CONSTANTS", 1);
                int constantNr = 1;
                // Unlike the output sections, constants are read until the next numbered name is
                // absent. Numbers 1, 2 and 4 therefore stop after 2, and constant 4 is never read.
                while (constantsSection.GetSectionsCount("CONSTANT_" + constantNr) > 0)
                {
                    PFSSection constantSection = constantsSection.GetSection("CONSTANT_" + constantNr, 1);
                    int id = constantSection.GetKeyword("ID", 1).GetParameter(1).ToInt();
                    EcoLabConstant constant = null;
                    // A linear search by EcoLabId that takes the first match among the constants
                    // attached from the data source.
                    foreach (EcoLabConstant c in constants)
                    {
                        if (c.EcoLabId == id)
                        {
                            constant = c;
                            break;
                        }
                    }
                    // The file constant has no matching setup constant. The SYMBOL keyword is read
                    // only to name it in the error, then the loop moves on to the next number.
                    if (constant == null)
                    {
                        // This is fine if EL is not required for this project
                        string symbol = constantSection.GetKeyword("SYMBOL", 1).GetParameter(1).ToString();
                        _diagnostics.Error("GE_ERR_Generic", string.Format("ECO Lab constant '{1}' ({0}) not found in MIKE URBAN setup", id, symbol));
                        constantNr++;
                        continue;
                    }

                    string spatialVariation = constantSection.GetKeyword("SPATIAL_VARIATION", 1).GetParameter(1).ToString();
                    // Any value other than these three leaves IsGlobal as it was, which is true
                    // from creation. Constants that appear only in the data source stay global.
                    switch (spatialVariation)
                    {
                        case "NONE":
                            constant.IsGlobal = true;
                            break;
                        case "HORISONTAL_AND_VERTICAL":
                        case "HORISONTAL":
                            constant.IsGlobal = false;
                            break;
                    }
                    constantNr++;
                }

                // Compare forcings and overwrite spatial variability

                IList<EcoLabForcing> forcings = elModel.Forcings;
                PFSSection forcingsSection = setupSection.GetSection("FORCINGS", 1);
                int forcingNr = 1;
                // Forcings use the same stop-at-first-gap numbering as constants, with FORCING_
                // names.
                while (forcingsSection.GetSectionsCount("FORCING_" + forcingNr) > 0)
                {
                    PFSSection forcingSection = forcingsSection.GetSection("FORCING_" + forcingNr, 1);
                    int id = forcingSection.GetKeyword("ID", 1).GetParameter(1).ToInt();
                    EcoLabForcing forcing = null;
                    // Matches the first attached forcing with the same EcoLabId.
                    foreach (EcoLabForcing f in forcings)
                    {
                        if (f.EcoLabId == id)
                        {
                            forcing = f;
                            break;
                        }
                    }
                    // As with constants, an unmatched forcing is reported and then skipped.
                    if (forcing == null)
                    {
                        // This is fine if EL is not required for this project
                        string symbol = forcingSection.GetKeyword("SYMBOL", 1).GetParameter(1).ToString();
                        _diagnostics.Error("GE_ERR_Generic", string.Format("ECO Lab Forcing '{1}' ({0}) not found in MIKE URBAN setup", id, symbol));
                        forcingNr++;
                        continue;
                    }

                    string spatialVariation = forcingSection.GetKeyword("SPATIAL_VARIATION", 1).GetParameter(1).ToString();
                    // Unrecognised spatial variation values leave IsGlobal unchanged.
                    switch (spatialVariation)
                    {
                        case "NONE":
                            forcing.IsGlobal = true;
                            break;
                        case "HORISONTAL_AND_VERTICAL":
                        case "HORISONTAL":
                            forcing.IsGlobal = false;
                            break;
                    }
                    forcingNr++;
                }


                // Close is reached only when every read above succeeded.
                elFile.Close();
            }
            catch (Exception ex)
            {
                // Any read failure, such as a missing section or keyword or a non-integer ID, is
                // turned into one error naming the template and its path.
                _diagnostics.Error("GE_ERR_Generic", string.Format("Error reading ECO Lab Template '{0}' file '{1}'. ({2})", elModel.Id, templateFile.Path, ex.Message));
            }
        }

        #endregion AD
    }
}
