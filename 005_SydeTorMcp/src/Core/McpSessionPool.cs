/*
 * Pools disposable sessions of type T by an owner string and a stamp string, and hands them out as
 * counted leases. AcquireAsync lets only one caller at a time create, reuse or evict. It chooses
 * under a lock what to reuse or evict, closes evicted entries outside the lock, and only then
 * calls the factory. An entry is marked Closing under the lock before it is closed, so only one
 * path disposes it, and CloseAsync takes it out of the list. Epoch counters raised by DisposeAsync
 * and RetireOwnerAsync let a creation that finishes after either call discard its new value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SydeTor.Mcp.Core;

/// <summary>
/// Maintains a small set of MCP client sessions keyed by agent and connection config.
/// Config changes retire old sessions once idle. Closing is capped so cancellation
/// or process shutdown cannot hang on a bad server.
/// </summary>
public sealed class McpSessionPool<T> : IAsyncDisposable, IDisposable where T : IAsyncDisposable
{
    /// <summary>
    /// One pooled value and its state. Users counts live leases, Retired stops reuse, and Closing
    /// shows that a close is already under way.
    /// </summary>
    internal sealed class Entry
    {
        public string Owner, Stamp;
        public T Value;
        public DateTimeOffset LastUsed;
        public int Users;
        public bool Retired, Closing;
        public Entry(string owner,string stamp,T value,DateTimeOffset now){Owner=owner;Stamp=stamp;Value=value;LastUsed=now;}
    }

    /// <summary>
    /// One caller's share of an entry. Retire only marks the entry, and the close happens when its
    /// last lease is disposed.
    /// </summary>
    public sealed class Lease : IAsyncDisposable
    {
        private readonly McpSessionPool<T> _pool; private Entry? _entry;
        internal Lease(McpSessionPool<T> pool,Entry entry){_pool=pool;_entry=entry;}
        public T Value => (_entry ?? throw new ObjectDisposedException(nameof(Lease))).Value;
        public void Retire(){lock(_pool._sync)if(_entry is not null)_entry.Retired=true;}
        public async ValueTask DisposeAsync()
        {
            // The exchange makes a second dispose a no-op, so Users drops only once for each
            // lease.
            Entry? e=Interlocked.Exchange(ref _entry,null); if(e is null)return;
            bool close=false;
            lock(_pool._sync){e.Users--;e.LastUsed=_pool._clock.GetUtcNow();
                // The last user of a retired entry, or of any entry once the pool is disposed,
                // closes it after leaving the lock.
                if(e.Users==0&&(e.Retired||_pool._disposed)&&!e.Closing){e.Closing=true;close=true;}}
            if(close)await _pool.CloseAsync(new[]{e}).ConfigureAwait(false);
        }
    }

    private readonly object _sync=new(); private readonly SemaphoreSlim _creation=new(1,1);
    private readonly List<Entry> _entries=new(); private readonly TimeProvider _clock;
    private readonly TimeSpan _idle; private readonly int _capacity; private bool _disposed;
    /// <summary>
    /// Raised once, on dispose. Per-owner counters are raised by RetireOwnerAsync, and a missing
    /// owner reads as zero.
    /// </summary>
    private long _epoch;
    private readonly Dictionary<string,long> _ownerEpochs=new();

    public McpSessionPool(int capacity=16, TimeSpan? idleLifetime=null, TimeProvider? clock=null)
    {
        _clock=clock??TimeProvider.System; _idle=idleLifetime??TimeSpan.FromMinutes(2);
        // Capacity must be between 1 and 16, so 0 or 17 throws.
        if(capacity is <=0 or>16)throw new ArgumentOutOfRangeException(nameof(capacity));
        _capacity=capacity;
    }

    public async Task<Lease> AcquireAsync(string owner,string stamp,Func<CancellationToken,Task<T>> create,
        CancellationToken ct=default)
    {
        ct.ThrowIfCancellationRequested();
        // Two callers with the same owner and stamp cannot both create. The second waits here and
        // then finds the first caller's entry.
        await _creation.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            List<Entry> evict=new();
            Entry? existing;
            Lease? lease=null;
            long epoch, ownerEpoch;
            lock(_sync)
            {
                ObjectDisposedException.ThrowIf(_disposed,this);
                epoch=_epoch;
                ownerEpoch=_ownerEpochs.GetValueOrDefault(owner);
                var now=_clock.GetUtcNow();
                // An older stamp cannot be selected by that agent again. It is
                // removed as soon as its final lease ends. Unused or aged
                // sessions also leave, keeping the pool bounded for every agent.
                foreach(var e in _entries.ToArray())
                {
                    if(e.Owner==owner&&e.Stamp!=stamp)e.Retired=true;
                    // With the default two minutes, an unused entry last used at minute 0 is
                    // evicted by any acquire at minute 2 or later.
                    if(!e.Closing&&e.Users==0&&(e.Retired||now-e.LastUsed>=_idle)){e.Closing=true;evict.Add(e);}
                }
                existing=_entries.FirstOrDefault(e=>!e.Closing&&!e.Retired&&e.Owner==owner&&e.Stamp==stamp);
                if(existing is not null){existing.Users++;lease=new Lease(this,existing);}
                else if(_entries.Count-evict.Count>=_capacity)
                {
                    // Entries still closing from earlier calls stay in the list until their close
                    // ends, so they count here. With capacity 16, 16 entries and one evicted
                    // above, 15 is below 16 and nothing more is evicted.
                    var oldest=_entries.Where(e=>!e.Closing&&e.Users==0).MinBy(e=>e.LastUsed);
                    // If every entry is leased or already closing, this throws instead of waiting.
                    if(oldest is null)throw new InvalidOperationException("The MCP session limit is busy. Try again after current calls finish.");
                    oldest.Closing=true;evict.Add(oldest);
                }
            }
            // If closing fails, a reused lease is released first, and the original exception is
            // rethrown with its stack trace.
            try{await CloseAsync(evict).ConfigureAwait(false);}
            catch(Exception ex)
            {
                if(lease is not null)await lease.DisposeAsync().ConfigureAwait(false);
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex).Throw();
            }
            if(lease is not null)
            {
                // If cancellation came while evictions closed, the reused lease is given back
                // before throwing.
                if(ct.IsCancellationRequested)
                {
                    await lease.DisposeAsync().ConfigureAwait(false);
                    ct.ThrowIfCancellationRequested();
                }
                return lease;
            }
            // The factory runs without _sync, so leases, RetireOwnerAsync and DisposeAsync can all
            // run while it works.
            var value=await create(ct).ConfigureAwait(false);
            lock(_sync)
            {
                // If owner a's counter read 2 before creation and RetireOwnerAsync raised it to 3,
                // the check fails. The new value is then disposed and InvalidOperationException is
                // thrown.
                if(!_disposed&&!ct.IsCancellationRequested&&epoch==_epoch&&ownerEpoch==_ownerEpochs.GetValueOrDefault(owner))
                { var entry=new Entry(owner,stamp,value,_clock.GetUtcNow()){Users=1};_entries.Add(entry);return new Lease(this,entry); }
            }
            await value.DisposeAsync().ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            if(_disposed)throw new ObjectDisposedException(nameof(McpSessionPool<>));
            throw new InvalidOperationException("The MCP connection changed while it was opening. Review the current connection and try again.");
        }
        finally{_creation.Release();}
    }

    /// <summary>
    /// Stops reuse of every entry of the owner. Unused entries close now, and leased ones close
    /// when their last lease ends.
    /// </summary>
    public async ValueTask RetireOwnerAsync(string owner)
    {
        List<Entry> evict=new();
        lock(_sync)
        {
            // Covers creation races: an in-flight creation captures this agent's epoch.
            _ownerEpochs[owner]=_ownerEpochs.GetValueOrDefault(owner)+1;
            foreach(var e in _entries.Where(e=>e.Owner==owner).ToArray())
            {
                e.Retired=true;
                if(!e.Closing&&e.Users==0){e.Closing=true;evict.Add(e);}
            }
        }
        await CloseAsync(evict).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        List<Entry> evict=new();
        lock(_sync)
        {
            _disposed=true;
            // Cancellation cannot wait for creation; the epoch check also
            // discards a client that was already in flight.
            _epoch++;
            foreach(var e in _entries.ToArray())
            {
                e.Retired=true;
                if(!e.Closing&&e.Users==0){e.Closing=true;evict.Add(e);}
            }
        }
        var closing=CloseAsync(evict);
        // Waits at most five seconds for the closes.
        if(await Task.WhenAny(closing,Task.Delay(TimeSpan.FromSeconds(5))).ConfigureAwait(false)==closing)
            await closing.ConfigureAwait(false);
        else
            // Host shutdown or cancellation must not wait forever for a
            // misbehaving MCP client. Keep observing its exception.
            _=closing.ContinueWith(static task=>_=task.Exception,CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously|TaskContinuationOptions.OnlyOnFaulted,
                TaskScheduler.Default);
    }

    /// <summary>
    /// Runs the async dispose on the thread pool and blocks the caller until it ends.
    /// </summary>
    public void Dispose()=>Task.Run(()=>DisposeAsync().AsTask()).GetAwaiter().GetResult();

    private async Task CloseAsync(IEnumerable<Entry> entries)
    {
        // All disposals run at once. Each entry leaves the list whether its dispose succeeds or
        // throws, and an empty input finishes at once.
        bool[] ok=await Task.WhenAll(entries.Select(async entry=>{
            try{await entry.Value.DisposeAsync().ConfigureAwait(false);return true;}
            catch{return false;}
            finally{lock(_sync)_entries.Remove(entry);}})).ConfigureAwait(false);
        // Failures are reported only after every disposal has ended, as one exception.
        if(ok.Any(success=>!success))throw new InvalidOperationException("An MCP session could not be closed.");
    }
}
