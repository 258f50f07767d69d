// Stand-in for Unity: UnityWebRequest doing real HTTP through HttpClient on a background task.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>The body of a response.</summary>
    public class DownloadHandler : IDisposable
    {
        internal byte[] _data = new byte[0];

        /// <summary>The body as UTF-8 text ("" when there is none).</summary>
        public string text => _data.Length > 0 ? Encoding.UTF8.GetString(_data) : "";

        public void Dispose()
        {
        }
    }

    /// <summary>The wait for a <see cref="UnityWebRequest"/>: done once the response (or the failure) is in.</summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation()
        {
        }
    }

    /// <summary>
    /// An HTTP request. <see cref="SendWebRequest"/> starts it on a background task; the returned
    /// operation is done when it has finished, and by then <see cref="result"/>, <see cref="error"/>
    /// and <see cref="downloadHandler"/> hold the outcome. A response outside
    /// 2xx is a <see cref="Result.ProtocolError"/>; no answer (unreachable host, <see cref="timeout"/>) is a
    /// <see cref="Result.ConnectionError"/>.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        private static readonly HttpClient _client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        private readonly string _url;
        private readonly string _method;
        private readonly byte[] _body;
        private readonly List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();
        private readonly CancellationTokenSource _abort = new CancellationTokenSource();
        private UnityWebRequestAsyncOperation _operation;
        private volatile bool _disposed;
        private Result _result = Result.InProgress;
        private string _error;

        private UnityWebRequest(string url, string method, byte[] body)
        {
            _url = url;
            _method = method;
            _body = body;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET", null);

        /// <summary>A PUT of <paramref name="bodyData"/> (as application/octet-stream unless a Content-Type header is set).</summary>
        public static UnityWebRequest Put(string uri, byte[] bodyData) => new UnityWebRequest(uri, "PUT", bodyData ?? new byte[0]);

        /// <summary>Seconds to wait for the whole request before giving up; 0 waits without limit.</summary>
        public int timeout { get; set; }

        public Result result => _result;

        /// <summary>What went wrong (null on success).</summary>
        public string error => _error;

        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Cannot set a request header with a null or empty name.");
            }
            if (_operation != null)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent; its request headers cannot be altered.");
            }
            _headers.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            _headers.Add(new KeyValuePair<string, string>(name, value ?? ""));
        }

        private static int _inFlight;

        /// <summary>Stand-in only: requests sent and not yet finished (real time passes for them,
        /// so a host that steps frames faster than the clock waits while this is above zero).</summary>
        public static int InFlight => Volatile.Read(ref _inFlight);

        /// <summary>Starts the request on a background task and returns the operation to wait on.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(UnityWebRequest));
            }
            if (_operation != null)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent; a request can be sent once.");
            }
            _operation = new UnityWebRequestAsyncOperation();
            int seconds = timeout;
            Interlocked.Increment(ref _inFlight);
            Task.Run(() => RunAsync(seconds));
            return _operation;
        }

        /// <summary>Aborts a request still in flight.</summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            try
            {
                _abort.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private async Task RunAsync(int timeoutSeconds)
        {
            using var timeoutSource = new CancellationTokenSource();
            if (timeoutSeconds > 0)
            {
                timeoutSource.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
            }
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(timeoutSource.Token, _abort.Token);
            try
            {
                using HttpRequestMessage request = BuildRequest();
                using HttpResponseMessage response = await _client.SendAsync(request, HttpCompletionOption.ResponseContentRead, linked.Token).ConfigureAwait(false);
                byte[] data = await response.Content.ReadAsByteArrayAsync(linked.Token).ConfigureAwait(false);
                downloadHandler._data = data ?? new byte[0];
                int code = (int)response.StatusCode;
                if (code >= 200 && code < 300)
                {
                    _error = null;
                    _result = Result.Success;
                }
                else
                {
                    string version = response.Version != null ? $"{response.Version.Major}.{response.Version.Minor}" : "1.1";
                    _error = $"HTTP/{version} {code} {response.ReasonPhrase}".TrimEnd();
                    _result = Result.ProtocolError;
                }
            }
            catch (OperationCanceledException) when (_abort.IsCancellationRequested)
            {
                Fail("Request aborted");
            }
            catch (OperationCanceledException)
            {
                Fail("Request timeout");
            }
            catch (HttpRequestException e) when (FindSocketError(e) == SocketError.HostNotFound)
            {
                Fail("Cannot resolve destination host");
            }
            catch (HttpRequestException)
            {
                Fail("Cannot connect to destination host");
            }
            catch (Exception e) when (e is UriFormatException || e is InvalidOperationException || e is ArgumentException || e is NotSupportedException)
            {
                Fail("Cannot resolve destination host: " + e.Message);
            }
            catch (Exception e)
            {
                Fail(e.Message);
            }
            finally
            {
                _operation._isDone = true;
                Interlocked.Decrement(ref _inFlight);
            }
        }

        private HttpRequestMessage BuildRequest()
        {
            var request = new HttpRequestMessage(new HttpMethod(_method), new Uri(_url, UriKind.Absolute));
            string contentType = null;
            foreach (KeyValuePair<string, string> header in _headers)
            {
                if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    contentType = header.Value;
                    continue;
                }
                if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value) && _body != null)
                {
                    request.Content ??= new ByteArrayContent(_body);
                    request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            if (_body != null)
            {
                request.Content ??= new ByteArrayContent(_body);
                request.Content.Headers.Remove("Content-Type");
                request.Content.Headers.TryAddWithoutValidation("Content-Type", contentType ?? "application/octet-stream");
            }
            return request;
        }

        private void Fail(string message)
        {
            _error = message;
            _result = Result.ConnectionError;
        }

        private static SocketError? FindSocketError(Exception e)
        {
            for (Exception inner = e; inner != null; inner = inner.InnerException)
            {
                if (inner is SocketException socket)
                {
                    return socket.SocketErrorCode;
                }
            }
            return null;
        }
    }
}
