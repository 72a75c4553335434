/*
 * Sends HTTP requests to a base address joined with a relative path and wraps each reply in a
 * Response whose body is buffered in memory. SendAsync can serialize an object to JSON, and
 * SendAsyncTar copies a caller's stream as a tar payload. Each builds its request with a Create
 * method that sets defaults and then calls the overridable FillRequestByContext. GetAsync,
 * PostAsync and PutAsyncTar only fix the HTTP method. SendAsync returns error statuses as
 * Responses, which GetStringAsync turns into HttpRequestException.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Docker.CSharp.Client
{
    public class JsonRestClient : IDisposable
    {
        /// <summary>
        /// Joined to each relative uri by plain string concatenation, so one of the two strings
        /// must supply the separating slash.
        /// </summary>
        protected readonly string baseAddress;
        public JsonRestClient(string baseAddress)
        {
            this.baseAddress = baseAddress;
        }

        public virtual void Dispose()
        {
            
        }

        /// <summary>
        /// Runs after the defaults are set, so an override can add headers or credentials, or
        /// replace ContentType and the timeouts; the base does nothing.
        /// </summary>
        public virtual void FillRequestByContext(HttpWebRequest request)
        { 
        }

        protected HttpWebRequest CreateRequestTar(string uri, HttpMethod method)
        {
            HttpWebRequest request = WebRequest.Create(new Uri(baseAddress + uri)) as HttpWebRequest;
            request.ContentType = "application/x-tar";
            request.Method = method.ToString();
            // Both values are milliseconds: 30 seconds for the request, 15 seconds for reads and
            // writes on its streams.
            request.Timeout = 30000;
            request.ReadWriteTimeout = 15000;

            this.FillRequestByContext(request);

            return request;
        }

        /// <summary>
        /// The caller's stream is copied from its current position and left open. No WebException
        /// is caught here, so an error status reaches the caller as an exception, unlike SendAsync.
        /// </summary>
        public async Task<Response> SendAsyncTar(string uri, HttpMethod method, Stream stream)
        {
            HttpWebRequest request = this.CreateRequestTar(uri, method);

            using (Stream requestStream = await request.GetRequestStreamAsync())
            {
                await stream.CopyToAsync(requestStream);
            }

            WebResponse response = await request.GetResponseAsync();

            return new Response(response);
        }

        protected HttpWebRequest CreateRequest(string uri, HttpMethod method)
        {
            HttpWebRequest request = WebRequest.Create(new Uri(baseAddress + uri)) as HttpWebRequest;
            request.ContentType = "application/json";
            request.Method = method.ToString();
            request.Timeout = 30000;
            request.ReadWriteTimeout = 15000;

            this.FillRequestByContext(request);

            return request;
        }

        public async Task<Response> SendAsync(string uri, HttpMethod method, object body = null)
        {
            HttpWebRequest request = this.CreateRequest(uri, method);

            // A null body writes no request stream at all, which is how GetAsync and the bodyless
            // PostAsync send empty requests.
            if (body != null)
            {
                using (Stream stream = await request.GetRequestStreamAsync())
                {
                    // The JSON is encoded as UTF-8 bytes and written straight to the stream; the
                    // stream is disposed, which closes it before the response is requested.
                    string requestBody = JsonConvert.SerializeObject(body);
                    byte[] data = Encoding.UTF8.GetBytes(requestBody);
                    await stream.WriteAsync(data, 0, data.Length);
                }
            }

            try
            {
                WebResponse response = await request.GetResponseAsync();

                return new Response(response);
            }
            catch (WebException webException)
            {
                // An error status raises WebException. Its Response, which is null when no reply
                // arrived, is wrapped so callers check IsSuccessStatusCode instead of catching;
                // other exceptions propagate.
                return new Response(webException.Response);
            }
        }

        public Task<Response> GetAsync(string uri)
        {
            return this.SendAsync(uri, HttpMethod.Get);
        }

        public async Task<string> GetStringAsync(string uri)
        {
            var response = await this.GetAsync(uri);
            // SendAsync returns error replies as Response objects, so the status has to be checked
            // here for a failure to throw.
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException("GET " + uri + " did not succeed.");

            return await response.Content.ReadAsStringAsync();
        }

        public Task<Response> PutAsyncTar(string uri, Stream stream)
        {
            return this.SendAsyncTar(uri, HttpMethod.Put, stream);
        }

        public Task<Response> PostAsync(string uri)
        {
            return this.SendAsync(uri, HttpMethod.Post);
        }



        /// <summary>
        /// A null body passes through SendAsync's null check and sends no body.
        /// </summary>
        public Task<Response> PostAsync<T>(string uri, T body)
        {
            return this.SendAsync(uri, HttpMethod.Post, body);
        }
        public class Response
        {
            private WebResponse response = null;

            public Response(WebResponse response)
            {
                this.response = response;

                this.Content = new ResponseContent(response);
            }
            
            public bool IsSuccessStatusCode
            {
                get
                {
                    if (this.response == null)
                        return false;

                    int statusCode = (int)(this.response as HttpWebResponse).StatusCode;

                    // Counts 200 through 399 as success, so a 304 reply gives true and 404 gives
                    // false.
                    return statusCode >= 200 && statusCode < 400;
                }
            }

            private IResponseContent content = null;
            public IResponseContent Content
            {
                get
                {
                    return this.content;
                }
                private set
                {
                    this.content = value;
                }
            }

            private class ResponseContent : IResponseContent
            {
                private MemoryStream body = new MemoryStream();

                public ResponseContent(WebResponse response)
                {
                    // The body is read into memory at once and its stream closed, so the connection
                    // is released even when the caller never reads the content.
                    using (Stream stream = response?.GetResponseStream())
                        stream?.CopyTo(this.body);
                    // CopyTo leaves the position at the end, so it is rewound for readers to start
                    // at the first byte; for a null response the buffer stays empty.
                    this.body.Position = 0;
                }

                public Task<Stream> ReadAsStreamAsync()
                {
                    // Each call returns the same buffered stream, which can be read only once;
                    // ReadAsStringAsync disposes it when done.
                    return Task.FromResult<Stream>(this.body);
                }

                /// <summary>
                /// Decodes with StreamReader's default, UTF-8 unless a byte order mark says
                /// otherwise.
                /// </summary>
                public async Task<string> ReadAsStringAsync()
                {
                    using (Stream stream = await this.ReadAsStreamAsync())
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        return await reader.ReadToEndAsync();
                    }
                }
            }

            public interface IResponseContent
            {
                Task<Stream> ReadAsStreamAsync();
                Task<string> ReadAsStringAsync();
            }
        }
    }
}
