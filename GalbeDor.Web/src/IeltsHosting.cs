namespace GalbeDor.Web;

using GalbeDor.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

/// <summary>
/// Registrations a host calls once, next to the calls it already makes for persistence:
/// <code>services.AddIelts();     // this library&apos;s defaults</code>
/// The replaceable services are registered as defaults, so a test or a stricter host can register its own first.
/// </summary>
public static class IeltsHosting
{
    public static IServiceCollection AddIelts(this IServiceCollection services)
    {
        // ClaimsIeltsAccess reads the user through this accessor.
        services.AddHttpContextAccessor();
        // A TimeProvider the host registered earlier wins over the system clock.
        services.TryAddSingleton(TimeProvider.System);

        services.TryAddScoped<IIeltsAccess, ClaimsIeltsAccess>();
        // Plain Add, not TryAdd: calling AddIelts twice registers IeltsService twice, and
        // resolution takes the last.
        services.AddScoped<IeltsService>();

        services.TryAddSingleton<IIeltsPresentation, LocalIeltsPresentation>();
        // Singleton, so the asset digest is computed once per application.
        services.TryAddSingleton<IeltsAssets>();

        services.TryAddScoped<IIeltsAssistant, UnavailableIeltsAssistant>();
        services.TryAddScoped<IIeltsReviewerGrants, NoIeltsReviewerGrants>();
        services.TryAddScoped<IIeltsScoreBoard, NoIeltsScoreBoard>();

        // Closed by default, so referencing this package hands nothing expensive to the visitors: no model running, no
        // power to start one, the model list fixed to the preset. A host that registers its own policy first says otherwise.
        services.TryAddSingleton<IeltsAiHostPolicy>(new IeltsAiHostPolicy(false, new(), IeltsAiModels.Presets, 32768));

        // Nothing is bound here, so ShowAll stays false unless the host binds the options.
        services.AddOptions<IeltsTutorialOptions>();

        // This package holds the controller, the views and the views' imports, so any host that references it serves the
        // practice surface with the same endpoint set wherever it runs. The application part makes sure the controller is
        // found even when the host's own discovery would not pick this assembly up.
        services.AddControllersWithViews().AddApplicationPart(typeof(IeltsController).Assembly);
        return services;
    }
}

/// <summary>A person granted review access to a profile.</summary>
public sealed record IeltsReviewer(string UserId, string Name);
