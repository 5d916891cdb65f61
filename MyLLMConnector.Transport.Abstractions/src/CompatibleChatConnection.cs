namespace MyLLMConnector.Transport.Abstractions;

/// <summary>
/// One configured OpenAI-compatible endpoint: a name, the provider, the base URL that the
/// Chat Completions and model-list paths are appended to, and the reference under which the
/// credential is resolved (never the credential itself). Equality compares all four values.
/// </summary>
public sealed record CompatibleChatConnection(string Name, string Provider, string BaseUrl, string CredentialReference)
{
    /// <summary>Throws when a value is missing or the base URL is not an absolute http(s) URL.</summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Name)) throw new InvalidOperationException("The chat connection needs a name.");
        if (string.IsNullOrWhiteSpace(Provider)) throw new InvalidOperationException($"Chat connection '{Name}' needs a provider.");
        if (!Uri.TryCreate(BaseUrl, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            throw new InvalidOperationException($"Chat connection '{Name}' needs an absolute http or https base URL.");
        if (string.IsNullOrWhiteSpace(CredentialReference)) throw new InvalidOperationException($"Chat connection '{Name}' needs a credential reference.");
    }
}
