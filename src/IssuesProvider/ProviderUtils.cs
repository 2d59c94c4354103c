/*
 * Static gateway for all HTTP traffic to the issue service. Initialise must run first: it starts
 * background lookups of the service and IMS base URLs through a discovery web service, stores the
 * client services object used for tokens and logging, and clears the cached token when sign-in
 * ends. SendRequestWithString builds each URL from the resolved service URL plus an optional
 * repository path, adds the user agent and token, and returns the status, SkipToken and ETag
 * headers with the body as text, bytes or a frozen image. PutRequestWithFile uploads a file in one
 * PUT, while SendChunkedFileRequest uploads resumable 32 KB pieces driven by 308 responses.
 * Failures are logged through the client services object when it is set.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Media.Imaging;

namespace IssuesProvider
{
    class ProviderUtils
    {

        /// <summary>
        /// Cached access token. It is cleared on sign-out and on 500 or 401 responses, and Token
        /// fetches it again on the next read.
        /// </summary>
        private static string _token;
        /// <summary>
        /// Internal so ScopesLogger can log through it. It is null until Initialise runs, and every
        /// logging call checks for that.
        /// </summary>
        internal static IClientServices _sessionProvider;
        /// <summary>
        /// Optional client application text appended in parentheses to the user agent.
        /// </summary>
        static string _clientAppUA;
        static string _userAgent;
        private static Application _app;
        /// <summary>
        /// Inserted between the service URL and the repository name in RequestStringForRepository.
        /// </summary>
        private const string repositoriesPath = "/sv1.2/Repositories/";
        /// <summary>
        /// Held as tasks so Initialise returns at once. Reading Result blocks until discovery
        /// finishes, and a lookup that fails completes with null.
        /// </summary>
        public static Task<Uri> ServiceUrl { get; set; }
        public static Task<Uri> ImsUrl { get; set; }
        static string Token
        {
            get
            {
                if (_token == null)
                {
                    // Blocks on ServiceUrl, then asks the session provider for a token bound to
                    // that URL's string form.
                    _token = _sessionProvider.GetToken(ServiceUrl.Result.ToString());
                }
                return _token;
            }
        }

        static string UserAgent
        {
            get
            {
                if (_userAgent == null)
                {

                    var v = typeof(ProviderUtils).Assembly.GetName().Version;
                    // The result is the module name followed by the assembly version; a client
                    // text such as "App" adds " (App)" at the end.
                    _userAgent = $"ProjectWise IRS-Integration Module/{v}";
                    // Built only once, so _clientAppUA must be set by Initialise before the first
                    // request. Later changes are not picked up.
                    if (!string.IsNullOrEmpty(_clientAppUA))
                    {
                        _userAgent += $" ({_clientAppUA})";
                    }
                }
                return _userAgent;
            }
        }

        internal static Application CurrentApp
        {
            get
            {
                // Reuses the running WPF Application or creates one when there is none, and caches
                // the result in _app.
                return _app = _app ?? (Application.Current ?? new Application());
            }
        }

        static ProviderUtils()
        {
            // The static constructor runs before first use of the class and sets the process-wide
            // ServicePointManager callback. That callback accepts a server certificate only when
            // there are no SSL policy errors.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
            {
                return errors == System.Net.Security.SslPolicyErrors.None;
            };
        }

        private static Task<Uri> GetUriByBuddi(string buddiRequest)
        {
            // ISSUES_DISCOVERY_URL names another discovery service in place of the fixed host
            var discoveryUrl = Environment.GetEnvironmentVariable("ISSUES_DISCOVERY_URL");
            // Trailing slashes are trimmed and the path and query of the original request are
            // appended, so the variable changes only the scheme, host and port.
            if (!string.IsNullOrEmpty(discoveryUrl))
                buddiRequest = discoveryUrl.TrimEnd('/') + new Uri(buddiRequest).PathAndQuery;
            // Runs on a thread-pool task, so both lookups start immediately and callers block only
            // when they read Result.
            return Task.Factory.StartNew<Uri>(() =>
                  {
                      var request = (HttpWebRequest)WebRequest.Create(buddiRequest);

                      request.Method = "GET";
                      request.UserAgent = UserAgent;
                      request.ContentType = "application/json";

                      try
                      {
                          using (var response = (HttpWebResponse)request.GetResponse())
                          using (var stream = response.GetResponseStream())
                          {
                              if (stream == null)
                              {
                                  return null;
                              }

                              using (var reader = new StreamReader(stream))
                              {
                                  var resultString = reader.ReadToEnd();
                                  var serializer = new JavaScriptSerializer();
                                  // The body is expected to hold a "result" object with a "url"
                                  // entry. A missing entry or a non-string value leaves urlString
                                  // null.
                                  var sr = serializer.Deserialize<ServiceResponse>(resultString);
                                  object url = null;
                                  if (sr != null)
                                  {
                                      sr.result.TryGetValue("url", out url);
                                  }
                                  var urlString = url as string;
                                  if (urlString != null)
                                  {
                                      return new Uri(urlString);
                                  }
                              }
                          }
                      }
                      catch (WebException ex)
                      {
                          var response = (HttpWebResponse)ex.Response;
                          if (_sessionProvider != null)
                              _sessionProvider.LogMessage($"Cannot obtain service adresses", LogSeverity.Error, false, ex);
                      }
                      // Every path that does not produce a Uri ends here with null: an empty
                      // stream, a missing url, or a WebException that was logged.
                      return null;
                  });
        }

        /// <summary>
        /// buddyCode selects the discovery region, and null sends an empty region parameter. Both
        /// lookups start before the provider is stored, so any discovery error logged before that
        /// point is dropped.
        /// </summary>
        public static void Initialise(int? buddyCode,IClientServices provider,string clientAppUA=null)
        {
            ServiceUrl = GetUriByBuddi($"https://buddi.bentley.com/WebService/GetUrl?url=Forms.WSGService&region={(buddyCode.HasValue?buddyCode.ToString():"")}");
            ImsUrl = GetUriByBuddi($"https://buddi.bentley.com/webservice/getUrl?url=1351&region={(buddyCode.HasValue?buddyCode.ToString():"")}");
            _sessionProvider = provider;
            // Each Initialise call adds another handler. When e.Change is false the token is
            // dropped, so the next request fetches a fresh one.
            _sessionProvider.SignInStatusChanged += (object o, SignInStatusChangedEventArgs e) =>
            {
                if (!e.Change)
                {
                    _token = null;
                }
            };
            _clientAppUA = clientAppUA;
        }

        /// <summary>
        /// Forwards every argument unchanged to SendRequestWithString.
        /// </summary>
        public static IsrResponse SendRequest(string repository, string method, string url, string stringData = null, Hashtable extraHeaders = null, bool isBytes = false, bool isImage = false)
        {
            return SendRequestWithString(repository, method, url, stringData, extraHeaders, isBytes, isImage);

        }

        /// <summary>
        /// Copies the stream in 4 KB reads until Read returns 0. The copy is left positioned at its
        /// end, so callers must seek to 0 before reading it.
        /// </summary>
        static MemoryStream GetStreamCopy(Stream stream)
        {
            byte[] buffer = new byte[4096];
            MemoryStream memoryStream = new MemoryStream();
            int count = 0;

            do
            {
                count = stream.Read(buffer, 0, buffer.Length);
                memoryStream.Write(buffer, 0, count);
            }
            while (count != 0);
            return memoryStream;
        }


        /// <summary>
        /// With repository "R" and url "/x" the result is the service URL followed by
        /// "/sv1.2/Repositories/R/x". With a null or empty repository only url is appended. No
        /// separator is added, so url must bring its own leading slash.
        /// </summary>
        static string RequestStringForRepository(string repository, string url)
        {

            // Blocks until the discovery task finishes.
            var fullUrl = ServiceUrl.Result.ToString();

            if (!string.IsNullOrEmpty(repository))
            {
                fullUrl += repositoriesPath + repository +url;
            }
            else
            {
                fullUrl += url;
            }
            return fullUrl;
        }

        public static IsrResponse SendRequestWithString(string repository, string method, string url, string stringData, Hashtable extraHeaders = null, bool isBytes = false, bool isImage = false)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(RequestStringForRepository(repository,url));

            request.Method = method;
            request.UserAgent = UserAgent;
            request.ContentType = "application/json";

            // Reading Token may block on both discovery and the token fetch.
            request.Headers.Add("Authorization", "Token " + Token);

            HttpWebResponse response;

            IsrResponse result;


            if (extraHeaders != null)
            {

                foreach (var key in extraHeaders.Keys)
                {
                    // These three are skipped because the method sets them itself. HttpWebRequest
                    // also rejects restricted headers such as User-Agent and Content-Type when
                    // they go through Headers.Add. Keys and values are cast to string, so other
                    // types throw.
                    if ((key as string) == "User-Agent" || (key as string) == "Content-Type" || (key as string) == "Authorization")
                    {
                        continue;
                    }
                    request.Headers.Add((string)key, (string)extraHeaders[key]);
                }

            }
            // Set through the property because Accept is a restricted header on HttpWebRequest.
            request.Accept = "*/*";

            // The body must be written and the request stream closed before GetResponse is called,
            // and disposing the writer does that. StreamWriter encodes the text as UTF-8 by
            // default.
            if (stringData != null)
            {
                using (var writer = new StreamWriter(request.GetRequestStream()))
                {
                    writer.Write(stringData);
                }
            }

            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException webException)
            {
                // HTTP error statuses arrive as a WebException that carries the response, so the
                // method continues with that response and reports its status instead of throwing.
                response = webException.Response as HttpWebResponse;

                if (response == null)
                {

                    // With no response at all, such as a connection failure, a timeout maps to 408
                    // and anything else to 500, and no body is returned.
                    return new IsrResponse()
                    {
                        StatusCode = webException.Status == WebExceptionStatus.Timeout ? HttpStatusCode.RequestTimeout : HttpStatusCode.InternalServerError
                    };
                }

                if (_sessionProvider != null)
                    _sessionProvider.LogMessage("Request failed:" + response.StatusCode.ToString(), LogSeverity.Error, false, webException);

                // Clearing the token makes the next request fetch a new one through Token.
                if (response.StatusCode == HttpStatusCode.InternalServerError || response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // Необходимо сбросить текущий токен
                    _token = null;
                }
            }
            // Missing headers give null SkipToken and ETag. The status may be an error code taken
            // from the WebException path.
            result = new IsrResponse()
            {
                StatusCode = response.StatusCode,
                SkipToken = response.Headers["SkipToken"],
                ETag = response.Headers["ETag"]
            };


            using (var responseStream = response.GetResponseStream())
            {

                // isBytes selects a binary body, and isImage further decodes that body into a
                // bitmap.
                if (isBytes)
                {
                    try
                    {
                        using (var mstream = GetStreamCopy(responseStream))
                        {
                            // GetStreamCopy leaves the copy at its end, so it is rewound before
                            // decoding.
                            mstream.Seek(0, SeekOrigin.Begin);

                            if (isImage)
                            {

                                var image = new BitmapImage();
                                image.BeginInit();
                                image.StreamSource = mstream;
                                // OnLoad decodes the whole image during EndInit, so the memory
                                // stream can be disposed right afterwards.
                                image.CacheOption = BitmapCacheOption.OnLoad;
                                image.EndInit();
                                // Freezing lets the image be used from threads other than the one
                                // that created it, such as the UI thread.
                                image.Freeze();
                                result.Image = image;
                            }
                            else
                            {
                                // ToArray copies the whole buffer regardless of position.
                                result.File = mstream.ToArray();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any read or decode failure leaves both outputs null and only logs.
                        result.Image = null;
                        result.File = null;
                        if (_sessionProvider != null)
                            _sessionProvider.LogMessage("Cant get responce stream", LogSeverity.Error, false, ex);
                    }
                }
                else
                {
                    try
                    {
                        using (var reader = new StreamReader(responseStream))
                        {
                            // Wrapped in a completed task so it matches the asynchronous
                            // ResponseString set by the upload methods.
                            result.ResponseString = Task.FromResult<string>(reader.ReadToEnd());
                        }
                    }
                    catch (Exception ex)
                    {
                        result.ResponseString = null;
                        if (_sessionProvider != null)
                            _sessionProvider.LogMessage("Cant get responce stream", LogSeverity.Error, false, ex);
                    }
                }
            }

            return result;
        }

        public static IsrResponse PutRequestWithFile(string repository, string url, string filename, byte[] fileContent)
        {
            try
            {
                using (var stream = new MemoryStream(fileContent))
                {
                    HttpResponseMessage response;
                    using (var client = new HttpClient())
                    {
                        client.DefaultRequestHeaders.Add("Authorization", "Token " + Token);
                        client.DefaultRequestHeaders.Add("Mas-Allow-Redirect", "true");
                        client.DefaultRequestHeaders.Add("x-ms-blob-type", "BlockBlob");

                        var uri = new Uri(RequestStringForRepository(repository, url));
                        var content = new ByteArrayContent(fileContent);
                        content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
                        content.Headers.ContentDisposition.FileName = filename;
                        content.Headers.Add("Content-Range", $"bytes */{stream.Length}");
                        // Result blocks the calling thread until the upload completes.
                        response = client.PutAsync(uri, content).Result;
                    }
                    var result = new IsrResponse()
                    {
                        StatusCode = response.StatusCode
                    };
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        // Not awaited here, so callers must await or read the returned task
                        // themselves.
                        result.ResponseString = response.Content.ReadAsStringAsync();
                    }
                    return result;
                }
            }
            catch (Exception ex)
            {
                if (_sessionProvider != null)
                    _sessionProvider.LogMessage("File upload failed", LogSeverity.Error, false, ex);
                return null;
            }
        }

        /// <summary>
        /// Encodes the text as UTF-8 bytes and uses the byte overload.
        /// </summary>
        public static IsrResponse SendChunkedFileRequest(string repository, string method, string url, string filename, string fileContent)
        {
            return SendChunkedFileRequest(repository, method, url, filename, System.Text.Encoding.UTF8.GetBytes(fileContent));
        }

        public static IsrResponse SendChunkedFileRequest(string repository, string method, string url, string filename, byte[] fileContent)
        {
            try
            {
                using (var stream = new MemoryStream(fileContent))
                {
                    HttpResponseMessage response;
                    do
                    {
                        using (var client = new HttpClient())
                        {
                            client.DefaultRequestHeaders.Add("Authorization", "Token " + Token);
                            var uri = new Uri(RequestStringForRepository(repository, url));
                            HttpContent content = new StringContent("");
                            content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
                            content.Headers.ContentDisposition.FileName = filename;
                            content.Headers.Add("Content-Range", $"bytes */{stream.Length}");
                            response = client.PutAsync(uri, content).Result;
                            if (response.StatusCode != (HttpStatusCode)308)
                            {
                                break;
                            }
                            // One 32 KB buffer is reused for every chunk of this pass.
                            byte[] buffer = new byte[32 * 1024];
                            while (response.StatusCode == (HttpStatusCode)308)
                            {
                                long rangeBegin = 0;
                                if (response.Headers.Contains("Range"))
                                {
                                    // A Range of "bytes=0-32767" means 32768 bytes arrived, so the
                                    // next chunk starts at 32768. Without a Range header the
                                    // upload starts from 0.
                                    rangeBegin = System.Net.Http.Headers.RangeHeaderValue
                                       .Parse(response.Headers.GetValues("Range").First())
                                       .Ranges
                                       .First().To.Value + 1;
                                }
                                stream.Position = rangeBegin;
                                // The last chunk may be shorter. With a total of 100000 and a
                                // start of 98304, 1696 bytes are read and sent as
                                // 98304-99999/100000.
                                int read = stream.Read(buffer, 0, 32 * 1024);
                                content = new ByteArrayContent(buffer, 0, read);
                                content.Headers.ContentRange = new ContentRangeHeaderValue(rangeBegin, rangeBegin + read - 1, stream.Length);
                                // Cleared first so only the ETag from the latest 308 response is
                                // sent as If-Match.
                                client.DefaultRequestHeaders.IfMatch.Clear();
                                client.DefaultRequestHeaders.IfMatch.Add(response.Headers.ETag);
                                response = client.PutAsync(uri, content).Result;
                            }
                        }
                    } while (response.StatusCode == HttpStatusCode.PreconditionFailed);
                    // The final status is whatever ended the loops, such as 200, or an error other
                    // than 308 and 412.
                    var result = new IsrResponse()
                    {
                        StatusCode = response.StatusCode
                    };
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        result.ResponseString = response.Content.ReadAsStringAsync();
                    }
                    return result;
                }
            }
            catch (AggregateException ex)
            {
                // Failures surfaced through Result arrive as AggregateException and are logged
                // with a null return. Other exception types reach the caller.
                if (_sessionProvider != null)
                    _sessionProvider.LogMessage("File upload failed", LogSeverity.Error, false, ex);
                return null;
            }
        }
    }
}
