/*
 * Posts an invoice to the JoFotara endpoint. Each request body is the invoice serialized to XML
 * and then Base64-encoded inside a JSON "invoice" field. The constructor fixes the URL and the
 * headers sent with every call, and DirectRequest blocks until the JSON response is parsed.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Resto.Front.Api.JoFotaraPlugin.Properties;

namespace Resto.Front.Api.JoFotaraPlugin
{
    public class Uploader
    {
        private HttpClient _client;

        /// <summary>
        /// This initial value is always replaced in the constructor by the BaseUrl setting.
        /// </summary>
        private Uri _url = new Uri("https://backend.jofotara.gov.jo/core/invoices/");

        public Uploader()
        {
            _url = new Uri(Settings.Default.BaseUrl);
            _client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(60)
            };
            _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Client credentials come from settings once, so a change in settings needs a new
            // Uploader to take effect.
            _client.DefaultRequestHeaders.Add("Client-Id", Settings.Default.ClientId);
            _client.DefaultRequestHeaders.Add("Secret-Key", Settings.Default.SecretKey);
            _client.DefaultRequestHeaders.Add("Cookie", "stickounet=4fdb7136e666916d0e373058e9e5c44e|7480c8b0e4ce7933ee164081a50488f1");
            PluginContext.Log.Info("Uploader started");
        }

        public TResponse DirectRequest<TRequest, TResponse>(TRequest requestBody)
            where TRequest : class
            where TResponse : class
        {
            TResponse returnResult = null;
            try
            {
                var correctXml = requestBody.ToXml();
                PluginContext.Log.Info(correctXml);
                // If ToXml failed and returned null, Base64Encode gives an empty string, so the
                // invoice field is sent empty.
                var endBody = "{\"invoice\":\"" + correctXml.Base64Encode() + "\"}";
                var request = new HttpRequestMessage
                {
                    RequestUri = _url,
                    Content = new StringContent(endBody, Encoding.UTF8, "application/json"),
                    Method = HttpMethod.Post
                };
                // The continuation turns a canceled task, which is how the 60-second HttpClient
                // timeout surfaces, or a faulted task into an exception. The blocking GetResult
                // calls then rethrow it on the calling thread. The body is read whatever the
                // status code, so error responses also reach FromJson.
                var response = _client.SendAsync(request).ContinueWith(
                        x =>
                        {
                            if (x.IsCanceled)
                            {
                                throw new Exception("Operation was canceled by timeout.", x.Exception);
                            }
                            if (x.IsFaulted)
                            {
                                throw new Exception("Operation faulted.", x.Exception);
                            }
                            return x.Result;
                        }
                    )
                        .GetAwaiter().GetResult().Content.ReadAsStringAsync().GetAwaiter().GetResult();
                PluginContext.Log.Info(response);
                returnResult = response.FromJson<TResponse>();
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.Message, e);
                // Rethrown after logging so callers such as SendStoredOrder see the failure and
                // skip marking the order done.
                throw;
            }

            return returnResult;
        }
    }
}
