/*
 * Sends HTTP requests through one HttpClient built on a handler that owns a CookieContainer, so
 * cookies set by any response go out again with later requests through the same instance. Each
 * string-address overload builds a Uri and forwards to the matching Uri overload, and each
 * *TaskAsync method simply returns the matching *Async method's task. The synchronous methods
 * block on those tasks. Downloads use GET, and uploads POST the text as UTF-8. Dispose releases
 * the client and then the handler.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace AlteRel
{
    public sealed class CookieAwareWebClient : IDisposable
    {
        /// <summary>
        /// Owns the cookie jar that every request shares; the CookieContainer property returns it.
        /// </summary>
        private readonly HttpClientHandler handler;
        private readonly HttpClient client;

        /// <summary>
        /// specifiedtimeout is in milliseconds and applies to each request. Null gives 600000 ms,
        /// which is ten minutes, while 30000 gives thirty seconds.
        /// </summary>
        public CookieAwareWebClient(int? specifiedtimeout = null)
        {
            handler = new HttpClientHandler
            {
                CookieContainer = new CookieContainer()
            };
            client = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromMilliseconds(specifiedtimeout ?? 600000)
            };
        }

        public CookieContainer CookieContainer
        {
            get { return handler.CookieContainer; }
        }

        // Synchronous DownloadString
        public string DownloadString(string address)
        {
            // Blocks the calling thread until the request ends. GetAwaiter().GetResult() rethrows
            // the task's exception directly rather than wrapped in an AggregateException.
            return DownloadStringAsync(address).GetAwaiter().GetResult();
        }
        public string DownloadString(Uri address)
        {
            return DownloadStringAsync(address).GetAwaiter().GetResult();
        }
        // TAP async versions
        public Task<string> DownloadStringAsync(string address)
        {
            // new Uri throws before any request is sent, with ArgumentNullException for null and
            // UriFormatException for a malformed or relative string.
            return DownloadStringAsync(new Uri(address));
        }
        public Task<string> DownloadStringTaskAsync(string address)
        {
            return DownloadStringAsync(address);
        }
        public Task<string> DownloadStringTaskAsync(Uri address)
        {
            return DownloadStringAsync(address);
        }
        public Task<string> DownloadStringAsync(Uri address)
        {
            // GetStringAsync throws HttpRequestException on a non-success status, and the task is
            // cancelled when the timeout set in the constructor elapses.
            return client.GetStringAsync(address);
        }

        // Synchronous DownloadData
        public byte[] DownloadData(string address)
        {
            return DownloadDataAsync(address).GetAwaiter().GetResult();
        }
        public byte[] DownloadData(Uri address)
        {
            return DownloadDataAsync(address).GetAwaiter().GetResult();
        }
        // TAP async versions
        public Task<byte[]> DownloadDataAsync(string address)
        {
            return DownloadDataAsync(new Uri(address));
        }
        public Task<byte[]> DownloadDataTaskAsync(string address)
        {
            return DownloadDataAsync(address);
        }
        public Task<byte[]> DownloadDataTaskAsync(Uri address)
        {
            return DownloadDataAsync(address);
        }
        public Task<byte[]> DownloadDataAsync(Uri address)
        {
            // Reads the whole response body into one array in memory.
            return client.GetByteArrayAsync(address);
        }

        // Synchronous UploadString (POST)
        public string UploadString(string address, string data)
        {
            return UploadStringAsync(address, data).GetAwaiter().GetResult();
        }
        public string UploadString(Uri address, string data)
        {
            return UploadStringAsync(address, data).GetAwaiter().GetResult();
        }
        // TAP async versions
        public Task<string> UploadStringAsync(string address, string data)
        {
            return UploadStringAsync(new Uri(address), data);
        }
        public Task<string> UploadStringTaskAsync(string address, string data)
        {
            return UploadStringAsync(address, data);
        }
        public Task<string> UploadStringTaskAsync(Uri address, string data)
        {
            return UploadStringAsync(address, data);
        }
        /// <summary>
        /// The content and the response are disposed when this method returns, which happens only
        /// after the body has been read.
        /// </summary>
        public async Task<string> UploadStringAsync(Uri address, string data)
        {
            // With this constructor the request is sent with a text/plain content type in UTF-8.
            using var content = new StringContent(data, Encoding.UTF8);
            using var response = await client.PostAsync(address, content);
            // Any non-2xx status throws HttpRequestException here, so an error page body is never
            // returned as the result.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        // Dispose
        public void Dispose()
        {
            // Disposes the client before the handler it was built on.
            client.Dispose();
            handler.Dispose();
        }
    }
}
