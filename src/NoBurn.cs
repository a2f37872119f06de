/*
 * Rewrites CookingStation.UpdateCooking so each read of the station's overcook setting passes
 * through CanOvercook, which answers false whenever the feature is active.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace BrireNo
{
    /// <summary>
    /// Food left too long on a cooking station turns to burned lumps. This feature forbids that.
    ///
    /// CookingStation.UpdateCooking is transpiled: every load of m_canOvercookItems is followed by
    /// a call to NoBurn.CanOvercook, so the filter lives in compiled C# and the station's own
    /// setting only counts while the feature is off.
    /// </summary>
    internal static class NoBurn
    {
        /// <summary>
        /// Read on every CanOvercook call, so toggling the option takes effect without patching
        /// again.
        /// </summary>
        public static bool Active =>
            Cfg.IsActive && Cfg.PreventBurnedFood != null && Cfg.PreventBurnedFood.Value;

        /// <summary>Stations eligible for overcooking when the feature is off; otherwise never.</summary>
        public static bool CanOvercook(bool stationCanOvercook) =>
            stationCanOvercook && !Active;

        /// <summary>How many instructions were rewritten; -1 until the transpiler has run.</summary>
        public static int Rewrites = -1;

        internal static IEnumerable<CodeInstruction> UpdateCooking_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Being an iterator, this runs as the sequence is consumed. Each inserted call pops
            // the loaded bool and pushes the filtered one, so the stack stays balanced. Rewrites
            // is set only after the last instruction is yielded; 0 means the field load was never
            // found.
            FieldInfo fCanOvercook = AccessTools.Field(typeof(CookingStation), "m_canOvercookItems");
            MethodInfo filter = AccessTools.Method(typeof(NoBurn), nameof(CanOvercook));
            int rewritten = 0;
            foreach (CodeInstruction ci in instructions)
            {
                yield return ci;
                if (ci.opcode == OpCodes.Ldfld && ci.operand is FieldInfo f && f == fCanOvercook)
                {
                    yield return new CodeInstruction(OpCodes.Call, filter);
                    rewritten++;
                }
            }
            Rewrites = rewritten;
        }
    }
}
