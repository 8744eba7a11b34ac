/*
 * Declares a language option record pairing a code with its display name.
 */
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

public sealed record LanguageOption(string Code, string Name);
