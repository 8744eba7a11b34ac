namespace Ralrotix.Desktop.ViewModels;

/// <summary>خيار مستأجر: الرمز والاسم.</summary>
public sealed record TenantOption(string Code, string Name);
