namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// The Embedded attribute is used to indicate a type is only intended to be usable at compile time and won't be available at runtime.
    /// </summary>
    /// <remarks>
    /// This attribute can be used in source or added by the compiler prior to emit of metadata.
    /// </remarks>
    internal sealed class EmbeddedAttribute : System.Attribute
    {
    }
}
