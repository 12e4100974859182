/*
 * Window that waits for a guest's payment. When the window loads, Generator's handler calls
 * onLoaded and starts Wait on the thread pool. Wait polls isPaid every three seconds until the
 * payment arrives, the configured waiting time runs out or the window closes. Closing the window
 * cancels the token, which stops the polling and keeps a pending Finish from running a callback.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Plugin.Ixtano.App.Wpf.Views
{
    /// <summary>
    /// Окно ожидания оплаты гостем
    /// </summary>
    public partial class WaitPayView : Window
    {
        private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(3);
        /// <summary>
        /// Cancelled when the window closes; both the polling loop and Finish check it.
        /// </summary>
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private Action _onSuccess;
        private Action _onClose;
        private Func<bool> _isPaid;

        public WaitPayView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Создаёт окно: после загрузки вызывает onLoaded и каждые несколько секунд вне потока окна спрашивает isPaid;
        /// true вызывает onSuccess, отмена или истечение времени ожидания оплаты в зале вызывает onClose
        /// </summary>
        public static Window Generator(string title, string message, Action<Window> onLoaded, Action onSuccess, Action onClose, Func<bool> isPaid)
        {
            var view = new WaitPayView { Title = title, _onSuccess = onSuccess, _onClose = onClose, _isPaid = isPaid };
            view.HeaderText.Text = title;
            view.MessageText.Text = message;
            view.Loaded += (s, e) =>
            {
                onLoaded(view);
                Task.Run(view.Wait);
            };
            view.Closed += (s, e) => view._stop.Cancel();
            return view;
        }

        private async Task Wait()
        {
            // The deadline is fixed when polling starts. With 5 minutes configured and a 3-second
            // interval, that gives about 100 checks.
            var deadline = DateTime.Now.AddMinutes(PluginContext.IxtanoPluginConfig.WaitingForPaymentInMinutes);
            while (!_stop.IsCancellationRequested)
            {
                // isPaid runs on a pool thread, not the UI thread, so it must not touch window
                // controls. Payment is checked before the deadline, so a payment seen in the last
                // round still counts.
                if (_isPaid())
                {
                    Finish(_onSuccess);
                    return;
                }
                if (DateTime.Now >= deadline)
                {
                    Finish(_onClose);
                    return;
                }
                try
                {
                    // Cancelling the token ends the delay with a TaskCanceledException, which
                    // simply stops the loop.
                    await Task.Delay(CheckInterval, _stop.Token);
                }
                catch (TaskCanceledException)
                {
                    return;
                }
            }
        }

        private void Finish(Action action)
        {
            // Callbacks run on the UI thread through Dispatcher.Invoke, and not at all once the
            // window has closed.
            if (!_stop.IsCancellationRequested)
                Dispatcher.Invoke(action);
        }

        /// <summary>
        /// Cancel calls onClose directly on the UI thread; the polling stops only once the window
        /// is actually closed.
        /// </summary>
        private void OnCancel(object sender, RoutedEventArgs e) => _onClose();
    }
}
