namespace Ralrotix.Application.Grocery;


/// <summary>
/// Create-or-update payload for a product's grocery settings.
/// <see cref="ExpiryAlertDays"/> is the "expires within N days" alert window, with a 30-day default.
/// </summary>
/// <param name="TracksExpiry">Whether the product carries an expiry date at all.</param>
/// <param name="ExpiryAlertDays">The days-ahead window for the soon-to-expire sweep; defaults to 30.</param>
public sealed record GroceryItemSettingsInput(bool TracksExpiry, int ExpiryAlertDays = 30);

/// <summary>A product's grocery settings.</summary>
/// <param name="ProductId">The settings row's product.</param>
/// <param name="TracksExpiry">Whether the product carries an expiry date at all.</param>
/// <param name="ExpiryAlertDays">The days-ahead window for the soon-to-expire sweep.</param>
public sealed record GroceryItemSettingsView(
    Guid ProductId,
    bool TracksExpiry,
    int ExpiryAlertDays);
