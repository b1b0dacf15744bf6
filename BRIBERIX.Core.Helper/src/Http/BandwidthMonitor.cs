namespace BRIBERIX.Core.Helper.Http;

/// <summary>
/// Running totals of the bytes the shared HTTP clients send and receive. A disabled monitor counts nothing.
/// </summary>
public class BandwidthMonitor
{
    private long _bytesSent;
    private long _bytesReceived;

    public BandwidthMonitor(bool enabled)
    {
        IsEnabled = enabled;
    }

    public bool IsEnabled { get; }
    public long BytesSent => Interlocked.Read(ref _bytesSent);
    public long BytesReceived => Interlocked.Read(ref _bytesReceived);

    /// <summary>
    /// Adds one request's body size and its response's body size to the totals.
    /// </summary>
    public void Record(long sent, long received)
    {
        if (!IsEnabled) return;
        Interlocked.Add(ref _bytesSent, sent);
        Interlocked.Add(ref _bytesReceived, received);
    }
}

/// <summary>
/// Counts request and response body bytes into a BandwidthMonitor. The response is buffered here,
/// as HttpHelper reads every response whole.
/// </summary>
public class BandwidthMonitoringHandler : DelegatingHandler
{
    private readonly BandwidthMonitor _monitor;

    public BandwidthMonitoringHandler(BandwidthMonitor monitor)
    {
        _monitor = monitor;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var sent = request.Content?.Headers.ContentLength ?? 0;
        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (_monitor.IsEnabled)
        {
            await response.Content.LoadIntoBufferAsync(cancellationToken).ConfigureAwait(false);
            _monitor.Record(sent, response.Content.Headers.ContentLength ?? 0);
        }
        return response;
    }
}
