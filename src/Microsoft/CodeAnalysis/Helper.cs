// This is copied straight from C# 8 and ignore unlikely warning about C# languare version.

#pragma warning disable

namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// A marker attribute with no members whose usage covers most kinds of declaration; it is
    /// applied below to IsUnmanagedAttribute.
    /// </summary>
    [System.AttributeUsage(
        System.AttributeTargets.Module
        | System.AttributeTargets.ReturnValue
        | System.AttributeTargets.Delegate
        | System.AttributeTargets.Field
        | System.AttributeTargets.Event
        | System.AttributeTargets.Parameter
        | System.AttributeTargets.Property
        | System.AttributeTargets.GenericParameter
        | System.AttributeTargets.Class | System.AttributeTargets.Struct | System.AttributeTargets.Interface | System.AttributeTargets.Enum | System.AttributeTargets.Constructor | System.AttributeTargets.Method)]
    internal sealed class EmbeddedAttribute : System.Attribute { }
}

#pragma warning disable
namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Declaring this type in this namespace lets code use the unmanaged generic constraint, which
    /// C# records with an attribute of this name; one use per target, not inherited.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, Inherited = false, AllowMultiple = false)]
    [Microsoft.CodeAnalysis.Embedded]
    internal sealed class IsUnmanagedAttribute : Attribute
    {
        /// <summary>
        /// Takes no arguments and stores nothing, so the attribute's presence alone carries
        /// meaning.
        /// </summary>
        public IsUnmanagedAttribute() { }
    }
}
#pragma warning restore
