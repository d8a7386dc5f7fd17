#pragma warning disable
namespace System.Runtime.CompilerServices
{

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property |
        AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter |
        AttributeTargets.ReturnValue | AttributeTargets.GenericParameter
            , AllowMultiple = false, Inherited = false
            )]
    internal sealed class NullableAttribute : Attribute
    {
        /// <summary>
        /// The single-byte constructor wraps its flag in a one-element array, so readers get an
        /// array from either constructor.
        /// </summary>
        public readonly byte[] NullableFlags;

        // single flag
        public NullableAttribute(byte flag) => NullableFlags = new byte[] { flag };

        // array of bytes
        public NullableAttribute(byte[] flags) => NullableFlags = flags;
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute
    {
        public readonly byte Flag;

        public NullableContextAttribute(byte flag) => Flag = flag;
    }


    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : Attribute
    {
        public readonly int Version;

        public RefSafetyRulesAttribute(int version) => Version = version;
    }
}
