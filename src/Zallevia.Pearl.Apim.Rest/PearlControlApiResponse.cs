namespace Zallevia.Pearl.Apim.Rest;

/// <summary>Intermediate deserialization targets for the recorder control responses.</summary>
internal sealed record PearlControlApiResponse(
    bool?   Success,
    string? Message,
    string? ErrorCode,
    string? CorrelationId);
