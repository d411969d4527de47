/*
 * Adds one empty static method to a partial class that extends ConvTableDoubleMap.
 */
namespace com.ibm.as400.access {
    using IKVM.Attributes;
    using IKVM.Runtime;
    using java.lang;
    using System.Runtime.CompilerServices;

    internal partial class ConvTable835 : ConvTableDoubleMap {
        /// <summary>
        /// The body is empty, so calling cer has no effect.
        /// </summary>
        [SpecialName]
        public static void cer() {
        }
    }
}
