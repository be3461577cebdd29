/*
 * Defines an internal, module-level attribute holding a single ref safety rules version number,
 * set once through its constructor.
 */
namespace System.Runtime.CompilerServices
{
    [global::System.AttributeUsage(
    global::System.AttributeTargets.Module,
    AllowMultiple = false, Inherited = false)]
    [global::Microsoft.CodeAnalysis.Embedded]
    internal sealed class RefSafetyRulesAttribute : global::System.Attribute
    {
        public readonly int Version;

        public RefSafetyRulesAttribute(int version)
        {
            Version = version;
        }
    }
}
