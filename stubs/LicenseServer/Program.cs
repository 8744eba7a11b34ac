// Stand-in for Ralrotix's licence server (the host at LicenseManager.DefaultServer that the desktop calls), which isn't part of this
// repository: activate, trial, refresh and deactivate, plus the backup and e-invoice chain calls on the same host.
// It refuses every request in the envelope LicenseManager parses, {ok:false, error:{code, message}}, and issues no
// licence, token or key, so the licence check stays as the program has it (no token is ever accepted).
// Run: dotnet run --project stubs/LicenseServer [-- --urls http://127.0.0.1:PORT], then write that address to
// license-server.txt in the program's data folder (LicenseManager accepts http only for localhost/127.0.0.1).
var app = WebApplication.CreateSlimBuilder(args.Length > 0 ? args : ["--urls", "http://127.0.0.1:0"]).Build();
app.Map("/{**path}", () => Results.Json(new
{
    ok = false,
    error = new { code = "server_unavailable", message = "خادم التراخيص غير متاح: هذا بديل للاختبار يرفض كل طلب." },
}, statusCode: 503));
await app.StartAsync();
Console.WriteLine("Licence server stand-in listening on " + string.Join(", ", app.Urls));
await app.WaitForShutdownAsync();
