/*
 * Stand-in for the CMS's access checks: the current user has every right but those the host
 * denies through PrincipalInfo.DeniedAccess.
 */
using System.Security.Principal;
using EPiServer.Core;

namespace EPiServer.Security;

[Flags]
public enum AccessLevel
{
    NoAccess = 0,
    Read = 1,
    Create = 2,
    Edit = 4,
    Delete = 8,
    Publish = 16,
    Administer = 32
}

public static class PrincipalInfo
{
    public static IPrincipal CurrentPrincipal { get; set; } = new GenericPrincipal(new GenericIdentity("editor"), null);

    /// <summary>The rights the host denies the current user; none by default.</summary>
    public static AccessLevel DeniedAccess { get; set; }
}

public static class ContentSecurityExtensions
{
    public static bool QueryDistinctAccess(this IContent content, AccessLevel access) => (PrincipalInfo.DeniedAccess & access) == 0;
}
