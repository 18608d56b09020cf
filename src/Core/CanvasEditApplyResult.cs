/*
 * Holds the outcome of applying a canvas edit: success, rollback and preflight flags, a collision
 * count, revisions before and after, error lists and touched GUIDs, with every collection starting
 * empty.
 */
using System;
using System.Collections.Generic;

namespace PilotGH.Core
{
    public class CanvasEditApplyResult
    {
        public bool Success { get; set; }
        public bool RolledBack { get; set; }
        public bool PreflightFailed { get; set; }
        public int CollisionCount { get; set; }
        public string? RevisionBefore { get; set; }
        public string? RevisionAfter { get; set; }
        public List<string> Errors { get; set; } = new List<string>();
        public List<string> NewRuntimeErrors { get; set; } = new List<string>();
        public HashSet<Guid> TouchedGuids { get; set; } = new HashSet<Guid>();
    }
}
