// Stand-in for the Acr.UserDialogs package: loading, toasts, alerts, confirmations and action sheets kept for a text screen to show; the screen answers them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Acr.UserDialogs
{
    public interface IUserDialogs
    {
        void ShowLoading(string title = null);
        void HideLoading();
        IDisposable Toast(ToastConfig config);
        Task AlertAsync(string message, string title = null, string okText = null, CancellationToken? cancelToken = null);
        Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null, CancellationToken? cancelToken = null);
        Task<bool> ConfirmAsync(ConfirmConfig config, CancellationToken? cancelToken = null);
        Task<string> ActionSheetAsync(string title, string cancel, string destructive, CancellationToken? cancelToken = null, params string[] buttons);
    }

    public static class UserDialogs
    {
        public static IUserDialogs Instance { get; set; } = new TextDialogs();
    }

    public class ToastConfig
    {
        public ToastConfig(string message) => Message = message;

        public string Message { get; set; }

        public System.Drawing.Color? BackgroundColor { get; set; }

        public TimeSpan Duration { get; set; } = TimeSpan.FromSeconds(2.5);
    }

    public class ConfirmConfig
    {
        public string Title { get; set; }

        public string Message { get; set; }

        public string OkText { get; set; } = "Ok";

        public string CancelText { get; set; } = "Cancel";
    }

    /// <summary>A dialog waiting for its answer: one of its buttons, or none (cancel).</summary>
    public sealed class Dialog
    {
        readonly TaskCompletionSource<string> answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

        internal Dialog(string title, string message, string cancel, IEnumerable<string> buttons)
        {
            Title = title;
            Message = message;
            Cancel = cancel;
            Buttons = buttons.Where(b => b != null).ToList();
        }

        public string Title { get; }

        public string Message { get; }

        /// <summary>The button that means "no" (null when there is none); it is also in <see cref="Buttons"/>.</summary>
        public string Cancel { get; }

        public IReadOnlyList<string> Buttons { get; }

        internal Task<string> Result => answer.Task;

        /// <summary>Presses the button with this text (any case); null cancels. False when no such button.</summary>
        public bool Answer(string button)
        {
            var pressed = button == null ? Cancel : Buttons.FirstOrDefault(b => string.Equals(b, button, StringComparison.OrdinalIgnoreCase));
            if (button != null && pressed == null)
                return false;
            return answer.TrySetResult(pressed);
        }

        public override string ToString() =>
            $"{Title}{(Title != null && Message != null ? ": " : "")}{Message} " + string.Join(" ", Buttons.Select(b => "[" + b + "]"));
    }

    /// <summary>The default dialogs: kept in public properties for the screen to show and answer.</summary>
    public class TextDialogs : IUserDialogs
    {
        readonly List<Dialog> open = new List<Dialog>();
        readonly List<ToastConfig> toasts = new List<ToastConfig>();

        /// <summary>The loading text shown, or null.</summary>
        public string Loading { get; private set; }

        /// <summary>The dialog on top, or null.</summary>
        public Dialog Open
        {
            get { lock (open) return open.LastOrDefault(); }
        }

        /// <summary>Takes the toasts shown since the last call.</summary>
        public IList<ToastConfig> TakeToasts()
        {
            lock (toasts)
            {
                var shown = toasts.ToList();
                toasts.Clear();
                return shown;
            }
        }

        public void ShowLoading(string title = null) => Loading = string.IsNullOrEmpty(title) ? "Loading" : title;

        public void HideLoading() => Loading = null;

        /// <summary>
        /// In this stub a toast is only recorded for TakeToasts and nothing acts on Duration or
        /// BackgroundColor, unlike Acr.UserDialogs, which shows the toast on screen.
        /// </summary>
        public IDisposable Toast(ToastConfig config)
        {
            lock (toasts)
                toasts.Add(config);
            return new Hide(() => { lock (toasts) toasts.Remove(config); });
        }

        public Task AlertAsync(string message, string title = null, string okText = null, CancellationToken? cancelToken = null) =>
            Show(title, message, null, cancelToken, okText ?? "Ok");

        public Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null, CancellationToken? cancelToken = null) =>
            ConfirmAsync(new ConfirmConfig { Message = message, Title = title, OkText = okText ?? "Ok", CancelText = cancelText ?? "Cancel" }, cancelToken);

        public async Task<bool> ConfirmAsync(ConfirmConfig config, CancellationToken? cancelToken = null) =>
            await Show(config.Title, config.Message, config.CancelText, cancelToken, config.OkText, config.CancelText) == config.OkText;

        public Task<string> ActionSheetAsync(string title, string cancel, string destructive, CancellationToken? cancelToken = null, params string[] buttons) =>
            Show(title, null, cancel, cancelToken, (buttons ?? new string[0]).Concat(new[] { destructive, cancel }).ToArray());

        /// <summary>
        /// In this stub nothing is drawn: the dialog waits in the open list until a caller answers
        /// it through Open or the token cancels it, whereas Acr.UserDialogs shows a native dialog.
        /// </summary>
        async Task<string> Show(string title, string message, string cancel, CancellationToken? cancelToken, params string[] buttons)
        {
            var dialog = new Dialog(title, message, cancel, buttons);
            lock (open)
                open.Add(dialog);
            using (cancelToken?.Register(() => dialog.Answer(null)))
            {
                try
                {
                    return await dialog.Result;
                }
                finally
                {
                    lock (open)
                        open.Remove(dialog);
                }
            }
        }

        sealed class Hide : IDisposable
        {
            readonly Action hide;

            public Hide(Action hide) => this.hide = hide;

            public void Dispose() => hide();
        }
    }
}
