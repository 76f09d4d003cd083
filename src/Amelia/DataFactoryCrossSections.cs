/*
 * Builds the cross section collection for a pipe network model from database rows, starting from
 * an optional xns11 file and adding a global cross section for each link that passes its checks,
 * or located sections for irregular links. CreateCrossSectionData indexes ms_CRS rows by MUID,
 * then walks each msm_Link, picks a geometry builder from its type, assigns a flow resistance and
 * stores the result. Failures are logged to a child diagnostics node, and an exception in one link
 * only stops that link. Tabulated sections go through ReadRawCrossSection, which pulls CRSD or
 * processed CRSD rows from per-instance caches filled on first use. CreateCrossSectionData must
 * run first, because it sets the data source and the dictionary that the other public methods
 * read.
 */
namespace LANNOLOR.Mike1D.Amelia
{
    using LANNOLOR.Amelia.DataModule.Services.DataSource;
    using LANNOLOR.Amelia.DataModule.Services.DataSource.DataTypes;
    using LANNOLOR.Generic.MikeZero;
    using LANNOLOR.Mike1D.AmeliaBridge;
    using static LANNOLOR.Mike1D.AmeliaBridge.DataValidator;
    using LANNOLOR.Mike1D.CrossSectionModule;
    using LANNOLOR.Mike1D.Generic;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    using ms_TopoD = LANNOLOR.Amelia.DataModule.Services.DataSource.DataTypes.ms_TopoD;
    using msm_Link = LANNOLOR.Amelia.DataModule.Services.DataSource.DataTypes.msm_Link;

    /// <summary>
    /// Cross section factory
    /// </summary>
    internal class DataFactoryCrossSections : DataFactoryBase
    {
        /// <summary>
        /// Collects every cross section produced; it starts either empty or with the content of the
        /// xns11 file, and is the value CreateCrossSectionData returns.
        /// </summary>
        private CrossSectionData _crossSections;
        /// <summary>
        /// ms_CRS rows keyed by MUID, filled by CreateCrossSectionData and read both for CRS link
        /// lookups and by GetDbCrossSection; it stays null until that method has run.
        /// </summary>
        private Dictionary<string, ms_CRS> _crossSectionDictionary;
        /// <summary>
        /// Lazy cache of CRSD rows grouped by CrsId and sorted by Sqn; null means not loaded yet,
        /// and once built it is never refreshed for this instance.
        /// </summary>
        private Dictionary<string, List<ms_CRSD>> crsRawData = null;
        /// <summary>
        /// Same lazy cache as crsRawData, holding processed CRSD rows.
        /// </summary>
        private Dictionary<string, List<ms_ProcessedCRSD>> crsProcessedData = null;

        /// <summary>
        /// Creates the cross section data for all links in the data source
        /// </summary>
        /// <param name="dataSource"></param>
        /// <param name="xns11FilePath"></param>
        /// <param name="parentDiagnostics"></param>
        /// <returns></returns>
        public CrossSectionData CreateCrossSectionData(BaseDataSource dataSource, string xns11FilePath, IDiagnostics parentDiagnostics)
        {
            // Stored on the instance because the helper methods and the lazy caches read the data
            // source later.
            _dataSource = dataSource;
            _diagnostics = new Diagnostics("AmeliaBridgeCrossSections", this);

            if (parentDiagnostics != null)
            {
                // Hooking this node under the parent lets the caller see cross section errors
                // alongside its own diagnostics.
                parentDiagnostics.AddChild(_diagnostics);
            }

            // A missing or empty path is not an error: the collection simply starts empty and is
            // filled from the database alone.
            if (string.IsNullOrEmpty(xns11FilePath) || !File.Exists(xns11FilePath))
            {
                _crossSections = new CrossSectionData();
            }
            else
            {
                // The file is read through the xns11 bridge, so sections defined in the file and
                // sections built below end up in the same collection.
                Connection connection = new Connection { BridgeName = "xns11", FilePath = { Path = xns11FilePath } };
                CrossSectionDataFactory crossSectionDataFactory = new CrossSectionDataFactory();
                _crossSections = crossSectionDataFactory.Open(connection, _diagnostics);
            }

            // Have to handle some data before extracting links since crossSectionDictionary needs to be returned to link factory.
            var checker = new Checker(_diagnostics);
            // Filled before any link is processed because CRS and irregular links look their cross
            // section up here, and callers fetch rows through GetDbCrossSection.
            _crossSectionDictionary = new Dictionary<string, ms_CRS>();

            var rows = _dataSource.GetAllRows<ms_CRS>();
            foreach (var row in rows)
            {
                // Rows without an id are reported and dropped, since no link could reference them.
                if (!IsDefined(row.MUID))
                {
                    _diagnostics.Error(new DiagnosticItemID("MU_ERR_XSWithoutID"));
                    continue;
                }
                // Add throws on a repeated MUID; this loop is outside the per-link try, so a
                // duplicate id ends the whole call with an exception.
                _crossSectionDictionary.Add(row.MUID, row);
            }

            // Load all links
            IEnumerable<msm_Link> msmLinks = _dataSource.GetAllRows<msm_Link>();
            // Fetched once and then scanned in full for every irregular link.
            IEnumerable<ms_TopoD> allTopoD = _dataSource.GetAllRows<ms_TopoD>();

            // Create cross sections for each link based on its type
            foreach (var msmLink in msmLinks)
            {
              // Each link has its own try, so an exception from one link, including one caused by
              // a missing required value, is reported in the catch below and the loop moves on to
              // the next link.
              try
              {
                  if (!IsDefined(msmLink.MUID))
                  {
                      _diagnostics.Error(new DiagnosticItemID("MU_ERR_ReachWithoutID"));
                      continue;
                  }

                  // The description prefixes messages the checker logs, so failed checks name the
                  // link.
                  checker.Description = "Link '" + msmLink.MUID + "'";

                  // A fresh factory per link keeps geometry, location and resistance from one link
                  // out of the next.
                  CrossSectionFactory xsFactory = new CrossSectionFactory();

                  // TypeNo.Value throws when TypeNo is null; that case ends up in the catch at the
                  // bottom of the loop.
                  muDMLinkCrossSectionType xsType = DataFactoryNetwork.GetLinkType(msmLink.TypeNo.Value);

                  switch (xsType)
                  {
                      case muDMLinkCrossSectionType.Circular:
                          // Here a failed check skips the link; in the other cases below the
                          // failure is only logged and the following .Value then throws into the
                          // catch.
                          if (!checker.Check(msmLink.Diameter, "Diameter")) continue;
                          xsFactory.BuildCircularPreprocessed(msmLink.Diameter.Value, StandardCrossSectionType.Circular);
                          break;

                      case muDMLinkCrossSectionType.CRS:
                          {
                              // The check result is not used, so a missing or unknown CrsID
                              // reaches the dictionary indexer, which throws and is reported by
                              // the per-link catch.
                              checker.Check(msmLink.CrsID, "CrsId");
                              bool successfullyRead = ReadRawCrossSection(_crossSectionDictionary[msmLink.CrsID], xsFactory);
                              // A false return means the HW point checks failed and their errors
                              // are already logged; continue then drops the link without a global
                              // cross section.
                              if (!successfullyRead) continue;
                          }
                          break;

                      case muDMLinkCrossSectionType.Rectangular:
                          // Width and Height must both be non-null here, or .Value throws and the
                          // link is reported by the catch.
                          checker.Check(msmLink.Width, "Width");
                          checker.Check(msmLink.Height, "Height");
                          xsFactory.BuildRectangularPolygon(msmLink.Width.Value, msmLink.Height.Value, 50);
                          xsFactory.SetTopExtension(TopExtensionType.ClosedOnBothSides);
                          xsFactory.SetResistanceDistribution(ResistanceDistribution.TypicalRiverPreprocessed);
                          break;

                      case muDMLinkCrossSectionType.Oshape:
                          // As for circular links, a null Diameter is logged and then .Value
                          // throws into the catch; Oshape and Eggshape reuse the circular builder
                          // with a different standard shape.
                          checker.Check(msmLink.Diameter, "Diameter");
                          xsFactory.BuildCircularPreprocessed(msmLink.Diameter.Value, StandardCrossSectionType.Oshape);
                          break;

                      case muDMLinkCrossSectionType.EggShape:
                          checker.Check(msmLink.Diameter, "Diameter");
                          xsFactory.BuildCircularPreprocessed(msmLink.Diameter.Value, StandardCrossSectionType.Eggshape);
                          break;

                      case muDMLinkCrossSectionType.CRSIrregular:
                          {
                            // Tracks whether any topography row matched, so a link with
                            // TopographyID unset or without rows gets an error instead of silently
                            // producing nothing.
                            bool topoDFound = false;
                            // Irregular sections are located sections, added with a chainage and
                            // bottom level rather than as one global section for the link.
                            xsFactory.CrossSectionNeedsLocation();
                              foreach (var topoD in allTopoD)
                              {
                                // Every matching row yields its own cross section, built with the
                                // same factory one after another, so one link can receive several
                                // located sections.
                                if (IsDefined(msmLink.TopographyID) && topoD.TopoId == msmLink.TopographyID)
                                {
                                    topoDFound = true;
                                    checker.Check(topoD.CrsID, "CrsId");
                                    // As with CRS links, a missing CrsID key throws and ends
                                    // processing of this link, including any later topography
                                    // rows.
                                    bool successfullyRead = ReadRawCrossSection(_crossSectionDictionary[topoD.CrsID], xsFactory);
                                    if (successfullyRead)
                                    {
                                        // Chainage and BottomLevel must be present; the location
                                        // places the section along this link and sets its bottom
                                        // elevation.
                                        ZLocation location = new ZLocation(msmLink.MUID, topoD.Chainage.Value) { Z = topoD.BottomLevel.Value };
                                        xsFactory.SetLocation(location);
                                        // VarManNo 1 makes this topography row supply its own
                                        // Manning values instead of the link or material settings.
                                        if (topoD.VarManNo == 1 && topoD.VarManNo.HasValue)
                                        {
                                            FlowResistance flowResistance = new FlowResistance { Formulation = ResistanceFormulation.ManningN };

                                            // Equal bottom and top values mean one Manning value
                                            // for the whole depth (both missing is reported and the
                                            // section left out); otherwise it is interpolated
                                            // vertically with the exponent.
                                            if (topoD.ManningBottom == topoD.ManningTop && topoD.ManningBottom.HasValue == topoD.ManningTop.HasValue)
                                            {
                                                // This continue moves on to the next topography row,
                                                // not the next link, so this section is not added.
                                                if (!checker.Check(topoD.ManningBottom, "ManningBottom")) continue;
                                                flowResistance.ResistanceDistribution = ResistanceDistribution.TypicalRiverPreprocessed;
                                                flowResistance.ResistanceValue = topoD.ManningBottom.Value;
                                            }
                                            else
                                            {
                                                flowResistance.ResistanceDistribution = ResistanceDistribution.VerticalInterpolation;
                                                // ManningExp must be set and both ends non-null, or
                                                // .Value throws into the per-link catch; one missing
                                                // end with the other present also lands here, since
                                                // the values then differ.
                                                flowResistance.SetExponentValues(topoD.ManningExp.Value, topoD.ManningBottom.Value, topoD.ManningTop.Value);
                                            }
                                            xsFactory.SetFlowResistance(flowResistance);
                                        }
                                        else
                                        {
                                            // Without per-row Manning values the resistance comes
                                            // from the link's friction settings or its material.
                                            SetResistanceFromLinkOrMaterial(msmLink, xsFactory);
                                        }

                                        // Each located section is added directly here; the global
                                        // add further down is skipped for irregular links.
                                        _crossSections.Add(xsFactory.GetCrossSection());
                                    }
                                }
                              }

                            // Only a link with no matching topography row gets this error; rows
                            // that matched but failed to read have logged their own errors.
                            if(!topoDFound)
                            {
                            _diagnostics.Error(new DiagnosticItemID("MU_ERR_NoXSDefinedOnLink", msmLink.MUID));
                            }
                          }
                          break;
                      default:
                          // Types not handled above are reported but do not skip the link, so it
                          // still reaches the resistance and global steps below.
                          _diagnostics.Error(new DiagnosticItemID("MU_ERR_XSTypeNotImplemented", xsType));
                          break;
                  }

                  // These size checks run after the geometry was built; a null value is not
                  // reported here, only a present value of zero or less.
                  if (xsType == muDMLinkCrossSectionType.Circular || xsType == muDMLinkCrossSectionType.EggShape || xsType == muDMLinkCrossSectionType.Oshape)
                  {
                      // Warning - check is made twice since link type can be changed from circular to egg/oval but need to make sure they are set since diameter is not always checked above
                      if (msmLink.Diameter <= 0 && msmLink.Diameter != null)
                      {
                          _diagnostics.Error(new DiagnosticItemID("MU_ERR_XSZeroDiameter", msmLink.MUID));
                      }
                  }

                  // Same check for rectangular height, and below for width; a missing value was
                  // already logged by the checker in the switch.
                  if (xsType == muDMLinkCrossSectionType.Rectangular)
                  {
                      // Warning - check is made twice since link type can be changed from rectangle to reg. CRS but need to make sure they are set since height is not always checked above
                      if (msmLink.Height <= 0 && msmLink.Height != null)
                      {
                          _diagnostics.Error(new DiagnosticItemID("MU_ERR_XSZeroHeight", msmLink.MUID));
                      }
                  }

                  if (xsType == muDMLinkCrossSectionType.Rectangular)
                  {
                      // Warning - check is made twice since link type can be changed from rectangle to reg. CRS but need to make sure they are set since width is not always checked above
                      if (msmLink.Width <= 0 && msmLink.Width != null)
                      {
                          _diagnostics.Error(new DiagnosticItemID("MU_ERR_XSZeroWidth", msmLink.MUID));
                      }
                  }

                  // Irregular links got their resistance per topography row above, so this block
                  // only sets it for links that get one global section.
                  if (xsType != muDMLinkCrossSectionType.CRSIrregular)
                  {
                      if (msmLink.FricNo.HasValue)
                      {
                          // FricNo 3 takes Manning values directly from the link, with optional
                          // vertical variation; every other value, or none, defers to
                          // SetResistanceFromLinkOrMaterial.
                          if (msmLink.FricNo.Value == 3)
                          {
                              FlowResistance flowResistance = new FlowResistance { Formulation = ResistanceFormulation.ManningN };
                              // Example: ManBott 0.013 and ManTop 0.013 give one constant Manning
                              // value of 0.013; ManBott 0.013 and ManTop 0.02 switch to vertical
                              // interpolation using ManExp. Both must be non-null or .Value throws
                              // into the catch.
                              if (msmLink.ManBott.Value == msmLink.ManTop.Value)
                              {
                                  flowResistance.ResistanceDistribution = ResistanceDistribution.TypicalRiverPreprocessed;
                                  flowResistance.ResistanceValue = msmLink.ManBott.Value;
                              }
                              else
                              {
                                  flowResistance.ResistanceDistribution = ResistanceDistribution.VerticalInterpolation;
                                  flowResistance.SetExponentValues(msmLink.ManExp.Value, msmLink.ManBott.Value, msmLink.ManTop.Value);
                              }

                              xsFactory.SetFlowResistance(flowResistance);
                          }
                          else
                          {
                              SetResistanceFromLinkOrMaterial(msmLink, xsFactory);
                          }
                      }
                      else
                      {
                          SetResistanceFromLinkOrMaterial(msmLink, xsFactory);
                      }
                  }

                  // For irregular links this result is not stored, since their sections were added
                  // inside the switch.
                  ICrossSection crossSection = xsFactory.GetCrossSection();
                  if (xsType != muDMLinkCrossSectionType.CRSIrregular)
                  {
                      // Only one global section per link and topography id is allowed; a second
                      // one is reported with the id of the existing one and the link is skipped.
                      ICrossSection existingXS = _crossSections.FindGlobalCrossSection(msmLink.MUID, crossSection.TopoID);
                      if (existingXS != null)
                      {
                          _diagnostics.Error("MU_ERR_GlobalCrossSectionAlreadyDefined", existingXS.Location.ID, msmLink.MUID);
                          continue;
                      }

                      // Global sections get the link id as their location with chainage -1, unlike
                      // irregular sections, which use the topography row's chainage.
                      crossSection.Location = new ZLocation(msmLink.MUID, -1.0);
                      _crossSections.AddGlobal(crossSection, msmLink.MUID);
                  }
              }
              catch (Exception e)
              {
                  // The exception message is attached, so a missing value or unknown id thrown
                  // above is visible in the link's error.
                  _diagnostics.Error(new DiagnosticItemID("MU_ERR_CouldNotReachXSForLink", msmLink.MUID, e.Message));
              }
            }

            return _crossSections;
        }

        /// <summary>
        /// Returns the cross section with the given id, or null if it is not defined
        /// </summary>
        /// <param name="XSID"></param>
        /// <returns></returns>
        public ms_CRS GetDbCrossSection(string XSID)
        {
            // Returns null for an unknown id; it throws if CreateCrossSectionData has not run yet,
            // because the dictionary is still null, or if XSID is null.
            ms_CRS crs = null;
            _crossSectionDictionary.TryGetValue(XSID, out crs);
            return crs;
        }

        /// <summary>
        /// The firs time the method is called, all CRSD rows for all cross sections are populated to memory.
        /// Later all cross section's raw data is accessed through the dictionary
        /// </summary>
        /// <param name="XSID"></param>
        /// <returns></returns>
        public List<ms_CRSD> GetCrossSectionRawData(string XSID)
        {
            // First time this method is called cache all CSRD rows in GetAllRows
            if (crsRawData == null)
            {
                // Built once per instance from every CRSD row, so later calls answer from memory;
                // rows added to the data source afterwards are not seen.
                crsRawData = new Dictionary<string, List<ms_CRSD>>();
                var rows = _dataSource.GetAllRows<ms_CRSD>();
                foreach (ms_CRSD crsd in rows)
                {
                    // Cache CRSD rows for current cross section id and add in dictionary if not already there
                    if (crsRawData.ContainsKey(crsd.CrsId))
                    {
                        // Rows are grouped by CrsId in the order the data source returns them; the
                        // sort below puts them in Sqn order.
                        crsRawData[crsd.CrsId].Add(crsd);
                    }
                    else
                    {
                        crsRawData.Add(crsd.CrsId, new List<ms_CRSD>() { crsd });
                    }
                }

                // Sort raw data rows based on sqn number
                foreach (var rawDataRows in crsRawData)
                {
                    // Sorting by Sqn lets callers read points in sequence; a null Sqn can make the
                    // sort throw.
                    rawDataRows.Value.Sort((xs1, xs2) => xs1.Sqn.Value.CompareTo(xs2.Sqn));
                }

                // The first call still has to answer for its own id after building the cache.
                if (crsRawData.ContainsKey(XSID))
                {
                    return crsRawData[XSID];
                }
            }
            else
            {
                if (crsRawData.ContainsKey(XSID))
                {
                    return crsRawData[XSID];
                }
            }

            // Null means the id has no rows; ReadRawCrossSection relies on this to decide between
            // processed and raw data.
            return null;
        }

        /// <summary>
        /// The firs time the method is called, all CRSD rows for all cross sections are populated to memory.
        /// Later all cross section's raw data is accessed through the dictionary
        /// </summary>
        /// <param name="XSID"></param>
        /// <returns></returns>
        public List<ms_ProcessedCRSD> GetCrossSectionProcessedData(string XSID)
        {
            // First time this method is called cache all CSRD rows in GetAllRows
            if (crsProcessedData == null)
            {
                // Same once-per-instance cache as for raw rows, built from the processed table.
                crsProcessedData = new Dictionary<string, List<ms_ProcessedCRSD>>();
                var rows = _dataSource.GetAllRows<ms_ProcessedCRSD>();

                foreach (ms_ProcessedCRSD pcrsd in rows)
                {
                    // Cache CRSD rows for current cross section id and add in dictionary if not already there
                    if (crsProcessedData.ContainsKey(pcrsd.CrsId))
                    {
                        crsProcessedData[pcrsd.CrsId].Add(pcrsd);
                    }
                    else
                    {
                        crsProcessedData.Add(pcrsd.CrsId, new List<ms_ProcessedCRSD>() { pcrsd });
                    }
                }

                // Sort raw data rows based on sqn number
                foreach (var procDataRows in crsProcessedData)
                {
                    // ReadRawCrossSection places each row by its Sqn value, so this order is not
                    // what positions the rows there.
                    procDataRows.Value.Sort((xs1, xs2) => xs1.Sqn.Value.CompareTo(xs2.Sqn));
                }

                if (crsProcessedData.ContainsKey(XSID))
                {
                    return crsProcessedData[XSID];
                }
            }
            else
            {
                if (crsProcessedData.ContainsKey(XSID))
                {
                    return crsProcessedData[XSID];
                }
            }

            // A null result here makes ReadRawCrossSection fall back to raw data.
            return null;
        }

        /// <summary>
        /// Retrieves the flow resistance from the material.
        /// </summary>
        /// <param name="crsLink"></param>
        /// <param name="XSFactory"></param>
        private void SetResistanceFromLinkOrMaterial(msm_Link crsLink, CrossSectionFactory XSFactory)
        {
            // This checker labels messages about link fields; separate checkers below label
            // messages about material fields.
            Checker checker = new Checker(_diagnostics) { Description = "Cross section link '" + crsLink.MUID + "'" };

            // The geometry already set on the factory decides the source: depth-dependent sections
            // take a constant Manning value from the material, others follow the link's FricNo.
            ResistanceDepthDependence depthDependence = XSFactory.GetDepthDependence();
            FlowResistance flowResistance = new FlowResistance();

            // Get resistance from material
            if (ResistanceDepthDependence.Dependent == depthDependence)
            {
                if (!IsDefined(crsLink.MaterialID))
                {
                    _diagnostics.Error(new DiagnosticItemID("MU_ERR_XSWithoutMaterialID", crsLink.MUID));
                    return;
                }

                // A material id that does not resolve is reported and this call leaves the factory
                // without a resistance.
                ms_Material material = _dataSource.Get<ms_Material>(crsLink.MaterialID);
                if (material == null)
                {
                    _diagnostics.Error(new DiagnosticItemID("MU_ERR_MaterialNotFound", crsLink.MUID, crsLink.MaterialID));
                    return;
                }

                Checker materialChecker = new Checker(_diagnostics) { Description = "Material '" + material.MUID + "'" };

                materialChecker.Check(material.Manning, "ManningCoef");
                flowResistance.ResistanceDistribution = ResistanceDistribution.Constant;
                // A null Manning is logged by the check and then the cast throws, which the
                // per-link catch in CreateCrossSectionData reports.
                flowResistance.ResistanceValue = (double)material.Manning;
                flowResistance.Formulation = ResistanceFormulation.ManningK;
                XSFactory.SetFlowResistance(flowResistance);
                return;
            }

            // Get resistance from link
            flowResistance.ResistanceDistribution = ResistanceDistribution.TypicalRiverPreprocessed;

            bool ok = false;

            // FricNo 1 reads the coefficient from the material, 2 from the link itself, and 3 sets
            // nothing here; any other or null value leaves ok false.
            checker.Check(crsLink.FricNo, "Fric");
            switch (crsLink.FricNo)
            {
                case 1:
                    checker.Check(crsLink.MaterialID, "MaterialId");
                    checker.Check(crsLink.FricTypeNo, "FricType");

                    ms_Material material = _dataSource.Get<ms_Material>(crsLink.MaterialID);
                    if (material == null)
                    {
                      // An unknown material breaks out without setting ok, so the error below is
                      // raised.
                      break;
                    }

                    Checker materialChecker = new Checker(_diagnostics) { Description = "Material '" + material.MUID + "'" };
                    // FricTypeNo 1 and 2 both map to Manning n, 3 to Strickler ks and 4 to
                    // Hazen-Williams C; any other value leaves ok false, and a null coefficient
                    // makes the cast throw.
                    switch (crsLink.FricTypeNo)
                    {
                        case 1:
                        case 2:
                            materialChecker.Check(material.Manning, "Manning");
                            flowResistance.ResistanceValue = (double)material.Manning;
                            flowResistance.Formulation = ResistanceFormulation.ManningN;
                            ok = true;
                            break;

                        case 3:
                            materialChecker.Check(material.EQRough, "RoughCoef");
                            flowResistance.ResistanceValue = (double)material.EQRough;
                            flowResistance.Formulation = ResistanceFormulation.StricklerKs;
                            ok = true;
                            break;

                        case 4:
                            materialChecker.Check(material.HWCoef, "HWCoef");
                            flowResistance.ResistanceValue = (double)material.HWCoef;
                            flowResistance.Formulation = ResistanceFormulation.HazenWilliamsC;
                            ok = true;
                            break;
                    }
                    break;

                case 2:
                    {
                        checker.Check(crsLink.FricTypeNo, "FricType");

                        switch (crsLink.FricTypeNo)
                        {
                            case 1:
                            case 2:
                                checker.Check(crsLink.Manning, "ManningCoef");
                                flowResistance.ResistanceValue = (double)crsLink.Manning;
                                flowResistance.Formulation = ResistanceFormulation.ManningN;
                                ok = true;
                                break;

                            case 3:
                                checker.Check(crsLink.Rough, "RoughCoef");
                                flowResistance.ResistanceValue = (double)crsLink.Rough;
                                flowResistance.Formulation = ResistanceFormulation.StricklerKs;
                                ok = true;
                                break;

                            case 4:
                                checker.Check(crsLink.HWCoef, "HWCoef");
                                flowResistance.ResistanceValue = (double)crsLink.HWCoef;
                                flowResistance.Formulation = ResistanceFormulation.HazenWilliamsC;
                                ok = true;
                                break;
                        }
                    }
                    break;

                case 3:
                    // Counts as handled without setting a value or formulation;
                    // CreateCrossSectionData sets Manning values itself for non-irregular links
                    // with FricNo 3, so only irregular links reach this case.
                    ok = true;
                    break;
            }

            if (!ok)
            {
              var diagnosticItemID = new DiagnosticItemID("MU_ERR_UnableToSeResistanceForReach", crsLink.MUID);
              // The location is the link id at chainage 0, so the message points at the start of
              // the link.
              diagnosticItemID.SetLocation(crsLink.MUID, 0);
              _diagnostics.Error(diagnosticItemID);
            }

            // On this path the resistance is set even when ok is false, so the factory still
            // receives the distribution chosen above.
            XSFactory.SetFlowResistance(flowResistance);
        }

        /// <summary>
        /// Generate cross section form raw data
        /// </summary>
        /// <param name="CS"></param>
        /// <param name="xsFactory"></param>
        private bool ReadRawCrossSection(ms_CRS CS, CrossSectionFactory xsFactory)
        {
            // Only AllowRecalculation equal to 1 enables recalculation; null or any other value
            // keeps stored processed data when it exists.
            bool doRecalculate = (CS.AllowRecalculation == 1);
            muDMCrossSectionRawDataType xsType = GetCrossSectionType(CS);

            switch (xsType)
            {
                case muDMCrossSectionRawDataType.HWOpen:
                    xsFactory.BuildOpen(CS.MUID);
                    // HW data gives widths at heights, so the section is built as symmetric about
                    // its centre line.
                    xsFactory.CrossSectionIsSymmetric();
                    break;

                case muDMCrossSectionRawDataType.HWClosed:
                    xsFactory.BuildPolygon(CS.MUID);
                    // Recalculated closed sections are closed on both sides at the top, otherwise
                    // on one side.
                    xsFactory.SetTopExtension(doRecalculate ? TopExtensionType.ClosedOnBothSides : TopExtensionType.ClosedOnOneSide);
                    xsFactory.CrossSectionIsSymmetric();
                    break;

                case muDMCrossSectionRawDataType.XZOpen:
                case muDMCrossSectionRawDataType.XZRMOpen:
                case muDMCrossSectionRawDataType.ProcessedOpen:
                    xsFactory.BuildOpen(CS.MUID);
                    break;

                case muDMCrossSectionRawDataType.XZClosed:
                case muDMCrossSectionRawDataType.ProcessedClosed:
                    xsFactory.BuildPolygon(CS.MUID);
                    xsFactory.SetTopExtension(doRecalculate ? TopExtensionType.ClosedOnBothSides : TopExtensionType.ClosedOnOneSide);
                    break;

                default:
                    // Unknown values end up here; the exception is caught by the per-link
                    // handler in CreateCrossSectionData and reported for that link.
                    throw new Mike1DException("Unknown xs type");
            }

            // XZRMOpen gets a constant resistance and lateral-extension radius; every other type
            // uses the preprocessed river distribution and radius between limits.
            if (xsType == muDMCrossSectionRawDataType.XZRMOpen)
            {
                xsFactory.SetResistanceDistribution(ResistanceDistribution.Constant);
                xsFactory.SetRadiusType(RadiusType.LateralExtension);
            }
            else
            {
                xsFactory.SetResistanceDistribution(ResistanceDistribution.TypicalRiverPreprocessed);
                xsFactory.SetRadiusType(RadiusType.RadiusBetweenLimits);
            }

            // Both lists are fetched, the first call filling each cache; either may be null when
            // the id has no rows.
            List<ms_CRSD> rawData = GetCrossSectionRawData(CS.MUID);
            List<ms_ProcessedCRSD> processedData = GetCrossSectionProcessedData(CS.MUID);

            var checker = new Checker(_diagnostics);

            // Processed tables are used only when recalculation is off and rows exist; otherwise
            // the section is computed from raw points, which then must exist or rawData.Count
            // throws.
            if (!doRecalculate && processedData != null)
            {
                checker.Description = "Processed CRS data '" + CS.MUID + "'";
                int count = processedData.Count;
                double[] levels = new double[count];
                double[] surfaceWidths = new double[count];
                double[] flowAreas = new double[count];
                double[] hydraulicRadii = new double[count];
                double[] additionalSurfaceArea = new double[count];
                double[] finiteResistanceFactor = new double[count];

                foreach (var pcrsd in processedData)
                {
                    checker.Check(pcrsd.Sqn, "Sequence");
                    checker.Check(pcrsd.Level, "Level");
                    checker.Check(pcrsd.StorageWidth, "StorageWidth");
                    checker.Check(pcrsd.FlowArea, "FlowArea");
                    checker.Check(pcrsd.Radii, "HydraulicRadius");
                    checker.Check(pcrsd.AdditionalSurfaceArea, "AdditionalSurfaceArea");
                    checker.Check(pcrsd.ResistanceFactor, "ResistanceFactor");

                    // Sqn is 1-based and picks the row's slot: Sqn 1 to 3 fill slots 0 to 2. A Sqn
                    // above the row count throws, a repeated Sqn overwrites, and a skipped Sqn
                    // leaves its slot at zero.
                    int pos = pcrsd.Sqn.Value - 1;
                    // After the checks above, null values are still stored as 0 rather than
                    // stopping the read.
                    levels[pos] = pcrsd.Level ?? 0;
                    surfaceWidths[pos] = pcrsd.StorageWidth ?? 0;
                    flowAreas[pos] = pcrsd.FlowArea ?? 0;
                    hydraulicRadii[pos] = pcrsd.Radii ?? 0;
                    additionalSurfaceArea[pos] = pcrsd.AdditionalSurfaceArea ?? 0;
                    finiteResistanceFactor[pos] = pcrsd.ResistanceFactor ?? 0;
                }

                if (xsType == muDMCrossSectionRawDataType.ProcessedClosed)
                {
                    // For closed processed sections the width at the last level is forced to 0,
                    // closing the section at its top.
                    surfaceWidths[surfaceWidths.Length - 1] = 0;
                }

                xsFactory.SetProcessedData(levels, flowAreas, hydraulicRadii, surfaceWidths, additionalSurfaceArea, finiteResistanceFactor);
            }
            else
            {
                checker.Description = "Raw CRS data '" + CS.MUID + "'";

                // Points are placed by Sqn the same way as processed rows, so the order of the
                // cached list does not matter.
                CrossSectionPoint[] points = new CrossSectionPoint[rawData.Count];
                foreach (var crsd in rawData)
                {
                    checker.Check(crsd.HX, "HX");
                    checker.Check(crsd.WZ, "WZ");

                    CrossSectionPoint point = new CrossSectionPoint((double)crsd.HX, (double)crsd.WZ);
                    // A repeated Sqn is only a warning; the later row replaces the earlier point.
                    if (points[(int)crsd.Sqn - 1] != null)
                    {
                        _diagnostics.Warning(new DiagnosticItemID("MU_WAR_SqnOverlapInCRS", CS.MUID, crsd.Sqn, new DiagnosticsValue(crsd.HX.Value, eumItem.eumIL), new DiagnosticsValue(crsd.WZ.Value, eumItem.eumIL)));
                    }
                    points[(int)crsd.Sqn - 1] = point;
                }

                var pointList = new CrossSectionPointList();
                pointList.AddRange(points);

                // Handle raw data
                if (xsType == muDMCrossSectionRawDataType.HWClosed || xsType == muDMCrossSectionRawDataType.HWOpen)
                {
                    // For HW data X holds the height and Z the width; at least two points are
                    // needed to describe a section.
                    if (pointList.Count <= 1)
                    {
                        _diagnostics.Error(new DiagnosticItemID("MU_ERR_CRSHWToFewPoints", CS.MUID));
                    }
                    else
                    {
                        // The stable sort keeps input order among equal heights, which the next
                        // loop then reports as non-increasing.
                        pointList.LstPoints.SortStable((p1, p2) => p1.X.CompareTo(p2.X));

                        // check for raw values to ensure correct input to recalculation
                        double lastZ = double.MinValue;
                        bool lastCheckFailed = false;
                        for (int i = 0; i < pointList.Count; ++i)
                        {
                            ICrossSectionPoint point = pointList[i];
                            // Heights must strictly increase, for example 0, 0.5, 1.2; a repeat
                            // such as 0.5, 0.5 stops with an error.
                            if (point.X <= lastZ)
                            {
                                _diagnostics.Error(new DiagnosticItemID("MU_ERR_CRSHWNonIncreasingH", CS.MUID));
                                lastCheckFailed = true;
                                break;
                            }
                            lastZ = point.X;
                        }

                        // check for raw values to ensure correct input to recalculation
                        for (int i = 0; i < pointList.Count; ++i)
                        {
                            ICrossSectionPoint point = pointList[i];
                            // Widths may be zero but not negative, since they are halved into the
                            // left and right offsets below.
                            if (point.Z < 0)
                            {
                                _diagnostics.Error(new DiagnosticItemID("MU_ERR_WidthOfHWXSMustBePositive", CS.MUID));
                                lastCheckFailed = true;
                                break;
                            }
                        }

                        if (lastCheckFailed)
                        {
                            // Returning false tells the caller to drop this link; no raw points
                            // were set on the factory.
                            return false;
                        }

                        CrossSectionPointList rawHWCrossSectionPoints = new CrossSectionPointList();

                        // HW must run through (have a bottom point for the maxflow table)
                        for (int i = pointList.Count - 1; i >= 0; --i)
                        {
                            ICrossSectionPoint point = pointList[i];
                            // The left half is walked from top to bottom at minus half the width,
                            // so the polygon starts at the highest point on the left side.
                            rawHWCrossSectionPoints.Add(new CrossSectionPoint(-point.Z / 2, point.X));
                        }

                        for (int i = 0; i < pointList.Count; ++i)
                        {
                            ICrossSectionPoint point = pointList[i];
                            // A zero width at the lowest height was already added as the centre
                            // point by the left walk, so it is skipped to avoid a duplicate bottom
                            // point. Example: heights 0 and 1 with widths 0 and 2 give (-1,1),
                            // (0,0), (1,1).
                            if (i == 0 && point.Z == 0)
                            {
                                continue;
                            }
                            rawHWCrossSectionPoints.Add(new CrossSectionPoint(point.Z / 2, point.X));
                        }

                        double xsMinH = pointList[0].X;
                        double xsMaxH = pointList[pointList.Count - 1].X;

                        if (xsMinH >= xsMaxH)
                        {
                            _diagnostics.Error(new DiagnosticItemID("MU_ERR_XSMinLEXSMax", new DiagnosticsValue(xsMinH, eumItem.eumIL), new DiagnosticsValue(xsMaxH, eumItem.eumIL), new DiagnosticsValue(CS.MUID)));
                        }

                        // Processing levels are spread between the lowest and highest given
                        // height.
                        xsFactory.SetEquidistantProcessingLevelSpecs(50, xsMinH, xsMaxH);
                        xsFactory.SetRawPoints(rawHWCrossSectionPoints);
                    }
                }
                else
                {
                    // Only XZOpen is checked for direction; an open section whose first X exceeds
                    // its last X is reported but still used.
                    if (xsType == muDMCrossSectionRawDataType.XZOpen && pointList[0].X > pointList[pointList.Count - 1].X)
                    {
                        _diagnostics.Error(new DiagnosticItemID("MU_ERR_OpenXSReversed", CS.MUID, new DiagnosticsValue(pointList[0].X, eumItem.eumIL), new DiagnosticsValue(pointList[pointList.Count - 1].X, eumItem.eumIL)));
                    }

                    xsFactory.SetRawPoints(pointList);
                    // Minimum and maximum elevation over all points bound the processing levels.
                    double minElevation = double.MaxValue;
                    double maxElevation = double.MinValue;
                    foreach (var p in pointList)
                    {
                        if (p.Z < minElevation)
                        {
                            minElevation = p.Z;
                        }
                        if (p.Z > maxElevation)
                        {
                            maxElevation = p.Z;
                        }
                    }
                    if (xsType == muDMCrossSectionRawDataType.XZOpen)
                    {
                        // For open sections the upper bound drops to the lower end point. Example:
                        // end levels 5.0 and 4.2 with a deepest point at 1.0 give levels from 1.0
                        // to 4.2.
                        maxElevation = Math.Min(pointList[0].Z, pointList[pointList.Count - 1].Z);
                    }

                    // Checked for every XZ and processed type reaching this branch, closed ones
                    // included; unequal end levels are only a warning.
                    if (pointList[0].Z != pointList.LstPoints[pointList.LstPoints.Count - 1].Z)
                    {
                        _diagnostics.Warning(new DiagnosticItemID("MU_WAR_LeveeEndPointsNotAtSameHeight", CS.MUID));
                    }

                    xsFactory.SetEquidistantProcessingLevelSpecs(50, minElevation, maxElevation);
                }
                // Markers are set for raw-built sections only; processed sections skip this call.
                xsFactory.SetDefaultMarkers();
            }
            // True is returned even when errors such as a reversed open section or too few HW
            // points were logged.
            return true;
        }

        /// <summary>
        /// Translate ams_CRS TypeNo values to a cross section type
        /// </summary>
        /// <param name="msCrs"></param>
        /// <returns></returns>
        internal static muDMCrossSectionRawDataType GetCrossSectionType(ms_CRS msCrs)
        {
            // TypeNo codes 1 to 7 map to HW, XZ and processed layouts, open or closed; a null or
            // other value throws, which CreateCrossSectionData reports per link.
            switch (msCrs.TypeNo)
            {
                case 1:
                    return muDMCrossSectionRawDataType.HWClosed;

                case 2:
                    return muDMCrossSectionRawDataType.HWOpen;

                case 3:
                    return muDMCrossSectionRawDataType.XZClosed;

                case 4:
                    return muDMCrossSectionRawDataType.XZOpen;

                case 5:
                    return muDMCrossSectionRawDataType.ProcessedClosed;

                case 6:
                    return muDMCrossSectionRawDataType.ProcessedOpen;

                case 7:
                    return muDMCrossSectionRawDataType.XZRMOpen;
            }

            throw new Exception("CrossSection TypeNo " + msCrs.TypeNo + " not known");
        }
    }
}
