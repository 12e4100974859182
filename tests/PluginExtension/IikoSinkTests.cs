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
            var logger = new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.IikoSink().CreateLogger();

            logger.Error(new InvalidOperationException("сбой"), "Ошибка {Code}", 7);
            logger.Error("Ошибка без исключения");
            logger.Information("Сведения {Name}", "плов");
            logger.Warning("Предупреждение");
            logger.Debug("Отладка");

            Assert.Equal(5, pos.LogLines.Count);
            Assert.StartsWith("ERROR Ошибка 7" + Environment.NewLine + "System.InvalidOperationException: сбой", pos.LogLines[0]);
            Assert.Equal("ERROR Ошибка без исключения", pos.LogLines[1]);
            Assert.Equal("INFO Сведения \"плов\"", pos.LogLines[2]);
            Assert.Equal("WARN Предупреждение", pos.LogLines[3]);
            Assert.Equal("WARN Отладка", pos.LogLines[4]);
        }
    }
}
