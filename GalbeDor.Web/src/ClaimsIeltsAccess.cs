namespace GalbeDor.Web;

using System.Security.Claims;
using GalbeDor.Persistence;
using Microsoft.AspNetCore.Http;

/// <summary>Maps the hosting app&apos;s ASP.NET Core identity to IELTS actor flags.</summary>
public sealed class ClaimsIeltsAccess(IHttpContextAccessor accessor) : IIeltsAccess
{
    public Task<Actor> Current(CancellationToken ct = default)
    {
        // Outside a request there is no HttpContext; an empty principal then yields an empty id,
        // no flags and no profiles rather than a null reference.
        var user = accessor.HttpContext?.User ?? new ClaimsPrincipal();
        // A local owner gets every flag. Otherwise Admin or Moderator grants the third flag, and
        // Admin or the content-author claim grants the fourth.
        var local = user.HasClaim("ielts:local-owner", "true");
        return Task.FromResult(new Actor(
            user.FindFirstValue(ClaimTypes.NameIdentifier) ?? string.Empty,
            local,
            local || user.IsInRole("Admin") || user.IsInRole("Moderator"),
            local || user.IsInRole("Admin") || user.HasClaim("ielts:content-author", "true"),
            user.FindAll("ielts:profile").Select(c => c.Value).ToArray()));
    }
}

/// <summary>How the underlying product is identified at the top of every page.</summary>
/// <param name="Host">Product host shown small above the app, or "local" for offline use.</param>
/// <param name="AccountLabel">Who the account belongs to: a display name, or "On this computer" for the built-in account.</param>
/// <param name="ReturnUrl">
/// Where the footer's return link points. Leave null when the host serves the page on its own domain, which is most of
/// the time. Set it only when the practice surface is hosted somewhere else and needs pointing back at the owner.
/// </param>
/// <param name="ReturnLabel">Text for that link. Only read when <paramref name="ReturnUrl"/> is set.</param>
public sealed record IeltsPresentation(string Host, string AccountLabel, string? ReturnUrl = null, string? ReturnLabel = null);

/// <summary>Presents the offline standalone: one local account, no owner site to link back to.</summary>
public sealed class LocalIeltsPresentation : IIeltsPresentation
{
    /// <summary>
    /// The same label goes on every request, with no return link.
    /// </summary>
    public IeltsPresentation Current(HttpContext context) => new("local", "On this computer");
}
