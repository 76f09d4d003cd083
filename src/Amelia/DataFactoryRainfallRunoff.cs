/*
 * Reads rainfall-runoff catchments and LID deployments from a model data source and builds the
 * RainfallRunoffData used by the rainfall-runoff module. CreateRainfallRunoffData is the entry
 * point: it sets the per-call state (data source, project, diagnostics, result object), sets up
 * hotstart, and then maps each catchment row by its hydrological model number to one of the
 * Populate methods. Combined models build an RDI part and a runoff part, add both straight to the
 * shared result, and return a CatchmentCombined that the caller adds after them. Each catchment
 * that is kept also gets a CatchmentDischarge in CatchmentDischargeCatchments. LID deployments are
 * attached last, once every catchment is in the result and can be found by ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LANNOLOR.Generic.MikeZero;
using LANNOLOR.Mike1D.AmeliaBridge;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Mike1D.Generic.Spatial.Geometry;
using LANNOLOR.Mike1D.RainfallRunoffModule;
using LANNOLOR.Amelia.DataModule.Services.DataSource;
using MuDMCatchment = LANNOLOR.Amelia.DataModule.Services.DataSource.DataTypes.msm_Catchment;
using MsmRRProject = LANNOLOR.Amelia.DataModule.Services.DataSource.DataTypes.msm_RRProject;
using MsmHParA = LANNOLOR.Amelia.DataModule.Services.DataSource.DataTypes.msm_HParA;
using MsmHParB = LANNOLOR.Amelia.DataModule.Services.DataSource.DataTypes.msm_HParB;
using MsmHParC = LANNOLOR.Amelia.DataModule.Services.DataSource.DataTypes.msm_HParC;
using msm_HParRDII = LANNOLOR.Amelia.DataModule.Services.DataSource.DataTypes.msm_HParRDII;
using MsmLIDcontrol = LANNOLOR.Amelia.DataModule.Services.DataSource.DataTypes.msm_LIDcontrol;
using MsmLIDusage = LANNOLOR.Amelia.DataModule.Services.DataSource.DataTypes.msm_LIDusage;
using ms_TabD = LANNOLOR.Amelia.DataModule.Services.DataSource.DataTypes.ms_TabD;

using LANNOLOR.Amelia.SharedComponents;
using LANNOLOR.Mike1D.RainfallRunoffModule.LID;
using GeoAPI.Geometries;

namespace LANNOLOR.Mike1D.Amelia
{	
	using Math = System.Math;

	/// <summary>
	/// Holds state for one CreateRainfallRunoffData call; the private Populate methods read
	/// _project and _dataSource and append to _rainfallRunoffData, so they only work after that
	/// method has set them.
	/// </summary>
	internal class DataFactoryRainfallRunoff : DataFactoryBase
	{
		/// <summary>
		/// Result under construction; the combined Populate methods add their sub-catchments to it
		/// directly, and PopulateLID looks catchments up in it.
		/// </summary>
		private RainfallRunoffData _rainfallRunoffData;
		/// <summary>
		/// Project row that supplies the per-model time steps and the hotstart settings.
		/// </summary>
		private MsmRRProject _project;
		
		/// <summary>
		/// Rebuilt as a new list on each CreateRainfallRunoffData call, so it only holds the
		/// discharges from the latest call.
		/// </summary>
		private List<ICatchment> _catchmentDischargeCatchments;

		/// <summary>
		/// Base path used to resolve relative file names, such as the hotstart file, into full paths.
		/// </summary>
		private IFilePath _baseFilePath;

		/// <summary>
		/// Sets the file path for resolving relative paths to absolute full paths
		/// </summary>
		public IFilePath FilePath
		{
			// Must be set before CreateRainfallRunoffData, because the connection path is copied
			// from this field when the result is created and the hotstart file is resolved against
			// it.
			set { _baseFilePath = value; }
		}

		/// <summary>
		/// Catchments used to create catchment discharge on network
		/// </summary>
		public List<ICatchment> CatchmentDischargeCatchments
		{
			// Holds one entry per catchment kept in the result; sub-catchments of combined models
			// get no entry of their own.
			get { return _catchmentDischargeCatchments; }
		}

		/// <summary>
		/// Time step in seconds that the combined models impose on their runoff part; a null
		/// project value gives 0.
		/// </summary>
		private double GetRainfallRunoffFastTimeStep()
		{
			// Example: RDIIDtFRCSec = 60 gives 60, and null gives 0.
			return _project.RDIIDtFRCSec ?? 0;
		}

		/// <summary>
		/// Doubles each single quote so the value can sit inside a quoted SQL literal, e.g. a'b
		/// becomes a''b; null is returned as null.
		/// </summary>
		private static string EscapeSqlValue(string value)
		{
			return value == null ? null : value.Replace("'", "''");
		}

		/// <summary>
		/// Creates RainfallRunoffData from the MU data, including catchments
		/// </summary>
		/// <param name="rrProject">RRPRoject to use for creation</param>
		/// <param name="dataSource">MUSQLiteFile to part of</param>
        /// <param name="parentDiagnostics"></param>
		/// <returns>RainfallRunoffData populated with catchments and other data</returns>
		
		public RainfallRunoffData CreateRainfallRunoffData(MsmRRProject rrProject, BaseDataSource dataSource, Diagnostics parentDiagnostics)
		{
			// These fields are overwritten on each call, so every call starts with fresh
			// diagnostics, a fresh result and a fresh discharge list.
			_dataSource = dataSource;
			_project = rrProject;
			_catchmentDischargeCatchments = new List<ICatchment>();
			// Messages from this call go to this node; it is attached under the caller's
			// diagnostics only when one is given.
			_diagnostics = new LANNOLOR.Mike1D.Generic.Diagnostics("muDMStorageRainfall", this);

			if (parentDiagnostics != null)
				parentDiagnostics.AddChild(_diagnostics);
			
			_rainfallRunoffData = new RainfallRunoffData();
			// Relative file names later in this method, such as the hotstart file, are resolved
			// against this path.
			_rainfallRunoffData.Connection.FilePath = _baseFilePath;

			//setup hotstart
			if(rrProject.RDIHotstartNo == 1 && rrProject.RDIHotstartNo.HasValue)
			{
				// Hotstart is switched on only when RDIHotstartNo is exactly 1; a missing file
				// name is then reported as an error and no HotstartInfo is added.
				_rainfallRunoffData.Parameters.UseHotstart = true;
				if(string.IsNullOrEmpty(rrProject.RDIHotstartFileName))
				{
					_diagnostics.Error(new DiagnosticItemID("BR_ERR_RRHotstartFilename"));
				} else
				{
					// The stored name may be relative; it is resolved against the connection's
					// base path set above.
					var hsFile = new FilePath(rrProject.RDIHotstartFileName, _rainfallRunoffData.Connection.FilePath);
					var hsInfo = new HotstartInfo(hsFile);
					// The hotstart state is taken at the computation begin time; a null begin
					// gives the default DateTime.
					hsInfo.Time = rrProject.ComputationBegin.GetValueOrDefault();
					_rainfallRunoffData.Parameters.HotstartInfos.Add(hsInfo);
				}
				
			}

			//start reading catchments
			IEnumerable<MuDMCatchment> catchments = dataSource.GetAllRows<MuDMCatchment>();
			foreach (MuDMCatchment dmCatchment in catchments)
			{
				// Geometry is read per catchment by MUID; unlike the other checks in this loop, a
				// null geometry throws and stops the whole creation.
				dmCatchment.GeometryWKB = _dataSource.GetGeometry("msm_Catchment", dmCatchment.MUID);
				if (dmCatchment.GeometryWKB == null)
					throw new Exception(string.Format("The geometry of catchment {0} is null", dmCatchment.MUID));

				// The polygon supplies the centre point always, and the area only when no stored
				// area is accepted.
				var ipolygon = GeoAPIHelper.GetIPolygonFromWKB(dmCatchment.GeometryWKB, false);

                var centerPointCalculated = ipolygon.Centroid;
			    double calculatedArea = ipolygon.Area;
                double area;
                // A stored area accepted by IsDefined is multiplied by 1e6, e.g. 0.25 gives
                // 250000; otherwise the polygon area in coordinate units is used.
                if (IsDefined(dmCatchment.Area))
                    area = dmCatchment.Area.Value * 1.0e+006;
                else
                    area = calculatedArea;

                // Only the outer shell is copied, with Z set to 0; interior rings are not kept.
                var geom = CoordinateList.Create(CoordinateType.XYZ);
                foreach (var coord in ipolygon.Shell.Coordinates)
                {
                    geom.Add(Coordinate.CreateXYZ(coord.X, coord.Y, 0));
                }

			    // The centroid is used even when the area comes from the stored value rather than
			    // from the polygon.
			    var center = Coordinate.CreateXY(centerPointCalculated.X, centerPointCalculated.Y);

				ICatchmentData c;
				// Maps the model number to a builder; .Value throws InvalidOperationException when
				// the number is null. Numbers 5 and 6 build the runoff-only linear reservoir,
				// while 10 and 11 build the same two variants combined with RDI.
				switch (dmCatchment.HydrologicalModelNo.Value)
				{
					case 0:		// Foul
						// A null result is reported below as an inactive catchment and gets no
						// discharge.
						c = null;
						break;
					
					case 9:		// Atmospheric precipitation
						// PopulateRDI returns null when RDI is switched off for the catchment,
						// which also ends in the inactive warning.
						c = PopulateRDI(dmCatchment, area);
						break;

					case 1:		// RDIIA
						c = PopulateRunoffA(dmCatchment, area);
						break;

					case 3:		// RDIIB
						c = PopulateRunoffB(dmCatchment, area);
						break;

					case 5:		// RDIIC
					case 6:
						// The model number is passed on so PopulateRunoffC picks the matching
						// variant.
						c = PopulateRunoffC(dmCatchment, area, dmCatchment.HydrologicalModelNo.Value);
						break;

					case 7:		// RDIIUHM
						c = PopulateRunoffUHM(dmCatchment, area);
						break;

					case 2:		// RDII hydrological model A (SCS TC-20/Haestad)
						// The combined builders return either the runoff catchment alone, when RDI
						// is off, or a CatchmentCombined whose parts are already in the result.
						c = PopulateRDIA(dmCatchment, area, center, geom);
						break;
					case 4:		// Rainfall dependent I&I B (Kinematic Wave)
						c = PopulateRDIB(dmCatchment, area, center, geom);
						break;
					case 8:		// Rainfall dependent I&I (UHM)
						c = PopulateRDIUHM(dmCatchment, area, center, geom);
						break;
					case 10:    // Rainfall dependent I&I (NAAMimic)
						// Models 10 and 11 reuse the linear reservoir variants 5 and 6 for the
						// runoff part.
						c = PopulateRDIC(dmCatchment, area, 5, center, geom);
						break;
					case 11:	// Rainfall dependent I&I (NLConcept)
						c = PopulateRDIC(dmCatchment, area, 6, center, geom);
						break;

					default:
						// An unknown model number is reported and the catchment is skipped
						// entirely: it is not added and gets no discharge.
						_diagnostics.Error(new DiagnosticItemID("MU_ERR_UnknownRRModelType", dmCatchment.HydrologicalModelNo));
						continue;
				}
                if (c == null)
                {
                    _diagnostics.Warning("MU_WAR_CatchmentNotActive", dmCatchment.MUID, dmCatchment.HydrologicalModelNo);
                }
                else
                {
                    // Set on every catchment added here, including CatchmentCombined, which the
                    // combined builders do not set themselves.
                    c.CatchmentGeometry = geom;

                    c.CenterPoint = center;
                    if (IsDefined(dmCatchment.Persons))
                        c.Persons = dmCatchment.Persons.GetValueOrDefault();

                    // A null AddFlowNo counts as on; only an explicit 0 leaves AdditionalFlow
                    // unset. When on, a null AddFlow gives 0.
                    if (dmCatchment.AddFlowNo != 0 || !dmCatchment.AddFlowNo.HasValue)
                    {
                        c.AdditionalFlow = dmCatchment.AddFlow ?? 0;
                    }

                    // For combined models this comes after the two sub-catchments that the builder
                    // has already added.
                    _rainfallRunoffData.Catchments.Add(c);

                    // The discharge takes its area, persons, time step and centre point from the
                    // catchment just added; for combined models that is the CatchmentCombined,
                    // whose time step is the smaller of its parts.
                    var catchmentDischarge = new LANNOLOR.Mike1D.RainfallRunoffModule.CatchmentDischarge(dmCatchment.MUID + "CatchmentDischarge");
                    catchmentDischarge.Area = c.Area;
                    catchmentDischarge.Persons = c.Persons;
                    catchmentDischarge.TimeStep = c.TimeStep;
                    catchmentDischarge.CenterPoint = c.CenterPoint;
                    _catchmentDischargeCatchments.Add(catchmentDischarge);
                }
				


			}
			// Runs after the loop so that every catchment, including sub-catchments, can be found
			// by ID.
			PopulateLID(dataSource);

			return _rainfallRunoffData;
		}

		/// <summary>
		/// Attaches LID units to catchments already in the result. Each included usage row is
		/// checked in turn; a missing catchment, an unsupported catchment type, a missing control
		/// or a collecting area smaller than the LID area is reported and only that row is skipped.
		/// </summary>
		private void PopulateLID(BaseDataSource dataSource)
		{
			IEnumerable<MsmLIDusage> lidUsages = dataSource.GetAllRows<MsmLIDusage>();
			IEnumerable<MsmLIDcontrol> lidControls = dataSource.GetAllRows<MsmLIDcontrol>();
			// Controls are indexed by MUID; Dictionary.Add throws ArgumentException if two
			// controls share an MUID.
			Dictionary<string, MsmLIDcontrol> lidControlDictionary = new Dictionary<string, MsmLIDcontrol>();
			foreach (MsmLIDcontrol control in lidControls)
			{
				lidControlDictionary.Add(control.MUID, control);
			}


			foreach (MsmLIDusage lidUsage in lidUsages)
			{
				// A null IncludeNo counts as included; only an explicit 0 skips the row.
				if (lidUsage.IncludeNo != 0 || !lidUsage.IncludeNo.HasValue)
				{
					var catchment = _rainfallRunoffData.Catchments.Find(lidUsage.CatchmentID);
					if (catchment == null)
					{
						_diagnostics.Error("GE_ERR_Generic",
							string.Format("LID deployment '{0}' on catchment '{1}', could not find catchment",
								lidUsage.MUID, lidUsage.CatchmentID));
						continue;
					}
					// Only CatchmentKinematicWave is accepted, because the swale below takes its
					// depression storage from the catchment's flat impervious surface.
					var kcatchment = catchment as CatchmentKinematicWave;

					if (kcatchment == null)
					{
						_diagnostics.Error("GE_ERR_Generic",
							string.Format(
								"LID deployment '{0}' on catchment '{1}' of type '{2}' is not supported. Only KinematicWave (model B) catchment supports LID currently",
								lidUsage.MUID, lidUsage.CatchmentID, catchment.Type()));
						continue;
					}

					var surface = kcatchment[CatchmentKinematicWave.SurfaceType.ImperviousFlat];
					// Storage plus wetting capacity of the flat impervious surface; it is used
					// only as the vegetative swale's depression storage height.
					var surfaceCapacity = surface.StorageCapacity + surface.WettingCapacity;

					// Area and the LID list are read through ICatchmentData.
					var ucatchment = catchment as ICatchmentData;
					if (ucatchment == null)
					{
						_diagnostics.Error("GE_ERR_Generic",
							string.Format(
								"LID deployment '{0}' on catchment '{1}' of type '{2}' is not supported.",
								lidUsage.MUID, lidUsage.CatchmentID, catchment.Type()));
						continue;
					}

                    MsmLIDcontrol lidControl;
			        if (!lidControlDictionary.TryGetValue(lidUsage.LidID, out lidControl))
			        {
			            _diagnostics.Error("GE_ERR_Generic",
			                   string.Format("LID Control '{0}' for LID Deployment '{1}'.",
			                       lidUsage.LidID, lidUsage.MUID));
                        continue;
			        }

			        // The stored type number is cast directly to LidTypes; .Value throws if it is
			        // null.
			        var lidType = (LANNOLOR.Mike1D.RainfallRunoffModule.LID.LidTypes)lidControl.LIDTypeNo.Value;
					double lidArea;
					// CollectingNo 0 means absolute unit areas; null or any other value means
					// percentages of the catchment area. Example: UnitAreaPercent 2, 3 replicates
					// and a catchment area of 10000 give 2 * 3 * 10000 / 100 = 600. A null operand
					// makes the nullable product null, and .Value then throws.
					if (lidUsage.CollectingNo == 0 && lidUsage.CollectingNo.HasValue)
						lidArea = (lidUsage.UnitArea * lidUsage.ReplicateNumber).Value;
					else
						lidArea = (lidUsage.UnitAreaPercent * lidUsage.ReplicateNumber * ucatchment.Area).Value / 100;

					double collectingArea;
					// The same rule as for lidArea, applied to the collecting area columns.
					if (lidUsage.CollectingNo == 0 && lidUsage.CollectingNo.HasValue)
						collectingArea = (lidUsage.CollectingArea * lidUsage.ReplicateNumber).Value;
					else
						collectingArea = (lidUsage.CollectingAreaPercent * lidUsage.ReplicateNumber * ucatchment.Area).Value / 100;

					// A LID cannot be larger than the area that drains to it, so such a row is
					// rejected.
					if (collectingArea < lidArea)
					{
						_diagnostics.Error("GE_ERR_Generic",
								   string.Format("Total Collecting area is less than the lid unit area for the lid '{0}'",
										lidUsage.MUID));
						continue;
					}
					IStormwaterLID lidObject;
					// Builds the object for the type; RainGarden is built as a BioRetentionCell
					// and differs only by the zero storage height set further down.
					switch (lidType)
					{
						case LidTypes.BioRetentionCell:
							lidObject = new BioRetentionCell();
							break;

						case LidTypes.PorousPavement:
							lidObject = new PorousPavement();
							break;

						case LidTypes.InfiltrationTrench:
							lidObject = new InfiltrationTrench();
							break;

						case LidTypes.RainBarrel:
							lidObject = new RainBarrel();
							break;

						case LidTypes.VegetativeSwale:
							// The swale is the only type that takes values from the control here
							// and the surface capacity from the catchment; .Value throws if slope
							// or infiltration capacity is null.
							lidObject = new VegetativeSwale()
							{
								SurfaceSideSlope = lidControl.Xslope.Value,
								SoilInfiltrationCapacity = lidControl.InfiltrationCapacity.Value,
								SurfaceDepressionStorageHeight = surfaceCapacity
							};
							break;
						case LidTypes.RainGarden:
							lidObject = new BioRetentionCell();
							break;
						case LidTypes.GreenRoof:
							lidObject = new GreenRoof();
							break;
						default:
							throw new ArgumentOutOfRangeException();
					}
					// Only one of these casts is used, depending on the type branch below.
					var lidObjectBase = lidObject as LIDBase;
					var barrel = lidObject as RainBarrel;
					// Every type except RainBarrel takes the LIDBase properties; the barrel has
					// its own area and storage fields.
					switch (lidType)
					{
						case LidTypes.BioRetentionCell:
						case LidTypes.PorousPavement:
						case LidTypes.InfiltrationTrench:
						case LidTypes.VegetativeSwale:
						case LidTypes.RainGarden:
						case LidTypes.GreenRoof:
							lidObjectBase.Name = lidUsage.MUID;
							lidObjectBase.Area = lidArea;
							lidObjectBase.TotalCollectingArea = collectingArea;
							lidObjectBase.Width = lidUsage.Width ?? 0;
							// Unlike Width, ReplicateNumber has no default and .Value throws when
							// it is null.
							lidObjectBase.NumberOfUnits = lidUsage.ReplicateNumber.Value;
							break;

						case LidTypes.RainBarrel:
							barrel.Name = lidUsage.MUID;
							barrel.BarrelArea = lidArea;
							barrel.TotalCollectingArea = collectingArea;
							barrel.Storage.Height = lidControl.Height.Value;
							// Drain capacity type 0 takes the flow value as is; any other value,
							// or null, divides the area-based value by the collecting area, e.g.
							// 0.5 / 100 = 0.005.
							if (lidControl.DrainCapacityTypeNo == 0 && lidControl.DrainCapacityTypeNo.HasValue)
							{
								//flow capacity
								barrel.Storage.DrainageCapacity = lidControl.DrainCapacityFlow.Value;
							}
							else
							{
								barrel.Storage.DrainageCapacity = (lidControl.DrainCapacityArea.Value/collectingArea);
							}
							barrel.Storage.DrainageExponent = lidControl.Expon ?? 0;
							barrel.Storage.DrainageOffset = lidControl.HOffset.Value;
							barrel.Storage.DrainageDelay = lidControl.Delay.Value;

							// The barrel does not pass drained water on as infiltration.
							barrel.Storage.DrainageInfiltrationFactor = 0;
							break;
						default:
							throw new ArgumentOutOfRangeException();
					}

					// Each layer interface that the LID object implements is filled from the
					// control row; a null column gives 0 through GetValueOrDefault.
					var surfaceLayer = lidObject as IStormwaterLIDSurface;
					if (surfaceLayer != null)
					{
						surfaceLayer.Surface.StorageHeight = lidControl.StorHt.GetValueOrDefault();
						surfaceLayer.Surface.VegetationFraction = lidControl.VegFrac.GetValueOrDefault();
						surfaceLayer.Surface.ManningM = lidControl.Rough.GetValueOrDefault();
						surfaceLayer.Surface.Slope = lidControl.Slope.GetValueOrDefault();
						// A positive slope below 0.001 is raised to 0.001 with a warning, e.g.
						// 0.0005 becomes 0.001; a slope of exactly 0 is left as it is.
						if (surfaceLayer.Surface.Slope > 0 && surfaceLayer.Surface.Slope < 0.001)
						{
							surfaceLayer.Surface.Slope = 0.001;
							_diagnostics.Warning("GE_ERR_Generic",
								string.Format(
									"Slope of LID is less than 0.001 (1 permille). Setting value to 0.001. LID control ID {0}, used on catchment {1}",
									lidControl.MUID, lidUsage.CatchmentID));
						}
                        
					}
					var pavementLayer = lidObject as IStormwaterLIDPavement;
					if (pavementLayer != null)
					{
						pavementLayer.Pavement.Thickness = lidControl.PThick.GetValueOrDefault();
						// The stored value p is mapped to p / (1 + p), e.g. 0.25 gives 0.2, so a
						// non-negative input always gives a result below 1.
						pavementLayer.Pavement.Porosity = lidControl.PVPorosity.GetValueOrDefault() / (1 + lidControl.PVPorosity.GetValueOrDefault());
						pavementLayer.Pavement.ImperviousFraction = lidControl.FracImp.GetValueOrDefault();
						pavementLayer.Pavement.Permeability = lidControl.Perm.GetValueOrDefault();
						pavementLayer.Pavement.CloggingFactor = lidControl.PVclog.GetValueOrDefault();
					}
					var soilLayer = lidObject as IStormwaterLIDSoil;
					if (soilLayer != null)
					{
						soilLayer.Soil.Thickness = lidControl.SThick.GetValueOrDefault();
						soilLayer.Soil.Porosity = lidControl.Por.GetValueOrDefault();
						soilLayer.Soil.FieldCapacity = lidControl.FC.GetValueOrDefault();
						soilLayer.Soil.WiltingPoint = lidControl.WP.GetValueOrDefault();
						// The stored method number starts at 1 and the enum at 0, so 1 maps to the
						// first FlowType; .Value throws when it is null.
						soilLayer.Soil.FlowMethod = (LIDLayerSoil.FlowType)(lidControl.SFlowCalculationNo.Value - 1);
						soilLayer.Soil.InfiltrationCapacity = lidControl.InfiltrationCapacity.GetValueOrDefault();
						soilLayer.Soil.LeakageCapacity = lidControl.LeakageCapacity.GetValueOrDefault();

						// Conductivity, its coefficient and suction head are always copied,
						// whatever flow method is chosen above.
						soilLayer.Soil.GaConductivity = lidControl.Ksat.GetValueOrDefault();
						soilLayer.Soil.GaConductivityCoefficient = lidControl.Kcoeff.GetValueOrDefault();
						soilLayer.Soil.GaSuctionHead = lidControl.Suct.GetValueOrDefault();
					}
					var storageLayer = lidObject as IStormwaterLIDStorage;
					if (storageLayer != null)
					{
						storageLayer.Storage.Height = lidControl.Height.GetValueOrDefault();
						storageLayer.Storage.Porosity = lidControl.SVPorosity.GetValueOrDefault();
						storageLayer.Storage.Conductivity = lidControl.Filt.GetValueOrDefault();
						storageLayer.Storage.CloggingFactor = lidControl.SVclog.GetValueOrDefault();
						// Here drain capacity type 2 selects the flow value; any other value
						// divides the area-based value by the collecting area, and a null area
						// value gives 0.
						if (lidControl.DrainCapacityTypeNo == 2 && lidControl.DrainCapacityTypeNo.HasValue)
						{
							//flow capacity
							storageLayer.Storage.DrainageCapacity = lidControl.DrainCapacityFlow.GetValueOrDefault();
						}
						else
						{
							storageLayer.Storage.DrainageCapacity = (lidControl.DrainCapacityArea / collectingArea).GetValueOrDefault();
						}
						storageLayer.Storage.DrainageExponent = lidControl.Expon.GetValueOrDefault();
						storageLayer.Storage.DrainageOffset = lidControl.HOffset.GetValueOrDefault();
						// A rain garden is a bio-retention cell with no storage layer depth, so
						// the height read above is overwritten with 0.
						if (lidType == LidTypes.RainGarden)
						{
							storageLayer.Storage.Height = 0;
						}
					}

					var drainMatLayer = lidObject as IStormwaterLIDDrainMat;
					if (drainMatLayer != null)
					{
						drainMatLayer.DrainMat.Thickness = lidControl.DMThick.GetValueOrDefault();
						drainMatLayer.DrainMat.Porosity = lidControl.DMVPorosity.GetValueOrDefault();
						drainMatLayer.DrainMat.ManningM = lidControl.DMRough.GetValueOrDefault();
					}

					// The list is created on first use, so a catchment can collect LIDs from
					// several usage rows.
					if (ucatchment.StormWaterLIDs == null)
					{
						ucatchment.StormWaterLIDs = new List<IStormwaterLID>();
					}
					ucatchment.StormWaterLIDs.Add(lidObject);
				}
			}
		}

        /// <summary>
        /// Builds the RDI part and the time-area runoff part for one catchment. With RDI off, only
        /// the runoff catchment is returned; otherwise both parts get name suffixes so they do not
        /// clash with the combined catchment, which keeps the plain MUID.
        /// </summary>
        private ICatchmentData PopulateRDIA(MuDMCatchment muDMCatchment, double area, Coordinate centerPoint, CoordinateList geometry)
        {
            ICatchmentNamData rdi = PopulateRDI(muDMCatchment, area);
            ICatchmentTimeAreaData runoffA = PopulateRunoffA(muDMCatchment, area);
            if (rdi != null)
            {
                rdi.Name = (rdi.Name + " - RDI");
                rdi.CenterPoint = centerPoint;
                rdi.CatchmentGeometry = geometry;
                runoffA.Name = (runoffA.Name + " - Time-Area (A)");
            }

            runoffA.CenterPoint = centerPoint;
            runoffA.CatchmentGeometry = geometry;
            // The runoff part uses the fast time step instead of the TADt step set in
            // PopulateRunoffA.
            runoffA.TimeStep = TimeSpan.FromSeconds(GetRainfallRunoffFastTimeStep());
            if (rdi == null)
                return runoffA;

            // Both parts are weighted 1.0 with ScaleByArea off, so their flows are summed as they
            // are; each part has its own area.
            var catchmentCombined = new CatchmentCombined(muDMCatchment.MUID) {ScaleByArea = false, Area = area};
            // The combined step is the smaller of the two, e.g. 60 s runoff and 1 h RDI give 60 s.
            catchmentCombined.TimeStep = new TimeSpan(Math.Min(runoffA.TimeStep.Ticks,
                                                               rdi.TimeStep.Ticks));

            catchmentCombined.AddNewCatchment(rdi.Name, 1.0);
            catchmentCombined.AddNewCatchment(runoffA.Name, 1.0);

            // The parts go into the result here, and the caller adds the returned combined
            // catchment after them.
            _rainfallRunoffData.Catchments.Add(rdi);
            _rainfallRunoffData.Catchments.Add(runoffA);
            return catchmentCombined;
        }

        /// <summary>
        /// Same pattern as PopulateRDIA, with the kinematic wave runoff as the second part.
        /// </summary>
        private ICatchmentData PopulateRDIB(MuDMCatchment muDMCatchment, double area, Coordinate centerPoint, CoordinateList geometry)
        {
            ICatchmentNamData rdi = PopulateRDI(muDMCatchment, area);
            ICatchmentKinematicWaveData runoffB = PopulateRunoffB(muDMCatchment, area);
            if (rdi != null)
            {
                rdi.Name = (rdi.Name + " - RDI");
                rdi.CenterPoint = centerPoint;
                rdi.CatchmentGeometry = geometry;
                runoffB.Name = (runoffB.Name + " - Kinematic wave (B)");
            }

            runoffB.CenterPoint = centerPoint;
            runoffB.CatchmentGeometry = geometry;
            // Replaces the KWDt step set in PopulateRunoffB with the fast time step.
            runoffB.TimeStep = TimeSpan.FromSeconds(GetRainfallRunoffFastTimeStep());
            if (rdi == null)
                return runoffB;

            var catchmentCombined = new CatchmentCombined(muDMCatchment.MUID) { ScaleByArea = false, Area = area };
            catchmentCombined.TimeStep = new TimeSpan(Math.Min(runoffB.TimeStep.Ticks,
                                                               rdi.TimeStep.Ticks));

            catchmentCombined.AddNewCatchment(rdi.Name, 1.0);
            catchmentCombined.AddNewCatchment(runoffB.Name, 1.0);

            _rainfallRunoffData.Catchments.Add(rdi);
            _rainfallRunoffData.Catchments.Add(runoffB);
            return catchmentCombined;
        }

        /// <summary>
        /// Same pattern as PopulateRDIA, with the linear reservoir runoff as the second part;
        /// modelType selects variant 5 or 6.
        /// </summary>
        private ICatchmentData PopulateRDIC(MuDMCatchment muDMCatchment, double area, int modelType, Coordinate centerPoint, CoordinateList geometry)
        {
            ICatchmentNamData rdi = PopulateRDI(muDMCatchment, area);
            ICatchmentLinearReservoirData runoffC = PopulateRunoffC(muDMCatchment, area,modelType);
            if (rdi != null)
            {
                rdi.Name = (rdi.Name + " - RDI");
                rdi.CenterPoint = centerPoint;
                rdi.CatchmentGeometry = geometry;
                runoffC.Name = (runoffC.Name + " - Linear reservoir (C)");
            }

            runoffC.CenterPoint = centerPoint;
            runoffC.CatchmentGeometry = geometry;
            // Replaces the DtWetPeriodSec step set in PopulateRunoffC with the fast time step.
            runoffC.TimeStep = TimeSpan.FromSeconds(GetRainfallRunoffFastTimeStep());


            if (rdi == null)
                return runoffC;

            var catchmentCombined = new CatchmentCombined(muDMCatchment.MUID) { ScaleByArea = false, Area = area };
            catchmentCombined.TimeStep = new TimeSpan(Math.Min(runoffC.TimeStep.Ticks,
                                                               rdi.TimeStep.Ticks));

            catchmentCombined.AddNewCatchment(rdi.Name, 1.0);
            catchmentCombined.AddNewCatchment(runoffC.Name, 1.0);

            _rainfallRunoffData.Catchments.Add(rdi);
            _rainfallRunoffData.Catchments.Add(runoffC);
            return catchmentCombined;
        }

        /// <summary>
        /// Same pattern as PopulateRDIA, with the unit hydrograph runoff as the second part.
        /// </summary>
        private ICatchmentData PopulateRDIUHM(MuDMCatchment muDMCatchment, double area, Coordinate centerPoint, CoordinateList geometry)
        {
            ICatchmentNamData rdi = PopulateRDI(muDMCatchment, area);
            ICatchmentUHMData runoffUHM = PopulateRunoffUHM(muDMCatchment, area);
            if (rdi != null)
            {
                rdi.Name = (rdi.Name + " - RDI");
                rdi.CenterPoint = centerPoint;
                rdi.CatchmentGeometry = geometry;
                runoffUHM.Name = (runoffUHM.Name + " - UHM");
            }
            runoffUHM.CenterPoint = centerPoint;
            runoffUHM.CatchmentGeometry = geometry;
            // Replaces the UHMDt step set in PopulateRunoffUHM with the fast time step.
            runoffUHM.TimeStep = TimeSpan.FromSeconds(GetRainfallRunoffFastTimeStep());
            if (rdi == null)
                return runoffUHM;

            // Flows are summed unscaled, as in the other combined builders.
            var catchmentCombined = new CatchmentCombined(muDMCatchment.MUID) { ScaleByArea = false, Area = area };

            catchmentCombined.TimeStep = new TimeSpan(Math.Min(runoffUHM.TimeStep.Ticks,
                                                               rdi.TimeStep.Ticks));

            catchmentCombined.AddNewCatchment(rdi.Name, 1.0);
            catchmentCombined.AddNewCatchment(runoffUHM.Name, 1.0);

            _rainfallRunoffData.Catchments.Add(rdi);
            _rainfallRunoffData.Catchments.Add(runoffUHM);
            return catchmentCombined;
        }

        /// <summary>
        /// Builds a time-area catchment. Parameters come either from a shared msm_HParA set (local
        /// number 1) or from the catchment's own columns (local number 2); the curve table is read
        /// only for the inflection-lag method.
        /// </summary>
        private ICatchmentTimeAreaData PopulateRunoffA(MuDMCatchment msmCatchment, double area)
        {
            String tabId = null;
            ICatchmentTimeAreaData catchment = new CatchmentTimeArea(msmCatchment.MUID) { Area = area, 
                                                                  TimeStep = TimeSpan.FromSeconds(_project.TADt ?? 0)};
            // The stored percentage is turned into a fraction, e.g. 40 gives 0.4.
            catchment.ImperviousArea = (msmCatchment.ModelAImpArea ?? 0) / 100;

	        var modelALocalNo = msmCatchment.ModelALocalNo;
	        if (modelALocalNo == 1 && modelALocalNo != null)
	        {
                // A missing parameter set is reported, and the catchment keeps its default method
                // and parameters.
                MsmHParA hParA = _dataSource.Get<MsmHParA>(msmCatchment.ModelAParAID);
	            if (hParA == null)
	            {
	                _diagnostics.Error("AM_ERR_ModelAParSetNotFound", msmCatchment.ModelAParAID, msmCatchment.MUID);
	            }
	            else
	            {
	                catchment.ConcentrationTime = hParA.ConcTime ?? 0;
	                // In the parameter set, method numbers 1 and 2 are used; an unknown number
	                // only gives a warning.
	                switch (hParA.TAMethodNo)
	                {
	                    case 1:
	                        catchment.Method = CatchmentTimeArea.MethodType.InflectionLag;
	                        break;
	                    case 2:
	                        catchment.Method = CatchmentTimeArea.MethodType.LagRouting;
	                        break;
	                    default:
	                        _diagnostics.Warning("MU_ERR_InvalidTAMethodNumber", catchment.Name,
	                                             hParA.TAMethodNo);
	                        break;
	                }
	                tabId = hParA.TACurveID;
	                catchment.InitialLossMax = hParA.InitLoss ?? 0;
	                catchment.ReductionFactor = hParA.RedFactor ?? 0;
	                catchment.TimeAreaCoefficient = hParA.TACoeff ?? 0;
	            }
	        }
	        else if (msmCatchment.ModelALocalNo == 2 && msmCatchment.ModelALocalNo != null)
                    {
                        catchment.ConcentrationTime = msmCatchment.ModelAConcTime ?? 0;
                        // The catchment's own columns number the methods 0 and 1, unlike the
                        // parameter set; an unknown number here is reported as an error.
                        switch (msmCatchment.ModelACoeffNo)
                        {
                            case 0:
                                catchment.Method = CatchmentTimeArea.MethodType.InflectionLag;
                                break;
                            case 1:
                                catchment.Method = CatchmentTimeArea.MethodType.LagRouting;
                                break;
                            default:
                        _diagnostics.Error("MU_ERR_InvalidTAMethodNumber", catchment.Name, msmCatchment.ModelACoeffNo);
                                break;
                        }
                        tabId = msmCatchment.ModelATACurveID;
                        catchment.InitialLossMax = msmCatchment.ModelAILoss ?? 0;
                        catchment.ReductionFactor = msmCatchment.ModelARFactor ?? 0;
                        catchment.TimeAreaCoefficient = msmCatchment.ModelATACoeff ?? 0;
                    }

            catchment.TimeAreaCurveType = CatchmentTimeArea.TimeAreaCurveTypes.Time;
            catchment.TimeAreaCurve = new XYTable();

            // Only inflection lag needs the time-area curve; for other methods the curve stays
            // empty.
            if (catchment.Method == CatchmentTimeArea.MethodType.InflectionLag)
            {
                double lastTime = double.MinValue;

                // Curve rows are selected by table ID, with the ID escaped for the SQL literal.
                var tabRows = _dataSource.GetRowsWhere<ms_TabD>("tabid = '" + EscapeSqlValue(tabId) + "'");
                catchment.TimeAreaCurve.Resize(tabRows.Count());
                int count = 0;
                foreach (ms_TabD row in tabRows)
                {
                    double time = row.Value1 ?? 0;
                    double value = row.Value2 ?? 0;
                    // lastTime starts at double.MinValue, so the first row never warns; times 0,
                    // 5, 5 warn at the third row, which is still stored.
                    if (time <= lastTime)
                    {
                        _diagnostics.Warning("MU_WAR_TimesNotIncreasingInTACurve", tabId);
                    }
                    catchment.TimeAreaCurve.Set(count++, time, value);
                    lastTime = time;
                }
            }

            // Needs at least one configuration row; the value is divided by 3600, e.g. 0.36 gives
            // 0.0001, and .Value throws if it is null.
            catchment.InitialLossRecoveryRate = _dataSource.GetDoublesWhereAndOrdered("m_Configuration", "ValueDouble",
                "MUID = 'RUNOFF_A_INITLOSS_RECOVER'")[0].Value / 3600.0;
            return catchment;
        }

        /// <summary>
        /// Builds the RDI catchment, or returns null when RdiiNo is explicitly 0; a null RdiiNo
        /// counts as on.
        /// </summary>
        private ICatchmentNamData PopulateRDI(MuDMCatchment muDMCatchment, double area)
        {
            ICatchmentNamData rdi = new CatchmentNam(muDMCatchment.MUID) { Area = area };

            if (muDMCatchment.RdiiNo == 0 && muDMCatchment.RdiiNo != null)
                return null;
	        // The area is reduced to the RDI percentage, e.g. 200000 at 25 gives 50000; a null
	        // percentage gives an area of 0.
	        rdi.Area *= (muDMCatchment.RdiiArea ?? 0)/100.0;
            // The RDI step is given in hours, unlike the runoff models' steps in seconds.
            rdi.TimeStep = TimeSpan.FromHours(_project.RDIIDtSRCHour.GetValueOrDefault());
            string filter = string.Format("MUID = '{0}'", EscapeSqlValue(muDMCatchment.ParRdiiID));
            IEnumerable<msm_HParRDII> parameterRows = _dataSource.GetRowsWhere<msm_HParRDII>(filter);
            // Only the first matching parameter row is used; with none, the catchment keeps only
            // its area and time step.
            if (parameterRows.Any())
            {
                msm_HParRDII rdiiPar = parameterRows.First();
                rdi.SurfaceStorageMax = rdiiPar.Umax ?? 0;
                rdi.RootZoneStorageMax = rdiiPar.Lmax ?? 0;
                rdi.OverLandflowRunoffCoeff = rdiiPar.Cqof ?? 0;
                rdi.GwCAreaRatio = rdiiPar.GwCarea ?? 0;
                rdi.TimeConstantFirstReservoir = rdiiPar.Ck ?? 0;
                rdi.TimeConstantSecondReservoir = rdiiPar.Ck ?? 0;
                rdi.TimeConstantInterFlow = rdiiPar.Ckif ?? 0;
                rdi.TimeConstantBaseFlow = rdiiPar.Ckbf ?? 0;
                rdi.ThresholdOverlandFlow = rdiiPar.Tof ?? 0;
                rdi.ThresholdInterFlow = rdiiPar.Tif ?? 0;
                rdi.ThresholdGroundWaterRecharge = rdiiPar.Tg ?? 0;
                rdi.SpecificYield = rdiiPar.GwSy ?? 0;
                rdi.MinGwDepthForTranferToUpperStorage = rdiiPar.GwLmin ?? 0;
                rdi.ConstGwDepthForZeroBaseFlow = rdiiPar.GWLbf0 ?? 0;
                rdi.CapilarFluxParameter = rdiiPar.GWLfl1 ?? 0;

                rdi.NumberOfSnowZones = 1;
                var init = new CatchmentNamInitial(rdi as CatchmentNam, 1);
                // Initial storages are stored as fractions of their maxima, e.g. InitL 50 with
                // Lmax 200 gives 0.25.
                init.RelativeSurfaceStorageContent = (rdiiPar.InitU ?? 0)/(rdiiPar.Umax ?? 0);
                init.RelativeRootZoneStorageContent = (rdiiPar.InitL ?? 0)/(rdiiPar.Lmax ?? 0);
                init.UseInitialBaseFlow = false;
                init.GroundWaterDepth = rdiiPar.InitGwl ?? 0;
                // The stored rate is multiplied by the area after dividing by 1000 and 3600, e.g.
                // 3.6 over an area of 10000 gives 0.01.
                init.OverlandFlow = (rdiiPar.InitOf ?? 0) / 1000.0 / 3600.0 * rdi.Area;
                init.InterFlow = (rdiiPar.InitIf ?? 0) / 1000.0 / 3600.0 * rdi.Area;
                init.InterFlowFirstReservoir = init.InterFlow;
                init.OverlandFlowFirstReservoir = init.OverlandFlow;
                // A root zone start above its maximum is clamped to 1 with a warning; the surface
                // fraction is not clamped.
                if (init.RelativeRootZoneStorageContent > 1)
                {
                    _diagnostics.Warning("MU_WAR_NAMInitialRootZoneStorageIsOutOfRange", rdi.Name,
                                         new DiagnosticsValue(rdiiPar.InitL ?? 0, eumItem.eumIStorageDepth),
                                         new DiagnosticsValue(rdiiPar.Lmax ?? 0, eumItem.eumIStorageDepth));
                    init.RelativeRootZoneStorageContent = 1;
                }
                rdi.Initial = init;

                // Snow is on only when SnowmeltNo equals 1, so null counts as off; a single snow
                // zone is set up with a fixed maximum water content of 8.
                rdi.IncludeSnow = rdiiPar.SnowmeltNo.Equals(1);
                rdi.ConstDegreeDayCoef = rdiiPar.SnowmeltC ?? 0;
                rdi.ZoneMaxWaterInSnow[0] = 8;
                rdi.UseFullEvaporationOnSnow = true;
            }
            return rdi;
        }

        /// <summary>
        /// Builds a linear reservoir catchment: 5 selects ModelC with an effective area fraction, 6
        /// selects ModelC2 with an impervious fraction, and any other value sets neither.
        /// </summary>
        private ICatchmentLinearReservoirData PopulateRunoffC(MuDMCatchment muDMCatchment, double area,
                                                              int rainfallRunoffModelType)
        {
            // DtWetPeriodSec seconds are turned into ticks, so the step is a whole number of
            // seconds.
            var catchment = new CatchmentLinearReservoir(muDMCatchment.MUID) { Area = area, TimeStep = new TimeSpan((_project.DtWetPeriodSec ?? 0) * TimeSpan.TicksPerSecond) };
            if (rainfallRunoffModelType == 5)
                catchment.Model = CatchmentLinearReservoir.ModelType.ModelC;
            else if (rainfallRunoffModelType == 6)
                catchment.Model = CatchmentLinearReservoir.ModelType.ModelC2;

            if (rainfallRunoffModelType == 5)
                catchment.EffectiveAreaFraction = (muDMCatchment.ModelC1EffectiveArea ?? 0) / 100;
            else if (rainfallRunoffModelType == 6)
                catchment.ImperviousArea = (muDMCatchment.ModelC2ImperviousArea ?? 0) / 100;

            if (rainfallRunoffModelType == 5)
            {

                // The parameter set is read whatever the local number is, so Horton infiltration
                // below comes from it even when losses and time constant come from the catchment
                // columns.
                MsmHParC parC = _dataSource.Get<MsmHParC>(muDMCatchment.ModelC1ParCID);

                if (muDMCatchment.ModelC1LocalNo == 1 && muDMCatchment.ModelC1LocalNo != null)
                {
                    if (parC != null)
                    {
                    catchment.InitialLossMax = parC.Iloss ?? 0;
                    catchment.TimeConstant = parC.Ctime ?? 0;
                    }
                }
                else if (muDMCatchment.ModelC1LocalNo == 2 && muDMCatchment.ModelC1LocalNo != null)
                {
                    catchment.InitialLossMax = muDMCatchment.ModelC1ILoss ?? 0;
                    catchment.TimeConstant = muDMCatchment.ModelC1TimeConst ?? 0;
                }
                if (parC != null)
                {
                    if(parC.InfiltrNo == 1 && parC.InfiltrNo != null )
                    {
                        catchment.Infiltration = true;
                        // Horton infiltration is turned on only when the set has InfiltrNo exactly
                        // 1; null values give 0.
                        catchment.SetHortonInfiltration(parC.MinCap ?? 0, parC.MaxCap ?? 0, parC.WetCond ?? 0, parC.DryCond ?? 0);
                    }
                    
                }
                
            }

            else if (rainfallRunoffModelType == 6)
            {
                // As for ModelC, the set is read regardless of the local number; here its Ctime
                // feeds LagTime.
                var par = _dataSource.Get<MsmHParC>(muDMCatchment.ModelC2ParCID);
                if (muDMCatchment.ModelC2LocalNo == 1 && muDMCatchment.ModelC2LocalNo != null)
                {
                    if(par != null)
                    {
                        catchment.InitialLossMax = par.Iloss ?? 0;
                        catchment.LagTime = par.Ctime ?? 0;
                        catchment.ReductionFactor = par.Rfactor ?? 0;
                    }
                }
                else if (muDMCatchment.ModelC2LocalNo == 2 && muDMCatchment.ModelC2LocalNo != null)
                {
                    catchment.InitialLossMax = (muDMCatchment.ModelC2ILoss ?? 0);
                    catchment.LagTime = (muDMCatchment.ModelC2LagTime ?? 0);
                    catchment.ReductionFactor = (muDMCatchment.ModelC2RedFactor ?? 0);
                }
                // Length and slope are copied as stored, with no percent or per-mille scaling.
                catchment.Length = muDMCatchment.ModelCLength ?? 0;
                catchment.Slope = muDMCatchment.ModelCSlope ?? 0;

                if (par != null)
                {
                    if (par.InfiltrNo == 1 && par.InfiltrNo != null)
                    {
                        catchment.Infiltration = true;
                        catchment.SetHortonInfiltration(par.MinCap ?? 0, par.MaxCap ?? 0, par.WetCond ?? 0, par.DryCond ?? 0);
                    }

                }
            }
            // Both configuration lookups need at least one row; the recovery value is divided by
            // 3600 and the dry depth is used unscaled.
            catchment.InitialLossRecoveryRate = _dataSource.GetDoublesWhereAndOrdered("m_Configuration", "ValueDouble",
                "MUID = 'RUNOFF_C_INITLOSS_RECOVER'")[0].Value / 3600.0;
            catchment.GlobalDryDepthLimit = _dataSource.GetDoublesWhereAndOrdered("m_Configuration", "ValueDouble",
                "MUID = 'NL_CONCEPT_DRYDEPTH'")[0].Value;
            return catchment;
        }

        /// <summary>
        /// Builds a kinematic wave catchment with five surface classes. Area fractions always come
        /// from the catchment; Manning numbers come from the parameter set or the catchment
        /// columns; capacities and Horton rates come only from the set.
        /// </summary>
        private ICatchmentKinematicWaveData PopulateRunoffB(MuDMCatchment msmCatchment, double area)
        {
            var catchment = new CatchmentKinematicWave(msmCatchment.MUID) { Area = area,
							   TimeStep = TimeSpan.FromSeconds(_project.KWDt ?? 0)};

			catchment.Length = msmCatchment.ModelBLength ?? 0;
			// The stored slope is divided by 1000, e.g. 5 gives 0.005.
			catchment.Slope = (msmCatchment.ModelBSlope ?? 0)/1000;

			// Percentages become fractions; null gives 0, so a fully null row leaves every class
			// with no area.
			catchment[CatchmentKinematicWave.SurfaceType.ImperviousFlat].AreaFraction = (msmCatchment.ModelBAIFlat ?? 0) / 100;
			catchment[CatchmentKinematicWave.SurfaceType.ImperviousSteep].AreaFraction = (msmCatchment.ModelBAISteep ?? 0) / 100;
			catchment[CatchmentKinematicWave.SurfaceType.PerviousSmall].AreaFraction = (msmCatchment.ModelBAPSmall ?? 0) / 100;
			catchment[CatchmentKinematicWave.SurfaceType.PerviousMedium].AreaFraction = (msmCatchment.ModelBAPMedium ?? 0) / 100;
			catchment[CatchmentKinematicWave.SurfaceType.PerviousLarge].AreaFraction = (msmCatchment.ModelBAPLarge ?? 0) / 100;
			
            MsmHParB hPar = _dataSource.Get<MsmHParB>(msmCatchment.ModelBParBID);
            // Without a parameter set, no Manning numbers, capacities or Horton rates are set,
            // including the catchment's own Manning columns under local number 2.
            if (hPar != null)
			{
                if (msmCatchment.ModelBLocalNo == 1 && msmCatchment.ModelBLocalNo != null)
				{
                    catchment[CatchmentKinematicWave.SurfaceType.ImperviousFlat].ManningM = hPar.ManningFlat ?? 0;
                    catchment[CatchmentKinematicWave.SurfaceType.ImperviousSteep].ManningM = hPar.ManningSteep ?? 0;
                    catchment[CatchmentKinematicWave.SurfaceType.PerviousSmall].ManningM = hPar.ManningSmall ?? 0;
                    catchment[CatchmentKinematicWave.SurfaceType.PerviousMedium].ManningM = hPar.ManningMedium ?? 0;
                    catchment[CatchmentKinematicWave.SurfaceType.PerviousLarge].ManningM = hPar.ManningLarge ?? 0;
				}
                else if (msmCatchment.ModelBLocalNo == 2 && msmCatchment.ModelBLocalNo != null)
				{
                    catchment[CatchmentKinematicWave.SurfaceType.ImperviousFlat].ManningM = msmCatchment.ModelBMIFlat ?? 0;
                    catchment[CatchmentKinematicWave.SurfaceType.ImperviousSteep].ManningM = msmCatchment.ModelBMISteep ?? 0;
                    catchment[CatchmentKinematicWave.SurfaceType.PerviousSmall].ManningM = msmCatchment.ModelBMPSmall ?? 0;
                    catchment[CatchmentKinematicWave.SurfaceType.PerviousMedium].ManningM = msmCatchment.ModelBMPMedium ?? 0;
                    catchment[CatchmentKinematicWave.SurfaceType.PerviousLarge].ManningM = msmCatchment.ModelBMPLarge ?? 0;
				}

                catchment[CatchmentKinematicWave.SurfaceType.ImperviousFlat].WettingCapacity = hPar.WetFlat ?? 0;
                catchment[CatchmentKinematicWave.SurfaceType.ImperviousSteep].WettingCapacity = hPar.WetSteep ?? 0;
                catchment[CatchmentKinematicWave.SurfaceType.PerviousSmall].WettingCapacity = hPar.WetSmall ?? 0;
                catchment[CatchmentKinematicWave.SurfaceType.PerviousMedium].WettingCapacity = hPar.WetMedium ?? 0;
                catchment[CatchmentKinematicWave.SurfaceType.PerviousLarge].WettingCapacity = hPar.WetLarge ?? 0;

                // The steep impervious class gets no storage capacity here.
                catchment[CatchmentKinematicWave.SurfaceType.ImperviousFlat].StorageCapacity = hPar.StorageFlat ?? 0;
                catchment[CatchmentKinematicWave.SurfaceType.PerviousSmall].StorageCapacity = hPar.StorageSmall ?? 0;
                catchment[CatchmentKinematicWave.SurfaceType.PerviousMedium].StorageCapacity = hPar.StorageMedium ?? 0;
                catchment[CatchmentKinematicWave.SurfaceType.PerviousLarge].StorageCapacity = hPar.StorageLarge ?? 0;

                // Horton rates apply only to the three pervious classes.
                catchment[CatchmentKinematicWave.SurfaceType.PerviousSmall].HortonStartInfiltrationRate = hPar.InfMaxSmall ?? 0;
                catchment[CatchmentKinematicWave.SurfaceType.PerviousMedium].HortonStartInfiltrationRate = hPar.InfMaxMedium ?? 0;
                catchment[CatchmentKinematicWave.SurfaceType.PerviousLarge].HortonStartInfiltrationRate = hPar.InfMaxLarge ?? 0;

                catchment[CatchmentKinematicWave.SurfaceType.PerviousSmall].HortonEndInfiltrationRate = hPar.InfMinSmall ?? 0;
                catchment[CatchmentKinematicWave.SurfaceType.PerviousMedium].HortonEndInfiltrationRate = hPar.InfMinMedium ?? 0;
                catchment[CatchmentKinematicWave.SurfaceType.PerviousLarge].HortonEndInfiltrationRate = hPar.InfMinLarge ?? 0;

                catchment[CatchmentKinematicWave.SurfaceType.PerviousSmall].HortonDryExponent = hPar.InfExpDrySmall ?? 0;
                catchment[CatchmentKinematicWave.SurfaceType.PerviousMedium].HortonDryExponent = hPar.InfExpDryMedium ?? 0;
                catchment[CatchmentKinematicWave.SurfaceType.PerviousLarge].HortonDryExponent = hPar.InfExpDryLarge ?? 0;

                catchment[CatchmentKinematicWave.SurfaceType.PerviousSmall].HortonWetExponent = hPar.InfExpWetSmall ?? 0;
                catchment[CatchmentKinematicWave.SurfaceType.PerviousMedium].HortonWetExponent = hPar.InfExpWetMedium ?? 0;
                catchment[CatchmentKinematicWave.SurfaceType.PerviousLarge].HortonWetExponent = hPar.InfExpWetLarge ?? 0;

			}
			var items = new ConfigurationItems();
				items.ReadAll(_dataSource);
			int intHorton = items.GetInteger("IntegratedHorton", 0);
			// Maps the IntegratedHorton setting: 0 means after-rain infiltration only, 1
			// integrated only, 2 neither, 3 both; other values leave the defaults.
			switch (intHorton)
			{
				case 0:
					catchment.IntegratedHorton = false;
					catchment.InfiltrationAfterRain = true;
					break;
				case 1:
					catchment.IntegratedHorton = true;
					catchment.InfiltrationAfterRain = false;
					break;
				case 2:
					catchment.IntegratedHorton = false;
					catchment.InfiltrationAfterRain = false;
					break;
				case 3:
					catchment.IntegratedHorton = true;
					catchment.InfiltrationAfterRain = true;
					break;
			}
            // The dry depth is stored in millimetres and divided by 1000; the default 0.001 gives
            // 1e-6.
            catchment.GlobalDryDepthLimit = items.GetDouble("RUNOFF_B_DRYDEPTHMM", 0.001) / 1000.0;
            catchment.LowFlow = items.GetDouble("RUNOFF_B_LOW_FLOW", 0.0001);
            // The recovery rate is divided by 3600 and the dry-period step is multiplied by 3600,
            // so the default 12 gives 43200 seconds.
            catchment.InitialLossRecoveryRate = items.GetDouble("RUNOFF_B_INITLOSS_RECOVER", 0.00005) / 3600.0;
            catchment.TimeStepDryPeriod = items.GetDouble("RUNOFF_B_DT_DRY", 12) * 3600;
            
            catchment.ApplyEvaporationOnRain = false;
            catchment.ApplyInitialLossRecoveryOnlyWhenDry = true;

            
			// Evaporation from a time series is on only when the setting is exactly "ON".
			if (items.GetString("RUNOFF_B_EVAPORATION",  "OFF") == "ON")
			{
			    catchment.EvaporationFromTimeSeries = true;
			}
			return catchment;
        }

        /// <summary>
        /// Builds a unit hydrograph catchment from the catchment's own columns, choosing the
        /// hydrograph type, loss model and lag time method by number; each unknown number is
        /// reported and leaves that setting at its default.
        /// </summary>
        private ICatchmentUHMData PopulateRunoffUHM(MuDMCatchment msmCatchment, double area)
        {
            var catchment = new CatchmentUHM(msmCatchment.MUID) { Area = area, TimeStep = TimeSpan.FromSeconds(_project.UHMDt ?? 0) };

            catchment.AreaReductionFactor = msmCatchment.ModelUHMAreaFactor ?? 0;

            switch (msmCatchment.ModelUHMMethodNo)
            {
                case 1:
                    catchment.HydrographType = CatchmentUHM.HydrographTypes.Scs;
                    break;
                case 2:
                    catchment.HydrographType = CatchmentUHM.HydrographTypes.ModifiedScs;
                    break;
                case 3:
                    catchment.HydrographType = CatchmentUHM.HydrographTypes.Eia;
                    catchment.PeakingCoefficient = msmCatchment.ModelUHMCp ?? 0;
                    break;
                case 4:
                    catchment.HydrographType = CatchmentUHM.HydrographTypes.TriangularHydrograph;
                    // The triangular hydrograph slope is stored in percent, e.g. 2 gives 0.02.
                    catchment.Slope = (msmCatchment.ModelUHMSuhSlope ?? 0) / 100;
                    break;
                default:
                    _diagnostics.Error("RR_ERR_InvalidHydrographModel", catchment.Name, msmCatchment.ModelUHMMethodNo);
                    break;
            }
            double cn = msmCatchment.ModelUHMCurveNum ?? 0;

            // Convert.ToInt32 rounds to the nearest integer and sends halves to the even one, e.g.
            // 72.5 gives 72. A value more than 1e-6 from that integer is reported, but the rounded
            // value is still used.
            int icn = Convert.ToInt32(cn);
            if (Math.Abs(cn - icn) > 1e-6)
            {
                _diagnostics.Error("MU_ERR_UHMModelCurveNumberNotIntegral", catchment.Name, cn);
            }

            catchment.CurveNumber = icn;

            switch (msmCatchment.ModelUHMLossModelNo)
            {
                case 1:
                    catchment.LossModel = CatchmentUHM.LossModels.InitialAndConst;
                    catchment.ConstantLoss = msmCatchment.ModelUHMConstLoss ?? 0;
                    catchment.InitialLoss = msmCatchment.ModelUHMInitLoss ?? 0;
                    break;
                case 2:
                    catchment.LossModel = CatchmentUHM.LossModels.RunoffCoefficient;
                    catchment.RunoffCoefficient = msmCatchment.ModelUHMRunoffCoeff ?? 0;
                    break;
                case 3:
                    catchment.LossModel = CatchmentUHM.LossModels.AmcClassOrCnMethod;
                    catchment.InitialAMC = msmCatchment.ModelUHMAMC ?? 0;
                    break;
                case 4:
                    catchment.LossModel = CatchmentUHM.LossModels.InitialAbsAndCnMethod;
                    catchment.InitialAbstractionDepth = msmCatchment.ModelUHMInitAbstractDepth ?? 0;
                    break;
                default:
                    _diagnostics.Error("RR_ERR_InvalidLossModel", catchment.Name, msmCatchment.ModelUHMLossModelNo);
                    break;
            }
            switch (msmCatchment.ModelUHMLagTimeMethodNo)
            {
                case 1:
                    catchment.LagTimeType = CatchmentUHM.LagTimeTypes.Lag;
                    catchment.LagTime = msmCatchment.ModelUHMLagTime ?? 0;
                    break;
                case 2:
                    catchment.LagTimeType = CatchmentUHM.LagTimeTypes.SCSLagTimeMethod;
                    catchment.LagTimeCurveNumber = msmCatchment.ModelUHMLagCurveNum ?? 0;
                    catchment.Length = msmCatchment.ModelUHMHydraulicLength ?? 0;
                    // The SCS lag slope is stored in percent and divided by 100.
                    catchment.Slope = (msmCatchment.ModelUHMSlope ?? 0) / 100;
                    break;
                case 3:
                    catchment.LagTimeType = CatchmentUHM.LagTimeTypes.Suh;
                    catchment.WatershedCoefficient = msmCatchment.ModelUHMSuhCt ?? 0;
                    // The SUH and Alameda methods both read the same length and centroid-length
                    // columns.
                    catchment.Length = msmCatchment.ModelUHMSuhL ?? 0;
                    catchment.LengthToCentroid = msmCatchment.ModelUHMSuhLc ?? 0;
                    break;
                case 4:
                    catchment.LagTimeType = CatchmentUHM.LagTimeTypes.Alameda;
                    catchment.Length = msmCatchment.ModelUHMSuhL ?? 0;
                    catchment.LengthToCentroid = msmCatchment.ModelUHMSuhLc ?? 0;
                    // The stream slope is stored in percent and divided by 100.
                    catchment.AlamedaStreamSlope = (msmCatchment.ModelUHMStreamSlope ?? 0) / 100;
                    catchment.AlamedaWatershedFactor = msmCatchment.ModelUHMBasFactor ?? 0;
                    break;
                default:
                    _diagnostics.Error("RR_ERR_InvalidLagTimeModel", catchment.Name, msmCatchment.ModelUHMLagTimeMethodNo);
                    break;
            }
            return catchment;
		}
    }
}
