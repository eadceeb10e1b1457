// The phone's part of the app on a console: starts the app on the platform stand-in, shows its screen as text and reads one command a line.
using System.Collections.Concurrent;
using System.Diagnostics;
using Acr.UserDialogs;
using PhonePlatform;
using Quavefen;
using Quavefen.Host;
using Quavefen.Services;
using Xamarin.Forms;

FormsPlatform.Init();
DependencyService.Register<IDeviceOrientationService, OrientationService>();
// The phone keeps its Bluetooth bonds from one app launch to the next: those of earlier runs are restored here, saved at the end.
// Its app data folder, which holds them with the database, is there from the install on.
var bonds = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "bonded-devices.txt");
var bonded = File.Exists(bonds) ? File.ReadAllLines(bonds) : [];
foreach (var device in Plugin.BLE.SimulatedRadio.Devices.Where(d => bonded.Contains(d.SerialNumber)))
    device.Paired = true;
var app = new App();
app.SendStart();
Pump(() => FormsPlatform.VisiblePages.Count > 0, TimeSpan.FromSeconds(5));
// The phone project sent this once its launch page was up: it starts the logo animation.
MessagingCenter.Send<object>(new object(), "LaunchscreenPageLoaded");

var input = new BlockingCollection<string>();
new Thread(() =>
{
    for (var line = Console.ReadLine(); line != null; line = Console.ReadLine())
        input.Add(line);
    input.CompleteAdding();
}) { IsBackground = true }.Start();

string printed = null, seen = null;
var seenFor = Stopwatch.StartNew();
Settle();
while (!FormsPlatform.QuitRequested)
{
    string command = null;
    Pump(() => { Print(false); return input.TryTake(out command) || input.IsCompleted; }, Timeout.InfiniteTimeSpan);
    command = command?.Trim();
    if (command == null || command == "quit")
        break;
    if (command.StartsWith("wait "))
    {
        var text = command.Substring(5).Trim();
        if (!Pump(() => { Print(false); return seen.Contains(text, StringComparison.OrdinalIgnoreCase); }, TimeSpan.FromSeconds(30)))
            Console.WriteLine("> not seen in 30 s: " + text);
    }
    else if (command != "show" && command.Length > 0)
    {
        try
        {
            Console.WriteLine("> " + Screen.Run(command));
        }
        catch (Exception e)
        {
            Console.WriteLine("> failed: " + e);
        }
        Settle();
    }
    Print(command == "show" || seen != printed);
}
app.SendSleep();
File.WriteAllLines(bonds, Plugin.BLE.SimulatedRadio.Devices.Where(d => d.Paired).Select(d => d.SerialNumber));

// Runs the main thread until the screen has stayed the same for a moment, not loading unless a dialog waits (10 s at most).
void Settle() => Pump(() =>
{
    Print(false);
    var dialogs = UserDialogs.Instance as TextDialogs;
    return seenFor.ElapsedMilliseconds > 400 && (dialogs?.Loading == null || dialogs.Open != null);
}, TimeSpan.FromSeconds(10));

// Runs the main thread until the condition holds; an exception thrown on it is printed, as a crash report would be.
bool Pump(Func<bool> condition, TimeSpan timeout)
{
    var end = DateTime.UtcNow + (timeout == Timeout.InfiniteTimeSpan ? TimeSpan.FromDays(365) : timeout);
    while (true)
    {
        try
        {
            return FormsPlatform.RunUntil(condition, end - DateTime.UtcNow);
        }
        catch (Exception e)
        {
            Console.WriteLine("[error] " + e);
        }
    }
}

// Reads the screen and prints new toasts; prints the screen when asked, or when it changed and stayed so for a moment.
void Print(bool always)
{
    foreach (var toast in (UserDialogs.Instance as TextDialogs)?.TakeToasts() ?? [])
        Console.WriteLine("[toast] " + toast.Message);
    var now = Screen.Text();
    if (now != seen)
    {
        seen = now;
        seenFor.Restart();
    }
    if (always || seen != printed && seenFor.ElapsedMilliseconds > 400)
    {
        printed = seen;
        Console.WriteLine(Environment.NewLine + seen + Environment.NewLine);
    }
}

/// <summary>The phone project's orientation service: the location service is on.</summary>
sealed class OrientationService : IDeviceOrientationService
{
    public bool IsLocationServiceEnabled() => true;

    public void OpenLocationSettings() => Console.WriteLine("[system] location settings opened");
}
