using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using AlteTor.Contracts;

namespace AlteTor.Api.Feedback;

/// <summary>
/// The player's feedback over the authenticated client, under <c>/v1/feedback</c>: a submission is one
/// multipart request (the document, the anonymous flag and the screenshots) whose upload reports its
/// progress; the reads and the comment are JSON. Every call goes through the shared <see cref="ApiCaller"/>.
/// </summary>
public sealed class HttpFeedbackGateway : IFeedbackGateway
{
    /// <summary>How much of the body goes out between two progress reports.</summary>
    private const int Chunk = 64 * 1024;

    private readonly Wire _wire;
    private readonly ApiCaller _caller;

    public HttpFeedbackGateway(ApiPipeline pipeline, ApiCaller caller)
    {
        ArgumentNullException.ThrowIfNull(pipeline);
        ArgumentNullException.ThrowIfNull(caller);
        _wire = new Wire(pipeline.Authenticated);
        _caller = caller;
    }

    public async Task<FeedbackDetail> SubmitAsync(FeedbackUpload upload, IProgress<double> progress, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(upload);
        ArgumentNullException.ThrowIfNull(progress);

        // The body is built once, so every attempt of the retry sends the same bytes.
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(upload.Feedback, System.Text.Encoding.UTF8, "application/json"), "feedback");
        form.Add(new StringContent(upload.Anonymous ? "true" : "false"), "anonymous");
        for (var position = 0; position < upload.Images.Count; position++)
        {
            var image = upload.Images[position];
            var (type, extension) = image.Format switch
            {
                FeedbackImageFormat.Webp => ("image/webp", "webp"),
                FeedbackImageFormat.Jpeg => ("image/jpeg", "jpg"),
                _ => ("image/png", "png"),
            };
            var part = new ByteArrayContent(image.Data);
            part.Headers.ContentType = new MediaTypeHeaderValue(type);
            form.Add(part, "images", $"{position}.{extension}");
        }
        var body = await form.ReadAsByteArrayAsync(cancel).ConfigureAwait(false);
        var contentType = form.Headers.ContentType!;

        return await _caller.CallAsync(
            token => _wire.SendAsync<FeedbackDetail>(HttpMethod.Post, "/v1/feedback", new ProgressContent(body, contentType, progress), token),
            cancel).ConfigureAwait(false);
    }

    public Task<FeedbackPage> ListMineAsync(Guid? after, CancellationToken cancel) =>
        _caller.CallAsync(
            token => _wire.SendAsync<FeedbackPage>(
                HttpMethod.Get, after is { } cursor ? $"/v1/feedback?after={IdOf(cursor)}" : "/v1/feedback", null, token),
            cancel);

    public Task<FeedbackDetail> GetAsync(Guid id, CancellationToken cancel) =>
        _caller.CallAsync(token => _wire.SendAsync<FeedbackDetail>(HttpMethod.Get, $"/v1/feedback/{IdOf(id)}", null, token), cancel);

    public Task<byte[]> GetImageAsync(Guid id, int position, CancellationToken cancel) =>
        _caller.CallAsync(async token =>
        {
            using var response = await _wire.AnswerAsync(
                HttpMethod.Get, $"/v1/feedback/{IdOf(id)}/images/{position.ToString(CultureInfo.InvariantCulture)}", null, token)
                .ConfigureAwait(false);
            return await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
        }, cancel);

    public Task<FeedbackDetail> CommentAsync(Guid id, string text, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(text);
        return _caller.CallAsync(
            token => _wire.SendAsync<FeedbackDetail>(HttpMethod.Post, $"/v1/feedback/{IdOf(id)}/comments", new { text }, token),
            cancel);
    }

    private static string IdOf(Guid id) => id.ToString("D", CultureInfo.InvariantCulture);

    /// <summary>The built body, written out in chunks with the share sent reported after each.</summary>
    private sealed class ProgressContent : HttpContent
    {
        private readonly byte[] _body;
        private readonly IProgress<double> _progress;

        public ProgressContent(byte[] body, MediaTypeHeaderValue contentType, IProgress<double> progress)
        {
            _body = body;
            _progress = progress;
            Headers.ContentType = contentType;
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
        {
            for (var sent = 0; sent < _body.Length;)
            {
                var length = Math.Min(Chunk, _body.Length - sent);
                await stream.WriteAsync(_body.AsMemory(sent, length), cancellationToken).ConfigureAwait(false);
                sent += length;
                _progress.Report((double)sent / _body.Length);
            }
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
            SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override bool TryComputeLength(out long length)
        {
            length = _body.Length;
            return true;
        }
    }
}
