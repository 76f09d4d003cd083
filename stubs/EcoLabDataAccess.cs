// Stand-in for the engine's water quality (EcoLab) setup model (LANNOLOR.Mike1D.EcoLabDataAccess):
// plain data holders.

using System.Collections.Generic;
using LANNOLOR.Mike1D.Generic;

namespace LANNOLOR.Mike1D.EcoLabDataAccess
{
    public enum IntegrationMethods
    {
        EulerExplicit,
        EulerImplicit,
        RungeKutta,
    }

    public class EcoLabComponent
    {
        public int ADComponentIndex { get; set; }

        public double ConversionFactor { get; set; }

        public int EcoLabId { get; set; }
    }

    public class EcoLabConstant
    {
        public double DefaultValue { get; set; }

        public string Description { get; set; }

        public int EcoLabId { get; set; }

        public bool IsGlobal { get; set; }
    }

    public class EcoLabForcing
    {
        public enum TimeTypes
        {
            EpsTimes,
            FixedTimes,
        }

        public double ConstantValue { get; set; }

        public string Description { get; set; }

        public int EcoLabId { get; set; }

        public bool IsGlobal { get; set; }

        public TimeTypes Timetype { get; set; }

        public IFilePath TsFileName { get; set; }

        public int TsItemNumber { get; set; }
    }

    public class EcoLabOutput
    {
        public string Description { get; set; }

        public int EcoLabId { get; set; }

        public bool Select { get; set; }
    }

    public class EcoLabModel
    {
        public List<EcoLabComponent> Components { get; set; } = new List<EcoLabComponent>();

        public List<EcoLabConstant> Constants { get; set; } = new List<EcoLabConstant>();

        public IFilePath EcoLabTemplateFilePath { get; set; }

        public List<EcoLabForcing> Forcings { get; set; } = new List<EcoLabForcing>();

        public string Id { get; set; }

        public IntegrationMethods IntegrationMethod { get; set; }

        public int LocalId { get; set; }

        public IList<EcoLabOutput> OutputAuxiliary { get; set; } = new List<EcoLabOutput>();

        public IList<EcoLabOutput> OutputDerived { get; set; } = new List<EcoLabOutput>();

        public IList<EcoLabOutput> OutputProcesses { get; set; } = new List<EcoLabOutput>();

        public bool UpdatePerTimeStep { get; set; }

        public int UpdateTimeStepFrequency { get; set; }
    }

    public class EcoLabData
    {
        public List<EcoLabModel> Models { get; set; } = new List<EcoLabModel>();

        // Model index per location: global, per node and per reach.
        public SpatialValue<int> NetworkModel { get; set; } = new SpatialValue<int>();
    }
}
