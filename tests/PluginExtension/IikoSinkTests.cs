/*
 * Checks that a Serilog logger writing through IikoSink turns each event into one POS log line,
 * with a level word, the rendered message and any exception text after a newline.
 */
using System;
using Plugin.Extension;
using Serilog;
using Xunit;

namespace Tests.PluginExtension
{
    public class IikoSinkTests
    {
        [Fact]
        public void SerilogEventsReachPosLogAtTheirLevel()
        {
            var pos = TestPos.Start();
            // Verbose is needed so the Debug event is written at all; otherwise it would be
            // filtered out and only five lines would arrive.
            var logger = new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.IikoSink().CreateLogger();

            logger.Error(new InvalidOperationException("сбой"), "Ошибка {Code}", 7);
            logger.Error("Ошибка без исключения");
            logger.Information("Сведения {Name}", "плов");
            logger.Warning("Предупреждение");
            logger.Debug("Отладка");
            logger.Fatal(new InvalidOperationException("отказ"), "Авария");

            // There is one line per call, and exception text stays inside its event's line.
            Assert.Equal(6, pos.LogLines.Count);
            Assert.StartsWith("ERROR Ошибка 7" + Environment.NewLine + "System.InvalidOperationException: сбой", pos.LogLines[0]);
            Assert.Equal("ERROR Ошибка без исключения", pos.LogLines[1]);
            // The string value is rendered in quotes, while the integer 7 above is not.
            Assert.Equal("INFO Сведения \"плов\"", pos.LogLines[2]);
            Assert.Equal("WARN Предупреждение", pos.LogLines[3]);
            // Debug is written with the INFO prefix.
            Assert.Equal("INFO Отладка", pos.LogLines[4]);
            // Fatal is written with the ERROR prefix.
            Assert.StartsWith("ERROR Авария" + Environment.NewLine + "System.InvalidOperationException: отказ", pos.LogLines[5]);
        }
    }
}
