/*
 * Routes Serilog events into the iiko Front plugin log: the IikoSink class renders each event's
 * message with the given format provider and picks an iiko log method by level, and the IikoSink
 * extension method lets a logger configuration attach it through WriteTo.
 */
using System;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Plugin.Extension.LogEventSinks
{
    public class IikoSink : ILogEventSink
    {
        private readonly IFormatProvider _formatProvider;

        public IikoSink(IFormatProvider formatProvider)
        {
            _formatProvider = formatProvider;
        }

        public void Emit(LogEvent logEvent)
        {
            string message = logEvent.RenderMessage(_formatProvider);

            // Error and Fatal go to Error, passing the exception only when one is attached;
            // Verbose, Debug and Information go to Info, so only Warning reaches Warn.
            if (logEvent.Level >= LogEventLevel.Error && logEvent.Exception != null)
                Resto.Front.Api.PluginContext.Log.Error(message, logEvent.Exception);
            else if (logEvent.Level >= LogEventLevel.Error)
                Resto.Front.Api.PluginContext.Log.Error(message);
            else if (logEvent.Level <= LogEventLevel.Information)
                Resto.Front.Api.PluginContext.Log.Info(message);
            else
                Resto.Front.Api.PluginContext.Log.Warn(message);
        }
    }
}

namespace Plugin.Extension
{
    public static class LoggerSinkConfigurationExtensions
    {
        public static LoggerConfiguration IikoSink(
            this LoggerSinkConfiguration loggerConfiguration,
            IFormatProvider formatProvider = null)
        {
            return loggerConfiguration.Sink(new LogEventSinks.IikoSink(formatProvider));
        }
    }
}
