/*
 * Downloads one content pack ZIP over HTTPS into a ".part" file next to the destination. It
 * resumes from the partial file's length with Range and If-Range headers, and renames the file
 * into place once its length equals the entry's signed size. DownloadPackZipAsync builds and
 * policy-checks the URL, takes a slot in a semaphore shared by all calls on the instance, and
 * loops over attempts, waiting between them for the delay ComputeBackoffWithJitterMs returns. Size
 * is enforced twice: against the declared Content-Length before writing, and against the running
 * byte count while streaming. An ".etag" sidecar keeps the server's entity tag between attempts,
 * and results come back as a tuple rather than exceptions, except for cancellation.
 */
namespace Kingdom.Client.Content;

using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Kingdom.Shared.Content;

/// <summary>
/// Pinned HTTPS range-resume downloader for verified Dropbox pack ZIPs.
/// Enforces redirect re-validation, Content-Length cap vs signed sizeBytes, optional bandwidth cap,
/// and max 3 concurrent transfers via <see cref="SemaphoreSlim"/>.
/// </summary>
public sealed class ContentDownloader
{
    /// <summary>
    /// Size of the shared gate: at most this many calls on one instance transfer at once, and
    /// further callers wait in WaitAsync.
    /// </summary>
    public const int MaxParallelDownloads = 3;
    /// <summary>
    /// Counts every pass of the retry loop, whether it ended in a 429/5xx, a short file or a caught
    /// exception.
    /// </summary>
    public const int MaxRetryAttempts = 4;
    /// <summary>
    /// Attempt n waits BaseBackoffMs * 2^(n-1) plus 50–349 ms of jitter, capped at MaxBackoffMs;
    /// attempt 3 gives 2000 ms plus jitter.
    /// </summary>
    public const int BaseBackoffMs = 500;
    public const int MaxBackoffMs = 8000;
    private const int BufferSizeBytes = 32 * 1024;

    private readonly HttpClient _httpClient;
    /// <summary>
    /// Initial and maximum count are equal, so all slots start free.
    /// </summary>
    private readonly SemaphoreSlim _parallelGate = new(MaxParallelDownloads, MaxParallelDownloads);
    /// <summary>
    /// Concurrent downloads on one instance share this Random, which is why
    /// ComputeBackoffWithJitterMs locks on it.
    /// </summary>
    private readonly Random _jitterRng = new();

    /// <summary>Optional bandwidth cap in bytes/second (0 = uncapped).</summary>
    public long BandwidthCapBytesPerSecond { get; set; }

    public ContentDownloader(HttpClient? httpClient = null)
    {
        // A supplied client is used as given; otherwise a pinned client with a five-minute timeout
        // is created.
        _httpClient = httpClient ?? ContentTransport.CreatePinnedHttpClient(TimeSpan.FromMinutes(5));
    }

    /// <summary>
    /// Downloads a pack ZIP to <paramref name="destZipPath"/> using <c>.part</c> + ETag/Range resume.
    /// Returns true with final size on success; false with message on failure.
    /// </summary>
    public async Task<(bool Success, ContentSecurityCode? SecurityCode, string? PlayerMessage, long BytesWritten, long BackoffMilliseconds)> DownloadPackZipAsync(
        string contentBaseUrl,
        ContentPackEntryDto entry,
        string destZipPath,
        Action<long, long, double>? onProgress = null,
        CancellationToken cancellationToken = default)
    {
        // These checks return before the gate is taken, so a bad entry never holds a download
        // slot.
        if (entry == null || string.IsNullOrWhiteSpace(entry.UrlPath))
            return (false, ContentSecurityCode.MANIFEST_INVALID, "Pack entry or UrlPath is empty.", 0, 0);

        if (!ManifestRules.IsValidPackUrlPath(entry.UrlPath))
            return (
                false,
                ContentSecurityCode.MANIFEST_INVALID,
                $"Invalid pack UrlPath '{entry.UrlPath}'.",
                0,
                0);

        var normalizedBase = (contentBaseUrl ?? string.Empty).TrimEnd('/');
        // Full static URL: https://host/content/<UrlPath> — if host already ends with /content, don't double it.
        var url = normalizedBase.EndsWith("/content", StringComparison.OrdinalIgnoreCase)
            ? normalizedBase + "/" + entry.UrlPath.TrimStart('/')
            : normalizedBase + "/content/" + entry.UrlPath.TrimStart('/');

        // When the policy gives no code, TLS_PLAINTEXT_REFUSED is reported, and its display
        // message is used if none is given.
        var policy = ContentTransport.ValidateUrlPolicy(url);
        if (!policy.IsAllowed)
            return (false, policy.SecurityCode ?? ContentSecurityCode.TLS_PLAINTEXT_REFUSED, policy.PlayerMessage ?? ContentDisplayNames.GetSecurityCodeMessage(policy.SecurityCode ?? ContentSecurityCode.TLS_PLAINTEXT_REFUSED), 0, 0);

        var directory = Path.GetDirectoryName(destZipPath);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            Directory.CreateDirectory(directory);

        var partPath = destZipPath + ".part";
        var etagSidecar = destZipPath + ".etag";
        // Quoted, lower-cased hash that is sent as the If-Range tag when no sidecar tag has been
        // stored.
        var expectedEtag = "\"" + entry.Sha256.Trim().ToLowerInvariant() + "\"";

        // Cancellation while waiting throws before the try, so no Release runs for a slot never
        // taken.
        await _parallelGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Covers every attempt including backoff delays; its milliseconds are the last tuple
            // item.
            var totalStopwatch = Stopwatch.StartNew();
            for (var attempt = 1; attempt <= MaxRetryAttempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // Resume state is re-read on each attempt, so bytes kept by a failed attempt
                    // are reused.
                    long resumeFrom = 0;
                    string? storedEtag = null;
                    if (File.Exists(partPath))
                    {
                        var info = new FileInfo(partPath);
                        resumeFrom = info.Length;
                        // A partial longer than the signed size cannot be a valid prefix, so it is
                        // discarded and the download restarts from zero.
                        if (resumeFrom > entry.SizeBytes)
                        {
                            File.Delete(partPath);
                            resumeFrom = 0;
                        }
                        else if (File.Exists(etagSidecar))
                        {
                            storedEtag = File.ReadAllText(etagSidecar, System.Text.Encoding.UTF8).Trim();
                        }
                    }

                    // A partial that already matches the signed size is finalized without any
                    // request; an empty partial never counts as complete.
                    if (resumeFrom == entry.SizeBytes && resumeFrom > 0)
                    {
                        File.Move(partPath, destZipPath, overwrite: true);
                        totalStopwatch.Stop();
                        return (true, null, null, resumeFrom, totalStopwatch.ElapsedMilliseconds);
                    }

                    using var request = new HttpRequestMessage(HttpMethod.Get, url);
                    if (resumeFrom > 0)
                    {
                        // Range asks for resumeFrom to the end. If-Range makes the server send the
                        // full body with 200 when the entity changed, instead of a tail that
                        // belongs to another file.
                        request.Headers.Range = new RangeHeaderValue(resumeFrom, null);
                        if (EntityTagHeaderValue.TryParse(!string.IsNullOrWhiteSpace(storedEtag) ? storedEtag : expectedEtag, out var etagHeader))
                            request.Headers.IfRange = new RangeConditionHeaderValue(etagHeader);
                    }

                    // ResponseHeadersRead lets status and length be checked before any body is
                    // streamed.
                    using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                    // 429 and 5xx responses are retried with backoff that honours Retry-After; on
                    // the last attempt they fail without a security code.
                    if (response.StatusCode == HttpStatusCode.TooManyRequests || (int)response.StatusCode >= 500)
                    {
                        if (attempt >= MaxRetryAttempts)
                            return (false, null, $"Server busy (HTTP {(int)response.StatusCode}). Please retry in a moment.", 0, totalStopwatch.ElapsedMilliseconds);
                        var backoff = ComputeBackoffWithJitterMs(attempt, response);
                        await Task.Delay(backoff, cancellationToken).ConfigureAwait(false);
                        continue;
                    }

                    // Other non-success statuses, including 416, fail at once with no retry.
                    if (!response.IsSuccessStatusCode)
                        return (false, null, $"Download failed with HTTP {(int)response.StatusCode}.", 0, totalStopwatch.ElapsedMilliseconds);

                    // Only 206 means the range was honoured. A 200 carries the full body, so
                    // counting restarts at zero and FileMode.Create truncates the partial.
                    bool resumed = response.StatusCode == HttpStatusCode.PartialContent;
                    long written = resumed ? resumeFrom : 0;

                    // Reject oversized payloads before writing (Content-Length + stream guard).
                    if (response.Content.Headers.ContentLength is { } declaredLength)
                    {
                        // Example: resuming from 600 with Content-Length 500 against 1000 signed
                        // bytes gives 1100, so the download is rejected before writing. Without
                        // Content-Length only the streaming guard applies.
                        var simulatedEnd = written + declaredLength;
                        if (simulatedEnd > entry.SizeBytes)
                        {
                            ContentTransport.QueueSecurityEvent(
                                ContentSecurityCode.DECODE_LIMIT,
                                $"Pack '{entry.PackId}' Content-Length ({simulatedEnd}) exceeds signed sizeBytes ({entry.SizeBytes}).",
                                entry.PackId,
                                entry.Version,
                                ContentStage.Downloading);
                            return (false, ContentSecurityCode.DECODE_LIMIT, ContentDisplayNames.GetSecurityCodeMessage(ContentSecurityCode.DECODE_LIMIT), 0, totalStopwatch.ElapsedMilliseconds);
                        }
                    }

                    if (response.Headers.ETag is { } etag)
                    {
                        // Storing the tag is best effort; a failed write only loses resume
                        // matching.
                        try { File.WriteAllText(etagSidecar, etag.ToString(), System.Text.Encoding.UTF8); } catch { }
                    }

                    await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                    await using (var target = new FileStream(partPath, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, BufferSizeBytes, useAsync: true))
                    {
                        var buffer = new byte[BufferSizeBytes];
                        long totalWritten = written;
                        var speedSw = Stopwatch.StartNew();
                        long bytesSinceTick = 0;

                        int read;
                        while ((read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false)) > 0)
                        {
                            totalWritten += read;
                            bytesSinceTick += read;
                            // Checked before writing, so the overflowing chunk never reaches disk;
                            // the partial is deleted so the next run starts fresh.
                            if (totalWritten > entry.SizeBytes)
                            {
                                target.Close();
                                try { File.Delete(partPath); } catch { }
                                ContentTransport.QueueSecurityEvent(
                                    ContentSecurityCode.DECODE_LIMIT,
                                    $"Pack '{entry.PackId}' stream exceeded signed sizeBytes ({entry.SizeBytes}). Aborted immediately.",
                                    entry.PackId,
                                    entry.Version,
                                    ContentStage.Downloading);
                                return (false, ContentSecurityCode.DECODE_LIMIT, ContentDisplayNames.GetSecurityCodeMessage(ContentSecurityCode.DECODE_LIMIT), totalWritten, totalStopwatch.ElapsedMilliseconds);
                            }

                            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);

                            // Speed is the bytes since the last throttle tick over the time since
                            // then, floored at 1 ms to avoid dividing by zero.
                            var elapsedSec = Math.Max(0.001, speedSw.Elapsed.TotalSeconds);
                            var speed = bytesSinceTick / elapsedSec;
                            onProgress?.Invoke(totalWritten, entry.SizeBytes, speed);

                            // Throttle to bandwidth cap (sleep after writing to keep progress responsive).
                            var cap = BandwidthCapBytesPerSecond;
                            // After 32 KiB or more since the tick, this compares elapsed time with
                            // what the cap allows. Example: 64 KiB at a cap of 32 KiB/s should
                            // take 2 s; if 0.5 s passed, it sleeps 1 s, the clamped maximum. The
                            // window then resets, and the cap is re-read per chunk.
                            if (cap > 0 && bytesSinceTick >= 32 * 1024)
                            {
                                var expectedSec = (double)bytesSinceTick / cap;
                                if (expectedSec > elapsedSec + 0.005)
                                    await Task.Delay(TimeSpan.FromSeconds(Math.Min(1.0, expectedSec - elapsedSec)), cancellationToken).ConfigureAwait(false);
                                speedSw.Restart();
                                bytesSinceTick = 0;
                            }
                        }

                        // Flushed so the length check below sees every written byte.
                        await target.FlushAsync(cancellationToken).ConfigureAwait(false);
                    }

                    // Size validation before finalize
                    var finalInfo = new FileInfo(partPath);
                    // A short file, for example from an early close, is retried and resumed from
                    // its current length; on the final attempt DECODE_LIMIT is returned.
                    if (finalInfo.Length != entry.SizeBytes)
                    {
                        if (attempt >= MaxRetryAttempts)
                            return (false, ContentSecurityCode.DECODE_LIMIT, ContentDisplayNames.GetSecurityCodeMessage(ContentSecurityCode.DECODE_LIMIT), finalInfo.Length, totalStopwatch.ElapsedMilliseconds);
                        await Task.Delay(ComputeBackoffWithJitterMs(attempt, null), cancellationToken).ConfigureAwait(false);
                        continue;
                    }

                    // Delete then move replaces an existing ZIP at the destination.
                    if (File.Exists(destZipPath))
                        File.Delete(destZipPath);
                    File.Move(partPath, destZipPath);
                    // Dropping the sidecar keeps a later download to this path from sending this
                    // tag.
                    if (File.Exists(etagSidecar))
                    {
                        try { File.Delete(etagSidecar); } catch { }
                    }

                    totalStopwatch.Stop();
                    return (true, null, null, finalInfo.Length, totalStopwatch.ElapsedMilliseconds);
                }
                catch (ContentTransportSecurityException sec)
                {
                    // Transport security failures end the call at once with no retry.
                    return (false, sec.SecurityCode, sec.PlayerFacingMessage, 0, totalStopwatch.ElapsedMilliseconds);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation propagates to the caller; the finally block still frees the
                    // slot.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other exception is retried after backoff until the last attempt, which
                    // reports the pack's display name and the error text.
                    if (attempt >= MaxRetryAttempts)
                        return (false, null, $"Network error while downloading {ContentDisplayNames.FormatPackDisplayName(entry.PackId, entry.DisplayName)}: {ex.Message}", 0, totalStopwatch.ElapsedMilliseconds);
                    await Task.Delay(ComputeBackoffWithJitterMs(attempt, null), cancellationToken).ConfigureAwait(false);
                }
            }

            // Returned only if the loop runs out without an earlier return.
            return (false, null, $"Maximum download retries exceeded.", 0, totalStopwatch.ElapsedMilliseconds);
        }
        finally
        {
            // Runs on every return and on every exception after the slot was taken, so slots are
            // not leaked.
            _parallelGate.Release();
        }
    }

    private int ComputeBackoffWithJitterMs(int attempt, HttpResponseMessage? response)
    {
        // A Retry-After delta takes precedence, clamped to 250–8000 ms, with no jitter; a
        // Retry-After given as a date leaves Delta null and falls through to the exponential
        // formula.
        if (response?.Headers.RetryAfter?.Delta is { } retryAfter)
            return (int)Math.Clamp(retryAfter.TotalMilliseconds, 250, MaxBackoffMs);

        // Math.Max keeps attempt 0 or below at the base delay.
        var exponential = BaseBackoffMs * Math.Pow(2, Math.Max(0, attempt - 1));
        var capped = (int)Math.Min(MaxBackoffMs, exponential);
        int jitter;
        lock (_jitterRng)
            jitter = _jitterRng.Next(50, 350);
        // The outer Min stops jitter from exceeding MaxBackoffMs; from attempt 5 onward the result
        // is exactly 8000.
        return Math.Min(MaxBackoffMs, capped + jitter);
    }
}
