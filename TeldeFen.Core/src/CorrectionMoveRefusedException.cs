namespace TeldeFen.Core;

/// <summary>
/// Raised when a correction move is refused. <see cref="Reason"/> carries why, when the
/// refusal was given a reason.
/// </summary>
public sealed class CorrectionMoveRefusedException : InvalidOperationException
{
    /// <summary>
    /// Carries no reason, so Reason stays at its default.
    /// </summary>
    public CorrectionMoveRefusedException()
    {
    }

    public CorrectionMoveRefusedException(string message)
        : base(message)
    {
    }

    public CorrectionMoveRefusedException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    public CorrectionMoveRefusedException(CorrectionMoveRefusal reason, string message)
        : base(message)
    {
        // Only this constructor sets Reason; the other three leave it at the default value of
        // CorrectionMoveRefusal, so a caller cannot tell an unset reason from that value.
        Reason = reason;
    }

    /// <summary>Why the move was refused.</summary>
    public CorrectionMoveRefusal Reason { get; }
}
