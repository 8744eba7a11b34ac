/*
 * Extension methods on ICurrentUser that act as guards: each checks authentication first and then
 * permissions, and reports failure by throwing UnauthenticatedException or ForbiddenException
 * rather than returning a value.
 */
using Ralrotix.Application.Common;

namespace Ralrotix.Application.Abstractions;

public static class CurrentUserExtensions
{
    /// <summary>
    /// Throws <see cref="UnauthenticatedException"/> when anonymous, otherwise demands the
    /// permission. This is the application layer's authorization gate.
    /// </summary>
    public static void Demand(this ICurrentUser user, string permission)
    {
        if (!user.IsAuthenticated)
            throw new UnauthenticatedException();

        if (!user.Permissions.Contains(permission))
            throw new ForbiddenException(permission);
    }

    public static void DemandAny(this ICurrentUser user, params string[] permissions)
    {
        if (!user.IsAuthenticated)
            throw new UnauthenticatedException();

        // Passes when the user holds at least one of the listed permissions; the
        // ForbiddenException names them all joined by "|", and an empty list throws it for any
        // authenticated user.
        if (!permissions.Any(user.Permissions.Contains))
            throw new ForbiddenException(string.Join("|", permissions));
    }

    public static void DemandAll(this ICurrentUser user, params string[] permissions)
    {
        // Each permission goes through Demand in order, so the exception reports the first missing
        // one.
        foreach (var permission in permissions)
            user.Demand(permission);
    }
}
