/*
 * Measures latency to a set of regions by pinging each region's address several times and reducing
 * the replies to a median. MeasureAllAsync snapshots the regions with normalized addresses, then
 * starts one MeasureOneAsync per region, and a semaphore lets at most three of them probe at once.
 * Each region reports progress up to three times: immediately if it has no address, or when it
 * gets a slot and again with its final reading. A busy flag on the instance rejects a second run
 * while one is in progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using App.Strings;
using BTEBlock;

namespace App.Automation
{
    /// <summary>
    /// Measures round-trip time to the PingAddress of each region using the ICMP API.
    /// </summary>
    public sealed class PingProber
    {
        public const int MaxParallelProbes = 3;
        public const int PingTimeoutMs = 1200;
        public const int SamplesPerRegion = 3;

        /// <summary>
        /// Takes host, timeout in ms and token, and yields the round-trip time in ms or null for a
        /// lost or failed reply.
        /// </summary>
        private readonly Func<string, int, CancellationToken, Task<long?>> _probe;
        private int _busy;
        public bool IsRunning => Volatile.Read(ref _busy) != 0;

        public PingProber()
            : this(PingOnceAsync)
        {
        }

        /// <summary>Injectable probe so other probe kinds can reuse the same fan-out.</summary>
        internal PingProber(Func<string, int, CancellationToken, Task<long?>> probe)
        {
            _probe = probe;
        }

        /// <summary>
        /// Pings all regions concurrently (bounded), reporting each result as soon as it lands.
        /// Guarded by a busy flag so overlapping runs are rejected.
        /// </summary>
        public async Task<LatencyReading[]> MeasureAllAsync(IEnumerable<Region> regions, IProgress<LatencyReading> progress, CancellationToken cancel)
        {
            // The flag goes from 0 to 1 atomically, so a concurrent caller sees 1 and throws
            // before the try, and its finally cannot clear the running call's flag.
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
                throw new InvalidOperationException(StringPool.GetString480());
            try
            {
                // ToArray enumerates the caller's sequence once, so later changes to it or to its
                // Region objects don't affect this run.
                var snapshot = regions.Select(Copy).ToArray();
                // The semaphore is disposed only after WhenAll returns, and WhenAll waits for
                // every task, even when some fail or are cancelled.
                using (var gate = new SemaphoreSlim(MaxParallelProbes))
                    return await Task.WhenAll(snapshot.Select(r => MeasureOneAsync(r, gate, progress, cancel))).ConfigureAwait(false);
            }
            finally
            {
                Interlocked.Exchange(ref _busy, 0);
            }
        }

        private async Task<LatencyReading> MeasureOneAsync(Region region, SemaphoreSlim gate, IProgress<LatencyReading> progress, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            string host = region.PingAddress;
            if (string.IsNullOrEmpty(host))
            {
                // A region with no address is reported in the Fifth state without taking a slot or
                // probing.
                LatencyReading empty = new LatencyReading { RegionId = region.Id, Target = host, State = ItemKind.Fifth };
                if (progress != null) progress.Report(empty);
                return empty;
            }

            await gate.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                // The Second state marks that this region has a slot and its sampling has started.
                if (progress != null) progress.Report(new LatencyReading { RegionId = region.Id, Target = host, State = ItemKind.Second });

                var samples = new List<long>();
                int sent = 0;
                for (int i = 0; i < SamplesPerRegion; i++)
                {
                    cancel.ThrowIfCancellationRequested();
                    // Sent is counted before the probe, so a probe that returns null still counts
                    // as sent.
                    sent++;
                    long? ms = await _probe(host, PingTimeoutMs, cancel).ConfigureAwait(false);
                    cancel.ThrowIfCancellationRequested();
                    // Received counts only the non-null, non-negative samples kept here.
                    if (ms.HasValue && ms.Value >= 0) samples.Add(ms.Value);
                    // Waits 80 ms between samples but not after the last one, so three samples
                    // give two pauses.
                    if (i < SamplesPerRegion - 1)
                        await Task.Delay(80, cancel).ConfigureAwait(false);
                }

                samples.Sort();
                long? median = null;
                if (samples.Count > 0)
                {
                    // For {20, 30, 50}, mid is 1 and the median is 30. For {20, 31}, it is (20 +
                    // 31) / 2 = 25, using integer division.
                    int mid = samples.Count / 2;
                    median = (samples.Count % 2 != 0)
                        ? samples[mid]
                        : (samples[mid - 1] + samples[mid]) / 2;
                }

                var reading = new LatencyReading
                {
                    RegionId = region.Id,
                    Target = host,
                    State = median.HasValue ? ItemKind.Third : ItemKind.Fourth,
                    Milliseconds = median,
                    Received = samples.Count,
                    Sent = sent,
                    MeasuredUtc = DateTime.UtcNow
                };
                if (progress != null) progress.Report(reading);
                return reading;
            }
            finally
            {
                // Releasing in finally frees the slot even when a probe throws or is cancelled.
                gate.Release();
            }
        }

        private static Region Copy(Region r)
        {
            // The copy keeps only Id and the resolved, normalized PingAddress.
            return new Region { Id = r.Id, PingAddress = AddressResolver.NormalizeNetwork(AddressResolver.GetPingAddress(r)) };
        }

        private static async Task<long?> PingOnceAsync(string host, int timeoutMs, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            // The Ping object must outlive the awaited SendPingAsync operation.
            using (var ping = new Ping())
            {
                // A PingException or SocketException becomes a lost sample (null), unless
                // cancellation was requested, in which case the cancellation is thrown instead.
                try
                {
                    // IPAddress.Parse needs an IP literal. The echo carries a 32-byte zero
                    // payload.
                    PingReply reply = await ping.SendPingAsync(System.Net.IPAddress.Parse(host), timeoutMs, new byte[32]).ConfigureAwait(false);
                    cancel.ThrowIfCancellationRequested();
                    return reply.Status == IPStatus.Success ? reply.RoundtripTime : (long?)null;
                }
                catch (PingException) { cancel.ThrowIfCancellationRequested(); return null; }
                catch (System.Net.Sockets.SocketException) { cancel.ThrowIfCancellationRequested(); return null; }
            }
        }
    }
}
