/*
 * Texts that this assembly's agents write.
 */
namespace MInfraIS2Agents
{
    internal static class AssemblyText
    {
        internal const string ST_C5 = "disposed in state ";
    }
}
