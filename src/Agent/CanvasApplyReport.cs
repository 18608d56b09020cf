using System.Collections.Generic;

namespace PilotGH.Agent
{
    /// <summary>
    /// Outcome of applying one canvas mutation set.
    /// </summary>
    internal class CanvasApplyReport
    {
        /// <summary>True when the batch was committed successfully.</summary>
        public bool Success { get; set; }

        /// <summary>True when the apply was discarded and the
        /// pre-apply canvas was restored.</summary>
        public bool RolledBack { get; set; }

        /// <summary>The batch was rejected before any mutation.</summary>
        public bool PreflightFailed { get; set; }

        /// <summary>Number of collisions found after apply.</summary>
        public int CollisionCount { get; set; }

        /// <summary>Number of runtime errors present after apply that were
        /// not present before it.</summary>
        public int NewRuntimeErrorCount { get; set; }

        /// <summary>Total number of errors.</summary>
        public int ErrorCount { get; set; }

        /// <summary>Human readable outcome.</summary>
        public string Mode { get; set; }

        /// <summary>
        /// Revision markers from before and after the apply, filled in by the code that produces
        /// the report.
        /// </summary>
        public string RevisionBefore { get; set; }
        public string RevisionAfter { get; set; }
        /// <summary>
        /// Has no initializer, so it stays null unless it is set explicitly.
        /// </summary>
        public IReadOnlyList<string> Errors { get; set; }
        /// <summary>
        /// Lists the messages counted by NewRuntimeErrorCount. Like Errors, it stays null unless
        /// set.
        /// </summary>
        public IReadOnlyList<string> NewRuntimeErrors { get; set; }
    }
}
