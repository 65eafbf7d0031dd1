/*
 * Gets a bearer token for usage reporting. It posts the environment and computer IDs as JSON and
 * deserializes the reply into AmTokenModel.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using AutomationMachine.Data.Api.Models.User;
using Newtonsoft.Json;

namespace AMUsageReporter.Utilities
{
    public class AmWebToken
    {
        private const string JsonContentType = "application/json";

        public static async Task<AmTokenModel> GetToken(string serverBaseAddress, Guid environmentId, Guid computerId)
        {
            using (var httpClient = new HttpClient{BaseAddress = new Uri(serverBaseAddress)})
            {
                // Create a new reporting model and populate with the reporting data.
                var reportingModel = new ReportingUserModel
                {
                    EnvironmentId = environmentId,
                    ComputerId = computerId
                };

                // The relative path is resolved against the server base address, so that address
                // must end where the API root begins.
                HttpResponseMessage response = await httpClient.PostAsync("account/authenticate/reporting", new StringContent(JsonConvert.SerializeObject(reportingModel), Encoding.UTF8, JsonContentType));
                string responseString = await response.Content.ReadAsStringAsync();

                // A rejected request throws with the raw response body as the message, which
                // SendUsageDataAsync passes on to the caller.
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception(responseString);
                }

                // Return the web token.
                return JsonConvert.DeserializeObject<AmTokenModel>(responseString);
            }
        }
    }
}
