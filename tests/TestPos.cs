/*
 * Starts FrontPos on pos.json beside the test binaries, and the assembly attribute runs tests one
 * at a time.
 */
using System;
using System.IO;
using Resto.Front.Api.StandIn;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Запускает стенд POS на образцовых данных и своём каталоге конфигов.</summary>
    internal static class TestPos
    {
        /// <summary>
        /// Without a given directory, each call gets its own 32-digit Guid folder under
        /// ixtano-tests.
        /// </summary>
        public static FrontPos Start(string configsDirectory = null) => FrontPos.Start(
            Path.Combine(AppContext.BaseDirectory, "data", "pos.json"),
            configsDirectory ?? Path.Combine(Path.GetTempPath(), "ixtano-tests", Guid.NewGuid().ToString("N")));
    }
}
