/*
 * Carries one transfer between two accounts: date, amount, optional description and idempotency
 * key.
 */
using System;

namespace Ralrotix.Application.Operations;

public sealed record BankTransferRequest(Guid FromAccountId, Guid ToAccountId, DateOnly Date, decimal Amount, string? Description, string? IdempotencyKey);
