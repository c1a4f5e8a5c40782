/*
 * Sends blocking HTTP GET and form-encoded POST requests and returns the response body as a
 * string. Both public methods build the request in CreateRequest, which sets the method, headers
 * and optional gzip decoding. Post then writes the body, and both end in Send, which waits for the
 * response and reads it to the end.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace BrilaLix.renviNo.Common.HTTP
{
    public static class Client
    {
        public static string Get(string url, Dictionary<string, string> headers, bool gzip)
        {
            return Send(CreateRequest("GET", url, headers, gzip));
        }

        /* data is sent form-encoded */
        public static string Post(string url, Dictionary<string, string> headers, Dictionary<string, string> data, bool gzip)
        {
            HttpWebRequest request = CreateRequest("POST", url, headers, gzip);
            StringBuilder body = new StringBuilder();
            if (data != null)
            {
                // Pairs are joined with '&' and every key and value is URL-encoded, so {a: "1 2",
                // b: "x&y"} becomes a=1+2&b=x%26y. Null or empty data gives an empty body.
                foreach (KeyValuePair<string, string> pair in data)
                    body.AppendFormat("{0}{1}={2}", body.Length == 0 ? "" : "&", HttpUtility.UrlEncode(pair.Key), HttpUtility.UrlEncode(pair.Value));
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString());
            // Content type and length must be set before GetRequestStream is called. The length is
            // the UTF-8 byte count, so "é" counts as 2.
            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = bytes.Length;
            using (Stream stream = request.GetRequestStream())
                stream.Write(bytes, 0, bytes.Length);
            return Send(request);
        }

        private static HttpWebRequest CreateRequest(string method, string url, Dictionary<string, string> headers, bool gzip)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            if (gzip)
                request.AutomaticDecompression = DecompressionMethods.GZip;
            if (headers != null)
            {
                foreach (KeyValuePair<string, string> header in headers)
                    request.Headers[header.Key] = header.Value;
            }
            return request;
        }

        private static string Send(HttpWebRequest request)
        {
            // GetResponse throws a WebException for error statuses, so callers get an exception
            // rather than an error body.
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }
    }
}
