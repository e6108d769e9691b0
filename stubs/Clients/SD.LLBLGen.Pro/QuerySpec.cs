// Stand-in for the LLBLGen Pro runtime (SD.LLBLGen.Pro.QuerySpec, .QuerySpec.Adapter): the files only import these namespaces, which a type must hold to exist.
namespace SD.LLBLGen.Pro.QuerySpec
{
    internal static class QueryFactory
    {
    }
}

namespace SD.LLBLGen.Pro.QuerySpec.Adapter
{
    internal static class AdapterExtensionMethods
    {
    }
}
