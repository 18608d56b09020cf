// Stand-in for Grasshopper's special objects (the CAD host's node-graph engine): slider, panel,
// toggle, value list and group. Each input object gives its own state as data in a solution.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Special
{
    public class GH_SliderBase
    {
        public decimal Minimum { get; set; } = 0m;
        public decimal Maximum { get; set; } = 1m;
        public decimal Value { get; set; }
    }

    public class GH_NumberSlider : GH_Param<GH_Number>
    {
        public GH_NumberSlider() : base("Number Slider", "Slider", "Params", "Input") { }

        public GH_SliderBase Slider { get; } = new GH_SliderBase();
        public decimal CurrentValue => Slider.Value;

        /// <summary>Sets the value, kept inside the slider's range.</summary>
        public bool SetSliderValue(decimal value)
        {
            // This stub only clamps the value into the range, while Grasshopper's slider also
            // rounds the value to its decimal places and slider type.
            Slider.Value = Math.Max(Slider.Minimum, Math.Min(Slider.Maximum, value));
            ExpireSolution(false);
            return Slider.Value == value;
        }

        internal override SizeF LayoutSize() => new SizeF(160 + 7 * (NickName ?? "").Length, 20);

        internal override void Solve()
        {
            VolatileData.Clear();
            VolatileData.Add((double)CurrentValue);
        }

        internal override void CopyFrom(GH_DocumentObject other)
        {
            base.CopyFrom(other);
            var s = ((GH_NumberSlider)other).Slider;
            Slider.Minimum = s.Minimum;
            Slider.Maximum = s.Maximum;
            Slider.Value = s.Value;
        }
    }

    public class GH_Panel : GH_Param<GH_String>
    {
        public GH_Panel() : base("Panel", "Panel", "Params", "Input") { Optional = true; }

        public string UserText { get; private set; } = "";

        public void SetUserText(string text)
        {
            UserText = text ?? "";
            ExpireSolution(false);
        }

        internal override SizeF LayoutSize() => new SizeF(150, 100);

        /// <summary>A wired panel shows what it receives; an unwired one gives its own text.</summary>
        internal override void Solve()
        {
            var incoming = CollectSourceData();
            VolatileData.Clear();
            if (incoming != null) VolatileData.AddRange(incoming);
            else if (UserText.Length > 0) VolatileData.Add(UserText);
        }

        internal override void CopyFrom(GH_DocumentObject other)
        {
            base.CopyFrom(other);
            UserText = ((GH_Panel)other).UserText;
        }
    }

    public class GH_BooleanToggle : GH_Param<GH_Boolean>
    {
        public GH_BooleanToggle() : base("Boolean Toggle", "Toggle", "Params", "Input") { }

        bool _value;
        public bool Value { get => _value; set { _value = value; ExpireSolution(false); } }

        internal override SizeF LayoutSize() => new SizeF(100, 22);

        internal override void Solve()
        {
            VolatileData.Clear();
            VolatileData.Add(Value);
        }

        internal override void CopyFrom(GH_DocumentObject other)
        {
            base.CopyFrom(other);
            _value = ((GH_BooleanToggle)other).Value;
        }
    }

    public class GH_ValueListItem
    {
        public GH_ValueListItem(string name, string expression) { Name = name; Expression = expression; }
        public string Name { get; set; }
        public string Expression { get; set; }
    }

    public class GH_ValueList : GH_Param<IGH_Goo>
    {
        public GH_ValueList() : base("Value List", "List", "Params", "Input")
        {
            ListItems.Add(new GH_ValueListItem("One", "1"));
            ListItems.Add(new GH_ValueListItem("Two", "2"));
        }

        public List<GH_ValueListItem> ListItems { get; } = new List<GH_ValueListItem>();

        internal override SizeF LayoutSize() => new SizeF(120, 22);

        /// <summary>Gives the first item's value.</summary>
        internal override void Solve()
        {
            VolatileData.Clear();
            // This stub always gives the first item's expression as plain text, with no selection
            // and no evaluation, while Grasshopper's value list outputs the selected items with
            // their expressions evaluated.
            if (ListItems.Count > 0) VolatileData.Add(ListItems[0].Expression);
        }

        internal override void CopyFrom(GH_DocumentObject other)
        {
            base.CopyFrom(other);
            ListItems.Clear();
            ListItems.AddRange(((GH_ValueList)other).ListItems.Select(i => new GH_ValueListItem(i.Name, i.Expression)));
        }
    }

    public class GH_Group : GH_DocumentObject
    {
        public GH_Group() : base("Group", "Group", "Params", "Util") { }

        public Color Colour { get; set; } = Color.FromArgb(150, 170, 135, 255);
        public List<Guid> ObjectIDs { get; } = new List<Guid>();

        public void AddObject(Guid id)
        {
            if (!ObjectIDs.Contains(id)) ObjectIDs.Add(id);
        }

        internal override void CopyFrom(GH_DocumentObject other)
        {
            base.CopyFrom(other);
            var g = (GH_Group)other;
            Colour = g.Colour;
            ObjectIDs.Clear();
            ObjectIDs.AddRange(g.ObjectIDs);
        }
    }
}
