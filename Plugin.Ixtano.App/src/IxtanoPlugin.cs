/*
 * Starts and stops the plugin. The constructor sets up logging and the dependency container,
 * registers the Click and PayMe payment processors, creates the order, screen and button handlers
 * and initialises the workers, keeping every disposable in one stack. Dispose pops that stack, so
 * objects are released in reverse order of creation, and it disposes the container last.
 */
using System;
using System.Collections.Generic;
using Plugin.Extension;
using Plugin.Ixtano.App.DependencyInjection.Modules;
using Plugin.Ixtano.App.Handlers;
using Plugin.Ixtano.App.Processors.Click;
using Plugin.Ixtano.App.Processors.PayMe;
using Resto.Front.Api;
using Serilog;

namespace Plugin.Ixtano.App
{
    /// <summary>
    ///     Плагин Ixtano: POS создаёт его при запуске и освобождает при остановке.
    /// </summary>
    public sealed class IxtanoPlugin : IFrontPlugin
    {
        private readonly Stack<IDisposable> _subscriptions = new Stack<IDisposable>();

        public IxtanoPlugin()
        {
            // The logger is set first so that every later step can log.
            Log.Logger = new LoggerConfiguration().WriteTo.IikoSink().CreateLogger();
            // The container must exist before any code reads PluginContext, because every service
            // there is resolved through it.
            PluginContext.Controller = new NinjectController(new PluginContextModule());

            foreach (var registration in new[]
                     {
                         ClickPaymentProcessor.Register(),
                         PayMePaymentProcessor.Register(),
                         ClickCallCenterPaymentProcessor.Register(),
                         PayMeCallCenterPaymentProcessor.Register()
                     })
            {
                // A Register call that returns null adds nothing to dispose.
                if (registration != null)
                    _subscriptions.Push(registration);
            }

            _subscriptions.Push(new OrderChangeHandler());
            _subscriptions.Push(new ScreenChangeHandler());
            _subscriptions.Push(new PluginButtonsHandler());
            // The workers receive the same stack that Dispose empties.
            Workers.Workers.Initialize(_subscriptions);
            Log.Information("{PluginName} {Version} запущен", Consts.PluginName, Consts.ReleaseVersion);
        }

        public void Dispose()
        {
            while (_subscriptions.Count > 0)
                _subscriptions.Pop().Dispose();
            // The container goes after the subscriptions, so they can still resolve services while
            // they are being disposed.
            PluginContext.Controller.Dispose();
            Log.Information("{PluginName} остановлен", Consts.PluginName);
        }
    }
}
