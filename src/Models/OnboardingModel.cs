/*
 * One onboarding screen: an image name with title and content text.
 */
namespace Quavefen.Models
{
    public class OnboardingModel
    {
        public string ImageName { get; set; }

        public string Title { get; set; }

        public string Content { get; set; }
    }
}
