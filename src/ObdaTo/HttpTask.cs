namespace ObdaTo
{
    using System;
    using System.Collections.Specialized;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;

    using Autodesk.Revit.UI;

    using Newtonsoft.Json;

    /// <summary>
    /// The client of the LCA web service. Every address comes from app.config, and the signed-in
    /// user's token goes with each call as a bearer token.
    /// </summary>
    internal static class HttpTask
    {
        /// <summary>
        /// Gives the signed-in user, or null when the service refused the name and password or could
        /// not be reached.
        /// </summary>
        public static User Login(string login, string password)
        {
            var form = ToQueryString(new NameValueCollection { { "username", login }, { "password", password } }).Substring(1);
            try
            {
                using (var response = Send(readConfig.getConfigByKey("login_url"), "POST", Encoding.UTF8.GetBytes(form), "application/x-www-form-urlencoded"))
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        return null;
                    }

                    var answer = JsonConvert.DeserializeAnonymousType(ReadText(response), new { token = string.Empty, expires = DateTime.MinValue });
                    return new User { UserName = login, Token = answer.token, ExpiredDateTime = answer.expires.ToLocalTime() };
                }
            }
            catch (WebException)
            {
                return null;
            }
        }

        /// <summary>
        /// Downloads the file at the address configured under configKey; null unless the service
        /// answered OK.
        /// </summary>
        public static Stream GetFileHttpTask(string configKey, out HttpStatusCode status)
        {
            try
            {
                using (var response = Send(readConfig.getConfigByKey(configKey), "GET", null, null))
                {
                    status = response.StatusCode;
                    return status == HttpStatusCode.OK ? Copy(response) : null;
                }
            }
            catch (WebException)
            {
                status = HttpStatusCode.ServiceUnavailable;
                return null;
            }
        }

        /// <summary>
        /// Uploads a takeoff; forResults asks the service to calculate its results.
        /// </summary>
        public static string CallFileUpload(string path, bool forResults, string pluginVersion)
        {
            return Upload(path, new NameValueCollection { { "fileName", path.Substring(path.LastIndexOfAny(new[] { '\\', '/' }) + 1) }, { "forResults", forResults.ToString() }, { "pluginVersion", pluginVersion } });
        }

        /// <summary>
        /// Sends a takeoff to the web app; gives "success" or the error text.
        /// </summary>
        public static string startHttpTask(string path, string fileName, string revitVersion, string pluginVersion)
        {
            return Upload(path, new NameValueCollection { { "fileName", fileName }, { "forResults", bool.FalseString }, { "revitVersion", revitVersion }, { "pluginVersion", pluginVersion } });
        }

        /// <summary>
        /// Gives the results workbook (.xls) of an uploaded takeoff, or null after telling the user
        /// why there is none.
        /// </summary>
        public static Stream GetResultsHttpTask(string path, string fileName, string revitVersion, string pluginVersion)
        {
            string message;
            try
            {
                using (var response = Send(readConfig.getConfigByKey("results_url") + ToQueryString(new NameValueCollection { { "fileName", fileName }, { "revitVersion", revitVersion }, { "pluginVersion", pluginVersion } }), "GET", null, null))
                {
                    switch (response.StatusCode)
                    {
                        case HttpStatusCode.OK:
                            return Copy(response);
                        case HttpStatusCode.Accepted:
                            message = Properties.Resources.errorResponseNotReadyYet;
                            break;
                        case HttpStatusCode.NotFound:
                            message = Properties.Resources.errorResponseNotFound;
                            break;
                        case HttpStatusCode.Unauthorized:
                            message = Properties.Resources.errorUnauthorized;
                            break;
                        default:
                            message = Properties.Resources.errorResponseCalculationFailed;
                            break;
                    }
                }
            }
            catch (WebException)
            {
                message = Properties.Resources.mssgNoInternateConnection;
            }

            TaskDialog.Show(Properties.Resources.mssgBxTitle, message);
            return null;
        }

        /// <summary>
        /// The address of a resource's details page; the token goes in the address, since a browser
        /// opens it.
        /// </summary>
        public static string GetMaterialLink(string id, string pluginVersion)
        {
            var user = new User();
            user.Load();
            return readConfig.getConfigByKey("material_details") + ToQueryString(new NameValueCollection { { "resourceId", id }, { "pluginVersion", pluginVersion }, { "token", user.Token } });
        }

        /// <summary>
        /// Gives "?name=value&amp;..." with the values escaped.
        /// </summary>
        public static string ToQueryString(NameValueCollection collection)
        {
            return "?" + string.Join("&", collection.AllKeys.Select(key => key + "=" + Uri.EscapeDataString(collection[key] ?? string.Empty)));
        }

        private static string Upload(string path, NameValueCollection query)
        {
            try
            {
                using (var response = Send(readConfig.getConfigByKey("upload_url") + ToQueryString(query), "POST", File.ReadAllBytes(path), "application/octet-stream"))
                {
                    return response.StatusCode == HttpStatusCode.OK ? "success" : ReadText(response);
                }
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Gives the service's answer whatever its status; throws only when there is none.
        /// </summary>
        private static HttpWebResponse Send(string url, string method, byte[] body, string contentType)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            var user = new User();
            user.Load();
            if (!string.IsNullOrEmpty(user.Token))
            {
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + user.Token;
            }

            if (body != null)
            {
                request.ContentType = contentType;
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }

            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response is HttpWebResponse response)
            {
                return response;
            }
        }

        private static string ReadText(HttpWebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        private static Stream Copy(HttpWebResponse response)
        {
            var stream = new MemoryStream();
            response.GetResponseStream().CopyTo(stream);
            stream.Position = 0;
            return stream;
        }
    }
}
