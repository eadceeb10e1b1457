namespace Quavefen.Services
{
    /// <summary>
    /// Implemented by the phone project (the host here): BLE scanning on Android needs the
    /// location service on.
    /// </summary>
    public interface IDeviceOrientationService
    {
        bool IsLocationServiceEnabled();

        void OpenLocationSettings();
    }
}
