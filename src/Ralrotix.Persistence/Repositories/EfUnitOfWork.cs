/*
 * Wraps the EF Core context as the unit of work. ExecuteInTransactionAsync runs the work directly
 * when a transaction is already open, so nested calls share the outer one.
 */
using Ralrotix.Application.Abstractions;
using Microsoft.EntityFrameworkCore;

namespace Ralrotix.Persistence.Repositories;

/// <summary>IUnitOfWork over the context; a call made inside a running transaction joins it.</summary>
public sealed class EfUnitOfWork(RalrotixDbContext db) : IUnitOfWork
{
    public Task SaveChangesAsync(CancellationToken ct = default) => db.SaveChangesAsync(ct);

    public Task<T> ExecuteInTransactionAsync<T>(Func<CancellationToken, Task<T>> work, CancellationToken ct = default)
    {
        if (db.Database.CurrentTransaction is not null) return work(ct);
        // Otherwise the execution strategy may run the whole delegate again, beginning a fresh
        // transaction each time. A transaction disposed without commit is rolled back.
        return db.Database.CreateExecutionStrategy().ExecuteAsync(async t =>
        {
            await using var tx = await db.Database.BeginTransactionAsync(t);
            var result = await work(t);
            await tx.CommitAsync(t);
            return result;
        }, ct);
    }
}
