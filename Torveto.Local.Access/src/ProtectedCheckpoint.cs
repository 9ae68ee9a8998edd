/*
 * Passes checkpoint reads and advances straight through to a ProtectedClockCheckpointStore,
 * exposing it as an IClockCheckpoint.
 */
using Torveto.Local.Licensing;

namespace Torveto.Local.Access;

public sealed class ProtectedCheckpoint : IClockCheckpoint
{
    private readonly ProtectedClockCheckpointStore store;
    public ProtectedCheckpoint(ProtectedClockCheckpointStore store) => this.store = store;
    public DateTimeOffset? Read() => store.Read();
    public void Advance(DateTimeOffset time) => store.Advance(time);
}
