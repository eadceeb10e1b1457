/*
 * Describes a SKU by code and name, with the image and animation file names tied to it.
 */
namespace Quavefen.Models
{
    public class SkuModel
    {
        public string Code { get; set; }

        public string Name { get; set; }

        public string AnimationFile { get; set; }

        public string ImageFile { get; set; }

        public string WaveAnimationFile { get; set; }
    }
}
