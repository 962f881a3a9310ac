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
        /// <param name="fdt"><b>Inspect-Code</b> will check for the return value, to match this annotation</param>
        public ContractAnnotationAttribute([NotNull] string fdt)
            : this(fdt, false)
        {
        }

        /// <summary>
        /// A constructor to annotate the method with, optionally forcing full states.
        /// </summary>
        /// <param name="fdt"><b>Inspect-Code</b> will check for the return value, to match this annotation</param>
        /// <param name="forceFullStates">Whether all states must be given.</param>
        public ContractAnnotationAttribute([NotNull] string fdt, bool forceFullStates)
        {
            // The contract text is stored unchanged. Nothing here parses or checks it.
            FDT = fdt;
            // The single-argument constructor always passes false here.
            ForceFullStates = forceFullStates;
        }

        /// <summary>
        /// The contract annotation text.
        /// </summary>
        public string FDT { get; private set; }
        /// <summary>
        /// Whether all states must be given.
        /// </summary>
        public bool ForceFullStates { get; private set; }
    }
}
