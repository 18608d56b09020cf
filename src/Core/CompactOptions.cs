/*
 * Carries an optional viewport rectangle plus lists of selected and error component GUIDs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace PilotGH.Core
{
    public class CompactOptions
    {
        public RectangleF? ViewportBounds { get; set; }
        public List<Guid> SelectedGuids { get; set; }
        public List<Guid> ErrorGuids { get; set; }
    }
}
