using Ralrotix.Domain.Workstations;

namespace Ralrotix.Application.Workstations;

/// <summary>نتيجة تسجيل الدخول على الجهاز: الجهاز المعتمد وملفه، وهل سُجّل الآن لأول مرة.</summary>
public sealed record WorkstationAccess(Guid Id, string Name, WorkstationProfile Profile, bool Created);

/// <summary>جهاز من أجهزة المنشأة كما يُعرض للمدير.</summary>
public sealed record WorkstationView(
    Guid Id,
    string Name,
    WorkstationProfile Profile,
    WorkstationStatus Status,
    DateTimeOffset RegisteredAt,
    DateTimeOffset? LastSeenAt,
    string? LastUserName,
    string? AppVersion,
    bool IsThisDevice);
