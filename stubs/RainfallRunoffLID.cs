// Stand-in for the engine's low-impact development (LID) setup model
// (LANNOLOR.Mike1D.RainfallRunoffModule.LID): plain data holders. Each LID kind carries the layers
// it physically has, as live layer objects.

namespace LANNOLOR.Mike1D.RainfallRunoffModule.LID
{
    // Numbered as the database's msm_LIDcontrol.LIDTypeNo, which src casts directly (unlike
    // SFlowCalculationNo, which it shifts by one), so the codes are taken as 0-based, in the order
    // src's LID switch lists the kinds. The database's own numbering is not visible in src.
    public enum LidTypes
    {
        BioRetentionCell = 0,
        PorousPavement = 1,
        InfiltrationTrench = 2,
        RainBarrel = 3,
        VegetativeSwale = 4,
        RainGarden = 5,
        GreenRoof = 6,
    }

    public interface IStormwaterLID
    {
    }

    public interface IStormwaterLIDSurface
    {
        LIDLayerSurface Surface { get; }
    }

    public interface IStormwaterLIDPavement
    {
        LIDLayerPavement Pavement { get; }
    }

    public interface IStormwaterLIDSoil
    {
        LIDLayerSoil Soil { get; }
    }

    public interface IStormwaterLIDStorage
    {
        LIDLayerStorage Storage { get; }
    }

    public interface IStormwaterLIDDrainMat
    {
        LIDLayerDrainMat DrainMat { get; }
    }

    public class LIDLayerSurface
    {
        public double ManningM { get; set; }

        public double Slope { get; set; }

        public double StorageHeight { get; set; }

        public double VegetationFraction { get; set; }
    }

    public class LIDLayerPavement
    {
        public double CloggingFactor { get; set; }

        public double ImperviousFraction { get; set; }

        public double Permeability { get; set; }

        public double Porosity { get; set; }

        public double Thickness { get; set; }
    }

    public class LIDLayerSoil
    {
        // src sets it from msm_LIDcontrol.SFlowCalculationNo - 1, so stored 1 is 0. Taken to be
        // the two ways the soil parameters describe: 1 = constant infiltration and leakage
        // capacities, 2 = Green-Ampt (the Ga* values). The database's own meaning is not in src.
        public enum FlowType
        {
            ConstantCapacity = 0,
            GreenAmpt = 1,
        }

        public double FieldCapacity { get; set; }

        public FlowType FlowMethod { get; set; }

        public double GaConductivity { get; set; }

        public double GaConductivityCoefficient { get; set; }

        public double GaSuctionHead { get; set; }

        public double InfiltrationCapacity { get; set; }

        public double LeakageCapacity { get; set; }

        public double Porosity { get; set; }

        public double Thickness { get; set; }

        public double WiltingPoint { get; set; }
    }

    public class LIDLayerStorage
    {
        public double CloggingFactor { get; set; }

        public double Conductivity { get; set; }

        public double DrainageCapacity { get; set; }

        public double DrainageDelay { get; set; }

        public double DrainageExponent { get; set; }

        public double DrainageInfiltrationFactor { get; set; }

        public double DrainageOffset { get; set; }

        public double Height { get; set; }

        public double Porosity { get; set; }
    }

    public class LIDLayerDrainMat
    {
        public double ManningM { get; set; }

        public double Porosity { get; set; }

        public double Thickness { get; set; }
    }

    public abstract class LIDBase : IStormwaterLID
    {
        public double Area { get; set; }

        public string Name { get; set; }

        public int NumberOfUnits { get; set; }

        public double TotalCollectingArea { get; set; }

        public double Width { get; set; }
    }

    // Surface, soil and a storage layer with drain (also used for rain gardens).
    public class BioRetentionCell : LIDBase, IStormwaterLIDSurface, IStormwaterLIDSoil, IStormwaterLIDStorage
    {
        public LIDLayerSurface Surface { get; set; } = new LIDLayerSurface();

        public LIDLayerSoil Soil { get; set; } = new LIDLayerSoil();

        public LIDLayerStorage Storage { get; set; } = new LIDLayerStorage();
    }

    // Surface, soil and a drainage mat.
    public class GreenRoof : LIDBase, IStormwaterLIDSurface, IStormwaterLIDSoil, IStormwaterLIDDrainMat
    {
        public LIDLayerSurface Surface { get; set; } = new LIDLayerSurface();

        public LIDLayerSoil Soil { get; set; } = new LIDLayerSoil();

        public LIDLayerDrainMat DrainMat { get; set; } = new LIDLayerDrainMat();
    }

    // Surface and a gravel storage layer with drain.
    public class InfiltrationTrench : LIDBase, IStormwaterLIDSurface, IStormwaterLIDStorage
    {
        public LIDLayerSurface Surface { get; set; } = new LIDLayerSurface();

        public LIDLayerStorage Storage { get; set; } = new LIDLayerStorage();
    }

    // Surface, pavement, soil and a storage layer with drain.
    public class PorousPavement : LIDBase, IStormwaterLIDSurface, IStormwaterLIDPavement, IStormwaterLIDSoil, IStormwaterLIDStorage
    {
        public LIDLayerSurface Surface { get; set; } = new LIDLayerSurface();

        public LIDLayerPavement Pavement { get; set; } = new LIDLayerPavement();

        public LIDLayerSoil Soil { get; set; } = new LIDLayerSoil();

        public LIDLayerStorage Storage { get; set; } = new LIDLayerStorage();
    }

    // Surface only.
    public class VegetativeSwale : LIDBase, IStormwaterLIDSurface
    {
        public LIDLayerSurface Surface { get; set; } = new LIDLayerSurface();

        public double SoilInfiltrationCapacity { get; set; }

        public double SurfaceDepressionStorageHeight { get; set; }

        public double SurfaceSideSlope { get; set; }
    }

    // A storage layer with drain only.
    public class RainBarrel : IStormwaterLID, IStormwaterLIDStorage
    {
        public double BarrelArea { get; set; }

        public string Name { get; set; }

        public LIDLayerStorage Storage { get; set; } = new LIDLayerStorage();

        public double TotalCollectingArea { get; set; }
    }
}
