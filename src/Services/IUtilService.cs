namespace Quavefen.Services
{
    /// <summary>
    /// Registered in App for the platform projects; the shared code calls no member of it.
    /// </summary>
    public interface IUtilService
    {
    }

    public class UtilService : IUtilService
    {
    }
}
