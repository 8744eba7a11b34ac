/*
 * Fixed-asset lifecycle states, numbered from 1 with no zero member.
 */
namespace Ralrotix.Domain.Assets;

public enum AssetStatus { Active = 1, FullyDepreciated = 2, Disposed = 3 }
