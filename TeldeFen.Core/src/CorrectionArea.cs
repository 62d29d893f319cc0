namespace TeldeFen.Core;

/// <summary>
/// The part of the program a correction applies to.
/// </summary>
public enum CorrectionArea
{
    /// <summary>
    /// Engine is the zero value, so an unset area reads as Engine.
    /// </summary>
    Engine,
    Statutory,
    Record,
}
