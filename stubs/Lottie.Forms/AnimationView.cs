// Stand-in for the Lottie.Forms package: an AnimationView that "plays" a Lottie JSON file by waiting its length.
using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;

namespace Lottie.Forms
{
    /// <summary>How a repeated animation starts over.</summary>
    public enum RepeatMode
    {
        Restart,
        Reverse
    }

    /// <summary>
    /// Shows a Lottie animation. Playing reads the file's frames (ip, op) and rate (fr), waits that long
    /// and raises OnFinishedAnimation on the main thread. A missing or unreadable file plays as zero length.
    /// </summary>
    public class AnimationView : View
    {
        public static readonly BindableProperty AnimationProperty = BindableProperty.Create(
            nameof(Animation), typeof(string), typeof(AnimationView), null, propertyChanged: AutoPlayChanged);

        public static readonly BindableProperty AutoPlayProperty = BindableProperty.Create(
            nameof(AutoPlay), typeof(bool), typeof(AnimationView), false, propertyChanged: AutoPlayChanged);

        public static readonly BindableProperty RepeatModeProperty = BindableProperty.Create(
            nameof(RepeatMode), typeof(RepeatMode), typeof(AnimationView), RepeatMode.Restart);

        int _run;

        /// <summary>Path of the animation JSON, relative to the application's base directory.</summary>
        public string Animation
        {
            get => (string)GetValue(AnimationProperty);
            set => SetValue(AnimationProperty, value);
        }

        public bool AutoPlay
        {
            get => (bool)GetValue(AutoPlayProperty);
            set => SetValue(AutoPlayProperty, value);
        }

        public RepeatMode RepeatMode
        {
            get => (RepeatMode)GetValue(RepeatModeProperty);
            set => SetValue(RepeatModeProperty, value);
        }

        public event EventHandler OnFinishedAnimation;

        static void AutoPlayChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var view = (AnimationView)bindable;
            if (view.AutoPlay && view.Animation != null)
                view.PlayAnimation();
        }

        /// <summary>Plays the animation from its start; a play or stop made meanwhile cancels the pending finish.</summary>
        public void PlayAnimation()
        {
            int run = ++_run;
            var length = Length(Animation);
            Task.Delay(length).ContinueWith(_ => Device.BeginInvokeOnMainThread(() =>
            {
                if (run == _run && IsInCurrentApp())
                    OnFinishedAnimation?.Invoke(this, EventArgs.Empty);
            }));
        }

        public void StopAnimation() => ++_run;

        /// <summary>A view left behind by an app that is gone is drawn no more, so its animation never ends.</summary>
        bool IsInCurrentApp()
        {
            Element root = this;
            while (root.Parent != null)
                root = root.Parent;
            return root == Application.Current;
        }

        static TimeSpan Length(string animation)
        {
            try
            {
                var json = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, animation)));
                double frames = (double)json["op"] - (double)json["ip"], rate = (double)json["fr"];
                return rate > 0 && frames > 0 ? TimeSpan.FromSeconds(frames / rate) : TimeSpan.Zero;
            }
            catch (Exception)
            {
                return TimeSpan.Zero;
            }
        }
    }
}
