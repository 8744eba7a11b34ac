/*
 * Reconciliation states and bank match kinds, both numbered explicitly from 1.
 */
namespace Ralrotix.Domain.Banking;

public enum ReconciliationStatus { Draft = 1, Completed = 2 }

public enum BankMatchKind { Statement = 1, Offset = 2, Opening = 3 }
