/*
 * A strength's numeric value and integer code, with its fill, label and plain-label colors.
 */
using Xamarin.Forms;

namespace Quavefen.Models
{
    public class StrengthModel
    {
        public float Value { get; set; }

        public int Code { get; set; }

        public Color Color { get; set; }

        public Color LabelColor { get; set; }

        public Color LabelPlainColor { get; set; }
    }
}
