namespace System.Runtime.CompilerServices
{
    /// <summary>  
    /// Indicates that the compiler can accept null as a valid 
    /// return or assignment value. 
    /// </summary> 
    /// <remarks>
    /// This attribute can be used in source or added by the compiler prior to emit of metadata. 
    /// </remarks>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    internal sealed partial class NullableAttribute : Attribute
    {
        /// <summary>
        /// Either a single flag for the whole type or one flag per type position.
        /// </summary>
        public readonly byte[] NullableFlags;

        /// <summary>
        /// A single flag is wrapped in a one-element array.
        /// </summary>
        public NullableAttribute(byte c)
        {
            NullableFlags = new byte[] { c };
        }

        public NullableAttribute(byte[] c)
        {
            // The caller's array reference is kept without copying, so later changes to it show
            // here.
            NullableFlags = c;
        }
    }

    /// <summary>  
    /// Indicates that the compiler can accept null as a valid value 
    /// for a field or member.  
    /// </summary> 
    /// <remarks>
    /// This attribute can be used in source or added by the compiler prior to emit of metadata.  
    /// </remarks>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
    internal sealed partial class NullableContextAttribute : Attribute
    {
        /// <summary>
        /// A single nullability flag that applies as the default to members of the annotated type
        /// or method.
        /// </summary>
        public readonly byte Flag;

        public NullableContextAttribute(byte c)
        {
            Flag = c;
        }
    }
}
