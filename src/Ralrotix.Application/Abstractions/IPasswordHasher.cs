namespace Ralrotix.Application.Abstractions;

/// <summary>
/// Credential hashing stays behind an abstraction: the algorithm and its
/// parameters are swappable without touching the domain.
/// </summary>
public interface IPasswordHasher
{
    /// <summary>
    /// Returns the string that Verify later receives as its hash argument.
    /// </summary>
    string Hash(string password);

    /// <summary>
    /// <see cref="PasswordVerificationResult.SuccessRehashNeeded"/> means the
    /// candidate matched but was stored with different parameters — the caller
    /// re-hashes and saves on that successful login.
    /// </summary>
    PasswordVerificationResult Verify(string hash, string password);
}

/// <summary>
/// Failed is the first member and so the default value 0; an unset result never reads as a match.
/// </summary>
public enum PasswordVerificationResult
{
    Failed,
    Success,
    SuccessRehashNeeded,
}
