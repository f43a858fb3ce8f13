/*
 * Sends the add-in's HTTP traffic: plain requests, logins, session checks and multipart attachment
 * uploads. Every request is built by CreateHttpWebRequest, which attaches one static
 * CookieContainer and a cached user agent, so all instances share one cookie session. Every
 * response is read as UTF-8 text by GetResponseBody. A rejected or failed pre-login, an
 * unsuccessful upload, or a session-details reply that looks like an HTML page sets the container
 * to null, and the next request starts with a new empty one. The request-sending public methods
 * catch their exceptions and return null or false, while GetPostedData logs and rethrows.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace EvnoVel
{
    public class HttpRequest
    {
        // Http request static variables
        private static Logger logger = new Logger(typeof(HttpRequest));
        /// <summary>
        /// Built once by the UserAgent getter and reused after that; nothing here resets it.
        /// </summary>
        private static string _userAgent = null;
        /// <summary>
        /// Once a 404 from the SessionStatus endpoint sets this, it stays true, so every later
        /// IsSessionActive call on any instance goes straight to the SessionDetails check.
        /// </summary>
        private static bool _useBackwardsCompatibleIsSessionActiveUrl = false;
        private static string _getMethod = "GET";
        private static string _postMethod = "POST";

        /// <summary>
        /// Separates the parts of the multipart body. UploadAttachments puts it in the Content-Type
        /// header and GetPostedData uses it for the part delimiters, so both read this one
        /// constant.
        /// </summary>
        private const string Boundary = "---------------------------7d93301b110cb8";

        /// <summary>
        /// HttpRequest setter and getter
        /// </summary>
        public static CookieContainer CookieContainer
        {
            // Shared by every request. Null means no session cookies are held, and
            // CreateHttpWebRequest replaces a null with an empty container.
            get;
            set;
        }

        /// <summary>
        /// User agent getter
        /// </summary>
        public static string UserAgent
        {
            get
            {
                if (_userAgent == null)
                {
                    // Globals.ThisAddIn must be available on the first read. For example, version
                    // 1.2 and Outlook version 16.0 give "MSOutlookExtension/1.2 Outlook/16.0".
                    _userAgent = string.Concat(Common.UrlRequest.AgentPostfix, "/", WELLERIOManager.GetVersion(), " Outlook/", Globals.ThisAddIn.OutlookVersion);
                }
                return _userAgent;
            }
        }

        /// <summary>
        /// Send request(for login).
        /// </summary>
        /// <param name="url"></param>
        /// <param name="postData"></param>
        /// <returns></returns>
        public string Request(string url, string postData)
        {
            try 
            {
                // POST when postData has text and GET when it is null or empty. The body itself is
                // written only when postData is not whitespace.
                string method = "POST";
                if(string.IsNullOrEmpty(postData))
                {
                    method = "GET";
                }

                // Create a Http post request.
                HttpWebRequest request = CreateHttpWebRequest(url, method);

                // The post data need to be encoded.
                if (!string.IsNullOrWhiteSpace(postData))
                {
                    byte[] data = System.Text.Encoding.UTF8.GetBytes(postData);
                    // ContentLength counts UTF-8 bytes, not characters: "a=é" is 3 characters but
                    // 4 bytes.
                    request.ContentLength = data.Length;

                    using (System.IO.Stream stream = request.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                        stream.Close();
                    }
                }

                // return response message.
                return GetResponseBody(request);
            }
            catch(Exception e)
            {
                // Any failure is written to the console and reported as null. This includes an
                // HTTP error status, which GetResponse raises as a WebException.
                Console.WriteLine(e.ToString());
                return null;
            }                        
        }

        /// <summary>
        /// Create a http get or http post request
        /// </summary>
        /// <param name="url"></param>
        /// <param name="method"></param>
        /// <returns></returns>
        private static HttpWebRequest CreateHttpWebRequest(string url, string method)
        {
            // After a failure clears the shared container, the next request recreates it here, so
            // that request goes out with no cookies instead of failing.
            if (HttpRequest.CookieContainer == null)
            {
                HttpRequest.CookieContainer = new CookieContainer();    
            }
            
            // Setting the http header
            HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
            request.Method = method;
            // With the shared container attached, cookies set by one response, such as a login, go
            // out with every later request.
            request.CookieContainer = HttpRequest.CookieContainer;
            request.UserAgent = UserAgent;
            return request;

        }

        /// <summary>
        /// Check whether session is active.
        /// </summary>
        /// <returns></returns>
        public bool IsSessionActive(string address)
        {
            if (_useBackwardsCompatibleIsSessionActiveUrl)
            {
                return IsSessionActiveBySessionDetails(address);
            }

            // The UseSSL configuration value is put unchanged in front of the address to form the
            // start of the URL.
            string url = string.Format("{0}{1}/Mvc/Framework/Authentication.mvc/SessionStatus", WELLERIOManager.ConfigInfo.GetAttribute("UseSSL"), address);

            try
            {
                // LoginInfo.IsActive interprets the SessionStatus body. An HTTP error status
                // arrives as a WebException in the handler below.
                return LoginInfo.IsActive(GetResponseBody(CreateHttpWebRequest(url, _getMethod)));
            }
            catch (WebException webException)
            {
                // Response is null when no HTTP response was received, for example after a
                // timeout. Disposing a real error response releases its connection.
                using (HttpWebResponse errorResponse = webException.Response as HttpWebResponse)
                {
                    if (errorResponse != null && errorResponse.StatusCode == HttpStatusCode.NotFound)
                    {
                        // we're hitting an older Norroro instance, no problem - test session status
                        // another way below...
                        _useBackwardsCompatibleIsSessionActiveUrl = true;
                        return IsSessionActiveBySessionDetails(address);
                    }
                    else
                    {
                        Console.WriteLine(webException.ToString());
                    }
                }

                // Any other HTTP error counts as an inactive session, and the cookies are kept.
                return false;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return false;
            }
        }

        private bool IsSessionActiveBySessionDetails(string address)
        {
            string url = String.Format("{0}{1}/Mvc/Framework/Authentication.mvc/SessionDetails", WELLERIOManager.ConfigInfo.GetAttribute("UseSSL"), address);
            try
            {
                // Send request.
                HttpWebRequest request = CreateHttpWebRequest(url, _getMethod);

                // Get Http web response.
                HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                response.Close();

                // Login page content type is text/html
                if (response.ContentType == "text/html; charset=utf-8")
                {
                    // If session is not active, assign null to cookie container
                    HttpRequest.CookieContainer = null;
                    return false;
                }

                // Any content type other than that exact string counts as an active session,
                // including the same type written with different casing or spacing. An exception
                // returns false without clearing the cookies.
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return false;
            }            
        }

        /// <summary>
        /// Initialize the Microsoft Outlook Extension.
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public LoginInfo InitializeMicrosoftOutlookExtension(string address)
        {
            try { 
                // LoginInfo.Create builds the result from the body of a GET to the given address.
                // Any failure returns null.
                return LoginInfo.Create(GetResponseBody(CreateHttpWebRequest(address, _getMethod)));
            }
            catch(Exception e)
            {
                Console.WriteLine(e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Send login request
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public string LoginRequest(string url)
        {
            try {
                // A plain GET through the shared cookie container that returns the body, or null
                // on failure.
                return GetResponseBody(CreateHttpWebRequest(url, _getMethod));
            }
            catch(Exception e)
            {
                Console.WriteLine(e.ToString());
                return null;
            }            
        }

        /// <summary>
        /// Sometime, the httprequest need to quit.
        /// </summary>
        public void Quit()
        {
            // No need to implement.
        }       

        /// <summary>
        /// Normal HttpRequest login version.
        /// </summary>
        /// <param name="preLoginUrl"></param>
        /// <returns></returns>
        public bool PreLogin(string preLoginUrl)
        {
            bool bRet = false;
            logger.BasicLog("PreLogin() function preloginUrl: " + preLoginUrl);
            // A null or empty URL skips the request and returns false, and the cookies are left
            // alone.
            if (false == string.IsNullOrEmpty(preLoginUrl))
            {
                try
                {
                    // Create login http web request.
                    HttpWebRequest loginRequest = CreateHttpWebRequest(preLoginUrl, _postMethod);

                    // Define its max connection time is max to ensure pass our proxy.
                    loginRequest.KeepAlive = false;
                    loginRequest.ContentType = "application/x-www-form-urlencoded";

                    // Bypass proxy authentication until we can resolve this please.
                    loginRequest.ProtocolVersion = HttpVersion.Version10;

                    // This part the login data should be encoded for validation in server.
                    string postData = string.Format("userName={0}&password={1}", Uri.EscapeDataString(WELLERIOManager.UserInfo.GetAttribute("Username")), Uri.EscapeDataString(WELLERIOManager.UserInfo.GetAttribute("Password")));
                    // Uri.EscapeDataString above keeps an '&' or '=' in a user name or password
                    // from splitting the form fields, so "a&b" is sent as "a%26b".
                    byte[] data = System.Text.Encoding.UTF8.GetBytes(postData);
                    loginRequest.ContentLength = data.Length;
                    
                    // Write the login information to the stream.
                    using (System.IO.Stream stream = loginRequest.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                        stream.Close();
                    }

                    // The server side will return a web page's html content.
                    string sRet = GetResponseBody(loginRequest);

                    // If <input type=hidden name="validlogin" value="Y">, it means the server login succeed.
                    Regex preLoginSucceed = new Regex("<input type=hidden name=\"validlogin\" value=\"Y\" ID=\"Hidden1\">", RegexOptions.IgnoreCase);
                    // The pattern is the whole literal tag and ignores only case. Any change in
                    // the page's attribute order, quoting or spacing counts as a failed login.
                    if (preLoginSucceed.Match(sRet).Success)
                    {
                        bRet = true;
                        logger.BasicLog("PreLogin Login Succeed.");
                    }
                    else
                    {
                        // If need login again if the next httpRequest get function, this should assign null to cookieContainer.
                        HttpRequest.CookieContainer = null;
                        logger.BasicLog("PreLogin Login Failed.");
                    }

                }
                catch (Exception ex)
                {
                    // A failure clears the shared cookies just as a rejected login does, so the
                    // next request starts without session cookies.
                    HttpRequest.CookieContainer = null;
                    logger.ExtendLog("PreLogin Login Failed, Error Message:" + ex.Message);
                }
            }
            return bRet;
        }

        /// <summary>
        /// Get Http Response body
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private static string GetResponseBody(HttpWebRequest request)
        {
            // The body is decoded as UTF-8 whatever charset the response declares. GetResponse
            // throws a WebException for an error status, so callers see failures through their
            // catch blocks, not through this return value.
            string htmlContent = string.Empty;
            using (HttpWebResponse webResponse = request.GetResponse() as HttpWebResponse)
            {
                using (Stream stream = webResponse.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream, new UTF8Encoding()))
                    {
                        htmlContent = reader.ReadToEnd();
                    }
                }
                webResponse.Close();
            }
            return htmlContent;
        }

        /// <summary>
        /// Upload attachment.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="fileName"></param>
        /// <param name="zipped"></param>
        /// <param name="parentObjectId"></param>
        /// <param name="destinationType"></param>
        /// <param name="publishStatus"></param>
        /// <returns></returns>
        public bool UploadAttachments(string url, string fileName, bool zipped, string parentObjectId, string destinationType, string publishStatus)
        {
            logger.ExtendLog("UploadAttachments() function start : url=" + url + ";fileName=" + fileName + ";parentObjectId=" + parentObjectId + ";destinationType=" + destinationType + ";publishStatus=" + publishStatus);
            bool uploaded = false;
            // Uploads need an existing session. With no cookie container the method returns false
            // before building any request.
            if (HttpRequest.CookieContainer == null)
            {
                logger.BasicLog("UploadAttachments() function Failed: HttpRequest.cookieContainer is null.");
                return uploaded;
            }

            try
            {
                HttpWebRequest httpWebRequest = CreateHttpWebRequest(url, _postMethod);
                httpWebRequest.KeepAlive = false;
                httpWebRequest.ContentType = "multipart/form-data; boundary=" + Boundary;
                // Both values come from Constant. Timeout covers getting the request stream and
                // the response, and ReadWriteTimeout covers each read or write on those streams.
                httpWebRequest.Timeout = Constant.UploadAttachmentTimeout;
                httpWebRequest.ReadWriteTimeout = Constant.UploadAttachmentReadWriteTimeout;

                // Bypass proxy authentication until we can resolve this please.
                httpWebRequest.ProtocolVersion = HttpVersion.Version10;

                // The whole multipart body, including the complete file, is built in memory first
                // so that ContentLength can be set exactly.
                byte[] postdata = GetPostedData(fileName, zipped, parentObjectId, destinationType, publishStatus);
                httpWebRequest.ContentLength = postdata.Length;
                using (Stream stream = httpWebRequest.GetRequestStream())
                {
                    stream.Write(postdata, 0, postdata.Length);
                    stream.Close();
                }
                
                string sRet = GetResponseBody(httpWebRequest);

                //<input type="hidden" name="SuccessFlag" value="true" id="SuccessFlag" />
                Regex upload = new Regex(@"id=""SuccessFlag""(?=[^>]*value=""true"")", RegexOptions.IgnoreCase);
                // The lookahead requires value="true" to follow id="SuccessFlag" with no '>'
                // between them, so both attributes must be in one tag and in that order.
                Match m = upload.Match(sRet);
                if (m.Success)
                {
                    uploaded = true;
                    logger.BasicLog("UploadAttachments Succeed.");
                }
                else
                {
                    // Any unsuccessful reply clears the shared cookies. A later upload then
                    // returns false at the null check until some other request recreates the
                    // container.
                    HttpRequest.CookieContainer = null;
                    Regex regexErrorMessage = new Regex("<input name=\"ErrorMessage\" id=\"ErrorMessage\" type=\"hidden\" value=\".*?\" />", RegexOptions.IgnoreCase);
                    m = regexErrorMessage.Match(sRet);
                    if (m.Success)
                    {
                        string message = string.Empty;
                        string value = m.ToString();
                        int startIndex = value.IndexOf("value=");
                        if (startIndex > 0)
                        {
                            // 6 is the length of "value=". For a match ending in value="Disk full"
                            // />, the logged message is "Disk full" with its quotes and a trailing
                            // space, because only "/>" is removed.
                            message = value.Substring(startIndex + 6).Replace(@"/>", string.Empty);
                            logger.BasicLog(string.Format("Server side save attachment error: parentObjectId={0}, Error Message={1}", parentObjectId, message));
                        }
                    }
                    logger.BasicLog("UploadAttachments Failed.");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and the method returns false. These include those rethrown
                // by GetPostedData when the file cannot be read.
                logger.ExtendLog("UploadAttachments() function error message :" + ex.Message);

            }

            logger.ExtendLog("UploadAttachments() function end");
            return uploaded;
        }

        /// <summary>
        /// Get the post parameters to be submitted
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="zipped"></param>
        /// <param name="parentObjectId"></param>
        /// <param name="destinationType"></param>
        /// <param name="publishStatus"></param>
        /// <returns>Submitted data</returns>
        public byte[] GetPostedData(string fileName, bool zipped, string parentObjectId, string destinationType, string publishStatus)
        {
            Encoding encoding = new UTF8Encoding();

            // Each part opens with "--" plus the boundary. The closing delimiter built later also
            // ends with "--".
            string ending = "--" + Boundary + Environment.NewLine;

            StringBuilder styleBuilder = new StringBuilder();
            styleBuilder.Append(ending);
            styleBuilder.Append("Content-Disposition: form-data; name=\"parentObjectId\"\r\n\r\n");
            styleBuilder.Append(parentObjectId).Append(Environment.NewLine);
            styleBuilder.Append(ending);
            styleBuilder.Append("Content-Disposition: form-data; name=\"destinationType\"\r\n\r\n");
            styleBuilder.Append(destinationType).Append(Environment.NewLine);
            styleBuilder.Append(ending);
            styleBuilder.Append("Content-Disposition: form-data; name=\"publishStatus\"\r\n\r\n");
            styleBuilder.Append(publishStatus).Append(Environment.NewLine);
            styleBuilder.Append(ending);
            styleBuilder.Append("Content-Disposition: form-data; name=\"zipped\"\r\n\r\n");
            // A bool appends as "True" or "False".
            styleBuilder.Append(zipped).Append(Environment.NewLine);
            styleBuilder.Append(ending);
            // The file part uses the bare file name, without its directory, as both its field name
            // and its filename.
            styleBuilder.Append("Content-Disposition: form-data; name=\"").Append(Path.GetFileName(fileName)).Append("\"; ");
            styleBuilder.Append("filename=\"").Append(Path.GetFileName(fileName)).Append("\"" + Environment.NewLine);
            styleBuilder.Append("Content-Type: application/upload\r\n\r\n");

            // Saved after the information submitted, postion behind the specified file
            byte[] headerBytes = encoding.GetBytes(styleBuilder.ToString());

            // File stream
            FileStream file = null;
            try
            {
                // Open the file
#pragma warning disable SEC0117 // Pathname Traversal and Equivalence Errors
                file = new FileStream(fileName, FileMode.Open, FileAccess.Read);

                // The file data
                byte[] fileBytes = new byte[file.Length];

                // The whole file is read into one array sized from its length, so memory use grows
                // with the file's size.
                file.Read(fileBytes, 0, Convert.ToInt32(file.Length));
                file.Close();
                // Clearing the reference keeps the catch block from closing the file a second
                // time.
                file = null;

                // The footer starts with a line break that ends the file data, then gives the
                // closing boundary.
                string postFormEnd = Environment.NewLine + "--" + Boundary + "--" + Environment.NewLine;

                byte[] footerBytes = encoding.GetBytes(postFormEnd);

                // Combining MemoryStream data
                int length = headerBytes.Length + fileBytes.Length + footerBytes.Length;
                // The layout is header bytes, then file bytes, then footer bytes. For example, a
                // 200-byte header, a 1000-byte file and a 50-byte footer give a 1250-byte array
                // with the file at offset 200 and the footer at offset 1200.
                byte[] data = new byte[length];
                Array.Copy(headerBytes, 0, data, 0, headerBytes.Length);
                Array.Copy(fileBytes, 0, data, headerBytes.Length, fileBytes.Length);
                Array.Copy(footerBytes, 0, data, headerBytes.Length + fileBytes.Length, footerBytes.Length);
                return data;
            }
            catch (Exception ex)
            {
                // An open file is closed here, and the exception is then logged and rethrown to
                // the caller.
                if (file != null)
                {
                    file.Close();
                }
                logger.ExceptionLog(ex);
                throw;
            }
        }
    }

    namespace Common
    {
        /// <summary>
        /// Values shared by the add-in's HTTP requests.
        /// </summary>
        public static class UrlRequest
        {
            /// <summary>
            /// The product token that starts the user agent, before the add-in's version.
            /// </summary>
            public const string AgentPostfix = "MSOutlookExtension";
        }
    }
}
