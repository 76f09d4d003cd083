// Stand-in for the engine's cross-section model (LANNOLOR.Mike1D.CrossSectionModule): the factory keeps
// what it is given (no cross-section processing), and CrossSectionData does the lookups the bridge relies on.

using System;
using System.Collections;
using System.Collections.Generic;
using LANNOLOR.Mike1D.Generic;

namespace LANNOLOR.Mike1D.CrossSectionModule
{
    public enum CrossSectionType
    {
        SedimentHeightTable,
        SizeTable,
        TabulatedCrossSection,
        UserDefinedCrossSections
    }

    public enum RadiusType
    {
        LateralExtension,
        RadiusBetweenLimits
    }

    public enum ResistanceDepthDependence
    {
        Dependent,
        Independent
    }

    public enum ResistanceDistribution
    {
        Constant,
        TypicalRiverPreprocessed,
        VerticalInterpolation
    }

    public enum ResistanceFormulation
    {
        HazenWilliamsC,
        ManningK,
        ManningN,
        StricklerKs
    }

    public enum StandardCrossSectionType
    {
        Circular,
        Eggshape,
        Oshape
    }

    public enum TopExtensionType
    {
        ClosedOnBothSides,
        ClosedOnOneSide
    }

    public interface ICrossSectionPoint
    {
        double X { get; }

        double Z { get; }
    }

    public class CrossSectionPoint : ICrossSectionPoint
    {
        public CrossSectionPoint(double x, double z)
        {
            X = x;
            Z = z;
        }

        public double X { get; set; }

        public double Z { get; set; }
    }

    // LstPoints is the live backing list: the caller sorts it in place and reads the result back
    // through this list's indexer, Count and enumerator.
    public class CrossSectionPointList : IEnumerable<ICrossSectionPoint>
    {
        public List<ICrossSectionPoint> LstPoints { get; } = new List<ICrossSectionPoint>();

        public int Count
        {
            get { return LstPoints.Count; }
        }

        public ICrossSectionPoint this[int index]
        {
            get { return LstPoints[index]; }
        }

        public void Add(ICrossSectionPoint point)
        {
            LstPoints.Add(point);
        }

        public void AddRange(IEnumerable<ICrossSectionPoint> points)
        {
            LstPoints.AddRange(points);
        }

        public IEnumerator<ICrossSectionPoint> GetEnumerator()
        {
            return LstPoints.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class FlowResistance
    {
        public ResistanceFormulation Formulation { get; set; }

        public ResistanceDistribution ResistanceDistribution { get; set; }

        public double ResistanceValue { get; set; }

        // Values of SetExponentValues (vertical interpolation between bottom and top).
        public double Exponent { get; set; }

        public double BottomValue { get; set; }

        public double TopValue { get; set; }

        public void SetExponentValues(double exponent, double bottom, double top)
        {
            Exponent = exponent;
            BottomValue = bottom;
            TopValue = top;
        }
    }

    // What the factory was given for one section. Settings never given stay null.
    public class XSBase
    {
        public string Name { get; set; }

        public CrossSectionPointList RawPoints { get; set; }

        public FlowResistance FlowResistance { get; set; }

        public double[] ProcessedLevels { get; set; }

        public double[] ProcessedFlowAreas { get; set; }

        public double[] ProcessedRadii { get; set; }

        public double[] ProcessedWidths { get; set; }

        public double[] ProcessedAdditionalSurfaceAreas { get; set; }

        public double[] ProcessedResistanceFactors { get; set; }

        public TopExtensionType? TopExtension { get; set; }

        public RadiusType? RadiusType { get; set; }

        public ResistanceDistribution? ResistanceDistribution { get; set; }

        // Values of SetEquidistantProcessingLevelSpecs; count 0 when not given.
        public int ProcessingLevelCount { get; set; }

        public double ProcessingLevelMin { get; set; }

        public double ProcessingLevelMax { get; set; }

        public bool IsSymmetric { get; set; }

        public bool HasDefaultMarkers { get; set; }

        public bool NeedsLocation { get; set; }

        internal XSBase Copy()
        {
            return (XSBase)MemberwiseClone();
        }
    }

    // Circular, egg-shaped and O-shaped pipes.
    public class XSCircularPreprocessed : XSBase
    {
        public double Diameter { get; set; }

        public StandardCrossSectionType StandardType { get; set; }
    }

    public class XSRectangular : XSBase
    {
        public double Width { get; set; }

        public double Height { get; set; }

        public int NumberOfLevels { get; set; }
    }

    // Closed section from raw points.
    public class XSPolygon : XSBase
    {
    }

    // Open section from raw points.
    public class XSOpen : XSBase
    {
    }

    public interface ICrossSection
    {
        XSBase BaseCrossSection { get; }

        ILocation Location { get; set; }

        string TopoID { get; }

        object Clone();
    }

    public class CrossSection : ICrossSection
    {
        public XSBase BaseCrossSection { get; set; }

        public ILocation Location { get; set; }

        // Empty means "not tied to a topography": such a section matches any topo id in the lookups.
        public string TopoID { get; set; } = string.Empty;

        // Independent copy; the location is copied as well, since the caller moves the copy.
        public object Clone()
        {
            return new CrossSection
            {
                BaseCrossSection = BaseCrossSection?.Copy(),
                Location = CopyLocation(Location),
                TopoID = TopoID
            };
        }

        private static ILocation CopyLocation(ILocation location)
        {
            if (location == null)
            {
                return null;
            }
            if (location is ZLocation zLocation)
            {
                return new ZLocation(zLocation.ID, zLocation.Chainage) { Z = zLocation.Z };
            }
            return new Location(location.ID, location.Chainage);
        }
    }

    // Collects the Build*/Set* calls; GetCrossSection returns a new section from them. A Build* call
    // starts a new section (the factory is reused for several located sections).
    public class CrossSectionFactory
    {
        private XSBase _xs = new XSBase();
        private ILocation _location;
        private bool _needsLocation;

        public void BuildCircularPreprocessed(double diameter, StandardCrossSectionType type)
        {
            Start(new XSCircularPreprocessed { Diameter = diameter, StandardType = type });
        }

        public void BuildRectangularPolygon(double width, double height, int numberOfLevels)
        {
            Start(new XSRectangular { Width = width, Height = height, NumberOfLevels = numberOfLevels });
        }

        public void BuildPolygon(string name)
        {
            Start(new XSPolygon { Name = name });
        }

        public void BuildOpen(string name)
        {
            Start(new XSOpen { Name = name });
        }

        public void CrossSectionIsSymmetric()
        {
            _xs.IsSymmetric = true;
        }

        public void CrossSectionNeedsLocation()
        {
            _needsLocation = true;
        }

        public void SetDefaultMarkers()
        {
            _xs.HasDefaultMarkers = true;
        }

        public void SetEquidistantProcessingLevelSpecs(int count, double min, double max)
        {
            _xs.ProcessingLevelCount = count;
            _xs.ProcessingLevelMin = min;
            _xs.ProcessingLevelMax = max;
        }

        public void SetFlowResistance(FlowResistance flowResistance)
        {
            _xs.FlowResistance = flowResistance;
        }

        public void SetLocation(ZLocation location)
        {
            _location = location;
        }

        public void SetProcessedData(double[] levels, double[] flowAreas, double[] radii, double[] widths, double[] additionalSurfaceAreas, double[] resistanceFactors)
        {
            _xs.ProcessedLevels = levels;
            _xs.ProcessedFlowAreas = flowAreas;
            _xs.ProcessedRadii = radii;
            _xs.ProcessedWidths = widths;
            _xs.ProcessedAdditionalSurfaceAreas = additionalSurfaceAreas;
            _xs.ProcessedResistanceFactors = resistanceFactors;
        }

        public void SetRadiusType(RadiusType type)
        {
            _xs.RadiusType = type;
        }

        public void SetRawPoints(CrossSectionPointList points)
        {
            _xs.RawPoints = points;
        }

        public void SetResistanceDistribution(ResistanceDistribution distribution)
        {
            _xs.ResistanceDistribution = distribution;
        }

        public void SetTopExtension(TopExtensionType type)
        {
            _xs.TopExtension = type;
        }

        // The standard pipe shapes take their resistance from the pipe material; every other kind
        // from the link.
        public ResistanceDepthDependence GetDepthDependence()
        {
            return _xs is XSCircularPreprocessed ? ResistanceDepthDependence.Dependent : ResistanceDepthDependence.Independent;
        }

        // The factory calls name no topography, so the section's TopoID stays empty.
        public ICrossSection GetCrossSection()
        {
            XSBase xs = _xs.Copy();
            xs.NeedsLocation = _needsLocation;
            return new CrossSection { BaseCrossSection = xs, Location = _location };
        }

        private void Start(XSBase xs)
        {
            _xs = xs;
            _location = null;
        }
    }

    // All sections in the order added. Global sections (AddGlobal) apply to a whole reach; located
    // sections (Add) are searched by reach id (Location.ID) and chainage.
    public class CrossSectionData : IEnumerable<ICrossSection>
    {
        private readonly List<ICrossSection> _all = new List<ICrossSection>();
        private readonly List<ICrossSection> _located = new List<ICrossSection>();
        private readonly Dictionary<ICrossSection, string> _globalReachIds = new Dictionary<ICrossSection, string>();

        public void Add(ICrossSection crossSection)
        {
            _all.Add(crossSection);
            _located.Add(crossSection);
        }

        public void AddGlobal(ICrossSection crossSection, string reachId)
        {
            _all.Add(crossSection);
            _globalReachIds[crossSection] = reachId;
        }

        // Reach id a section was added for with AddGlobal, null for located sections.
        public string GetGlobalReachId(ICrossSection crossSection)
        {
            string reachId;
            return _globalReachIds.TryGetValue(crossSection, out reachId) ? reachId : null;
        }

        public ICrossSection FindGlobalCrossSection(string reachId, string topoId)
        {
            foreach (ICrossSection crossSection in _all)
            {
                string globalReachId;
                if (_globalReachIds.TryGetValue(crossSection, out globalReachId) && globalReachId == reachId && TopoMatches(crossSection, topoId))
                {
                    return crossSection;
                }
            }
            return null;
        }

        // The located section of the reach nearest to the chainage (the first one on a tie).
        public ICrossSection FindClosestCrossSection(ILocation location, string topoId)
        {
            ICrossSection closest = null;
            double closestDistance = double.MaxValue;
            foreach (ICrossSection crossSection in Candidates(location, topoId))
            {
                double distance = System.Math.Abs(crossSection.Location.Chainage - location.Chainage);
                if (distance < closestDistance)
                {
                    closest = crossSection;
                    closestDistance = distance;
                }
            }
            return closest;
        }

        // left: nearest located section at or before the chainage; right: nearest at or after it.
        // The flag is not used by the stand-in.
        public void FindNeighborCrossSections(ILocation location, string topoId, bool flag, ref ICrossSection left, ref ICrossSection right)
        {
            left = null;
            right = null;
            foreach (ICrossSection crossSection in Candidates(location, topoId))
            {
                double chainage = crossSection.Location.Chainage;
                if (chainage <= location.Chainage && (left == null || chainage > left.Location.Chainage))
                {
                    left = crossSection;
                }
                if (chainage >= location.Chainage && (right == null || chainage < right.Location.Chainage))
                {
                    right = crossSection;
                }
            }
        }

        public IEnumerator<ICrossSection> GetEnumerator()
        {
            return _all.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private IEnumerable<ICrossSection> Candidates(ILocation location, string topoId)
        {
            foreach (ICrossSection crossSection in _located)
            {
                if (crossSection.Location != null && crossSection.Location.ID == location.ID && TopoMatches(crossSection, topoId))
                {
                    yield return crossSection;
                }
            }
        }

        // A section or a request without a topo id matches any topo id.
        private static bool TopoMatches(ICrossSection crossSection, string topoId)
        {
            return string.IsNullOrEmpty(crossSection.TopoID) || string.IsNullOrEmpty(topoId) || crossSection.TopoID == topoId;
        }
    }

    // The engine reads its binary natural-channel file here; the stand-in returns an empty collection.
    public class CrossSectionDataFactory
    {
        public CrossSectionData Open(Connection connection, IDiagnostics diagnostics)
        {
            // The file handed must exist: opening it throws when not.
            System.IO.File.OpenRead(connection.FilePath.FullFilePath).Dispose();
            return new CrossSectionData();
        }
    }
}
