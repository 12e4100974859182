/*
 * Checks BaseWorker scheduling with a CountingWorker whose Elapsed counts its calls, flags any
 * overlap and throws on its second call. One test covers repeated calls, surviving a failure and
 * stopping on Dispose; the other covers whether the start flag makes the first call immediate.
 */
using System;
using System.Threading;
using Awesome.Worker.Base;
using Xunit;

namespace Tests.Awesome
{
    public class BaseWorkerTests
    {
        private sealed class CountingWorker : BaseWorker
        {
            public int Calls;
            public bool Overlapped;
            private int running;

            public CountingWorker(TimeSpan interval, bool start)
                : base("test", interval, start, Serilog.Core.Logger.None)
            {
            }

            public override void Elapsed()
            {
                // A value of running above 1 means two Elapsed calls are in progress at once. The
                // 30 ms sleep outlasts the 20 ms interval of the first test, so a schedule that
                // did not wait for the previous call would set Overlapped.
                if (Interlocked.Increment(ref running) > 1)
                    Overlapped = true;
                var call = Interlocked.Increment(ref Calls);
                Thread.Sleep(30);
                Interlocked.Decrement(ref running);
                // Only the second call throws, so reaching four calls shows that the worker keeps
                // running after a failing Elapsed.
                if (call == 2)
                    throw new InvalidOperationException("сбой");
            }
        }

        [Fact]
        public void CallsRepeatedlyOneAtATimeSurvivesErrorsAndStopsOnDispose()
        {
            var worker = new CountingWorker(TimeSpan.FromMilliseconds(20), true);
            Assert.True(SpinWait.SpinUntil(() => worker.Calls >= 4, 2000));
            worker.Dispose();
            var calls = worker.Calls;
            Thread.Sleep(100);
            // The count read after Dispose must stay the same over 100 ms, which is five
            // intervals.
            Assert.Equal(calls, worker.Calls);
            Assert.False(worker.Overlapped);
        }

        [Fact]
        public void StartFlagDecidesWhetherFirstCallIsImmediate()
        {
            using (var started = new CountingWorker(TimeSpan.FromMinutes(1), true))
            using (var waiting = new CountingWorker(TimeSpan.FromMinutes(1), false))
            {
                // With a one-minute interval, a call within one second can only come from the
                // immediate start.
                Assert.True(SpinWait.SpinUntil(() => started.Calls == 1, 1000));
                Assert.Equal(0, waiting.Calls);
            }
        }
    }
}
