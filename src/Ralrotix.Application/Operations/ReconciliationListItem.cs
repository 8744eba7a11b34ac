/*
 * One reconciliation summary row: bank, statement date and balance, draft flag, Lines and Matched
 * counts.
 */
using System;

namespace Ralrotix.Application.Operations;

public sealed record ReconciliationListItem(Guid Id, string Number, string BankName, DateOnly StatementDate, decimal StatementBalance, bool IsDraft, int Lines, int Matched);
