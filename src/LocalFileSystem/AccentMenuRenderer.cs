/*
 * A menu renderer built on the professional ToolStrip renderer, with a nested color table that
 * replaces the selection, check, hover and pressed colors with two theme colors looked up by name.
 * Selected and checked backgrounds use one color, while borders and pressed buttons use the other.
 * Every gradient's begin, middle and end return the same value, so these gradients draw as flat
 * fills.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ColorRendering
{
    public class AccentMenuRenderer : ToolStripProfessionalRenderer
    {
        private class AccentColorTable : ProfessionalColorTable
        {
            private Color highlightColor;
            private Color borderColor;
            public AccentColorTable(Color baseColor)
            {
                // Both theme lookups run once, here, and the properties return the stored fields,
                // so a table that already exists keeps these colors even if the theme changes
                // later.
                highlightColor = Shared.Helpers.CommonHelpers.GetThemeColor("AccentColor20");
                borderColor = Shared.Helpers.CommonHelpers.GetThemeColor("AccentColor40");
            }

            public override Color MenuItemSelected => highlightColor;

            public override Color MenuStripGradientEnd => highlightColor;

            public override Color CheckSelectedBackground => highlightColor;

            public override Color ButtonSelectedGradientBegin => highlightColor;

            public override Color ButtonSelectedGradientEnd => highlightColor;

            public override Color ButtonSelectedGradientMiddle => highlightColor;

            public override Color ButtonCheckedGradientBegin => highlightColor;

            public override Color ButtonCheckedGradientEnd => highlightColor;

            public override Color ButtonCheckedGradientMiddle => highlightColor;

            public override Color ButtonSelectedBorder => borderColor;

            public override Color ButtonSelectedHighlightBorder => borderColor;

            public override Color MenuItemBorder => borderColor;

            /// <summary>
            /// Pressed buttons are filled with the border color rather than the highlight, so a
            /// press looks different from a hover.
            /// </summary>
            public override Color ButtonPressedGradientBegin => borderColor;

            public override Color ButtonPressedGradientEnd => borderColor;

            public override Color ButtonPressedGradientMiddle => borderColor;
        }
    }
}
