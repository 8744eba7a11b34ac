using System.Reflection;
using System.Windows;
using Ralrotix.Application.Common;
using Ralrotix.Desktop.Views;
using Ralrotix.Domain.Common;

namespace Ralrotix.Desktop.Infrastructure;

/// <summary>
/// «الأخطاء بالعربية»: كل خطأ يظهر للمستخدم يمر من هنا. يكسر المغلفات
/// (Dispatcher/جامع-إجراءات) ليصل إلى رسالة الخطأ الفعلية، ويصنّف: خطأ عمل متوقع
/// ← رسالة عربية نظيفة بلا تقرير؛ خطأ تقني غير متوقع ← السجل + رسالة عربية + تفاصيل
/// مختصرة. لا stack trace أبداً في رسائل واجهة المستخدم.
/// </summary>
public static class ErrorPresenter
{
    /// <summary>
    /// Strips wrappers in a loop, so nested layers such as an AggregateException holding a
    /// TargetInvocationException come off one after another.
    /// </summary>
    public static Exception Unwrap(Exception ex)
    {
        while (true)
        {
            if (ex is AggregateException agg)
            {
                var inner = agg.InnerExceptions;
                // Unwraps only a single inner error. With zero or several, the aggregate itself is
                // returned, so no error is silently dropped.
                if (inner is not null && inner.Count == 1)
                { ex = agg.InnerExceptions[0]; continue; }
                return ex;
            }

            if (ex is TargetInvocationException tie && tie.InnerException is not null)
            { ex = tie.InnerException; continue; }

            return ex;
        }
    }

    /// <summary>خطأ عمل متوقع (قيد، حركة تالفة، رصيد غير كافٍ).</summary>
    public static bool IsBusinessError(Exception ex) =>
        Unwrap(ex) is AppException or DomainException;

    public static string MessageOf(Exception ex)
    {
        var core = Unwrap(ex);
        return core switch
        {
            AppException a => a.Message,
            DomainException d => d.Message,
            _ => "حدث خطأ غير متوقع. تم تسجيل التفاصيل في سجل البرنامج.\n\nالتفاصيل التقنية: " + Technical(core),
        };
    }

    private static string Technical(Exception ex)
    {
        var msg = ex.GetBaseException().Message.Trim();
        // Caps the detail at 300 characters plus an ellipsis. A 450-character message shows only
        // its first 300.
        return msg.Length > 300 ? msg[..300] + "…" : msg;
    }

    /// <summary>يعرض الخطأ: أعطال التقنية تُسجَّل، وكلاهما بلغة عربية.</summary>
    public static void Show(Exception ex)
    {
        var core = Unwrap(ex);
        // Only technical faults reach the log. Expected business errors are shown but not logged.
        if (!IsBusinessError(core))
            FileLog.Error("Unhandled", core);

        Warn(MessageOf(core), IsBusinessError(core) ? "تنبيه" : "خطأ");
    }

    public static void Warn(string message, string title = "تنبيه") =>
        RalrotixDialog.Show(title, message, DialogKind.Warning, isQuestion: false,
            yesText: "نعم", noText: "لا");

    public static void Info(string message, string title = "ميجال المحاسبي") =>
        RalrotixDialog.Show(title, message, DialogKind.Info, isQuestion: false,
            yesText: "نعم", noText: "لا");

    public static bool Confirm(string message, string title = "تأكيد") =>
        RalrotixDialog.Show(title, message, DialogKind.Question, isQuestion: true,
            yesText: "نعم", noText: "لا");

    public static bool ConfirmDanger(string message, string title = "تحذير") =>
        RalrotixDialog.Show(title, message, DialogKind.Danger, isQuestion: true,
            yesText: "نعم، متابعة", noText: "لا، تراجع");
}
