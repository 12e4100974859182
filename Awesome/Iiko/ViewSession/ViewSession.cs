using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Awesome.Iiko.ViewSession.Enums;

namespace Awesome.Iiko.ViewSession
{
    /// <summary>
    /// Показывает окна в одном STA-потоке с диспетчером WPF, который живёт, пока жив процесс.
    /// Поток остаётся после закрытия окна: открытые из окна другие окна (гостевой QR-код) живут и закрываются через него.
    /// </summary>
    public sealed class ViewSession : IViewSession
    {
        private readonly Lazy<Dispatcher> dispatcher = new Lazy<Dispatcher>(StartDispatcher);
        private Window current;

        /// <param name="attachingType">Где показываются окна</param>
        public ViewSession(ProcessAttachingType attachingType)
        {
        }

        /// <inheritdoc />
        public void ShowView(Func<Window> generator)
        {
            // Из потока окон Invoke выполняет сразу, из других потоков ждёт, пока окно не закроется.
            dispatcher.Value.Invoke(() =>
            {
                var window = generator();
                var previous = current;
                current = window;
                try
                {
                    window.ShowDialog();
                }
                finally
                {
                    current = previous;
                }
            });
        }

        /// <inheritdoc />
        public void Close()
        {
            var window = current;
            window?.Dispatcher.Invoke(window.Close);
        }

        private static Dispatcher StartDispatcher()
        {
            Dispatcher result = null;
            using (var ready = new ManualResetEventSlim())
            {
                var thread = new Thread(() =>
                {
                    result = Dispatcher.CurrentDispatcher;
                    ready.Set();
                    Dispatcher.Run();
                })
                {
                    IsBackground = true,
                    Name = nameof(ViewSession)
                };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                ready.Wait();
            }
            return result;
        }
    }
}
