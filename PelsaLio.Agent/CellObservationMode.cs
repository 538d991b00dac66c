namespace PelsaLio.Agent;

/// <summary>
/// Cell observation modes; the names are used as they stand.
/// </summary>
public enum CellObservationMode
{
    Generic,
    Split,
    OzonIntake,
    OzonUnavailable,
    OzonIntakeIncomplete,
    Form,
}
