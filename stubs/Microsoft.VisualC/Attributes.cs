// Stand-in for .NET Framework's Microsoft.VisualC attributes, which .NET lacks: plain markers that
// carry no behaviour, so src/NativeRuntime/NativeCopyHelper.cs compiles.
using System;

namespace Microsoft.VisualC
{
    [AttributeUsage(AttributeTargets.All)]
    internal sealed class DebugInfoInPDBAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All)]
    internal sealed class MiscellaneousBitsAttribute : Attribute
    {
        public MiscellaneousBitsAttribute(int miscellaneousBits)
        {
            MiscellaneousBits = miscellaneousBits;
        }

        public int MiscellaneousBits { get; }
    }
}
