/*
 * Holds two lists of names, one for patches that applied and one for patches that failed.
 */
using System.Collections.Generic;

namespace BrireNo
{
    internal sealed class PatchReport
    {
        public readonly List<string> Applied = new List<string>();
        public readonly List<string> Failed = new List<string>();
    }
}
