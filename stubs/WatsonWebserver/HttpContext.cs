// Stand-in for WatsonWebserver's HttpContext, HttpRequest, HttpResponse and MimeTypes (package not served),
// wrapping HttpListener's request and response.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace WatsonWebserver
{
    public class HttpContext
    {
        internal HttpContext(HttpListenerContext context)
        {
            Request = new HttpRequest(context.Request);
            Response = new HttpResponse(context.Response);
        }

        public HttpRequest Request { get; }

        public HttpResponse Response { get; }
    }

    public class UrlDetails
    {
        internal UrlDetails(string rawWithQuery)
        {
            RawWithQuery = rawWithQuery;
            int query = rawWithQuery.IndexOf('?');
            RawWithoutQuery = query < 0 ? rawWithQuery : rawWithQuery.Substring(0, query);
            Elements = RawWithoutQuery.Split('/', StringSplitOptions.RemoveEmptyEntries);
        }

        public string RawWithQuery { get; }

        public string RawWithoutQuery { get; }

        public string[] Elements { get; }

        public Dictionary<string, string> Parameters { get; internal set; } = new Dictionary<string, string>();
    }

    public class HttpRequest
    {
        private string dataAsString;

        internal HttpRequest(HttpListenerRequest request)
        {
            // A method name not in this HttpMethod fails to parse, so Method is left at GET, the
            // enum's first value.
            Enum.TryParse(request.HttpMethod, true, out HttpMethod method);
            Method = method;
            Url = new UrlDetails(request.RawUrl);
            Data = request.InputStream;
        }

        public HttpMethod Method { get; }

        public UrlDetails Url { get; }

        public Stream Data { get; }

        public string DataAsString()
        {
            if (dataAsString == null)
            {
                using (var reader = new StreamReader(Data, Encoding.UTF8))
                {
                    dataAsString = reader.ReadToEnd();
                }
            }
            return dataAsString;
        }
    }

    public class HttpResponse
    {
        private readonly HttpListenerResponse response;

        internal HttpResponse(HttpListenerResponse response)
        {
            this.response = response;
        }

        public int StatusCode { get; set; } = 200;

        public string ContentType { get; set; }

        public long ContentLength { get; set; } = -1;

        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();

        private bool sent;

        public Task<bool> Send()
        {
            return Send(0, Stream.Null);
        }

        public Task<bool> Send(string data)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(data ?? "");
            return Send(bytes.Length, new MemoryStream(bytes));
        }

        public async Task<bool> Send(long contentLength, Stream stream)
        {
            using (stream)
            {
                if (sent)
                {
                    return false;
                }
                sent = true;
                WriteHead();
                response.ContentLength64 = contentLength;
                await stream.CopyToAsync(response.OutputStream);
            }
            response.Close();
            return true;
        }

        internal void Close()
        {
            if (!sent)
            {
                sent = true;
                WriteHead();
                response.ContentLength64 = 0;
                response.Close();
            }
        }

        private void WriteHead()
        {
            response.StatusCode = StatusCode;
            if (ContentType != null)
            {
                response.ContentType = ContentType;
            }
            foreach (var header in Headers)
            {
                response.Headers[header.Key] = header.Value;
            }
        }
    }

    public static class MimeTypes
    {
        /// <summary>
        /// Knows only these few extensions, far fewer than the library's table; any other
        /// extension, or null, gives application/octet-stream.
        /// </summary>
        private static readonly Dictionary<string, string> types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["html"] = "text/html",
            ["htm"] = "text/html",
            ["css"] = "text/css",
            ["js"] = "application/javascript",
            ["json"] = "application/json",
            ["txt"] = "text/plain",
            ["png"] = "image/png",
            ["jpg"] = "image/jpeg",
            ["jpeg"] = "image/jpeg",
            ["gif"] = "image/gif",
            ["bmp"] = "image/bmp",
            ["svg"] = "image/svg+xml",
            ["ico"] = "image/x-icon",
            ["webp"] = "image/webp",
            ["tif"] = "image/tiff",
            ["tiff"] = "image/tiff",
            ["zip"] = "application/zip"
        };

        public static string GetFromExtension(string extension)
        {
            return types.TryGetValue((extension ?? "").TrimStart('.'), out string type) ? type : "application/octet-stream";
        }
    }
}
