// Stand-in for the Vintage Story client GUI API, written for this mod: Mono.Cairo's "libcairo-2.dll" is Debian's libcairo.so.2.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Vintagestory.API.Client
{
    static class CairoResolver
    {
        [ModuleInitializer]
        internal static void Init() =>
            NativeLibrary.SetDllImportResolver(typeof(Cairo.Context).Assembly, (name, assembly, path) =>
                name == "libcairo-2.dll" ? NativeLibrary.Load("libcairo.so.2") : IntPtr.Zero);
    }
}
