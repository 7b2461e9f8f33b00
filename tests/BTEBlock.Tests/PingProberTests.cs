using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Automation;
using App.Strings;
using Xunit;

namespace BTEBlock.Tests
{
    public class PingProberTests
    {
        [Fact]
        public void AddressResolverPrefersTheRegionsOwnAddressAndRejectsAPrefix()
        {
            Assert.Equal("", AddressResolver.GetPingAddress(new Region { Id = StringPool.GetString61(), PingAddress = "" }));
            Assert.Equal(StringPool.GetString62(), AddressResolver.GetPingAddress(new Region { Id = StringPool.GetString61() }));
            Assert.ThrowsAny<Exception>(() => AddressResolver.NormalizeNetwork("192.0.2.1/32"));
        }

        [Fact]
        public async Task MeasureAllTakesTheMedianAndCountsLostProbes()
        {
            Dictionary<string, Queue<long?>> samples = new Dictionary<string, Queue<long?>>
            {
                { "127.0.0.1", new Queue<long?>(new long?[] { 70, 40, 50 }) },
                { "127.0.0.2", new Queue<long?>(new long?[] { 60, null, 40 }) }
            };
            PingProber prober = new PingProber((host, timeout, cancel) => Task.FromResult(samples[host].Dequeue()));
            Region[] regions =
            {
                new Region { Id = "three", PingAddress = "127.0.0.1" },
                new Region { Id = "two", PingAddress = "127.0.0.2" },
                new Region { Id = "none", PingAddress = "" }
            };
            LatencyReading[] readings = await prober.MeasureAllAsync(regions, null, CancellationToken.None);
            Assert.Equal(new long?[] { 50, 50, null }, readings.Select(r => r.Milliseconds));
            Assert.Equal(new[] { 3, 2, 0 }, readings.Select(r => r.Received));
            Assert.Equal(new[] { ItemKind.Third, ItemKind.Third, ItemKind.Fifth }, readings.Select(r => r.State).ToArray());
        }

        [Fact]
        public async Task MeasureAllRefusesAnOverlappingRun()
        {
            TaskCompletionSource<long?> release = new TaskCompletionSource<long?>();
            PingProber prober = new PingProber((host, timeout, cancel) => release.Task);
            Region[] regions = { new Region { Id = "one", PingAddress = "127.0.0.1" } };
            Task<LatencyReading[]> first = prober.MeasureAllAsync(regions, null, CancellationToken.None);
            await Assert.ThrowsAsync<InvalidOperationException>(() => prober.MeasureAllAsync(regions, null, CancellationToken.None));
            release.SetResult(1);
            await first;
            Assert.False(prober.IsRunning);
        }
    }
}
