/*
 * Posts a JSON request body to a cloud URL and parses the answer as a JSON object, turning network
 * and HTTP failures into WebApiException.
 */
using EvmeTor.DataService.vposDataUploadService.Exceptions;
using EvmeTor.DataService.vposDataUploadService.Model.DTO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Text;

namespace EvmeTor.DataService.vposDataUploadService.Service.Impl
{
    public class MarketServiceImpl
    {
        /// <summary>
        /// Posts the request body to the cloud's endpoint and returns its answer.
        /// </summary>
        public JObject OnUploadConfirmation(UploadConfirmationDTO dto)
        {
            var url = dto.CloudUrl.TrimEnd('/') + "/" + dto.Endpoint.TrimStart('/');
            try
            {
                using (var client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    // Blocks until the answer arrives. An HTTP error status throws WebException
                    // and is wrapped below, but an answer that is not a JSON object throws from
                    // JObject.Parse unwrapped.
                    return JObject.Parse(client.UploadString(url, "POST", dto.RequestBody.ToString(Formatting.None)));
                }
            }
            catch (WebException ex)
            {
                throw new WebApiException(url + ": " + ex.Message, ex);
            }
        }
    }
}
