/*
 * Sends one invoice per call to the configured endpoint and turns the reply into a typed object.
 * The constructor builds one HttpClient with a 60-second timeout and fixed JSON accept and
 * credential headers from SettingsService, so the settings are read once per Uploader.
 * DirectRequest serializes the request to XML, wraps it Base64-encoded in a JSON body, posts it
 * synchronously and deserializes the response text.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Resto.Front.Api.JoFotaraPlugin.Extensions;
using Newtonsoft.Json;

#nullable enable

namespace Resto.Front.Api.JoFotaraPlugin.Services.Uploader
{
    public class Uploader : IUploader
    {
        private HttpClient _client;
        private readonly SettingsService _settingsService;

        /// <summary>
        /// The constructor replaces this value with BaseUrl; new Uri throws if BaseUrl is null or
        /// not an absolute URI.
        /// </summary>
        private Uri _url = new Uri("https://backend.jofotara.gov.jo/core/invoices/");

        public Uploader(SettingsService settingsService)
        {
            _settingsService = settingsService;
            _url = new Uri(_settingsService.BaseUrl);

            _client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(60)
            };

            _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            _client.DefaultRequestHeaders.Add("Client-Id", _settingsService.ClientId);
            _client.DefaultRequestHeaders.Add("Secret-Key", _settingsService.SecretKey);
            _client.DefaultRequestHeaders.Add("Cookie", "stickounet=4fdb7136e666916d0e373058e9e5c44e|7480c8b0e4ce7933ee164081a50488f1");

            PluginContext.Log.Info("Uploader started");
        }

        public TResponse? DirectRequest<TRequest, TResponse>(TRequest requestBody)
            where TRequest : class
            where TResponse : class
        {
            TResponse? response = null;

            try
            {
                string serializedRequest = requestBody.ToXml();
                PluginContext.Log.Info(serializedRequest);

                // The body is a single "invoice" property whose value is the Base64 form of the
                // XML; Base64 text needs no JSON escaping, so plain concatenation is enough.
                string requestJson = 
                    "{" + $"\"invoice\":\"{serializedRequest.Base64Encode()}\"" + "}";

                HttpRequestMessage httpRequest = new HttpRequestMessage
                {
                    RequestUri = _url,
                    Content = new StringContent(requestJson, Encoding.UTF8, "application/json"),
                    Method = HttpMethod.Post
                };

                // A timeout or a transport failure becomes a wrapping Exception that carries the
                // original in its inner exception.
                var responseMsgTask = _client.SendAsync(httpRequest)
                    .ContinueWith(x =>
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
                    });

                // Blocks the calling thread until the whole response body has been read.
                var responseText = responseMsgTask
                    .GetAwaiter().GetResult()
                    .Content.ReadAsStringAsync().GetAwaiter().GetResult();

                PluginContext.Log.Info(responseText);

                response = responseText.TryDeserialize<TResponse>();
            }

            catch (Exception ex)
            {
                // Every failure is logged and rethrown unchanged, so callers see the exception;
                // response stays null only when TryDeserialize returns null.
                PluginContext.Log.Error(ex.Message, ex);
                throw;
            }

            return response;
        }
    }
}
