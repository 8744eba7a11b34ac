using Ralrotix.Domain.Workshop;

namespace Ralrotix.Application.Workshop;

/// <summary>Inline quick-create payload (TORDAVEL-08): minimal customer the advisor captures from the search page.</summary>
public sealed record QuickCustomerInput(string Name, string Phone, string VatNumber);
