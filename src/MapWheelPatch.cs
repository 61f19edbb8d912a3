/*
 * Collects the instructions and counts the calls to the original method. Only when there is
 * exactly one call is its operand swapped for the replacement. Otherwise it calls warn and returns
 * the instructions unchanged, leaving the game's wheel handling as it was.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace CyriBex.Travel
{
    // Stateless transpiler seam for the panel wheel: it replaces one known
    // wheel call and warns when that target is absent, instead of failing
    // silently.
    public static class MapWheelPatch
    {
        public static IEnumerable<CodeInstruction> Rewrite(
            IEnumerable<CodeInstruction> instructions,
            MethodInfo original, MethodInfo replacement, Action<string> warn)
        {
            var list = instructions.ToList();
            int count = original == null ? 0 : list.Count(i => i.Calls(original));
            // Zero calls and two or more calls are both refused, as are null methods, which are
            // reported as a count of 0.
            if (original == null || replacement == null || count != 1)
            {
                warn("Travel map wheel patch expected one wheel call; found "
                     + count + ". Panel wheel suppression is unavailable for this game build.");
                return list;
            }
            foreach (var instruction in list)
                if (instruction.Calls(original)) instruction.operand = replacement;
            return list;
        }
    }
}
