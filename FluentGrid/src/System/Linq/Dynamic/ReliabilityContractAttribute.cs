/*
 * An attribute that records a consistency guarantee and a Cer value given at construction and
 * exposes them read-only. It can mark assemblies, classes, structs, constructors, methods and
 * interfaces, and it is not inherited.
 */
namespace System.Linq.Dynamic
{
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Interface, Inherited = false)]
    public sealed class ReliabilityContractAttribute : Attribute
    {
        private readonly Cer _cer;
        private readonly Consistency _consistency;

        public ReliabilityContractAttribute(Consistency consistencyGuarantee, Cer cer)
        {
            _consistency = consistencyGuarantee;
            _cer = cer;
        }

        public Cer Cer
        {
            get
            {
                return this._cer;
            }
        }

        public Consistency ConsistencyGuarantee
        {
            get
            {
                return this._consistency;
            }
        }
    }
}
