// Stand-in for the Xamarin.Essentials package (device, display, network, browser, permissions, main thread): a phone-sized Android device on this machine.
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

[assembly: InternalsVisibleTo("FormsPlatform")]

namespace Xamarin.Essentials
{
    public readonly struct DisplayInfo
    {
        public DisplayInfo(double width, double height)
        {
            Width = width;
            Height = height;
        }

        /// <summary>Width in pixels.</summary>
        public double Width { get; }

        /// <summary>Height in pixels.</summary>
        public double Height { get; }
    }

    public static class DeviceDisplay
    {
        /// <summary>A portrait 1080x1920 phone display.</summary>
        public static DisplayInfo MainDisplayInfo => new DisplayInfo(1080, 1920);
    }

    public readonly struct DevicePlatform : IEquatable<DevicePlatform>
    {
        readonly string name;

        DevicePlatform(string name) => this.name = name;

        public static DevicePlatform Android { get; } = new DevicePlatform("Android");

        public static DevicePlatform iOS { get; } = new DevicePlatform("iOS");

        public bool Equals(DevicePlatform other) => name == other.name;

        public override bool Equals(object obj) => obj is DevicePlatform other && Equals(other);

        public override int GetHashCode() => name?.GetHashCode() ?? 0;

        public override string ToString() => name ?? string.Empty;

        public static bool operator ==(DevicePlatform left, DevicePlatform right) => left.Equals(right);

        public static bool operator !=(DevicePlatform left, DevicePlatform right) => !left.Equals(right);
    }

    public static class DeviceInfo
    {
        public static DevicePlatform Platform => DevicePlatform.Android;
    }

    public enum NetworkAccess
    {
        Unknown,
        None,
        Local,
        ConstrainedInternet,
        Internet
    }

    public static class Connectivity
    {
        /// <summary>
        /// Internet while a network interface is up. The app's back end runs on this machine, so a working
        /// loopback interface (whose state Linux reports as unknown) counts too.
        /// </summary>
        public static NetworkAccess NetworkAccess =>
            NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up
                || n.NetworkInterfaceType == NetworkInterfaceType.Loopback && n.OperationalStatus != OperationalStatus.Down)
                ? NetworkAccess.Internet : NetworkAccess.None;
    }

    public enum BrowserLaunchMode
    {
        SystemPreferred,
        External
    }

    public static class Browser
    {
        /// <summary>There is no browser here: the address is printed for the user to open.</summary>
        public static Task OpenAsync(string uri, BrowserLaunchMode launchMode)
        {
            Console.WriteLine("[browser] " + uri);
            return Task.CompletedTask;
        }
    }

    public enum PermissionStatus
    {
        Unknown,
        Denied,
        Disabled,
        Granted,
        Restricted
    }

    /// <summary>Every permission the app asks for (camera, location) is granted on this device.</summary>
    public static class Permissions
    {
        public abstract class BasePermission
        {
        }

        public class Camera : BasePermission
        {
        }

        public class LocationWhenInUse : BasePermission
        {
        }

        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new() =>
            Task.FromResult(PermissionStatus.Granted);

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new() =>
            Task.FromResult(PermissionStatus.Granted);

        public static bool ShouldShowRationale<TPermission>() where TPermission : BasePermission, new() => false;
    }

    public static class MainThread
    {
        /// <summary>Set by the platform stand-in: whether the caller is on the main thread, and how to queue work there.</summary>
        internal static Func<bool> IsMain = () => true;
        internal static Action<Action> Post = action => action();

        public static bool IsMainThread => IsMain();

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask)
        {
            if (IsMainThread)
                return funcTask();
            var done = new TaskCompletionSource<T>();
            Post(async () =>
            {
                try
                {
                    done.SetResult(await funcTask());
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            });
            return done.Task;
        }
    }
}
