namespace HamCommandCenter.Core;

public static class Ft8DecodePriority
{
    /// <summary>Keep a pending full decode when an early image of the same
    /// or a later slot arrives. Never accept an early image of our own TX slot.</summary>
    public static bool Accept(bool hasPending, bool pendingFull, DateTimeOffset pendingStart,
        bool incomingEarly, DateTimeOffset incomingStart, bool incomingIsOurTx)
    {
        // An early image of our own TX slot is always refused.
        if (incomingEarly && incomingIsOurTx) return false;
        // An early image never replaces a pending full decode of the same or an earlier slot.
        if (hasPending && pendingFull && incomingEarly && incomingStart >= pendingStart) return false;
        return true;
    }
}
