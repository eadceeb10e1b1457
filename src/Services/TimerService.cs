/*
 * Runs a callback repeatedly at a fixed interval on the Xamarin.Forms device timer until it is
 * stopped. Start ties each timer to the current cancellation source. Stop swaps in a new source
 * and cancels the old one, so every timer started before Stop ends at its next tick without
 * calling back, and a later Start uses the new source.
 */
using System;
using System.Threading;
using Xamarin.Forms;

namespace Quavefen.Services
{
    public class TimerService
    {
        private readonly TimeSpan _timespan;
        private readonly System.Action _callback;

        private CancellationTokenSource _cancellationTokenSource;
        public TimerService(TimeSpan timespan, System.Action callback)
        {
            this._timespan = timespan;
            this._callback = callback;
            this._cancellationTokenSource = new CancellationTokenSource();
        }

        public void Start()
        {
            var cts = _cancellationTokenSource;
            Device.StartTimer(_timespan,
                 () =>
                 {
                     if (cts.IsCancellationRequested) return false;
                     this._callback.Invoke();
                     return true;
                 });
        }

        public void Stop()
        {
            CancellationTokenSource cts = Interlocked.Exchange(ref _cancellationTokenSource, new CancellationTokenSource());       
            cts.Cancel();
        }
    }
}
