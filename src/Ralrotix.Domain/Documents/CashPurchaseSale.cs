/*
 * Voucher target, voucher direction and order kind enums, all numbered from 1.
 */
namespace Ralrotix.Domain.Documents;

public enum VoucherTarget { Customer = 1, Supplier = 2, Account = 3 }

public enum VoucherDirection { Receipt = 1, Payment = 2 }

public enum OrderKind { Sales = 1, Purchase = 2 }
