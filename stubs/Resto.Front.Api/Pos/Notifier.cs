// Stand-in for the iikoFront POS: the notifications it raises to the plug-ins' subscribers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Resto.Front.Api.StandIn
{
    internal sealed class Notifier<T> : IObservable<T>, INotification<T>
    {
        private readonly ILog _log;
        private List<Action<T>> _handlers = new List<Action<T>>();

        /// <param name="log">Журнал для ошибок подписчиков; без него ошибка доходит до вызвавшего.</param>
        public Notifier(ILog log) => _log = log;

        public IDisposable Subscribe(Action<T> handler)
        {
            lock (this) _handlers = _handlers.Concat(new[] { handler }).ToList();
            return new Disposable(() => { lock (this) _handlers = _handlers.Where(h => !ReferenceEquals(h, handler)).ToList(); });
        }

        public IDisposable Subscribe(IObserver<T> observer) => Subscribe(new Action<T>(observer.OnNext));

        public void Raise(T value)
        {
            foreach (var handler in _handlers)
            {
                if (_log == null)
                {
                    handler(value);
                    continue;
                }
                try
                {
                    handler(value);
                }
                catch (Exception e)
                {
                    _log.Error("Ошибка подписчика уведомления", e);
                }
            }
        }
    }

    internal sealed class Disposable : IDisposable
    {
        private Action _dispose;

        public Disposable(Action dispose) => _dispose = dispose;

        public void Dispose() => Interlocked.Exchange(ref _dispose, null)?.Invoke();
    }
}
