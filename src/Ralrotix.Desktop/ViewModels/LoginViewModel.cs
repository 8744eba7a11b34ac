/*
 * Drives the sign-in screen: LoadAsync fills the tenant list and preselects one, and LoginAsync
 * then validates the input, authenticates, checks this device in and stores the session. LoadAsync
 * has to run first, because LoginAsync refuses to proceed while Tenant is null. Remembered user
 * and tenant settings seed the next start.
 */
using System.Collections.ObjectModel;
using Ralrotix.Application.Identity;
using Ralrotix.Application.Workstations;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>
/// Handles sign-in.
/// </summary>
public sealed class LoginViewModel : BusyViewModel
{
    public ObservableCollection<TenantOption> Tenants { get; } = new();
    private string _userName = App.Settings.LastUserName ?? "";

    public TenantOption? Tenant
    {
        get;
        set => Set(ref field, value);
    }

    public string UserName
    {
        get => _userName;
        set => Set(ref _userName, value);
    }

    public bool HasManyTenants => Tenants.Count > 1;

    public Task LoadAsync() => RunAsync(async () =>
    {
        var tenants = await AppHost.Run((RalrotixDbContext db) => db.Tenants.AsNoTracking().OrderBy(t => t.TradeName)
            .Select(t => new TenantOption(t.Code, t.TradeName)).ToListAsync());
        Tenants.Clear();
        foreach (var t in tenants) Tenants.Add(t);
        // Prefer the last-used tenant code, otherwise the first by trade name; with no tenants
        // this stays null, which LoginAsync reports.
        Tenant = Tenants.FirstOrDefault(t => t.Code == App.Settings.LastTenantCode) ?? Tenants.FirstOrDefault();
        // HasManyTenants is computed from the collection, so its change must be raised by hand
        // after refilling.
        OnPropertyChanged(nameof(HasManyTenants));
    }, false);

    public async Task<bool> LoginAsync(string password)
    {
        if (Tenant is null) { Error = "لا توجد منشأة مسجلة على هذا الجهاز."; return false; }
        if (string.IsNullOrWhiteSpace(UserName) || string.IsNullOrEmpty(password))
        {
            Error = "أدخل اسم المستخدم وكلمة المرور.";
            return false;
        }
        var request = new LoginRequest(Tenant.Code, UserName.Trim(), password,
            "desktop|" + Environment.MachineName);

        return await RunAsync(async () =>
        {
            var result = await AppHost.Run((AuthService a) => a.LoginAsync(request));

            // Check in on this device
            var lm = LicenseManager.Instance;
            // Check-in runs only after authentication succeeds, reusing its tenant and user ids;
            // the user name is trimmed and lowercased, so "  Sara " becomes "sara".
            var access = await AppHost.Run((WorkstationService w) => w.CheckInAsync(result.TenantId, result.UserId,
                UserName.Trim().ToLowerInvariant(), result.Permissions,
                lm.DeviceId, Environment.MachineName, lm.AppVersion));
            AppHost.Workstation = access;
            // The session keeps the authenticated permissions narrowed by the workstation profile,
            // not the raw set.
            AppHost.Session.SignIn(result with
            {
                Permissions = Ralrotix.Domain.Workstations.WorkstationProfiles.Filter(access.Profile, result.Permissions)
            });
            // Settings are written only after sign-in and check-in finish; if either await throws,
            // these lines never run.
            App.Settings.LastUserName = UserName.Trim().ToLowerInvariant();
            App.Settings.LastTenantCode = Tenant.Code;
            App.Settings.Save();
        }, true);
    }
}
