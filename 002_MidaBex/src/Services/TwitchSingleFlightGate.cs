using System;
using System.Threading.Tasks;

namespace MidaBex.Services;

/// <summary>
/// Prevents overlapping Twitch refresh/validate work from the UI or fallback timer. Non-blocking <see cref="TryEnter"/> is the common fast path.
/// </summary>
public sealed class TwitchSingleFlightGate
{
    /// <summary>
    /// 1 while a TryEnter caller holds the claim, 0 when free; only ever changed through
    /// Interlocked calls.
    /// </summary>
    private int _entered;

    /// <summary>
    /// Separate from _entered: TryEnter/Exit never touch this semaphore, so the two mechanisms do
    /// not exclude each other.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _lock = new System.Threading.SemaphoreSlim(1, 1);

    /// <summary>Returns true if work was claimed; caller must <see cref="Exit"/> when finished.</summary>
    public bool TryEnter()
    {
        // Atomically sets 0 to 1; only the caller that saw 0 gets true, so concurrent callers
        // never both proceed.
        return System.Threading.Interlocked.CompareExchange(ref _entered, 1, 0) == 0;
    }

    public void Exit()
    {
        // Unconditional reset, so calling Exit without a successful TryEnter also clears another
        // caller's claim.
        System.Threading.Interlocked.Exchange(ref _entered, 0);
    }

    /// <summary>
    /// Waits for exclusive access before the next token HTTP call.
    /// Pair every <see cref="WaitAsync"/> with <see cref="ReleaseWait"/> (use try/finally).
    /// </summary>
    public Task WaitAsync() => _lock.WaitAsync();

    public void ReleaseWait() => _lock.Release();

    public async Task<T> RunExclusiveAsync<T>(Func<Task<T>> work)
    {
        // Awaits rather than failing, unlike TryEnter; callers queue one at a time.
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            return await work().ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }
}
