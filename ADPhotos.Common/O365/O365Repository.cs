/*
 * Sets and exports user photos through an HTTP service, using the shared client of O365Session.
 * Users are addressed by name under the service's /users path, and an account without "@" gets the
 * configured domain added. For an export, all users are listed with one GET; each user's name and
 * a photo request that runs later go to ImageExtensions.ExportPhotos, which fetches, writes and
 * counts each photo. Every call blocks on the async HTTP methods.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Script.Serialization;
using ADPhotos.Common.Imaging;
using ADPhotos.Common.Logging;
using ADPhotos.Common.O365.Sessions;

namespace ADPhotos.Common.O365
{
    public class O365Repository
    {
        private readonly string _serviceUrl;
        private readonly string _domain;

        /// <param name="serviceUrl">The service's base URL, such as https://graph.microsoft.com/v1.0.</param>
        /// <param name="domain">The domain that an account without "@" belongs to.</param>
        public O365Repository(string serviceUrl, string domain)
        {
            // The trailing slash is trimmed so the appended paths never produce "//", e.g.
            // ".../v1.0/" becomes ".../v1.0".
            _serviceUrl = serviceUrl.TrimEnd('/');
            _domain = domain;
        }

        private static HttpClient Client => O365Session.Instance.Client;

        private string PhotoUrl(string account)
        {
            // Account jsmith with domain example.com gives
            // <service>/users/jsmith%40example.com/photo/$value, because EscapeDataString encodes
            // "@" as %40.
            return _serviceUrl + "/users/" + Uri.EscapeDataString(account.Contains("@") ? account : account + "@" + _domain) + "/photo/$value";
        }

        public void SetPhoto(string account, byte[] photo)
        {
            using (HttpResponseMessage response = Client.PutAsync(PhotoUrl(account), new ByteArrayContent(photo)).GetAwaiter().GetResult())
            {
                // A 404 becomes a readable not-found error; any other failure status throws from
                // EnsureSuccessStatusCode.
                if (response.StatusCode == HttpStatusCode.NotFound)
                    throw new Exception(string.Format("User {0} not found", account));
                response.EnsureSuccessStatusCode();
            }
        }

        public string SavePhotosToFileSystemForWizard(string[] propToExport, string fileType, BackgroundWorker worker,
            string folderPath, out int processedCount, out int exportedPhotosCount, out int objWithoutPhotosCount,
            out int errorsCount, Logs logs)
        {
            return ImageExtensions.ExportPhotos(() =>
            {
                // The response must be a JSON object with a "value" array of user objects. If the
                // key is missing, the lookup throws, and ExportPhotos returns that exception's
                // message.
                var users = (object[])((Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(
                    Client.GetStringAsync(_serviceUrl + "/users").GetAwaiter().GetResult()))["value"];
                return users.Cast<Dictionary<string, object>>().Select(user => Tuple.Create<string, Func<byte[]>>(
                    string.Join("_", propToExport.Select(p => user.TryGetValue(p, out object value) ? value : null)), () =>
                    {
                        // This request runs only when ExportPhotos calls the lambda. A user
                        // without userPrincipalName throws here and is counted as an error.
                        using (HttpResponseMessage response = Client.GetAsync(PhotoUrl((string)user["userPrincipalName"])).GetAwaiter().GetResult())
                        {
                            // A 404 means the user has no photo and maps to null, which is counted
                            // as without photo; other failures throw and are counted as errors.
                            return response.StatusCode == HttpStatusCode.NotFound
                                ? null
                                : response.EnsureSuccessStatusCode().Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                        }
                    })).ToList();
            }, fileType, worker, folderPath, out processedCount, out exportedPhotosCount, out objWithoutPhotosCount,
                out errorsCount, logs);
        }
    }
}
