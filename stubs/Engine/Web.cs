// Stand-in for the game engine's web requests: real HTTP through a shared HttpClient on the thread pool; a coroutine waits on the send operation.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking;

public class UploadHandler
{
    public byte[] data { get; protected set; }
}

public sealed class UploadHandlerRaw : UploadHandler
{
    public UploadHandlerRaw(byte[] data) => this.data = data;
}

public class DownloadHandler
{
    public byte[] data { get; internal set; }
    public string text => data == null ? null : Encoding.UTF8.GetString(data);
}

public sealed class DownloadHandlerBuffer : DownloadHandler { }

public sealed class UnityWebRequestAsyncOperation : AsyncOperation
{
    internal volatile bool done;
    public UnityWebRequest webRequest { get; internal set; }
    public override bool isDone => done;
}

public class UnityWebRequest : IDisposable
{
    public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

    static readonly HttpClient http = new() { Timeout = Timeout.InfiniteTimeSpan };
    static readonly List<Task> sending = new();
    readonly Dictionary<string, string> headers = new();

    public string url { get; set; }
    public string method { get; set; }
    public UploadHandler uploadHandler { get; set; }
    public DownloadHandler downloadHandler { get; set; }
    // Seconds; 0 waits for ever.
    public int timeout { get; set; }
    public Result result { get; private set; }
    public string error { get; private set; }
    public long responseCode { get; private set; }

    public UnityWebRequest(string url, string method)
    {
        this.url = url;
        this.method = method;
    }

    public static UnityWebRequest Get(string uri) => new(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

    public void SetRequestHeader(string name, string value) => headers[name] = value;

    public UnityWebRequestAsyncOperation SendWebRequest()
    {
        // Nothing stops a second send of the same request in this stub, unlike Unity, which throws
        // InvalidOperationException.
        var op = new UnityWebRequestAsyncOperation { webRequest = this };
        result = Result.InProgress;
        var task = Task.Run(() => Send(op));
        lock (sending) sending.Add(task);
        return op;
    }

    // Waits for the requests sent so far: the frame loop calls it before the clock moves on, so a
    // request to the local server is answered within a frame however fast the frames run.
    internal static void Settle()
    {
        Task[] all;
        lock (sending)
        {
            all = sending.ToArray();
            sending.Clear();
        }
        Task.WaitAll(all);
    }

    async Task Send(UnityWebRequestAsyncOperation op)
    {
        using var cancel = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
        try
        {
            using var request = new HttpRequestMessage(new HttpMethod(method), url);
            if (uploadHandler?.data != null) request.Content = new ByteArrayContent(uploadHandler.data);
            foreach (var (name, value) in headers)
                if (!request.Headers.TryAddWithoutValidation(name, value)) request.Content?.Headers.TryAddWithoutValidation(name, value);
            using var response = await http.SendAsync(request, cancel.Token);
            responseCode = (long)response.StatusCode;
            var body = await response.Content.ReadAsByteArrayAsync(cancel.Token);
            if (downloadHandler != null) downloadHandler.data = body;
            if (response.IsSuccessStatusCode) result = Result.Success;
            else
            {
                result = Result.ProtocolError;
                error = $"HTTP/1.1 {responseCode} {response.ReasonPhrase}";
            }
        }
        catch (OperationCanceledException)
        {
            result = Result.ConnectionError;
            error = "Request timeout";
        }
        catch (Exception e)
        {
            result = Result.ConnectionError;
            error = "Cannot connect to destination host (" + (e.InnerException?.Message ?? e.Message) + ")";
        }
        finally
        {
            op.done = true;
        }
    }

    /// <summary>
    /// Does nothing in this stub, unlike Unity, where it releases the request and, by default,
    /// disposes its handlers.
    /// </summary>
    public void Dispose() { }
}
