namespace LanraVia.Core;

/// <summary>The kind of entry recorded against a person you share expenses with.</summary>
public enum SharedEntryKind
{
    /// <summary>They settled up with you — you received money.</summary>
    PaymentReceived,

    /// <summary>You settled up with them — you paid money.</summary>
    PaymentMade,

    /// <summary>They paid your share on your behalf.</summary>
    TheyPaidForMe
}
