/*
 * Open is 0, so a default-initialised FiscalStatus reads as Open.
 */
namespace Ralrotix.Domain.Fiscal;

public enum FiscalStatus { Open = 0, Closed = 1 }
