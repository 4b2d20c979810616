namespace PstSearch.Core.Licensing
{
    /// <summary>
    /// Overall licence status, separate from the result of checking a single token.
    /// </summary>
    public enum LicenseState
    {
        Unknown,
        Trial,
        Active,
        TrialExpired,
        Blocked,
        NotActivated,
        Offline
    }

    // Wynik weryfikacji tokenu. Kazdy "zly" wynik to kod, nie wyjatek.
    public enum TokenResult
    {
        Ok,
        Missing,
        Malformed,
        UnknownKey,
        BadSignature,
        WrongProduct,
        WrongFingerprint,
        Expired
    }
}
