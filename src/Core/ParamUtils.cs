using System;
using Grasshopper.Kernel;

namespace PilotGH.Core
{
    /// <summary>
    /// Shared utility for getting clean type names from Grasshopper parameters.
    /// </summary>
    internal static class ParamUtils
    {
        /// <summary>
        /// Returns the first generic argument found up the type chain without its GH_ or IGH_
        /// prefix, e.g. GH_Point becomes Point. Otherwise it returns the class name without Param_.
        /// </summary>
        public static string SafeGetTypeName(IGH_Param param)
        {
            // First try generic type argument
            for (Type t = param.GetType(); t != null; t = t.BaseType)
                if (t.IsGenericType)
                {
                    string gName = t.GetGenericArguments()[0].Name;
                    if (gName.StartsWith("GH_")) gName = gName.Substring(3);
                    if (gName.StartsWith("IGH_")) gName = gName.Substring(4);
                    return gName;
                }

            // Fallback: strip "Param_" prefix to get short type name
            string full = param.GetType().Name;
            if (full.StartsWith("Param_"))
                return full.Substring(6);
            return full;
        }
    }
}
