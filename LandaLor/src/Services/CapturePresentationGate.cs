/*
 * Keeps one shared counter whose low bit marks hold or live and whose upper bits advance on every
 * change, updated without locks.
 */
namespace LandaLor.Services;

/// Prevents delayed work from an aborted shot from changing the next shot.
/// Odd values hold/freeze the preview; even values show live. Every change
/// creates a new ticket, so an older delayed update cannot overwrite later UI.
public sealed class CapturePresentationGate
{
    private long _state;

    public long Ticket => Interlocked.Read(ref _state);

    /// <summary>
    /// Accepted only while live and only if no change has happened since the ticket was read;
    /// ticket 4 stops being accepted once Hold moves the state to 5.
    /// </summary>
    public bool Accepts(long ticket) => (ticket & 1L) == 0 && ticket == Ticket;

    public void ShowLive() => Change(hold: false);

    public void Hold() => Change(hold: true);

    private void Change(bool hold)
    {
        long previous, next;
        do
        {
            previous = Ticket;
            // Adds 2, clears the low bit, then sets it for hold: from 5, ShowLive gives 6 and Hold
            // gives 7. The loop retries if another thread changed the state in between.
            next = ((previous + 2L) & ~1L) | (hold ? 1L : 0L);
        }
        while (Interlocked.CompareExchange(ref _state, next, previous) != previous);
    }
}
