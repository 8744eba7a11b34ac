using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Inventory;
using Ralrotix.Domain.Workshop;
using Ralrotix.Application.Common;

namespace Ralrotix.Application.Workshop;

// ─── Configuration view ───────────────────────────────────────────────────────

public sealed record WorkshopSetupView(
    Guid WipWarehouseId,
    Guid LaborProductId,
    IReadOnlyList<(Guid Id, string Name)> PartsWarehouses);
