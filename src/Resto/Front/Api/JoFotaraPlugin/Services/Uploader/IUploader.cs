/*
 * Sends one request body and returns the typed reply, which may be null.
 */
#nullable enable

namespace Resto.Front.Api.JoFotaraPlugin.Services.Uploader
{
    public interface IUploader
    {
        TResponse? DirectRequest<TRequest, TResponse>(TRequest requestBody)
            where TRequest : class
            where TResponse : class;
    }
}
