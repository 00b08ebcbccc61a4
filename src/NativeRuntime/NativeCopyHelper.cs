/*
 * Two field-less value types, each exposing only a static Assign that copies the source instance
 * onto the destination through a pointer-based native routine; neither holds any managed state.
 */
namespace NativeRuntime
{
    [System.Runtime.CompilerServices.NativeCppClass]
    [Microsoft.VisualC.DebugInfoInPDB]
    [Microsoft.VisualC.MiscellaneousBits(64)]
    internal struct NativeCopyHelperA
    {
        [System.Runtime.CompilerServices.SpecialName]
        public static unsafe void Assign(NativeCopyHelperA* destination, NativeCopyHelperA* source)
        {
            // Both pointers must address live instances; no null check is made here.
            NativeMethods.Assign(destination, source);
        }
    }

    [System.Runtime.CompilerServices.NativeCppClass]
    [Microsoft.VisualC.DebugInfoInPDB]
    [Microsoft.VisualC.MiscellaneousBits(64)]
    internal struct NativeCopyHelperB
    {
        [System.Runtime.CompilerServices.SpecialName]
        public static unsafe void Assign(NativeCopyHelperB* destination, NativeCopyHelperB* source)
        {
            NativeMethods.Assign(destination, source);
        }
    }
}
