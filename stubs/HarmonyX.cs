// Stand-in for the extras that the plug-in loader's own Harmony build adds to HarmonyLib
// (Harmony.UnpatchSelf, Patches.ILManipulators, Patch.wrapTryCatch), which the NuGet Lib.Harmony lacks.
// This Harmony runs no IL manipulators and wraps no patch in try/catch, so those read as empty and false.
using System.Collections.ObjectModel;

namespace HarmonyLib
{
    public static class HarmonyLoaderExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);

        extension(Patches patches)
        {
            public ReadOnlyCollection<Patch> ILManipulators => new ReadOnlyCollection<Patch>(new Patch[0]);
        }

        extension(Patch patch)
        {
            public bool wrapTryCatch => false;
        }
    }
}
