/*
 * Builds and sends one multipart/form-data POST to the report upload address. The constructor
 * creates the request and opens its request stream at once, each AddFile writes one form section
 * straight into that stream, and Commit writes the closing boundary, closes the stream and returns
 * the response body as text. Calls must run in that order: constructor, any number of AddFile
 * calls, then a single Commit, since the stream is closed afterwards.
 */
using System;
using System.IO;
using System.Net;
using System.Text;


namespace Welmelio.Common.InfoSystem
{
    public class DataPoster
    {
        HttpWebRequest request;
        Stream reqStream;
        
        
        /// <summary>
        /// Built once per process from the clock ticks in hex, so every instance shares the same
        /// boundary; section bytes are written as given and are not checked for it.
        /// </summary>
        static string boundary = "------->>>>>>>>>>>>>>>---------" + DateTime.Now.Ticks.ToString("x");

        public DataPoster(string name)
        {
            request = CreatePostRequest(name);
        }

        public string Commit()
        {
            // The closing boundary ends the multipart body
            byte[] closing = Encoding.ASCII.GetBytes("--" + boundary + "--\r\n");
            reqStream.Write(closing, 0, closing.Length);
            reqStream.Close();

            string response;
            using (StreamReader sr = new StreamReader(request.GetResponse().GetResponseStream()))
            {
                response = sr.ReadToEnd();
            }

            return response;
        }

        public void AddFile(string name, MemoryStream ms)
        {
            // ToArray copies the bytes up to Length, so the buffer's unused capacity is never
            // sent.
            AddSection(name, ms.ToArray(), (int)ms.Length);
        }

        public void AddFile(string name, string content)
        {
            // Encoding.ASCII turns each character outside ASCII into '?', so text content reaches
            // the server as 7-bit bytes only.
            AddSection(name, Encoding.ASCII.GetBytes(content));
        }

        private HttpWebRequest CreatePostRequest(string name)
        {
            // Both query values are percent-escaped, so a name such as "a b&c" arrives as one
            // parameter.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://www.vendor-reports.example/uploaderrorreport.php?name=" + Uri.EscapeDataString(name) + "&license=" + Uri.EscapeDataString(Common.Settings.SettingsManager.License));
            
            request.Credentials = CredentialCache.DefaultCredentials;

			// Without a configured proxy the system default proxy is kept and given the logged-on
			// user's credentials; otherwise the configured server is used, bypassed for local
			// addresses, with the stored user name and password.
			if (!Common.Settings.SettingsManager.UseProxy) {
				request.Proxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
			} else {
				request.Proxy = new WebProxy(Common.Settings.SettingsManager.ProxyServer, true);
				request.Proxy.Credentials = new NetworkCredential(Common.Settings.SettingsManager.ProxyUser, Common.Settings.SettingsManager.ProxyPassword);
			}
			

            request.IfModifiedSince = new DateTime(0);
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            request.Method = "POST";

            // Buffering holds the whole body in memory until GetResponse, so the content length
            // need not be known before sections are added.
            request.AllowWriteStreamBuffering = true;

            request.ContentType = "multipart/form-data; boundary=" + boundary;

            // Opening the stream here is what lets AddSection write into reqStream without further
            // setup.
            reqStream = request.GetRequestStream();

            return request;
        }

        private void AddSection(string name, byte[] value)
        {
            AddSection(name, value, value.Length);
        }

        private void AddSection(string name, byte[] value, int length)
        {
            // Each section is a boundary line, a Content-Disposition line carrying the field name
            // unescaped, a blank line, the raw bytes and a closing CRLF.
            string header = "--" + boundary + "\r\n";
            header += "Content-Disposition: form-data; name=\"" + name + "\"\r\n\r\n";

            byte[] namebytes = Encoding.ASCII.GetBytes(header);
            reqStream.Write(namebytes, 0, namebytes.Length);

            reqStream.Write(value, 0, length);

            namebytes = Encoding.ASCII.GetBytes("\r\n");
            reqStream.Write(namebytes, 0, namebytes.Length);
        }

    }
}
