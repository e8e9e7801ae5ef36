/*
 * Synchronous HTTP requests for the licence, trial, update and app checks. Each call returns true
 * only when the server answers with a success status, with the body in response; otherwise false
 * with the reason in message or error.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;

namespace RQLib
{
    public enum CONTENT_TYPES
    {
        APPLICATION_JSON
    }

    public static class REST
    {
        private static readonly HttpClient Client = new HttpClient();

        public static bool GetRequest(string url, out string response, out HttpStatusCode statusCode, out string message)
        {
            return Send(Client, new HttpRequestMessage(HttpMethod.Get, url), out response, out statusCode, out message);
        }

        public static bool PostRequest(string url, ref string response, ref HttpStatusCode statusCode, ref string error, Dictionary<string, object> data, CONTENT_TYPES contentType, Dictionary<string, string> headers, CookieContainer cookies, WebProxy proxy)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                // CONTENT_TYPES.APPLICATION_JSON: the data goes out as one JSON object.
                Content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json")
            };
            if (headers != null)
            {
                foreach (var header in headers)
                {
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }

            var handler = new HttpClientHandler() { Proxy = proxy, UseProxy = proxy != null };
            if (cookies != null)
            {
                handler.CookieContainer = cookies;
            }

            using (var client = new HttpClient(handler))
            {
                return Send(client, request, out response, out statusCode, out error);
            }
        }

        private static bool Send(HttpClient client, HttpRequestMessage request, out string response, out HttpStatusCode statusCode, out string message)
        {
            response = null;
            statusCode = default;
            try
            {
                using (request)
                using (var res = client.Send(request))
                {
                    statusCode = res.StatusCode;
                    response = res.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    message = res.IsSuccessStatusCode ? "" : $"{(int)res.StatusCode} {res.ReasonPhrase}";
                    return res.IsSuccessStatusCode;
                }
            }
            catch (Exception ex)
            {
                message = ex.InnerException?.Message ?? ex.Message;
                return false;
            }
        }
    }
}
