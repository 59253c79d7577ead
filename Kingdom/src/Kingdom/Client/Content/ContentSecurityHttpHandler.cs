using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Kingdom.Shared.Content;

namespace Kingdom.Client.Content;

/// <summary>
/// Thrown when TLS / endpoint policy rejects a controlled content request.
/// </summary>
public sealed class ContentTransportSecurityException : Exception
{
    public ContentSecurityCode SecurityCode { get; }
    public string PlayerFacingMessage { get; }
    public string? DiagnosticSummary { get; }

    public ContentTransportSecurityException(
        ContentSecurityCode securityCode,
        string playerFacingMessage,
        string? diagnosticSummary = null,
        Exception? innerException = null)
        : base(playerFacingMessage, innerException)
    {
        SecurityCode = securityCode;
        PlayerFacingMessage = playerFacingMessage;
        DiagnosticSummary = diagnosticSummary;
    }
}

/// <summary>
/// Custom message handler that triggers a policy reload check before any content traffic occurs,
/// and wraps pin violations in <see cref="ContentTransportSecurityException"/> with stable codes.
/// </summary>
public sealed class ContentSecurityHttpHandler : DelegatingHandler
{
    public ContentSecurityHttpHandler(HttpMessageHandler innerHandler)
        : base(innerHandler)
    {
    }

    /// <summary>
    /// The endpoint policy is checked on every request, including redirects and calls that skip the
    /// explicit check, before anything is sent.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        ContentTransport.EnforceEndpointUrlOrThrow(request.RequestUri?.ToString() ?? string.Empty);

        try
        {
            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            ContentTransport.RecordObservedServerDateHeader(response);
            return response;
        }
        catch (HttpRequestException ex) when (ContentTransport.LastTlsPinFailure is not null)
        {
            var info = ContentTransport.LastTlsPinFailure;
            // Falls back to PIN_MISMATCH and its display message when the recorded failure
            // lacks a code or player message.
            throw new ContentTransportSecurityException(
                info.SecurityCode ?? ContentSecurityCode.PIN_MISMATCH,
                info.PlayerMessage ?? ContentDisplayNames.GetSecurityCodeMessage(ContentSecurityCode.PIN_MISMATCH),
                info.DiagnosticSummary,
                ex);
        }
    }
}
