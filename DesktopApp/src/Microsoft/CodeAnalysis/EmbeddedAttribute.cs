/*
 * Declares an internal marker attribute that RefSafetyRulesAttribute carries, keeping such
 * declarations local to this assembly.
 */
namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Permitted on types, constructors, methods, properties, fields, events, interfaces and
    /// delegates.
    /// </summary>
    [global::System.AttributeUsage(global::System.AttributeTargets.Class | global::System.AttributeTargets.Struct | global::System.AttributeTargets.Enum | global::System.AttributeTargets.Constructor | global::System.AttributeTargets.Method | global::System.AttributeTargets.Property | global::System.AttributeTargets.Field | global::System.AttributeTargets.Event | global::System.AttributeTargets.Interface | global::System.AttributeTargets.Delegate)]
    internal sealed class EmbeddedAttribute : global::System.Attribute { }
}
