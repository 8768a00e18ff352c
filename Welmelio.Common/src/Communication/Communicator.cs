using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using Welmelio.Common.Settings;
using System.Xml;
using Welmelio.Common.Security;
using System.Diagnostics;
using System.Reflection;
using Welmelio.Common.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Net.Security;
using System.Management;
using Welmelio.Common.Communication.BWLimit;
using Welmelio.Common.LogSystem;

namespace Welmelio.Common.Communication
{
	/// <summary>
	/// Single point of contact with the backup servers. All public members are static and forward
	/// to one lazily created instance, so the cookies, the home server address and the license
	/// status are shared process-wide.
	/// </summary>
	public class Communicator
	{
		/// <summary>
		/// Volatile so the double-checked lock in Instance never hands out a reference to an
		/// instance whose constructor has not finished.
		/// </summary>
		private static volatile Communicator instance = null;
		private static object syncObj = new Object();

		private string boundary;
		private string homeServerUrl;
		private CookieContainer cookieContainer;
		private LicenseStatus licenseStatus;

		public static bool IsVerifyClient = false;


		#region Private code


		private Communicator()
		{
			// Certificate validation is set up before any request object exists, so even the first
			// HTTPS request goes through it.
			CertificateValidator.Initialize();
			// An empty string means "home server not yet identified". CreatePostRequest then
			// targets the login server, and every file operation refuses to run.
			homeServerUrl = string.Empty;
			cookieContainer = new CookieContainer();
			// The multipart boundary is taken from the clock once per instance and reused for
			// every request. Example: ticks rendered as hex, such as "8d1f...", after 27 dashes.
			boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
			licenseStatus = LicenseStatus.Unknown;
		}

		/// <summary>
		/// Double-checked locking. The outer null test avoids taking the lock once the instance
		/// exists. The inner test stops two threads that both passed the outer test from each
		/// creating an instance.
		/// </summary>
		private static Communicator Instance
		{
			get
			{
				if (instance == null)
				{
					lock (syncObj)
					{
						if (instance == null)
						{
							instance = new Communicator();
						}
					}
				}
				return instance;
			}
		}

		/// <summary>
		/// Creates a new HttpWebRequest with common properties used when sending Post-data
		/// to server
		/// </summary>
		/// <returns>Returns a HttpRequest</returns>
		private HttpWebRequest CreatePostRequest()
		{
			// Every request posts to the server root. Which server is chosen depends only on
			// whether the home server has been identified yet.
			HttpWebRequest httpReq;
			if (homeServerUrl == string.Empty)
			{
				httpReq = (HttpWebRequest)WebRequest.Create("https://" + SettingsManager.LoginServer + "/");
			}
			else
			{
				httpReq = (HttpWebRequest)WebRequest.Create("https://" + homeServerUrl + "/");
			}
			httpReq.UserAgent = CommunicatorHelper.UserAgent;
			// Without a configured proxy, the default system proxy is kept and only given the
			// current Windows credentials.
			httpReq.Credentials = CredentialCache.DefaultCredentials;
			if (!SettingsManager.UseProxy)
			{
				httpReq.Proxy.Credentials = CredentialCache.DefaultCredentials;
			}
			else
			{
				// The second argument makes local addresses bypass the configured proxy.
				httpReq.Proxy = new WebProxy(SettingsManager.ProxyServer, true);
				httpReq.Proxy.Credentials = new NetworkCredential(SettingsManager.ProxyUser, SettingsManager.ProxyPassword);
			}
			// Sharing one cookie container keeps the server session from a successful Login for
			// all later requests.
			httpReq.CookieContainer = cookieContainer;
			// An If-Modified-Since of tick zero, together with the no-cache policy, stops an
			// intermediate cache from answering with a stored reply.
			httpReq.IfModifiedSince = new DateTime(0L);
			httpReq.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
			httpReq.Method = "POST";
			// The whole body is buffered so it can be resent if the connection is redirected or
			// needs authentication.
			httpReq.AllowWriteStreamBuffering = true;
			httpReq.ContentType = "multipart/form-data; boundary=" + boundary;
			return httpReq;
		}

		/// <summary>
		/// Always targets the login server, even after a home server has been identified. It is
		/// otherwise configured the same way as CreatePostRequest.
		/// </summary>
		private HttpWebRequest CreatePostRequestforLogin()
		{
			HttpWebRequest httpReq;
			httpReq = (HttpWebRequest)WebRequest.Create("https://" + SettingsManager.LoginServer + "/");
			httpReq.UserAgent = CommunicatorHelper.UserAgent;
			httpReq.Credentials = CredentialCache.DefaultCredentials;
			if (!SettingsManager.UseProxy)
			{
				httpReq.Proxy.Credentials = CredentialCache.DefaultCredentials;
			}
			else
			{
				httpReq.Proxy = new WebProxy(SettingsManager.ProxyServer, true);
				httpReq.Proxy.Credentials = new NetworkCredential(SettingsManager.ProxyUser, SettingsManager.ProxyPassword);
			}
			httpReq.CookieContainer = cookieContainer;
			httpReq.IfModifiedSince = new DateTime(0L);
			httpReq.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
			httpReq.Method = "POST";
			httpReq.AllowWriteStreamBuffering = true;
			httpReq.ContentType = "multipart/form-data; boundary=" + boundary;
			return httpReq;
		}

		/// <summary>
		/// Adds post-data parameter <paramref name="name"/> with the value <paramref name="value"/> on the stream <paramref name="reqStream"/>.
		/// </summary>
		/// <param name="reqStream">Stream to add post-data on</param>
		/// <param name="name">Name of post-data</param>
		/// <param name="value">Value of post-data</param>
		private void AddPostData(Stream reqStream, string name, string value)
		{
			// Writes one multipart part: a boundary line, a Content-Disposition header, a blank
			// line, the value, then CRLF. The closing boundary is added later by SendRequest.
			StringBuilder sb = new StringBuilder();
			sb.Append("--" + boundary + "\r\n");
			sb.Append("Content-Disposition: form-data; name=\"" + name + "\"\r\n\r\n");
			// Values are encoded as UTF-8, so non-ASCII file and directory names survive.
			sb.Append(value + "\r\n");
			byte[] reqData = Encoding.UTF8.GetBytes(sb.ToString());
			reqStream.Write(reqData, 0, reqData.Length);
		}

		/// <summary>
		/// Adds post-data parameter <paramref name="name"/> with the value <paramref name="value"/> on the stream <paramref name="reqStream"/>.
		/// </summary>
		/// <param name="reqStream">Stream to add post-data on</param>
		/// <param name="name">Name of post-data</param>
		/// <param name="value">Value of post-data</param>
		private void AddPostData(Stream reqStream, string name, byte[] value)
		{
			// Binary variant. The header is ASCII and the bytes are written unchanged, with no
			// text encoding, followed by the CRLF that ends the part.
			StringBuilder sb = new StringBuilder();
			sb.Append("--" + boundary + "\r\n");
			sb.Append("Content-Disposition: form-data; name=\"" + name + "\"\r\n\r\n");
			byte[] reqData = Encoding.ASCII.GetBytes(sb.ToString());
			reqStream.Write(reqData, 0, reqData.Length);
			reqStream.Write(value, 0, value.Length);
			reqStream.Write(Encoding.ASCII.GetBytes("\r\n"), 0, 2);
		}

		/// <summary>
		/// Sends a post-data request
		/// </summary>
		/// <param name="reqData">Stream containing post-data request</param>
		/// <returns></returns>
		private HttpWebResponse SendRequest(HttpWebRequest httpRequest, Stream reqData)
		{
			// The final boundary carries the trailing "--" that ends the multipart body. It must
			// be written before the stream is rewound and its length is taken.
			StringBuilder sb = new StringBuilder();
			sb.Append("--" + boundary + "--\r\n");
			byte[] closing = Encoding.ASCII.GetBytes(sb.ToString());
			reqData.Write(closing, 0, closing.Length);
			// Rewinding is required because the stream was just written. ContentLength is then the
			// exact body size, which HttpWebRequest insists on before GetRequestStream.
			reqData.Seek(0, SeekOrigin.Begin);
			httpRequest.ContentLength = reqData.Length;
			using (Stream reqStream = httpRequest.GetRequestStream())
			using (var limit = BandwidthLimit.Instance.Start(reqData.Length))
			{
				WriteWithFixedMaxSpeed(reqStream, reqData, limit.BandWidthLimit);
				// Closing the request stream completes the body before the response is requested.
				reqStream.Close();
				return (HttpWebResponse)httpRequest.GetResponse();
			}
		}

		/// <summary>
		/// Copies the prepared body to the request stream, pacing writes so the average rate stays
		/// near kbps (kilobytes per second, as the factor 1024 shows). double.MaxValue means
		/// unlimited.
		/// </summary>
		private void WriteWithFixedMaxSpeed(Stream reqStream, Stream postdata, double kbps)
		{
			byte[] buffer;
			if (kbps == double.MaxValue)
			{
				// No limit, send everything in one batch
				buffer = new byte[postdata.Length];
				// The unlimited path reads the whole body in one call. The length is cast to int,
				// so this path assumes bodies under 2 GB.
				postdata.Read(buffer, 0, (int)postdata.Length);
				reqStream.Write(buffer, 0, (int)postdata.Length);
				reqStream.Flush();
				return;
			}
			// Send packets of 1024 bytes payload
			int packetSize = 1024;
			// 48 bytes are added to each 1024-byte payload, presumably as per-packet overhead, so
			// the pace is computed on a wire size of 1072 bytes.
			int wirePacketSize = packetSize + 24 + 24;
			// Milliseconds a packet should take at the given speed
			double packetmsec = (double)wirePacketSize / (kbps * 1024) * 1000;
			// Ticks each sent byte should take
			double packettick = (double)10000 * packetmsec / wirePacketSize;
			DateTime starttime = DateTime.Now;
			buffer = new byte[packetSize];
			int bytesSent = 0;

			// Pacing is cumulative from starttime, not per packet. A slow packet is therefore made
			// up by shorter or skipped sleeps later, instead of adding to the total time.
			while (bytesSent < postdata.Length)
			{
				// Read a packet
				int size = packetSize;
				// The last packet is shortened to what remains. Example: a 2500-byte body goes out
				// as 1024, 1024 and 452 bytes.
				if (postdata.Length < bytesSent + size)
				{
					size = (int)(postdata.Length - bytesSent);
				}
				postdata.Read(buffer, 0, size);
				reqStream.Write(buffer, 0, size);
				bytesSent += size;
				TimeSpan passed = DateTime.Now.Subtract(starttime);
				// Target elapsed time for the bytes sent so far, minus the time actually elapsed,
				// converted to ms. Example: after 2048 bytes at 149.25 ticks/byte the target is
				// about 305,664 ticks (30 ms). If 12 ms have passed, it sleeps about 18 ms.
				long sleepMs = ((long)(packettick * bytesSent) - passed.Ticks) / 10000;
				// Stall the rest of the time
				if (sleepMs > 0)
				{
					// Flushing before sleeping pushes the data already written onto the network,
					// so the pause does not hold back bytes that are counted as sent.
					reqStream.Flush();
					// Recomputed with the same elapsed value, so it equals the value just tested.
					sleepMs = ((long)(packettick * bytesSent) - passed.Ticks) / 10000;
					System.Threading.Thread.Sleep((int)sleepMs);
				}
			}
			// A final flush ensures the last partial packet leaves before GetResponse is called.
			reqStream.Flush();
		}

		/// <summary>
		/// Dumps a stream to stdout
		/// </summary>
		/// <param name="stream">Stream containing lines of text</param>
		private void DumpResponse(Stream stream)
		{
			StreamReader reader = new StreamReader(stream);
			while (!reader.EndOfStream)
			{
				Console.WriteLine(reader.ReadLine());
			}
		}

		/// <summary>
		/// Reads a server response into an XML document
		/// </summary>
		/// <param name="section">Name of the request, used when logging errors</param>
		/// <param name="source">Stream of responses from the server</param>
		/// <returns>Returns the parsed response</returns>
		private XmlDocument ReadXMLResponse(string section, Stream source)
		{
			// The whole response is buffered first. That way, if parsing fails, the exact text the
			// server sent can be logged from the same bytes.
			MemoryStream ms = new MemoryStream();
			byte[] buffer = new byte[4096];
			int count;
			while ((count = source.Read(buffer, 0, buffer.Length)) != 0)
			{
				ms.Write(buffer, 0, count);
			}
			source.Close();
			ms.Seek(0, SeekOrigin.Begin);

			XmlDocument doc = new XmlDocument();
			// With no resolver, DTDs and external entities in server replies are never fetched.
			doc.XmlResolver = null;
			try
			{
				doc.Load(ms);
			}
			catch (XmlException e)
			{
				// Rewound to the start so the log shows the full raw reply, not the remainder
				// after the parser stopped.
				ms.Seek(0, SeekOrigin.Begin);
				TextReader txtR = new StreamReader(ms);
				Log.Instance.WriteLine(LogLevel.Notice, section + ", " + e.Message + "\r\nXML:\r\n" + txtR.ReadToEnd());
				txtR.Close();
				ms.Close();
				// Rethrown after logging. Callers wrap it in a CommunicationException naming the
				// request.
				throw e;
			}
			ms.Close();
			return doc;
		}

		private XmlDocument SendMessage(Dictionary<string, object> parameters)
		{
			return SendMessage(parameters, null, null);
		}

		/// <summary>
		/// Central request loop. It posts the parameters and returns the parsed XML reply. If the
		/// server answers with a "challange" result, it logs in with the supplied public key and
		/// sends again, up to three times. If the reply is a file (application/octet-stream), the
		/// body is streamed into file instead and null is returned.
		/// </summary>
		private XmlDocument SendMessage(Dictionary<string, object> parameters, FileStream file, ProgressCallback progressCallback)
		{
			XmlDocument response = null;
			HttpWebResponse httpResponse = null;
			MemoryStream postdata = new MemoryStream();
			// Allows three challenge/login rounds. On the fourth challenge the request fails with
			// an authentication error.
			int getRetries = 3;
			while (true)
			{
				// The request name is used only for error messages and for choosing the login
				// mode. A parameter set without "request" is treated as a login.
				string request = "Login";
				if (parameters.ContainsKey("request"))
				{
					request = (string)parameters["request"];
				}
				else
				{
					request = "Login";
				}
				// A fresh request object is made on every round. It picks up homeServerUrl and the
				// session cookie as they are now.
				HttpWebRequest httpRequest = CreatePostRequest();
				// Add version
				if (!parameters.ContainsKey("version"))
				{
					try
					{
						AddPostData(postdata, "version", "1.1");
					}
					catch (WebException e)
					{
						throw new CommunicationException("Fel när data lades till serverförfrågan " + request, e);
					}
				}
				try
				{
					// Copy post-data
					foreach (string key in parameters.Keys)
					{
						object value = parameters[key];
						if (value is string)
						{
							AddPostData(postdata, key, (string)value);

						}
						else if (value is byte[])
						{
							AddPostData(postdata, key, (byte[])value);
						}
						else
						{
							// Any other value type is sent as its ToString text; a null value
							// (such as an environment variable missing on this system) as "".
							AddPostData(postdata, key, Convert.ToString(value));
						}
					}
				}
				catch (WebException e)
				{
					throw new CommunicationException("Fel när data lades till serverförfrågan " + request, e);
				}
				// Send request
				try
				{
					httpResponse = SendRequest(httpRequest, postdata);
				}
				catch (Exception e)
				{
					throw new CommunicationException("Fel vid utförande av serverförfrågan " + request, e);
				}

				// If this is a file-response, there is no need for a subsequent challange response
				if (httpResponse.ContentType == "application/octet-stream")
				{
					break;
				}
				// Extract response
				try
				{
					response = ReadXMLResponse(request, httpResponse.GetResponseStream());
				}
				catch (Exception e)
				{
					throw new CommunicationException("Fel vid utförande av serverförfrågan " + request, e);
				}
				// Check for challange request
				XmlElement result = response["response"]["result"];
				if (result.Attributes["type"].Value != "challange")
				{
					return response;
				}
				if (getRetries <= 0)
				{
					throw new CommunicationException("Kunde inte autentisera mot server");
				}
				getRetries--;
				// A challenge carries the server's X.509 public key. Login uses it to encrypt the
				// license and password.
				string stringCert = result["publickey"].InnerText.Trim();
				// VerifyClient is answered by the login itself. Its result is returned directly,
				// without sending the original request again.
				bool verifyOnly = (request == "VerifyClient");

				bool EnterpriseLogin = false;
				// The enterprise request is also logged in in verify-only mode, and the original
				// request is sent again afterwards.
				if (request == "Enterpriselogin")
				{
					verifyOnly = true;
					EnterpriseLogin = true;
				}
				if (Login(stringCert, out response, verifyOnly, EnterpriseLogin))
				{
					if (request == "VerifyClient")
					{
						return response;
					}
					else
					{
						// After a successful login the same parameters are sent again. The session
						// cookie now authenticates them.
						continue;
					}

				}
				else
				{
					throw new CommunicationException("Kunde inte autentisera mot server");
				}
			}

			bool cancelled = false;
			// File download. It copies the body in 256 KB blocks, reports the fraction done, and
			// stops early if the callback returns false.
			BinaryReader reader = new BinaryReader(httpResponse.GetResponseStream());
			long responseStreamSize = httpResponse.ContentLength;
			byte[] buffer = new byte[256 * 1024];
			long totalFileSize = 0;
			int bytesRead = 0;
			while ((bytesRead = reader.Read(buffer, 0, buffer.Length)) != 0)
			{
				file.Write(buffer, 0, bytesRead);
				totalFileSize += bytesRead;
				// The fraction is bytes so far divided by Content-Length, for example 524288 /
				// 2097152 = 0.25 after two blocks of a 2 MB file.
				if ((progressCallback != null) && (!progressCallback((float)totalFileSize / responseStreamSize)))
				{
					cancelled = true;
					break;
				}
				// Reading stops as soon as the declared length has arrived, without waiting for
				// the connection to signal end of stream. Without a Content-Length (-1) it reads
				// to the end of the stream.
				if (responseStreamSize >= 0 && totalFileSize >= responseStreamSize)
				{
					break;
				}
			}
			if (progressCallback != null)
			{
				// With no positive Content-Length no fraction can be computed, so completion is
				// reported as 1.0.
				if (responseStreamSize > 0)
				{
					progressCallback((float)totalFileSize / responseStreamSize);
				}
				else
				{
					progressCallback(1.0f);
				}
			}
			// The response and the target file are closed here in every completed case. The caller
			// must not use the file stream after a file reply.
			reader.Close();
			httpResponse.Close();
			file.Flush();
			file.Close();
			file.Dispose();
			// A short body is an error unless the user cancelled. A cancelled download returns
			// normally with a partial file on disk.
			if ((!cancelled) && (totalFileSize < responseStreamSize))
			{
				throw new CommunicationException("Mottagen datamängd är mindre än förväntad");
			}
			return null;
		}

		/// <summary>
		/// Verifies that the client is allowed to connect to this server
		/// </summary>
		/// <returns>Returns true if the client is verified</returns>
		private LicenseStatus InternalVerifyClient()
		{
			// Reset first so that a failure part way through never leaves the flags from an
			// earlier call.
			licenseStatus = LicenseStatus.Unknown;
			HttpWebRequest httpReq = CreatePostRequest();
			Dictionary<string, object> postData = new Dictionary<string, object>();
			postData.Add("request", "VerifyClient");
			// The client reports its own file version with the fixed " (Business)" suffix. Login
			// sends the same string.
			postData.Add("clientVersion", FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion + " (Business)");
			XmlDocument xml = SendMessage(postData);
			postData.Clear();
			XmlElement statusResult = xml["response"]["result"];
			if (statusResult.Attributes["type"].Value == "ok")
			{
				licenseStatus = LicenseStatus.Valid;
				// Each optional flag is added only when its element is present and exactly "true".
				// An absent element or any other text leaves the flag clear.
				XmlElement elem = xml["response"]["result"]["firsttime"];
				if (elem != null)
				{
					if (elem.InnerText == "true")
					{
						licenseStatus |= LicenseStatus.FirstTime;
					}
				}

				elem = xml["response"]["result"]["crypto"];
				if (elem != null)
				{
					if (elem.InnerText == "true")
					{
						licenseStatus |= LicenseStatus.HasCrypto;
					}
				}

				elem = xml["response"]["result"]["olddata"];
				if (elem != null)
				{
					if (elem.InnerText == "true")
					{
						licenseStatus |= LicenseStatus.HasOldData;
					}
				}

				elem = xml["response"]["result"]["home"];
				if (elem != null)
				{
					if (elem.InnerText == "true")
					{
						licenseStatus |= LicenseStatus.IsHome;
					}
				}
			}
			else if (statusResult.Attributes["type"].Value == "error")
			{
				licenseStatus = LicenseStatus.Invalid;
				Log.Instance.WriteLine(LogLevel.Notice, "Verifiering av licens misslyckades");
			}
			return licenseStatus;
		}

		/// <summary>
		/// Plain unauthenticated request, with no proxy or cookie setup. A "challange" reply is
		/// taken as proof that the login server is reachable and speaking this protocol.
		/// </summary>
		private bool GetLoginServerConnected()
		{
			bool result = false;
			HttpWebRequest httpReq = (HttpWebRequest)WebRequest.Create("https://" + SettingsManager.LoginServer + "/");
			WebResponse httpRes = httpReq.GetResponse();
			StreamReader readStream = new StreamReader(httpRes.GetResponseStream());
			string returnData = readStream.ReadToEnd();
			XmlDocument xml = new XmlDocument();
			xml.XmlResolver = null;
			xml.LoadXml(returnData);
			XmlElement statusResult = xml["response"]["result"];
			if (statusResult.Attributes["type"].Value == "challange")
			{
				result = true;
			}
			else
			{
				result = false;
			}
			return result;
		}

		private bool GetHomeServerConnected()
		{
			bool result = false;
			// With no home server known, the answer is false without any network call.
			if (homeServerUrl == string.Empty)
			{
				result = false;
				return result;
			}
			HttpWebRequest httpReq = (HttpWebRequest)WebRequest.Create("https://" + homeServerUrl + "/");
			WebResponse httpRes = httpReq.GetResponse();
			StreamReader readStream = new StreamReader(httpRes.GetResponseStream());
			string returnData = readStream.ReadToEnd();
			XmlDocument xml = new XmlDocument();
			xml.XmlResolver = null;
			xml.LoadXml(returnData);
			XmlElement statusResult = xml["response"]["result"];
			if (statusResult.Attributes["type"].Value == "challange")
			{
				result = true;
			}
			else
			{
				result = false;
			}
			return result;
		}

		public static bool IsGetLoginServerConnected()
		{
			return Instance.GetLoginServerConnected();
		}

		public static bool ISGetHomeServerConnected()
		{
			return Instance.GetHomeServerConnected();
		}

		/// <summary>
		/// Enterprise login. It sends the configured users, machine id and enterprise key to the
		/// login server, stores the license, password and user rights it returns, and builds the
		/// paths and filters to back up. A reply type other than "ok" or "error" returns null.
		/// </summary>
		private EnterpriseConfig internalGetEnterpriseConfig()
		{
			EnterpriseConfig entConfig = null;

			List<string> userList = SettingsManager.getUsers();
			// At least one configured user is required.
			if (userList.Count < 1)
			{
				throw new CommunicationException("Client is not configured");
			}

			// Clearing the home server sends this request, and any challenge login it triggers, to
			// the login server.
			homeServerUrl = string.Empty;
			BackupConfig config = new BackupConfig();
			HttpWebRequest httpReq = CreatePostRequest();
			Dictionary<string, object> postData = new Dictionary<string, object>();

			postData.Add("request", "Enterpriselogin");
			postData.Add("version", "1.5");
			string userString = "";
			foreach (string userName in userList)
			{
				// Users are sent as a sequence of <user> elements in a single text field. Names
				// are inserted unescaped. Example: users a and b become
				// "<user>a</user><user>b</user>".
				userString = userString + "<user>" + userName + "</user>";
			}
			postData.Add("Users", userString);
			postData.Add("MachineID", SettingsManager.MachineID);
			postData.Add("EnterpriseKey", SettingsManager.EnterpriseKey);
			XmlDocument xml = SendMessage(postData);
			postData.Clear();
			XmlElement statusResult = xml["response"]["result"];
			if (statusResult.Attributes["type"].Value == "ok")
			{
				entConfig = new EnterpriseConfig();
				List<string> pathList = new List<string>();
				List<string> filterList = new List<string>();
				XmlElement key = xml["response"]["result"]["key"];
				if (key != null)
				{
					// Settings are saved only when the value actually changed, which avoids
					// rewriting them on every login.
					if (SettingsManager.License != key.InnerText)
					{
						SettingsManager.License = key.InnerText;
						SettingsManager.Save();
					}
				}
				XmlElement password = xml["response"]["result"]["password"];
				if (password != null)
				{
					if (SettingsManager.Password != password.InnerText)
					{
						SettingsManager.Password = password.InnerText;
						SettingsManager.Save();
					}
				}

				XmlElement userRightsE = xml["response"]["result"]["userRights"];
				if (userRightsE != null)
				{
					// Only "none" and "partial" (in any letter case) change the rights. Any other
					// value keeps the current setting.
					if (userRightsE.InnerText.ToLower() == "none")
					{
						SettingsManager.UserRights = UserRights.NONE;
					}
					if (userRightsE.InnerText.ToLower() == "partial")
					{
						SettingsManager.UserRights = UserRights.PARTIAL;
					}
				}
				XmlElement paths = xml["response"]["result"]["paths"];
				// The paths and filters elements are required in an "ok" reply. If either is
				// absent, a NullReferenceException is thrown.
				foreach (XmlNode item in paths.ChildNodes)
				{
					string str = item.InnerText;
					pathList.Add(str);
				}
				XmlElement filters = xml["response"]["result"]["filters"];
				foreach (XmlNode item in filters.ChildNodes)
				{
					string str = item.InnerText;
					// Empty filter entries are dropped. Empty path entries are kept.
					if (str.Length > 0)
					{
						filterList.Add(str);
					}
				}
				entConfig.filters = filterList;
				entConfig.paths = pathList;
				XmlElement restore = xml["response"]["result"]["restore"];
				if (restore != null)
				{
					// A restore value of exactly "0" marks this machine as the primary client. Any
					// other value makes it secondary. If the element is absent, the default of
					// EnterpriseConfig stays.
					if (restore.InnerText.ToLower() == "0")
					{
						entConfig.primaryClient = true;
					}
					else
					{
						entConfig.primaryClient = false;
					}
				}
				XmlElement redirectPath = xml["response"]["result"]["redirectPath"];
				if (redirectPath != null)
				{
					entConfig.redirectPath = redirectPath.InnerText;
				}

			}
			else if (statusResult.Attributes["type"].Value == "error")
			{
				Log.Instance.WriteLine(LogLevel.Notice, "Enterpriselogin misslyckades: " + xml.OuterXml);
				throw new CommunicationException("Enterpriselogin misslyckades");
			}

			return entConfig;
		}


		/// <summary>
		/// Answers a challenge. The license and password are encrypted with the server's key, and
		/// the request carries client and OS details. Returns true only when the reply type is
		/// "ok". The full reply is handed back in loginResult.
		/// </summary>
		private bool Login(string x509cert, out XmlDocument loginResult, bool verifyOnly, bool EnterpriseLogin)
		{
			RSACryptoServiceProvider pubKey = StringCryptoHelper.DecodeX509PublicKey(x509cert);
			HttpWebRequest httpReq = CreatePostRequest();
			// The false argument selects PKCS#1 v1.5 padding, not OAEP. The server must decrypt
			// with the same padding.
			string license = Convert.ToBase64String(pubKey.Encrypt(Encoding.UTF8.GetBytes(SettingsManager.License), false));
			string password = Convert.ToBase64String(pubKey.Encrypt(Encoding.UTF8.GetBytes(SettingsManager.Password), false));

			Dictionary<string, object> postData = new Dictionary<string, object>();
			// Without verifyOnly there is no "request" field, so SendMessage treats this as a
			// plain Login.
			if (verifyOnly)
			{
				postData.Add("request", "VerifyClient");
			}
			postData.Add("clientVersion", FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion + " (Business)");

			// The numeric OS version is the fallback. It is replaced by the WMI caption when that
			// query succeeds and gives a non-empty name.
			string osVersion = Environment.OSVersion.Version.ToString();
			try
			{
				ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
				foreach (ManagementBaseObject baseObject in searcher.Get())
				{
					ManagementObject obj = baseObject as ManagementObject;
					if (obj != null)
					{
						string caption = obj.GetPropertyValue("Caption") as string;
						if (!string.IsNullOrEmpty(caption))
						{
							osVersion = caption;
						}
					}
				}
			}
			catch (Exception)
			{
			}
			postData.Add("OSVersion", osVersion);
			postData.Add("OSSP", Environment.OSVersion.ServicePack);
			// The machine-wide and process-level architecture are both sent, so the server can
			// tell a 32-bit process on a 64-bit system.
			postData.Add("architecture", Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE", EnvironmentVariableTarget.Machine));
			postData.Add("process", Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE", EnvironmentVariableTarget.Process));
			postData.Add("license", license);
			postData.Add("password", password);
			postData.Add("clientuuid", SettingsManager.UUID);
			loginResult = SendMessage(postData);
			// Request summary for the log, with the encrypted license and password left out.
			string requestData = string.Join(";", postData.Where(pair => pair.Key != "license" && pair.Key != "password"));
			postData.Clear();
			XmlElement statusResult = loginResult["response"]["result"];
			if (statusResult.Attributes["type"].Value == "ok")
			{
				return true;
			}
			else if (statusResult.Attributes["type"].Value == "error")
			{
				Log.Instance.WriteLine(LogLevel.Notice, "Inloggning misslyckades. Skickade: " + requestData + "\nSvar: " + statusResult.OuterXml);
			}

			return false;
		}

		private bool Login(string x509cert)
		{
			XmlDocument discard;
			return Login(x509cert, out discard, false, false);
		}

		#endregion

		#region Server data handling

		/// <summary>
		/// Request that the server should be upgraded
		/// </summary>
		/// <returns>Returns true if the server was upgraded</returns>
		private bool InternalUpgradeServer()
		{
			HttpWebRequest httpReq = CreatePostRequest();
			Dictionary<string, object> postData = new Dictionary<string, object>();
			postData.Add("request", "UpgradeDatabase");
			postData.Add("version", "1.5");
			XmlDocument xml = SendMessage(postData);
			postData.Clear();
			XmlElement statusResult = xml["response"]["result"];
			if (statusResult.Attributes["type"].Value == "ok")
			{
				if ((statusResult["extraInfo"] != null) && (statusResult["extraInfo"].InnerText != string.Empty))
				{
					Log.Instance.WriteLine(LogLevel.Info, "Uppgraderingsinformation:" + Environment.NewLine + statusResult["extraInfo"].InnerText);
				}
				return true;
			}

			else if (statusResult.Attributes["type"].Value == "error")
			{
				Log.Instance.WriteLine(LogLevel.Warning, statusResult.InnerXml);
				throw new CommunicationException("Fel [" + statusResult["code"].InnerText + "] när server uppgraderades.");
			}
			Log.Instance.WriteLine(LogLevel.Debug, "Okänt svar vid UpgradeServer");
			throw new CommunicationException("Okänt svar när server uppgraderades");
		}

		/// <summary>
		/// Requests the version of the server
		/// </summary>
		/// <returns>Returns the version of the server</returns>
		private Version InternalGetServerVersion()
		{
			HttpWebRequest httpReq = CreatePostRequest();
			Dictionary<string, object> postData = new Dictionary<string, object>();
			postData.Add("request", "GetDatabaseVersion");
			postData.Add("version", "1.5");
			XmlDocument xml = SendMessage(postData);
			postData.Clear();
			XmlElement statusResult = xml["response"]["result"];
			if (statusResult.Attributes["type"].Value == "ok")
			{
				// The server sends a single number. ".0" is appended because Version needs at
				// least two components, so "7" becomes 7.0.
				return new Version(statusResult["databaseVersion"].InnerText + ".0");
			}
			else if (statusResult.Attributes["type"].Value == "error")
			{
				Log.Instance.WriteLine(LogLevel.Warning, statusResult.InnerXml);
				throw new CommunicationException("Fel [" + statusResult["code"].InnerText + "] när server-version skulle hämtas");
			}
			Log.Instance.WriteLine(LogLevel.Debug, "Okänt svar vid GetServerVersion");
			throw new CommunicationException("Okänt svar när server-version skulle hämtas");
		}

		/// <summary>
		/// Creates a new synch batch identifier
		/// </summary>
		/// <returns>Returns the new synch batch identifier for future access</returns>
		private uint InternalCreateSynchBatch()
		{
			HttpWebRequest httpReq = CreatePostRequest();
			Dictionary<string, object> postData = new Dictionary<string, object>();
			postData.Add("request", "CreateSynchBatch");
			postData.Add("version", "1.4");
			XmlDocument xml = SendMessage(postData);
			postData.Clear();
			XmlElement statusResult = xml["response"]["result"];
			if (statusResult.Attributes["type"].Value == "ok")
			{
				// Batch ids are parsed as unsigned 32-bit values. A negative or larger number
				// throws.
				return uint.Parse(statusResult["batchId"].InnerText);
			}
			else if (statusResult.Attributes["type"].Value == "error")
			{
				Log.Instance.WriteLine(LogLevel.Warning, statusResult.InnerXml);
				throw new CommunicationException("Fel [" + statusResult["code"].InnerText + "] när synkroniseringsbatch skulle skapas");
			}
			Log.Instance.WriteLine(LogLevel.Debug, "Okänt svar vid CreateSynchBatch");
			throw new CommunicationException("Okänt svar när synkroniseringsbatch skulle skapas");
		}

		/// <summary>
		/// Close the synch batch
		/// </summary>
		/// <param name="synchBatchId">Identifier of the synch batch</param>
		/// <param name="information">Optional batch information</param>
		private void InternalCloseSynchBatch(uint synchBatchId, string information)
		{
			HttpWebRequest httpReq = CreatePostRequest();
			Dictionary<string, object> postData = new Dictionary<string, object>();
			postData.Add("request", "CloseSynchBatch");
			postData.Add("version", "1.4");
			postData.Add("batchID", synchBatchId.ToString());
			// batchInfo is sent only when non-empty, so null and "" mean the same thing.
			if ((information != null) && (information != string.Empty))
			{
				postData.Add("batchInfo", information);
			}
			XmlDocument xml = SendMessage(postData);
			postData.Clear();
			XmlElement statusResult = xml["response"]["result"];
			if (statusResult.Attributes["type"].Value == "ok")
			{
				return;
			}
			else if (statusResult.Attributes["type"].Value == "error")
			{
				Log.Instance.WriteLine(LogLevel.Warning, statusResult.InnerXml);
				throw new CommunicationException("Fel [" + statusResult["code"].InnerText + "] när synkroniseringsbatch skulle stängas");
			}
			Log.Instance.WriteLine(LogLevel.Debug, "Okänt svar vid CloseSynchBatch");
			throw new CommunicationException("Okänt svar när synkroniseringsbatch skulle stängas");
		}

		/// <summary>
		/// Requests the license limitations
		/// </summary>
		/// <param name="dataLimit">Out Limit on active size</param>
		/// <param name="historyLimit">Out Limit on yearly history size</param>
		/// <param name="expireDate">Out Date of license expiration -1s</param>
		private void InternalGetLicenseLimit(out long dataLimit, out long historyLimit, out DateTime expireDate)
		{
			// Default to zero license
			dataLimit = historyLimit = 0;
			expireDate = DateTime.MinValue;

			HttpWebRequest httpReq = CreatePostRequest();
			Dictionary<string, object> postData = new Dictionary<string, object>();
			postData.Add("request", "GetLicenseLimit");
			XmlDocument xml = SendMessage(postData);
			postData.Clear();
			XmlElement statusResult = xml["response"]["result"];
			if (statusResult.Attributes["type"].Value == "ok")
			{
				statusResult = xml["response"]["result"]["datalimit"];
				if (statusResult != null)
				{
					try
					{
						dataLimit = long.Parse(statusResult.InnerText);
					}
					catch (Exception)
					{
						dataLimit = 0;
						expireDate = DateTime.MinValue;
						Log.Instance.WriteLine(LogLevel.Critical, "Fel vid tolkning av licensbegränsningar");
						throw new CommunicationException("Kunde inte tolka svar när licensbegränsningar hämtades");
					}
				}
				statusResult = xml["response"]["result"]["historylimit"];
				if (statusResult != null)
				{
					try
					{
						historyLimit = long.Parse(statusResult.InnerText);
					}
					catch (Exception)
					{
						dataLimit = historyLimit = 0;
						expireDate = DateTime.MinValue;
						Log.Instance.WriteLine(LogLevel.Critical, "Fel vid tolkning av licensbegränsningar");
						throw new CommunicationException("Kunde inte tolka svar när licensbegränsningar hämtades");
					}
				}
				statusResult = xml["response"]["result"]["expiredate"];
				if (statusResult != null)
				{
					try
					{
						// The "Z" suffix makes the text parse as UTC, so the machine's time zone
						// does not shift the day.
						expireDate = DateTime.Parse(statusResult.InnerText + "Z").ToUniversalTime();
						expireDate = expireDate.Date;
						// The expiry moves to the last second of the stated day: midnight plus
						// 86399 s gives 23:59:59 UTC, so the license stays valid for that whole
						// day.
						expireDate = expireDate.AddSeconds((24 * 60 * 60) - 1);
					}
					catch (Exception)
					{
						dataLimit = 0;
						expireDate = DateTime.MinValue;
						Log.Instance.WriteLine(LogLevel.Critical, "Fel vid tolkning av licensbegränsningar");
						throw new CommunicationException("Kunde inte tolka svar när licensbegränsningar hämtades");
					}
				}
				Log.Instance.WriteLine(LogLevel.Notice, "Licensbegränsning; " + dataLimit + ", " + historyLimit + " (" + expireDate.ToString("yyyy-MM-dd") + ")");
				return;
			}
			else if (statusResult.Attributes["type"].Value == "error")
			{
				Log.Instance.WriteLine(LogLevel.Warning, statusResult.InnerXml);
				throw new CommunicationException("Fel [" + statusResult["code"].InnerText + "] när licensbegränsningar hämtades");
			}
			Log.Instance.WriteLine(LogLevel.Debug, "Okänt svar vid GetLicenseLimit");
			throw new CommunicationException("Okänt svar när licensbegränsningar skulle hämtas");
		}

		/// <summary>
		/// Requests the store usage
		/// </summary>
		/// <param name="activeSize">Out Size of the active storage</param>
		/// <param name="historySize">Out Size of the history storage</param>
		private void InternalGetCurrentUsage(out long activeSize, out long historySize)
		{
			HttpWebRequest httpReq = CreatePostRequest();
			activeSize = historySize = 0;
			Dictionary<string, object> postData = new Dictionary<string, object>();
			postData.Add("request", "GetCurrentUsage");
			XmlDocument xml = SendMessage(postData);
			postData.Clear();
			XmlElement statusResult = xml["response"]["result"];
			if (statusResult.Attributes["type"].Value == "ok")
			{
				statusResult = xml["response"]["result"]["activeSize"];
				if (statusResult != null)
				{
					try
					{
						activeSize = long.Parse(statusResult.InnerText);
					}
					catch (Exception)
					{
						activeSize = historySize = 0;
						Log.Instance.WriteLine(LogLevel.Critical, "Fel vid tolkning av aktuellt nyttjande");
						throw new CommunicationException("Kunde inte tolka svar när aktuellt nyttjande hämtades");
					}
				}
				statusResult = xml["response"]["result"]["historySize"];
				if (statusResult != null)
				{
					try
					{
						historySize = long.Parse(statusResult.InnerText);
					}
					catch (Exception)
					{
						activeSize = historySize = 0;
						Log.Instance.WriteLine(LogLevel.Critical, "Fel vid tolkning av historiknyttjande");
						throw new CommunicationException("Kunde inte tolka svar när aktuellt nyttjande hämtades");
					}
				}
				return;
			}
			else if (statusResult.Attributes["type"].Value == "error")
			{
				Log.Instance.WriteLine(LogLevel.Warning, statusResult.InnerXml);
				throw new CommunicationException("Fel [" + statusResult["code"].InnerText + "] när aktuellt nyttjande hämtades");
			}
			Log.Instance.WriteLine(LogLevel.Debug, "Okänt svar vid GetCurrentUsage");
			throw new CommunicationException("Okänt svar när aktuellt nyttjande skulle hämtas");
		}

		/// <summary>
		/// Identifies the user's home server
		/// </summary>
		/// <returns>The URL to the user's home server</returns>
		private string InternalGetHomeServer()
		{
			HttpWebRequest httpReq = CreatePostRequest();
			Dictionary<string, object> postData = new Dictionary<string, object>();
			// Set before sending. The request object is already built for the current target, but
			// any challenge login that SendMessage makes during this call, and every later
			// request, now go to the login server. On success the address is replaced by the home
			// server from the reply.
			homeServerUrl = SettingsManager.LoginServer;
			postData.Add("request", "GetHomeServer");
			XmlDocument xml = SendMessage(postData);
			postData.Clear();
			XmlElement statusResult = xml["response"]["result"];
			if (statusResult.Attributes["type"].Value == "ok")
			{
				// An "ok" reply must contain a home element.
				statusResult = xml["response"]["result"]["home"];
				homeServerUrl = statusResult.InnerText;
				Log.Instance.WriteLine(LogLevel.Info, "Aktuell home server; " + homeServerUrl);
				return homeServerUrl;
			}
			else if (statusResult.Attributes["type"].Value == "error")
			{
				throw new CommunicationException("Fel [" + statusResult["code"].InnerText + "] när hemma server skulle identiferas");
			}
			throw new CommunicationException("Okänt svar vid när hemma server skulle identiferas");
		}

		/// <summary>
		/// Retrieves a list of active plugins (always includes the core plugin)
		/// </summary>
		/// <returns>List of GUIDs of the active plugins</returns>
		private List<Guid> InternalGetActivePlugins()
		{
			// The core plugin GUID is added first. The result therefore never lacks it, even when
			// the server request fails.
			List<Guid> result = new List<Guid>();
			// The core plugin is always active
			result.Add(new Guid("{976B19AE-6D50-44c1-B2AA-C55C6957DD9C}"));
			try
			{
				HttpWebRequest httpReq = CreatePostRequest();
				Dictionary<string, object> postData = new Dictionary<string, object>();
				postData.Add("request", "GetActivePlugins");
				XmlDocument xml = SendMessage(postData);
				postData.Clear();
				XmlElement statusResult = xml["response"]["result"];
				if (statusResult.Attributes["type"].Value == "ok")
				{
					foreach (XmlNode n in statusResult.GetElementsByTagName("plugin"))
					{
						result.Add(new Guid(n.InnerText));
					}
					return result;
				}
				else if (statusResult.Attributes["type"].Value == "error")
				{
					throw new CommunicationException("Fel [" + statusResult["code"].InnerText + "] när modul-info skulle kontrolleras");
				}
			}
			catch (CommunicationException)
			{
			}
			return result;
		}

		/// <summary>
		/// Verifies that this client is a primary client on this account and retrieves
		/// information about whether this account has already been set up.
		/// </summary>
		/// <returns>Returns null if not set, otherwise if this client is a primary client</returns>
		private bool? InternalVerifyPrimaryClient()
		{
			HttpWebRequest httpReq = CreatePostRequest();
			Dictionary<string, object> postData = new Dictionary<string, object>();
			postData.Add("request", "MatchClientUUID");
			postData.Add("clientuuid", SettingsManager.UUID);
			XmlDocument xml = SendMessage(postData);
			postData.Clear();
			XmlElement statusResult = xml["response"]["result"];
			if (statusResult.Attributes["type"].Value == "ok")
			{
				if (bool.Parse(statusResult["uuidset"].InnerText))
				{
					return bool.Parse(statusResult["isprimary"].InnerText);
				}
				else
				{
					return null;
				}
			}
			else if (statusResult.Attributes["type"].Value == "error")
			{
				throw new CommunicationException("Fel [" + statusResult["code"].InnerText + "] när uppgifter skulle kontrolleras");
			}
			throw new CommunicationException("Okänt svar vid när uppgifter skulle kontrolleras");
		}

		/// <summary>
		/// Sets the current client as primary
		/// </summary>
		/// <param name="newPassword">The new password (leave as null to keep the current one)</param>
		private void InternalSetAsPrimary(string newPassword)
		{
			HttpWebRequest httpReq = CreatePostRequest();
			Dictionary<string, object> postData = new Dictionary<string, object>();
			postData.Add("request", "SetClientAsPrimary");
			postData.Add("clientuuid", SettingsManager.UUID);
			// A null or empty password is not sent, and the server keeps the current one.
			if (!string.IsNullOrEmpty(newPassword))
			{
				postData.Add("newPassword", newPassword);
			}
			XmlDocument xml = SendMessage(postData);
			postData.Clear();
			XmlElement statusResult = xml["response"]["result"];
			if (statusResult.Attributes["type"].Value == "ok")
			{
				return;
			}
			else if (statusResult.Attributes["type"].Value == "error")
			{
				throw new CommunicationException("Fel [" + statusResult["code"].InnerText + "] när uppgifter skulle utföras");
			}
			throw new CommunicationException("Okänt svar vid när uppgifter skulle utföras");
		}

		/// <summary>
		/// Uploads the crypto data to the server
		/// </summary>
		private void InternalUploadCrypto()
		{
			if (homeServerUrl == string.Empty)
			{
				throw new CommunicationException("Home server okänd");
			}
			HttpWebRequest httpReq = CreatePostRequest();
			Dictionary<string, object> postData = new Dictionary<string, object>();
			postData.Add("request", "UploadCrypto");
			// The crypto data is sent as Base64 text.
			postData.Add("crypto", Convert.ToBase64String(SettingsManager.Crypto));
			XmlDocument xml = SendMessage(postData);
			postData.Clear();
			XmlElement statusResult = xml["response"]["result"];
			if (statusResult.Attributes["type"].Value == "ok")
			{
				Log.Instance.WriteLine(LogLevel.Info, "Krypto synkroniserat");
				return;
			}
			else if (statusResult.Attributes["type"].Value == "error")
			{
				throw new CommunicationException("Fel [" + statusResult["code"].InnerText + "] när crypto laddades till servern");
			}
			throw new CommunicationException("Okänt svar när crypto laddades till servern");
		}

		/// <summary>
		/// Downloads crypto data from the server
		/// </summary>
		private void InternalDownloadCrypto()
		{
			if (homeServerUrl == string.Empty)
			{
				throw new CommunicationException("Home server okänd");
			}
			HttpWebRequest httpReq = CreatePostRequest();
			Dictionary<string, object> postData = new Dictionary<string, object>();
			postData.Add("request", "DownloadCrypto");
			XmlDocument xml = SendMessage(postData);
			postData.Clear();
			XmlElement statusResult = xml["response"]["result"];
			if (statusResult.Attributes["type"].Value == "ok")
			{
				statusResult = xml["response"]["result"]["crypto"];
				if (statusResult != null)
				{
					// The downloaded crypto data replaces the local copy and is saved at once.
					SettingsManager.Crypto = Convert.FromBase64String(statusResult.InnerText);
					SettingsManager.Save();
					Log.Instance.WriteLine(LogLevel.Info, "Krypto synkroniserat (2)");
					return;
				}
				throw new CommunicationException("Kunde inte hämta krypto från servern");
			}
			else if (statusResult.Attributes["type"].Value == "error")
			{
				throw new CommunicationException("Fel [" + statusResult["code"].InnerText + "] när crypto hämtades från servern");
			}
			throw new CommunicationException("Okänt svar när crypto hämtades från servern");
		}

		/// <summary>
		/// Gets the timespan which is stored on the server
		/// </summary>
		/// <param name="begin">Out Beginning of timespan</param>
		/// <param name="end">Out End of timespan</param>
		private void InternalGetTimeSpan(out DateTime begin, out DateTime end)
		{
			if (homeServerUrl == string.Empty)
			{
				throw new CommunicationException("Home server okänd");
			}
			// Placeholder values, overwritten on success. They are returned only if the request
			// throws, which leaves them unused.
			begin = DateTime.Now;
			end = DateTime.Now;
			HttpWebRequest httpReq = CreatePostRequest();
			Dictionary<string, object> postData = new Dictionary<string, object>();
			postData.Add("request", "GetTimeSpan");
			XmlDocument xml = SendMessage(postData);
			postData.Clear();
			XmlElement statusResult = xml["response"]["result"];
			if (statusResult.Attributes["type"].Value == "ok")
			{
				try
				{
					begin = DateTime.Parse(xml["response"]["result"]["oldestdate"].InnerText + "Z").ToUniversalTime();
					// Seconds are removed from the oldest date, which rounds it down to the
					// minute. Example: 12:34:56 becomes 12:34:00.
					begin = begin.AddSeconds(-begin.Second);
					end = DateTime.Parse(xml["response"]["result"]["newestdate"].InnerText + "Z").ToUniversalTime();
					end = end.AddSeconds(-end.Second);
					// The newest date is moved to the last second of its minute, so the span
					// covers it completely. Example: 12:34:56 becomes 12:34:59.
					end = end.AddSeconds(59);
				}
				catch (FormatException e)
				{
					throw new CommunicationException("Kunde inte tolka svar för förändringsdatum", e);
				}
				return;
			}
			else if (statusResult.Attributes["type"].Value == "error")
			{
				throw new CommunicationException("Fel [" + statusResult["code"].InnerText + "] när förändringsdatum hämtades från servern");
			}
			throw new CommunicationException("Okänt svar när förändringsdatum hämtades från servern");
		}

		/// <summary>
		/// Requests a new directory on the server
		/// </summary>
		/// <param name="name">Local directory name</param>
		/// <param name="parent">Parent directory index number</param>
		/// <returns>Returns the new directory index number</returns>
		private ulong InternalCreateDirectory(string name, ulong? parent)
		{
			if (homeServerUrl == string.Empty)
			{
				throw new CommunicationException("Home server okänd");
			}
			HttpWebRequest httpReq = CreatePostRequest();
			Dictionary<string, object> postData = new Dictionary<string, object>();
			postData.Add("request", "CreateDirectory");
			postData.Add("version", "1.4");
			postData.Add("directoryName", name);
			// Without a parent the directory is created with no parent field.
			if (parent != null)
			{
				postData.Add("parent", parent.Value.ToString());
			}
			// All timestamps sent to the server are UTC in the form yyyy-MM-dd HH:mm:ss.
			postData.Add("date", DateTime.Now.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"));
			XmlDocument xml = SendMessage(postData);
			postData.Clear();
			XmlElement statusResult = xml["response"]["result"];
			if (statusResult.Attributes["type"].Value == "ok")
			{
				statusResult = xml["response"]["result"]["index"];
				try
				{
					return ulong.Parse(statusResult.InnerText);
				}
				catch (FormatException e)
				{
					throw new CommunicationException("Kunde inte tolka svar när katalog skulle skapas", e);
				}
			}
			else if (statusResult.Attributes["type"].Value == "error")
			{
				throw new CommunicationException("Fel [" + statusResult["code"].InnerText + "] när ny katalog skulle skapas på servern");
			}
			throw new CommunicationException("Okänt svar när ny katalog skulle skapas på servern");
		}

		/// <summary>
		/// Requests a new file on the server
		/// </summary>
		/// <param name="name">Local name of the file</param>
		/// <param name="parent">Parent directory index number</param>
		/// <param name="size">Actual size of the file</param>
		/// <param name="sizeCompressed">Size of the compressed file</param>
		/// <param name="checksum">Checksum (for integrity check)</param>
		/// <returns>Return the new fiel index number on the server</returns>
		private ulong InternalCreateFile(string name, ulong parent, long size, long sizeCompressed, string checksum)
		{
			if (homeServerUrl == string.Empty)
			{
				throw new CommunicationException("Home server okänd");
			}
			HttpWebRequest httpReq = CreatePostRequest();
			Dictionary<string, object> postData = new Dictionary<string, object>();
			postData.Add("request", "CreateFile");
			postData.Add("version", "1.5");
			postData.Add("fileName", name);
			postData.Add("parent", parent.ToString());
			postData.Add("size", size.ToString());
			postData.Add("sizeCompressed", sizeCompressed.ToString());
			postData.Add("date", DateTime.Now.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"));
			postData.Add("checksum", checksum);
			XmlDocument xml = SendMessage(postData);
			postData.Clear();
			XmlElement statusResult = xml["response"]["result"];
			ulong retVal;
			if (statusResult.Attributes["type"].Value == "ok")
			{
				statusResult = xml["response"]["result"]["index"];
				try
				{
					retVal = ulong.Parse(statusResult.InnerText);
				}
				catch (FormatException e)
				{
					throw new CommunicationException("Kunde inte tolka svar när fil skulle skapas", e);
				}
			}
			else if (statusResult.Attributes["type"].Value == "error")
			{
				// The error element is passed to the exception, so callers can inspect the
				// server's error code and details.
				throw new CommunicationException("Fel [" + statusResult["code"].InnerText + "] när fil skulle skapas", statusResult);
			}
			else
			{
				throw new CommunicationException("Okänt svar när fil skulle skapas");
			}
			return retVal;
		}

		/// <summary>
		/// Requests a file change on the server
		/// </summary>
		/// <param name="fileID">File index which to change</param>
		/// <param name="size">The new actual size of the file</param>
		/// <param name="sizeCompressed">The new compressed size of the file</param>
		/// <param name="checksum">The new checksum (for integrity check)</param>
		/// <returns>Returns the new file index</returns>
		private ulong InternalChangeFile(ulong fileID, long size, long sizeCompressed, string checksum)
		{
			if (homeServerUrl == string.Empty)
			{
				throw new CommunicationException("Home server okänd");
			}
			HttpWebRequest httpReq = CreatePostRequest();
			Dictionary<string, object> postData = new Dictionary<string, object>();
			postData.Add("request", "ChangeFile");
			postData.Add("version", "1.5");
			postData.Add("fileID", fileID.ToString());
			postData.Add("size", size.ToString());
			postData.Add("sizeCompressed", sizeCompressed.ToString());
			postData.Add("date", DateTime.Now.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"));
			postData.Add("checksum", checksum);
			XmlDocument xml = SendMessage(postData);
			postData.Clear();
			XmlElement statusResult = xml["response"]["result"];
			ulong retVal;
			if (statusResult.Attributes["type"].Value == "ok")
			{
				// Changing a file can return a different index. Callers must use the returned
				// index from then on.
				statusResult = xml["response"]["result"]["index"];
				try
				{
					retVal = ulong.Parse(statusResult.InnerText);
				}
				catch (FormatException e)
				{
					throw new CommunicationException("Kunde inte tolka svar när fil skulle förändras", e);
				}
			}
			else if (statusResult.Attributes["type"].Value == "error")
			{
				throw new CommunicationException("Fel [" + statusResult["code"].InnerText + "] när fil skulle förändras");
			}
			else
			{
				throw new CommunicationException("Okänt svar när fil skulle förändras");
			}
			return retVal;
		}

		/// <summary>
		/// Delete an entry (file or directory)
		/// </summary>
		/// <param name="fileID">Index of the entry</param>
		private void InternalDeleteEntry(ulong fileID)
		{
			if (homeServerUrl == string.Empty)
			{
				throw new CommunicationException("Home server okänd");
			}
			HttpWebRequest httpReq = CreatePostRequest();
			Dictionary<string, object> postData = new Dictionary<string, object>();
			postData.Add("request", "DeleteEntry");
			postData.Add("version", "1.4");
			postData.Add("fileID", fileID.ToString());
			postData.Add("date", DateTime.Now.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"));
			XmlDocument xml = SendMessage(postData);
			postData.Clear();
			XmlElement statusResult = xml["response"]["result"];
			if (statusResult.Attributes["type"].Value == "ok")
			{
				return;
			}
			else if (statusResult.Attributes["type"].Value == "error")
			{
				throw new CommunicationException("Fel [" + statusResult["code"].InnerText + "] när fil/katalog skulle tas bort");
			}
			throw new CommunicationException("Okänt svar när fil/katalog skulle tas bort");
		}

		/// <summary>
		/// Rename (or move) a file or directory
		/// </summary>
		/// <param name="fileID">Index number of the entry</param>
		/// <param name="newParent">Index number of the new parent directory</param>
		/// <param name="newName">The new name of the file or directory</param>
		/// <returns>Returns the new index number of the new/old file/directory</returns>
		private ulong InternalRenameEntry(ulong fileID, ulong newParent, string newName)
		{
			if (homeServerUrl == string.Empty)
			{
				throw new CommunicationException("Home server okänd");
			}
			HttpWebRequest httpReq = CreatePostRequest();
			Dictionary<string, object> postData = new Dictionary<string, object>();
			postData.Add("request", "RenameEntry");
			postData.Add("version", "1.4");
			postData.Add("fileID", fileID.ToString());
			postData.Add("parent", newParent.ToString());
			postData.Add("name", newName);
			postData.Add("date", DateTime.Now.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"));
			XmlDocument xml = SendMessage(postData);
			postData.Clear();
			XmlElement statusResult = xml["response"]["result"];
			ulong retVal;
			if (statusResult.Attributes["type"].Value == "ok")
			{
				// As with ChangeFile, renaming can give the entry a new index.
				statusResult = xml["response"]["result"]["index"];
				try
				{
					retVal = ulong.Parse(statusResult.InnerText);
				}
				catch (FormatException)
				{
					throw new CommunicationException("Kunde inte tolka svar när fil/katalog skulle ges nytt namn");
				}
			}
			else if (statusResult.Attributes["type"].Value == "error")
			{
				throw new CommunicationException("Fel [" + statusResult["code"].InnerText + "] vid namnbyte");
			}
			else
			{
				throw new CommunicationException("Okänt svar när fil/katalog skulle ges nytt namn");
			}
			return retVal;
		}

		/// <summary>
		/// Upload a file chunk to the server
		/// </summary>
		/// <param name="index">Index of the file to upload to</param>
		/// <param name="start">Start position in file</param>
		/// <param name="end">End position in file</param>
		/// <param name="data">Data buffer (this should have a CAPACITY equal or greater to dataSize)</param>
		/// <param name="dataSize">The size of the valid contents of the data buffer</param>
		private void InternalUploadFileChunk(ulong index, long start, long end, byte[] data, int dataSize)
		{
			if (homeServerUrl == string.Empty)
			{
				throw new CommunicationException("Home server okänd");
			}
			// end is inclusive, so the chunk covering bytes 0..1023 has start 0, end 1023 and
			// dataSize 1024.
			if ((end - start + 1) != dataSize)
			{
				Log.Instance.WriteLine(LogLevel.Warning, "Size mismatch on send, start: {0}, end: {1}, size: {2}", start, end, dataSize);
				throw new CommunicationException("Given start och storlek matchar inte givet slut");
			}
			if (data.Length < dataSize)
			{
				Log.Instance.WriteLine(LogLevel.Warning, "Trying to send dataSize {0} with buffer of size {1}", dataSize, data.Length);
				throw new CommunicationException("Storlek på sändbuffer stämmer inte överens med storleken på data");
			}
			// Only the valid part of the buffer is sent, so copy it
			byte[] dataCopy = new byte[dataSize];
			for (int i = 0; i < dataSize; i++)
			{
				dataCopy[i] = data[i];
			}
			XmlDocument xml = null;
			// Two attempts. A CommunicationException on the first is swallowed and the chunk is
			// sent once more. If both fail, xml stays null and the generic "unknown reply" error
			// is thrown.
			int tries = 2;
			while (tries > 0)
			{
				tries--;
				HttpWebRequest httpReq = CreatePostRequest();
				Dictionary<string, object> postData = new Dictionary<string, object>();
				postData.Add("request", "UploadFileChunk");
				postData.Add("version", "1.5");
				postData.Add("index", index.ToString());
				postData.Add("begin", start.ToString());
				postData.Add("end", end.ToString());
				postData.Add("data", dataCopy);
				postData.Add("date", DateTime.Now.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"));
				try
				{
					xml = SendMessage(postData);
					postData.Clear();
					break;
				}
				catch (CommunicationException)
				{
					postData.Clear();
					continue;
				}
			}

			if (xml != null)
			{
				XmlElement statusResult = xml["response"]["result"];
				if (statusResult.Attributes["type"].Value == "ok")
				{
					return;
				}
				else if (statusResult.Attributes["type"].Value == "error")
				{
					throw new CommunicationException("Fel [" + statusResult["code"].InnerText + "] när fildata synkroniserades");
				}
			}
			throw new CommunicationException("Okänt svar när fildata synkroniserades");
		}

		/// <summary>
		/// Request the file-list that has changed since <paramref name="date"/>.
		/// </summary>
		/// <param name="date">Date which changes should be fetched from</param>
		/// <param name="rootPath">Index of root directory or null</param>
		/// <returns>Returns a XmlDocument containing the directory and file hierarchy</returns>
		private XmlDocument InternalGetFileList(DateTime date, ulong? rootPath)
		{
			if (homeServerUrl == string.Empty)
			{
				throw new CommunicationException("Home server okänd");
			}
			HttpWebRequest httpReq = CreatePostRequest();
			Dictionary<string, object> postData = new Dictionary<string, object>();
			postData.Add("request", "GetFileList");
			postData.Add("version", "1.4");
			postData.Add("date", date.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"));
			if (rootPath != null)
			{
				postData.Add("path", rootPath.Value.ToString());
			}
			XmlDocument xml = SendMessage(postData);
			XmlElement statusResult = xml["response"]["result"];
			if (statusResult.Attributes["type"].Value == "ok")
			{
				XmlDocument fileListDoc = new XmlDocument();
				fileListDoc.XmlResolver = null;
				// The inner file list is wrapped in a new filelist root that carries the server's
				// date. The document returned is free of the response envelope.
				fileListDoc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><filelist date=\"" + xml["response"]["result"]["date"].InnerText + "\">" +
					xml["response"]["result"]["filelist"].InnerXml +
					"</filelist>");
				// Every dated element below the root is marked with synchstate "none", which gives
				// callers a known starting state to update during synchronisation.
				foreach (XmlNode node in fileListDoc.SelectNodes("descendant::*[attribute::date]"))
				{
					if (node.Name != "filelist")
					{
						((XmlElement)node).SetAttribute("synchstate", "none");
					}
				}
				return fileListDoc;
			}
			else if (statusResult.Attributes["type"].Value == "error")
			{
				throw new CommunicationException("Fel [" + statusResult["code"].InnerText + "] när fillista hämtades");
			}
			throw new CommunicationException("Okänt svar när fillista hämtades");
		}

		/// <summary>
		/// Downloads a file from the current home server
		/// </summary>
		/// <param name="localName">Local file name destination</param>
		/// <param name="fileID">File index on the user's computer</param>
		/// <param name="overwrite">Whether local files should be overwritten or not</param>
		private void InternalGetFile(string localName, ulong fileID, bool overwrite, ProgressCallback progressCallback)
		{
			if (homeServerUrl == string.Empty)
			{
				throw new CommunicationException("Home server okänd");
			}
			HttpWebRequest httpReq = CreatePostRequest();
			Dictionary<string, object> postData = new Dictionary<string, object>();
			postData.Add("request", "GetFile");
			postData.Add("version", "1.5");
			postData.Add("fileID", fileID.ToString());
			FileStream file;
			// Without overwrite, FileMode.CreateNew makes the download fail if the local file
			// already exists.
			if (overwrite)
			{
				file = FileSystemHelper.Open(localName, FileMode.Create, FileAccess.Write);
			}
			else
			{
				file = FileSystemHelper.Open(localName, FileMode.CreateNew, FileAccess.Write);
			}
			// Download response will be saved directly on the file stream
			XmlDocument xml;
			try
			{
				xml = SendMessage(postData, file, progressCallback);
			}
			catch (Exception)
			{
				// A failed request leaves neither the file open nor the file it created behind
				file.Close();
				FileSystemHelper.Delete(localName);
				throw;
			}
			if (xml != null)
			{
				XmlElement statusResult = xml["response"]["result"];
				try
				{
					// The file may still be open when the server replied with XML. Closing errors
					// are ignored, so the server's error is the one reported.
					file.Flush();
					file.Close();
					file.Dispose();
				}
				catch (Exception)
				{
				}
				Log.Instance.WriteLine(LogLevel.Warning, statusResult.InnerXml);
				throw new CommunicationException("Fel [" + statusResult["code"].InnerText + "] när fil skulle hämtades");
			}
		}

		#endregion

		/// <summary>
		/// Gets the URL for the current home server or empty if not yet identified
		/// </summary>
		public static string HomeUrl
		{
			get
			{
				return Instance.homeServerUrl;
			}
		}

		/// <summary>
		/// Gets the current license status as per the last call to VerifyClient or Login
		/// </summary>
		public static LicenseStatus LicenseStatus
		{
			get
			{
				return Instance.licenseStatus;
			}
		}

		/// <summary>
		/// Verifies that the user is connected to a trusted server
		/// </summary>
		/// <remarks>Attempts to log in to the server identified by the client configuration</remarks>
		/// <exception cref="CommunicationException">If verification failed</exception>
		/// <returns>The current license status</returns>
		public static LicenseStatus VerifyClient()
		{
			return Instance.InternalVerifyClient();
		}

		/// <summary>
		/// Retrieves information about whether the current client has been marked as the
		/// primary client
		/// </summary>
		/// <exception cref="CommunicationException">If request failed</exception>
		/// <returns>null if no primary client is assigned, otherwise true if this client is a primary client and false if not</returns>
		public static bool? VerifyPrimaryClient()
		{
			return Instance.InternalVerifyPrimaryClient();
		}

		/// <summary>
		/// Sets this client as the primary client for this account
		/// </summary>
		/// <exception cref="CommunicationException">If request failed</exception>
		public static void SetAsPrimary()
		{
			Instance.InternalSetAsPrimary(null);
		}

		/// <summary>
		/// Sets this client as the primary client for this account
		/// </summary>
		/// <exception cref="CommunicationException">If request failed</exception>
		public static void SetAsPrimary(string newPassword)
		{
			Instance.InternalSetAsPrimary(newPassword);
		}

		/// <summary>
		/// Retrieves current account limitations
		/// </summary>
		/// <param name="dataLimit">Out Limit for the current usage</param>
		/// <param name="historySize">Out Limit for historic storage</param>
		/// <param name="expireDate">Out The time when the license will expire</param>
		/// <exception cref="CommunicationException">If the request failed</exception>
		public static void GetLicenseLimit(out long dataLimit, out long historySize, out DateTime expireDate)
		{
			Instance.InternalGetLicenseLimit(out dataLimit, out historySize, out expireDate);
		}

		/// <summary>
		/// Request current account usage
		/// </summary>
		/// <param name="activeSize">Out Size of current storage</param>
		/// <param name="historySize">Out Size of historic storage</param>
		/// <exception cref="CommunicationException">If the request failed</exception>
		public static void GetCurrentUsage(out long activeSize, out long historySize)
		{
			Instance.InternalGetCurrentUsage(out activeSize, out historySize);
		}

		/// <summary>
		/// Get the address to the current home server
		/// </summary>
		/// <exception cref="CommunicationException">If the request failed</exception>
		/// <returns>URL to the current home server</returns>
		public static string GetHomeServer()
		{
			return Instance.InternalGetHomeServer();
		}

		/// <summary>
		/// Get the GUIDs of the currently active plugins
		/// </summary>
		/// <returns>A list of the GUIDs of the active plugins (always contains the core plugin)</returns>
		public static List<Guid> GetActivePlugins()
		{
			return Instance.InternalGetActivePlugins();
		}

		/// <summary>
		/// Requests the database version
		/// </summary>
		/// <exception cref="CommunicationException">If the request failed</exception>
		/// <returns>Database version on the server</returns>
		public static Version GetServerVersion()
		{
			return Instance.InternalGetServerVersion();
		}

		/// <summary>
		/// Upgrades the server to the current version
		/// </summary>
		/// <exception cref="CommunicationException">If the request failed</exception>
		/// <returns>Returns true if the server was upgraded</returns>
		public static bool UpgradeServer()
		{
			return Instance.InternalUpgradeServer();
		}

		/// <summary>
		/// Uploads the crypto data to the server
		/// </summary>
		/// <exception cref="CommunicationException">If the request failed</exception>
		public static void UploadCrypto()
		{
			Instance.InternalUploadCrypto();
		}

		/// <summary>
		/// Downloads crypto data from the server
		/// </summary>
		/// <exception cref="CommunicationException">If the request failed</exception>
		public static void DownloadCrypto()
		{
			Instance.InternalDownloadCrypto();
		}

		/// <summary>
		/// Password change check
		/// </summary>
		/// <returns>Always returns true</returns>
		public static bool ChangePassword()
		{
			return true;
		}

		/// <summary>
		/// Asks for an identifer for sent files that can be used to verify that all files were delivered
		/// prior to a setversion command.
		/// </summary>
		/// <returns>Returns the synch batch id</returns>
		public static uint CreateSynchBatch()
		{
			return Instance.InternalCreateSynchBatch();
		}

		/// <summary>
		/// Closes a synch batch thus setting the version information on the server
		/// </summary>
		/// <param name="synchBatchId">Acquired from CreateSynchBatch()</param>
		/// <param name="information">Optional batch information</param>
		public static void CloseSynchBatch(uint synchBatchId, string information)
		{
			Instance.InternalCloseSynchBatch(synchBatchId, information);
		}

		/// <summary>
		/// Gets the timespan which is stored on the server
		/// </summary>
		/// <param name="begin">Out Beginning of timespan</param>
		/// <param name="end">Out End of timespan</param>
		/// <exception cref="CommunicationException">If the request failed</exception>
		public static void GetTimeSpan(out DateTime begin, out DateTime end)
		{
			Instance.InternalGetTimeSpan(out begin, out end);
		}

		/// <summary>
		/// Creates a new directory on the server
		/// </summary>
		/// <param name="name">Local directory name</param>
		/// <param name="parent">Parent directory index number</param>
		/// <exception cref="CommunicationException">If the request failed</exception>
		/// <returns>Returns the new directory index number</returns>
		public static ulong CreateDirectory(string name, ulong? parent)
		{
			return Instance.InternalCreateDirectory(name, parent);
		}

		/// <summary>
		/// Creates a new file on the server
		/// </summary>
		/// <param name="name">Local name of the file</param>
		/// <param name="parent">Parent directory index number</param>
		/// <param name="size">Actual size of the file</param>
		/// <param name="sizeCompressed">Size of the compressed file</param>
		/// <param name="checksum">Checksum (for integrity check)</param>
		/// <exception cref="CommunicationException">If the request failed</exception>
		/// <returns>Returns the new file index number on the server</returns>
		public static ulong CreateFile(string name, ulong parent, long size, long sizeCompressed, string checksum)
		{
			return Instance.InternalCreateFile(name, parent, size, sizeCompressed, checksum);
		}

		/// <summary>
		/// Changes an existing file on the server
		/// </summary>
		/// <param name="fileID">File index which to change</param>
		/// <param name="size">The new actual size of the file</param>
		/// <param name="sizeCompressed">The new compressed size of the file</param>
		/// <param name="checksum">The new checksum (for integrity check)</param>
		/// <exception cref="CommunicationException">If the request failed</exception>
		/// <returns>Returns the new file index</returns>
		public static ulong ChangeFile(ulong fileID, long size, long sizeCompressed, string checksum)
		{
			return Instance.InternalChangeFile(fileID, size, sizeCompressed, checksum);
		}

		/// <summary>
		/// Removes a file entry
		/// </summary>
		/// <param name="fileID">Index of the file to remove</param>
		/// <exception cref="CommunicationException">If the request failed</exception>
		public static void DeleteEntry(ulong fileID)
		{
			Instance.InternalDeleteEntry(fileID);
		}

		/// <summary>
		/// Renames (re-parents) an existing file or directory
		/// </summary>
		/// <param name="fileID">Index of the file or directory to rename</param>
		/// <param name="newParent">Index of the new parent directory</param>
		/// <param name="newName">New name of the file or directory</param>
		/// <exception cref="CommunicationException">If the request failed</exception>
		public static void RenameEntry(ulong fileID, ulong newParent, string newName)
		{
			Instance.InternalRenameEntry(fileID, newParent, newName);
		}

		/// <summary>
		/// Upload a file chunk to the server
		/// </summary>
		/// <param name="index">Index of the file to upload to</param>
		/// <param name="start">Start position in file</param>
		/// <param name="end">End position in file</param>
		/// <param name="data">Data buffer (this should have a CAPACITY equal or greater to dataSize)</param>
		/// <param name="dataSize">The size of the valid contents of the data buffer</param>
		/// <exception cref="CommunicationException">If the request failed</exception>
		public static void UploadFileChunk(ulong index, long start, long end, byte[] data, int dataSize)
		{
			Instance.InternalUploadFileChunk(index, start, end, data, dataSize);
		}

		/// <summary>
		/// Request the file-list that has changed since <paramref name="date"/>.
		/// </summary>
		/// <param name="date">Date which changes should be fetched from</param>
		/// <param name="rootID">Index of root directory or null</param>
		/// <exception cref="CommunicationException">If the request failed</exception>
		/// <returns>Returns a XmlDocument containing the directory and file hierarchy</returns>
		public static XmlDocument GetFileList(DateTime date, ulong? rootID)
		{
			return Instance.InternalGetFileList(date, rootID);
		}

		/// <summary>
		/// Downloads a file from the current home server
		/// </summary>
		/// <param name="localName">Local file name destination</param>
		/// <param name="fileID">File index on the user's computer</param>
		/// <param name="overwrite">Whether local files should be overwritten or not</param>
		/// <exception cref="CommunicationException">If the request failed</exception>
		public static void GetFile(string localName, ulong fileID, bool overwrite, ProgressCallback progressCallback)
		{
			Instance.InternalGetFile(localName, fileID, overwrite, progressCallback);
		}

		public static EnterpriseConfig GetEnterpriseConfig()
		{
			return Instance.internalGetEnterpriseConfig();
		}
	}
}
