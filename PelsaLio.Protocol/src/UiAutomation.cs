/*
 * Immutable records for a sequenced UI snapshot made of nodes linked by ParentId.
 */
namespace PelsaLio.Protocol;

public sealed record UiNode(int Id, int? ParentId, int ControlType, bool Enabled, bool Password, double X, double Y, double Width, double Height);

public sealed record UiSnapshot(string Type, long Sequence, string State, IReadOnlyList<UiNode> Nodes);
