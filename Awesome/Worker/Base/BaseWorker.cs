using System;
using System.Threading;
using Serilog;

namespace Awesome.Worker.Base
{
    /// <summary>
    /// Фоновый воркер: вызывает <see cref="Elapsed"/> каждый интервал, не более одного вызова одновременно.
    /// Следующий вызов начинается через интервал после окончания предыдущего. <see cref="Dispose"/> останавливает воркер.
    /// </summary>
    public abstract class BaseWorker : IDisposable
    {
        private readonly object sync = new object();
        private readonly string name;
        private readonly TimeSpan interval;
        private readonly Timer timer;
        private bool disposed;

        /// <param name="name">Имя воркера для журнала</param>
        /// <param name="interval">Интервал между вызовами</param>
        /// <param name="start">Первый вызов сразу; иначе через один интервал</param>
        /// <param name="logger">Журнал воркера</param>
        protected BaseWorker(string name, TimeSpan interval, bool start, ILogger logger)
        {
            this.name = name;
            this.interval = interval;
            Logger = logger;
            timer = new Timer(_ => Tick(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            timer.Change(start ? TimeSpan.Zero : interval, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Журнал воркера.
        /// </summary>
        protected ILogger Logger { get; }

        /// <summary>
        /// Работа, выполняемая каждый интервал.
        /// </summary>
        public abstract void Elapsed();

        private void Tick()
        {
            // Блокировка держится на время вызова: Dispose дожидается текущего вызова, и после него вызовов нет.
            lock (sync)
            {
                if (disposed)
                    return;
                try
                {
                    Elapsed();
                }
                catch (Exception exception)
                {
                    Logger.Error(exception, "Воркер {Worker}: ошибка выполнения: {ErrorMessage}", name, exception.Message);
                }
                if (!disposed)
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// Останавливает воркер; идущий вызов <see cref="Elapsed"/> завершается, новых не будет.
        /// </summary>
        public void Dispose()
        {
            lock (sync)
            {
                if (disposed)
                    return;
                disposed = true;
                timer.Dispose();
            }
        }
    }
}
