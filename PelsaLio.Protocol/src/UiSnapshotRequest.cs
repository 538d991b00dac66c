/*
 * Request for a UI snapshot, carrying a message type and sequence.
 */
namespace PelsaLio.Protocol;
public sealed record UiSnapshotRequest(string Type, long Sequence);
