/*
 * Wraps a failed cloud web call and keeps the underlying exception as its inner exception.
 */
using System;

namespace EvmeTor.DataService.vposDataUploadService.Exceptions
{
    public class WebApiException : Exception
    {
        public WebApiException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
