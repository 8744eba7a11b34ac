/*
 * Immutable record pairing an identifier with a code and a name.
 */
namespace Ralrotix.Application.Operations;

public sealed record LookupItem(Guid Id, string Code, string Name);
