/*
 * A flavor's display name and code, with its list of strength models.
 */
using System.Collections.Generic;

namespace Quavefen.Models
{
    public class FlavorModel
    {
        public string Name { get; set; }

        public string Code { get; set; }

        public List<StrengthModel> StrengthModels { get; set; }
    }
}
