using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Domain.Settings;

namespace Ralrotix.Desktop.ViewModels;

public sealed record LanguageOption(string Code, string Name);
