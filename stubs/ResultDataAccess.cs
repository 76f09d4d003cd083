// Stand-in for the engine's result specifications (LANNOLOR.Mike1D.ResultDataAccess): plain data holders,
// and a factory that derives the additional and transport result files from the HD/RR ones.

using System.Collections.Generic;
using LANNOLOR.Mike1D.ADDataAccess;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Mike1D.HDParameterDataAccess;

namespace LANNOLOR.Mike1D.ResultDataAccess
{
    public enum ResultSpecificationTypes
    {
        CatchmentDischargeRainfallRunoff,
        StandardCatchment,
        StandardHD,
        StandardRainfallRunoff
    }

    public enum StoringFrequencyUnitTypes
    {
        Date,
        TimeStep
    }

    public interface IRes1DSpatialFilter
    {
    }

    // Selects all items of the kinds whose flag is true.
    public class Res1DSpatialFilterAll : IRes1DSpatialFilter
    {
        public Res1DSpatialFilterAll(bool reaches, bool catchments, bool nodes, bool streams)
        {
            Reaches = reaches;
            Catchments = catchments;
            Nodes = nodes;
            Streams = streams;
        }

        public bool Reaches { get; set; }

        public bool Catchments { get; set; }

        public bool Nodes { get; set; }

        public bool Streams { get; set; }
    }

    // Selects the listed items by id.
    public class Res1DSpatialFilterSet : IRes1DSpatialFilter
    {
        public ICollection<string> Catchments { get; } = new List<string>();

        public ICollection<string> Nodes { get; } = new List<string>();

        public ICollection<string> Reaches { get; } = new List<string>();
    }

    public class ResultSpecification
    {
        public string Id { get; set; }

        public ResultSpecificationTypes Type { get; set; }

        public Connection Connection { get; } = new Connection();

        public IRes1DSpatialFilter DefaultFilter { get; set; }

        // Filters given with SetFilter, per quantity.
        public IDictionary<Quantity, IRes1DSpatialFilter> Filters { get; } = new Dictionary<Quantity, IRes1DSpatialFilter>();

        public int StoringFrequency { get; set; }

        public StoringFrequencyUnitTypes StoringFrequencyType { get; set; }

        public IList<Quantity> What { get; } = new List<Quantity>();

        public void SetFilter(Quantity quantity, IRes1DSpatialFilter filter)
        {
            Filters[quantity] = filter;
        }
    }

    public static class Mike1DResultDataFactory
    {
        // Null when the HD parameters ask for no additional output; otherwise a result file next to
        // the HD one ("HDAdd" appended to its name) holding the asked quantities.
        public static ResultSpecification CreateAdditionalOutputSpecification(HDParameterData hdParameters, ResultSpecification hdResults)
        {
            AdditionalOutput output = hdParameters.AdditionalOutput;
            bool asked = output.Quantities.Count > 0
                || output.FroudeHPoints || output.FroudeQPoints || output.VelocityQPoints || output.Volume
                || output.VolumeInNodesAboveGround || output.VolumeRetainedInMaxInflow
                || output.WaterFlowRateAboveGround || output.WaterSpillDischarge;
            if (!asked)
            {
                return null;
            }

            ResultSpecification spec = CreateNextTo("AdditionalHDResults", hdResults, "HDAdd");
            foreach (Quantity quantity in output.Quantities)
            {
                spec.What.Add(quantity);
            }
            return spec;
        }

        // Null when there are no transport components; otherwise a result file next to the HD one
        // ("AD" appended to its name). The caller adds the quantities.
        public static ResultSpecification CreateADOutputSpecification(string id, ADComponentData adData, ResultSpecification hdResults)
        {
            if (adData == null || adData.Components.Count == 0)
            {
                return null;
            }
            return CreateNextTo(id, hdResults, "AD");
        }

        // As CreateADOutputSpecification, next to the given rainfall-runoff result file.
        public static ResultSpecification CreateADRROutputSpecification(string id, ADComponentData adData, ResultSpecification rrResults)
        {
            if (adData == null || adData.Components.Count == 0)
            {
                return null;
            }
            return CreateNextTo(id, rrResults, "AD");
        }

        private static ResultSpecification CreateNextTo(string id, ResultSpecification source, string nameSuffix)
        {
            var spec = new ResultSpecification
            {
                Id = id,
                Type = source.Type,
                StoringFrequency = source.StoringFrequency,
                StoringFrequencyType = source.StoringFrequencyType
            };
            spec.Connection.FilePath = new FilePath(source.Connection.FilePath);
            spec.Connection.FilePath.FileNameWithoutExtension = source.Connection.FilePath.FileNameWithoutExtension + nameSuffix;
            return spec;
        }
    }
}
