using System;

namespace HidLib.Properties
{
    /// <summary>
    /// Allows Inspect-Code to check the outcome of a method.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true, Inherited = true)]
    public sealed class ContractAnnotationAttribute : Attribute
    {
        /// <summary>
        /// A constructor to annotate the method with.
        /// </summary>
        /// <param name="contract"><b>Inspect-Code</b> will check for the return value, to match this annotation</param>
        public ContractAnnotationAttribute([NotNull] string contract)
            : this(contract, false)
        {
        }

        /// <summary>
        /// A constructor to annotate the method with, optionally forcing full states.
        /// </summary>
        /// <param name="contract"><b>Inspect-Code</b> will check for the return value, to match this annotation</param>
        /// <param name="forceFullStates">Whether all states must be given.</param>
        public ContractAnnotationAttribute([NotNull] string contract, bool forceFullStates)
        {
            // The contract text is stored unchanged. Nothing here parses or checks it.
            Contract = contract;
            // The single-argument constructor always passes false here.
            ForceFullStates = forceFullStates;
        }

        /// <summary>
        /// The contract annotation text.
        /// </summary>
        public string Contract { get; private set; }
        /// <summary>
        /// Whether all states must be given.
        /// </summary>
        public bool ForceFullStates { get; private set; }
    }
}
