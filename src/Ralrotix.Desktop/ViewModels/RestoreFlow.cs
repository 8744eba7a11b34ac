using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>
/// The restore flow shared by the login screen and the settings page:
/// inspect the backup, confirm, apply or stage it, restart.
///
/// In server mode <see cref="BackupManager.RestoreToServerAsync"/> applies
/// the approved backup straight to the main machine.
/// </summary>
public static class RestoreFlow
{
    /// <summary>
    /// Inspect → confirm → apply → restart.
    /// False when the user refused to restore the backup they picked.
    /// </summary>
    /// <param name="currentDatabaseOpen">
    /// Whether a database is open on this machine.
    /// </param>
    /// <param name="hasCurrentData">
    /// Decides the wording of the confirmation and, together with
    /// <paramref name="currentDatabaseOpen"/>, whether the current data is
    /// kept aside before staging.
    /// </param>
    public static async Task<bool> RestoreAsync(
        string file,
        string? recoveryKey,
        bool currentDatabaseOpen,
        bool hasCurrentData)
    {
        // Inspection runs before any prompt, so the confirmation can show the backup's summary.
        var preview = await BackupManager.InspectAsync(file, recoveryKey);

        // This branch always returns, so nothing is staged on this machine in server mode.
        if (AppHost.IsServerMode)
        {
            if (!ErrorPresenter.ConfirmDanger(
                    "النسخة سليمة ✓\n\n" + preview.Summary + "\n\n"
                    + "ستحل هذه النسخة محل كل البيانات على الجهاز الرئيسي (لكل أجهزة الشبكة). "
                    + "تُؤخذ نسخة «قبل الاستعادة» أولاً.\n"
                    + "أغلق البرنامج على بقية الأجهزة قبل المتابعة. متابعة؟",
                    "استعادة إلى الجهاز الرئيسي"))
                return false;

            var status = await BackupManager.RestoreToServerAsync(preview);
            ErrorPresenter.Info(
                "تمت الاستعادة إلى الجهاز الرئيسي ✓\n" + status.Summary
                + "\n\nسيُعاد تشغيل البرنامج. أعد تشغيله على بقية الأجهزة أيضاً.",
                "استعادة النسخة الاحتياطية");
            // Restart comes after the message box, so the user sees the note about the other
            // machines first.
            BackupManager.Restart();
            return true;
        }

        // Without current data there is nothing to replace, so no warning is added.
        var warn = hasCurrentData
            ? "\n\nستحل هذه النسخة محل كل البيانات الحالية على هذا الجهاز. "
              + "تُحفظ البيانات الحالية أولاً في نسخة «قبل الاستعادة» ولا تُحذف."
            : "";
        if (!ErrorPresenter.Confirm(
                "النسخة سليمة ✓\n\n" + preview.Summary + warn + "\n\n"
                + "سيُعاد تشغيل البرنامج لإكمال الاستعادة. متابعة؟",
                "استعادة نسخة احتياطية"))
            return false;

        // File work first; the restart is the last step.
        await BackupManager.StageAsync(preview, currentDatabaseOpen && hasCurrentData);
        // The data was kept aside above only when a database is open and also holds data.
        BackupManager.Restart();
        return true;
    }
}
