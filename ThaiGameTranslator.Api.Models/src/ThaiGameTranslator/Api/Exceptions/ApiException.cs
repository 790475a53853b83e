using System.Text.Json;

namespace ThaiGameTranslator.Api.Exceptions;

/// <summary>
/// An error answer from the cloud API: the server's error code and message, the HTTP status and
/// the error's details. Status is null when no answer was had (e.g. NO_TOKEN).
/// </summary>
public sealed class ApiException : Exception
{
    public ApiException(
        string code,
        string message,
        int? httpStatus,
        IReadOnlyDictionary<string, JsonElement>? details = null,
        string? requestId = null,
        int? retryAfterSeconds = null,
        bool? requiresEmailVerification = null,
        string? email = null,
        string? maskedEmail = null,
        int? verificationExpiresInSeconds = null,
        int? resendCooldownSeconds = null,
        Exception? innerException = null)
        : base(message, innerException)
    {
        Code = code;
        StatusCode = httpStatus;
        Details = details;
        RequestId = requestId;
        RetryAfterSeconds = retryAfterSeconds;
        RequiresEmailVerification = requiresEmailVerification;
        Email = email;
        MaskedEmail = maskedEmail;
        VerificationExpiresInSeconds = verificationExpiresInSeconds;
        ResendCooldownSeconds = resendCooldownSeconds;
    }

    public string Code { get; }

    /// <summary>The same value as <see cref="Code"/>.</summary>
    public string ErrorCode => Code;

    public int? StatusCode { get; }

    public IReadOnlyDictionary<string, JsonElement>? Details { get; }

    public string? RequestId { get; }

    public int? RetryAfterSeconds { get; }

    public bool? RequiresEmailVerification { get; }

    public string? Email { get; }

    public string? MaskedEmail { get; }

    public int? VerificationExpiresInSeconds { get; }

    public int? ResendCooldownSeconds { get; }
}
