using TeldeFen.Engine;

namespace TeldeFen.Core;

/// <summary>Instalment and status of an employee loan.</summary>
public static class Loans
{
    /// <summary>The instalment due this period: never more than the balance, nothing once it is paid off.</summary>
    public static decimal InstalmentDue(decimal instalment, decimal balance)
    {
        if (balance <= 0m)
        {
            return 0m;
        }

        // Capped at the balance: instalment 500 against balance 120 gives 120.
        return Money.Round2(Math.Min(instalment, balance));
    }

    /// <summary>Settled when nothing is owed, closed once the end date has passed, active otherwise.</summary>
    public static LoanStatus StatusOf(decimal balance, DateOnly? endDate, DateOnly asOf)
    {
        if (balance <= 0m)
        {
            return LoanStatus.Settled;
        }

        // Only reached while something is owed; an end date equal to asOf already counts as
        // passed.
        if (endDate is { } end && end <= asOf)
        {
            return LoanStatus.Closed;
        }

        return LoanStatus.Active;
    }
}
