// Stand-in for the Azure Speech SDK's SpeechConfig (Microsoft.CognitiveServices.Speech): holds the
// key, token, region, endpoint and settings it is given; nothing is sent anywhere.
namespace Microsoft.CognitiveServices.Speech;

public sealed class SpeechConfig
{
    private SpeechConfig(string? key, string? token, string? region, Uri? endpoint)
    {
        SubscriptionKey = key;
        AuthorizationToken = token;
        Region = region;
        Endpoint = endpoint;
    }

    internal string? SubscriptionKey { get; }
    internal string? AuthorizationToken { get; }
    internal string? Region { get; }
    internal Uri? Endpoint { get; }
    internal Dictionary<PropertyId, string> Properties { get; } = new();

    public string? SpeechRecognitionLanguage { get; set; }
    public string? SpeechSynthesisLanguage { get; set; }
    public string? SpeechSynthesisVoiceName { get; set; }
    public OutputFormat OutputFormat { get; set; }
    public SpeechSynthesisOutputFormat SpeechSynthesisOutputFormat { get; set; }

    public static SpeechConfig FromSubscription(string subscriptionKey, string region) => new(subscriptionKey, null, region, null);

    public static SpeechConfig FromAuthorizationToken(string authorizationToken, string region) => new(null, authorizationToken, region, null);

    public static SpeechConfig FromEndpoint(Uri endpoint, string subscriptionKey) => new(subscriptionKey, null, null, endpoint);

    public void SetProperty(PropertyId id, string value) => Properties[id] = value;
}
