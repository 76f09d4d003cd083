// Stand-in for host namespaces that src imports without using a type from them. Each holds one
// empty placeholder so that the using directives compile.

namespace LANNOLOR.Amelia.DataModule.Interface.DataType
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace LANNOLOR.Amelia.DataModule.Services.DataSource.Interfaces
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace LANNOLOR.Amelia.ProjectLoaderPFS.Interface.Service
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace LANNOLOR.Amelia.ProjectNodeData.Interface
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace LANNOLOR.Mike1D.ControlModule.ControlMatrixSimulator
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace LANNOLOR.Mike1D.ControlModule.FunctionObjects
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace LANNOLOR.Mike1D.HDParameterDataAccess.Initializer
{
    internal static class NamespacePlaceholder
    {
    }
}
