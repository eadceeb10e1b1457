/*
 * Describes a display group of DBSonicModel items: a flavor, a strength held both as a code string
 * and as a StrengthModel, a count, and Xamarin.Forms padding.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace Quavefen.Models
{
    public class SonicsGroupModel
    {
        public FlavorModel Flavor { get; set; }

        public string StrengthCode { get; set; }

        public StrengthModel Strength { get; set; }

        public int SonicsQuantity { get; set; }

        public List<DBSonicModel> Sonics { get; set; }

        public Thickness Padding { get; set; }
    }
}
