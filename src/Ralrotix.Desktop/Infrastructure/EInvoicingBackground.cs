using System.Threading;
using System.Windows;
using Ralrotix.Application;
using Ralrotix.Application.EInvoicing;
using Ralrotix.Domain.EInvoicing;

namespace Ralrotix.Desktop.Infrastructure
{
	/// <summary>
	/// Background issuing and submission of e-invoices. Failures are logged, and the tray carries the queue's state after every pass.
	/// </summary>
	public static class EInvoicingBackground
	{
		/// <summary>
		/// Raised only through SetStatus, on the dispatcher, so handlers may touch the UI.
		/// </summary>
		public static event Action? StatusChanged;

		/// <summary>
		/// 0 means idle and 1 means a pass is running. Kick swaps it atomically, and the pass
		/// resets it in finally.
		/// </summary>
		private static int _running;
		private static System.Threading.Timer? _timer;

		/// <summary>نص حالة إيداع الفواتير الإلكترونية ليعرضه الجرس.</summary>
		public static string Status { get; private set; } = "الفوترة الإلكترونية: غير مفعّلة";

		// Periodic pass: the first after five seconds, then every two minutes.
		public static void Start()
		{
			// ??= makes a repeated Start keep the existing timer. Ticks arrive on the thread pool.
			_timer ??= new System.Threading.Timer(_ => Kick(), null, TimeSpan.FromSeconds(5), TimeSpan.FromMinutes(2));
		}

		public static void Stop()
		{
			// A pass already running is not stopped; it finishes and resets the flag itself.
			_timer?.Dispose();
			_timer = null;
		}

		// Written from the worker's continuation, which may be the thread pool: the event
		// is raised on the dispatcher.
		private static void SetStatus(string s)
		{
			Status = s;
			// InvokeAsync does not wait. Without a WPF Application, Status is stored but no event
			// is raised.
			System.Windows.Application.Current?.Dispatcher.InvokeAsync(() => { StatusChanged?.Invoke(); });
		}

		public static async Task AfterPostAsync()
		{
			try
			{
				// Issuing runs only when signed in. Its failure is logged and Kick still follows.
				if (AppHost.Session.IsAuthenticated)
					await AppHost.Run<EInvoiceService, int>(s => s.IssueAsync());
			}
			catch (Exception ex)
			{
				FileLog.Error("EInvoicing issue", ex);
			}
			Kick();
		}

		public static void Kick()
		{
			var session = AppHost.Session;
			if (!session.IsAuthenticated) return;
			// Users without any of these permissions trigger no pass, and Status stays as it was.
			if (!session.Can("sales.post") && !session.Can("sales.return") && !session.Can("pos.sell") && !session.Can("einvoicing.manage")) return;
			// A Kick that arrives during a pass is dropped, not queued. The next timer tick or
			// post picks the work up.
			if (Interlocked.Exchange(ref _running, 1) == 1) return;
			// One pass at a time: two passes racing over the same pending invoices
			// would duplicate submissions.
			_ = Task.Run(async () =>
			{
				try
				{
					// The chain guard runs before the pass issues anything.
					try { await EInvoiceChainClient.GuardAsync(); }
					catch (Exception ex) { FileLog.Error("EInvoicing chain guard", ex); }
					// The pass still runs when the chain guard threw, since that failure is only
					// logged.
					var r = await AppHost.Run<EInvoiceService, EInvoiceProcessResult>(s => s.ProcessAsync());
					// حالة الجهاز تُقرأ فقط لمن يملك صلاحية عرض الفوترة الإلكترونية أو إدارتها.
					var device = session.Can("einvoicing.view") || session.Can("einvoicing.manage")
						? await AppHost.Run<EInvoiceService, EInvoiceDeviceView?>(s => s.GetDeviceAsync())
						: null;
					// One status line for the tray, the first matching case wins.
					if (r.Error != null && r.Error.StartsWith("إصدار الفواتير الإلكترونية موقوف: ", StringComparison.Ordinal))
						SetStatus($"الفوترة الإلكترونية: موقوفة بعد الاستعادة — راجع إعداد الربط (معلّق {r.StillPending})");
					else if (device != null && device.Status != EInvoiceDeviceStatus.Active && r.Issued == 0)
						SetStatus("الفوترة الإلكترونية: التسجيل غير مكتمل");
					else if (r.Error != null && r.Error.Contains("لا يطابق"))
						SetStatus("الفوترة الإلكترونية: الرقم الضريبي لا يطابق الشهادة — راجع إعداد الربط");
					else if (r.Error != null) SetStatus($"الفوترة الإلكترونية: غير متصل — معلّق {r.StillPending}");
					else if (r.StillPending > 0 || r.Rejected > 0) SetStatus($"الفوترة الإلكترونية: معلّق {r.StillPending}" + (r.Rejected > 0 ? $"، مرفوض {r.Rejected}" : ""));
					else if (device == null && r.Issued == 0 && r.Accepted == 0) SetStatus(session.Can("einvoicing.view") ? "الفوترة الإلكترونية: غير مفعّلة" : "الفوترة الإلكترونية");
					else SetStatus("الفوترة الإلكترونية: مفعّلة ✓");
				}
				catch (Exception ex)
				{
					// Any failure in the pass ends in the error status, and finally still clears
					// the flag so the next Kick can run.
					FileLog.Error("EInvoicing background", ex);
					SetStatus("الفوترة الإلكترونية: خطأ — راجع السجل");
				}
				finally { Interlocked.Exchange(ref _running, 0); }
			});
		}
	}
}
