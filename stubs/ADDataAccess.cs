// Stand-in for the engine's transport (advection-dispersion) setup model (LANNOLOR.Mike1D.ADDataAccess):
// plain data holders, plus helpers that name the per-component result quantities.

using System.Collections.Generic;
using LANNOLOR.Generic.MikeZero;
using LANNOLOR.Mike1D.Generic;

namespace LANNOLOR.Mike1D.ADDataAccess
{
    public class ADAdditionalOutput
    {
        public bool MassBalanceTotalAccumulated { get; set; }

        public bool TransportAccumulated { get; set; }
    }

    public class ADDispersionParameters
    {
        public double Exponent { get; set; }

        public double Factor { get; set; }

        public double MaximumCoefficient { get; set; }

        public double MinimumCoefficient { get; set; }
    }

    public class ADComponent
    {
        public string Id { get; set; }

        public eumQuantity EumQuantity { get; set; }

        // A fresh quantity with the component id, and its eum item and unit (undefined while
        // EumQuantity is not set).
        public Quantity Quantity
        {
            get { return new Quantity(Id, Id, Item, Unit); }
        }

        public SpatialValue<double> DecayCoefficient { get; set; } = new SpatialValue<double>();

        public SpatialValue<double> InitialValues { get; set; } = new SpatialValue<double>();

        internal eumItem Item
        {
            get { return EumQuantity == null ? eumItem.eumIItemUndefined : EumQuantity.Item; }
        }

        internal eumUnit Unit
        {
            get { return EumQuantity == null ? eumUnit.eumUUnitUndefined : EumQuantity.Unit; }
        }
    }

    public class ADComponentData
    {
        public ADAdditionalOutput AdditionalOutput { get; set; } = new ADAdditionalOutput();

        public List<ADComponent> Components { get; set; } = new List<ADComponent>();

        public SpatialValue<ADDispersionParameters> DispersionParameters { get; set; } = new SpatialValue<ADDispersionParameters>();

        public IList<HotstartInfo> HotstartInfos { get; set; } = new List<HotstartInfo>();
    }

    // Per-component quantities: id and description are the component id followed by the kind and
    // the given name, e.g. "Comp1 Mass, Total"; eum item and unit are the component's.
    public static class ADComponentQuantities
    {
        public static Quantity DecayAccQuantity(ADComponent component, string name)
        {
            return Create(component, "Decay, Accumulated, " + name);
        }

        public static Quantity FaceTransport(ADComponent component, object arg)
        {
            return Create(component, "Transport");
        }

        public static Quantity FaceTransport(Quantity quantity)
        {
            return new Quantity(quantity.Id + " Transport", quantity.Description + " Transport", quantity.EumItem, quantity.EumUnit);
        }

        public static Quantity FaceTransportAccumulated(ADComponent component)
        {
            return Create(component, "Transport, Accumulated");
        }

        public static Quantity MassErrorQuantity(ADComponent component, string name)
        {
            return Create(component, "Mass error, " + name);
        }

        public static Quantity MassQuantity(ADComponent component, string name)
        {
            return Create(component, "Mass, " + name);
        }

        private static Quantity Create(ADComponent component, string suffix)
        {
            string id = component.Id + " " + suffix;
            return new Quantity(id, id, component.Item, component.Unit);
        }
    }
}
