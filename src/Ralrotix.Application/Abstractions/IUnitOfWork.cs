namespace Ralrotix.Application.Abstractions;

/// <summary>
/// The transactional boundary. Orchestration depends on this and Domain
/// depends on neither it nor the database.
/// </summary>
public interface IUnitOfWork
{
    /// <summary>
    /// For several saves to succeed or fail together, run them inside ExecuteInTransactionAsync
    /// instead.
    /// </summary>
    Task SaveChangesAsync(CancellationToken ct = default);

    /// <summary>
    /// Runs <paramref name="work"/> inside a single transaction, committing on
    /// success. If <paramref name="work"/> throws, nothing it did is persisted.
    /// </summary>
    Task<T> ExecuteInTransactionAsync<T>(
        Func<CancellationToken, Task<T>> work,
        CancellationToken ct = default);
}
