/*
 * Gives one set of file operations over three back ends: an HTTP server reached through page
 * requests, FTP or FTPS through FluentFTP, and SFTP through SSH.NET. Login stores the credentials
 * and Protocol, builds Host and opens the matching connection, so it must run before any other
 * call. ChangeDir, ListDir, DeleteFile, DeleteDir, RenameFile and CreateDirectory then pick the
 * web, SFTP or FTP variant from Protocol. CurrentDir is shared state that ends in "/" and has
 * names appended to it to form paths. Web calls go through GetWebResponseText, which sends the
 * saved cookies and logs in again once when the server reports an expired session. Most operations
 * report errors as a toast and return false, null or an empty list, while Login lets its
 * exceptions reach the caller.
 */
using System;
using System.Net;
using System.Threading;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;
using System.Linq;
using FluentFTP;
using Xamarin.Forms;
using System.Threading.Tasks;
using FTPRush.ViewModels;
using System.Security.Authentication;
using Renci.SshNet;

namespace FTPRush
{
    /// <summary>
    /// Holds one session at a time: a new Login overwrites Host, the credentials and the connection
    /// field for the chosen protocol.
    /// </summary>
    public class WingWebClient
    {
        /// <summary>
        /// Base for the Unix-seconds expiry times that GetWebLink parses; the DateTime kind is left
        /// unspecified.
        /// </summary>
        static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0);
        /// <summary>
        /// Last cookie value read by GetUID, which returns it again when no cookies exist.
        /// </summary>
        private string strCookies;
		/// <summary>
		/// Only one of FTPCon and SFTPCon is created by Login, so each protocol-specific method
		/// relies on Login having run with that protocol.
		/// </summary>
		private FtpClient FTPCon;
		private SftpClient SFTPCon;

		/// <summary>
		/// Starts as "/" and ends in "/" after every successful login or directory change, e.g.
		/// "/home/u/", so callers can append a bare name.
		/// </summary>
		public string CurrentDir{ get; set; }
		public Protocol Protocol{ get; set; }
		public string UserName{ get; set; }
		public string Password{ get; set; }
		public string Host { get; set; }
		public int Port{ get; set; }
		/// <summary>
		/// Filled by ListWebDir in listing order and walked by the next and previous image lookups;
		/// the video and audio lists are read the same way.
		/// </summary>
		List<string> image_name_list = new List<string>();
        List<string> video_name_list = new List<string>();
        List<string> audio_name_list = new List<string>();
        /// <summary>
        /// Replaced by LoginWeb after a successful login and attached to each request in
        /// _GetWebResponseText.
        /// </summary>
        public CookieCollection cookies = new CookieCollection();

        public WingWebClient()
        {
			CurrentDir = "/";
        }

        /// <summary>
        /// Sends a HEAD request. A 200 response gives true, and a malformed URL gives false. A
        /// thrown error counts as existing unless the server answered 404.
        /// </summary>
        public async Task<bool> UrlIsExist(string url)
        {
            Uri uri = null;
            try
            {
				uri = new Uri(url);
            }
            catch
            {
                return false;
            }
            bool isExist = false;
			HttpWebRequest webRequest = WebRequest.Create(uri) as HttpWebRequest;
			webRequest.Method = "HEAD";
			try
			{
				// FromAsync turns the Begin/End pair into an awaitable Task; non-success statuses
				// throw WebException and land in the catch below.
				using (var response = (HttpWebResponse)await Task.Factory.FromAsync(webRequest.BeginGetResponse, webRequest.EndGetResponse, null))
				if (response.StatusCode == HttpStatusCode.OK)
				{
					isExist = true;
				}
			}
			catch (WebException wex)
			{
				try
				{
					// An HTTP error other than 404, e.g. 403 or 500, still counts as the URL
					// existing.
					isExist = !((wex.Response as HttpWebResponse).StatusCode == HttpStatusCode.NotFound);
				}catch
				{
					// Reached when the exception has no HTTP response, such as a DNS failure or
					// aborted request, because the null cast makes reading StatusCode throw.
					isExist = (wex.Status == WebExceptionStatus.Success);
				}
				// Closes any error response so its connection is released.
				wex.Response?.Close();
			}
            return isExist;
        }

        /// <summary>
        /// Makes one GET with the saved cookies in a fresh container and returns the body. Any
        /// failure returns null, including a bad URI, an HTTP error status or the timeout abort.
        /// </summary>
        async private Task<string> _GetWebResponseText(string strUri)
        {
            try
            {
                Uri uri = new Uri(strUri);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.CookieContainer = new CookieContainer();
                request.CookieContainer.Add(uri, cookies);
                // The thread pool watches the task's wait handle; if it isn't signalled within
                // 15000 ms, TimeoutCallback aborts the request and the await below throws.
                TaskFactory tf = new TaskFactory();
                var t = tf.FromAsync(request.BeginGetResponse, request.EndGetResponse, request);
                ThreadPool.RegisterWaitForSingleObject(((IAsyncResult)t).AsyncWaitHandle, TimeoutCallback, request, 15000, true);
                using (var response = (HttpWebResponse)(await t))
                using (StreamReader myStreamReader = new StreamReader(response.GetResponseStream()))
                {
                    return await myStreamReader.ReadToEndAsync();
                }
            }
            catch(Exception ex)
            {
                return null;
            }
        }

        async public Task<string> GetWebResponseText(string strUri)
        {
            string result =await _GetWebResponseText(strUri);
            // The server signals a lost session by this body, with or without a trailing newline.
            // The code logs in once and repeats the request; a second expiry body is returned
            // unchanged.
            if(result == "session expired\n" || result == "session expired")
            {
                try
                {
                    await LoginWeb();
                    result = await _GetWebResponseText(strUri);
                }
                catch(Exception ex)
                {
                    return null;
                }
            }
            return result;
        }

        /// <summary>
        /// Port is parsed with int.Parse, so a non-numeric port throws before anything connects.
        /// Connection and login exceptions are not caught here.
        /// </summary>
        async public Task Login(ServerItem item)
		{
			CurrentDir = "/";
			Port = int.Parse(item.Port);
			UserName = item.UserName;
			Password = item.Password;
			Protocol = item.Protocol;
			if (item.Protocol == Protocol.HTTP || item.Protocol == Protocol.HTTPS)
			{
				if (item.Address.IndexOf("http") != -1 || item.Address.IndexOf("HTTP") != -1){
					Host = string.Format("{0}:{1}", item.Address, item.Port);
				}else if (item.Protocol == Protocol.HTTPS){
					Host = string.Format("https://{0}:{1}", item.Address, item.Port);
				}else{
					Host = string.Format("http://{0}:{1}", item.Address, item.Port);
				}
				await LoginWeb();
			}
			else if (item.Protocol == Protocol.SFTP)
			{
				Host = item.Address;
				SFTPCon = new SftpClient(Host, Port, UserName, Password);
				// Keepalive and per-operation timeout are fixed at 30 seconds, while the connect
				// timeout comes from the settings value in seconds.
				SFTPCon.KeepAliveInterval = new TimeSpan(0, 0, 30);
				SFTPCon.OperationTimeout = new TimeSpan(0, 0, 30);
				SFTPCon.ConnectionInfo.Timeout = TimeSpan.FromSeconds(SettingViewModel.Instance().TimeOut);
				await LoginSFTP();
			}
			else
			{
				Host = item.Address;
				FTPCon = new FtpClient();
				// FTPSE selects explicit TLS, FTPSI implicit TLS, and every other non-web,
				// non-SFTP protocol plain FTP.
				if (Protocol == Protocol.FTPSE){
					FTPCon.EncryptionMode = FtpEncryptionMode.Explicit;
				}else if (Protocol == Protocol.FTPSI){
					FTPCon.EncryptionMode = FtpEncryptionMode.Implicit;
				}else{
					FTPCon.EncryptionMode = FtpEncryptionMode.None;
				}
				// Encrypted modes negotiate TLS 1.2 only.
				FTPCon.SslProtocols = SslProtocols.Tls12;
				FTPCon.ValidateCertificate += OnValidateCertificate;
				FTPCon.Host = Host;
				FTPCon.Port = Port;
				FTPCon.Credentials = new NetworkCredential(UserName, Password);
				await LoginFTP();
			}
		}

		/// <summary>
		/// A certificate is accepted only when the platform reports no policy errors; otherwise
		/// FluentFTP fails the TLS handshake and the connect throws.
		/// </summary>
		void OnValidateCertificate(FtpClient control, FtpSslValidationEventArgs e)
		{
			e.Accept = e.PolicyErrors == System.Net.Security.SslPolicyErrors.None;
		}

		/// <summary>
		/// Connect blocks, so it runs on the thread pool; the server's working directory, e.g.
		/// "/home/u", becomes CurrentDir "/home/u/".
		/// </summary>
		async public Task LoginSFTP()
		{
			await Task.Run(() =>
			{
				SFTPCon.Connect();
				CurrentDir = SFTPCon.WorkingDirectory;
				if (CurrentDir != "/")
				{
					CurrentDir += "/";
				}
			});
		}

		async public Task LoginFTP()
		{
			// The timeout setting is in seconds, so 30 becomes 30000 ms before the token cancels
			// ConnectAsync.
			var cts = new CancellationTokenSource(SettingViewModel.Instance().TimeOut * 1000);
			await FTPCon.ConnectAsync(cts.Token);
			// CurrentDir comes from the server's working directory after login, with a slash added
			// unless it is the root.
			CurrentDir = await FTPCon.GetWorkingDirectoryAsync();
			if (CurrentDir != "/")
			{
				CurrentDir += "/";
			}
		}

        /// <summary>
        /// Sends the escaped credentials as query parameters and judges the result only by the body
        /// text. A network error, or an abort after the settings timeout, throws out of the await.
        /// </summary>
        async public Task LoginWeb()
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(Host + "/loginok.html?username=" + Uri.EscapeDataString(UserName ?? "") + "&password=" + Uri.EscapeDataString(Password ?? "")));
            // HttpWebRequest fills response.Cookies only when a CookieContainer is set, so this
            // empty container is what lets the session cookies be captured below.
            request.CookieContainer = new CookieContainer();
            var t = Task.Factory.FromAsync(request.BeginGetResponse, request.EndGetResponse, request);
            ThreadPool.RegisterWaitForSingleObject(((IAsyncResult)t).AsyncWaitHandle, TimeoutCallback, request, SettingViewModel.Instance().TimeOut * 1000, true);
            var response = (HttpWebResponse)(await t);
            Stream myResponseStream = response.GetResponseStream();
            StreamReader myStreamReader = new StreamReader(myResponseStream);
            string strBuf = await myStreamReader.ReadToEndAsync();
            myStreamReader.Close();
            if(strBuf ==null)
            {
                throw new Exception("Login failed. Check network connection.");
            }
            // The server answers a good login with a redirect script to main.html, and only then
            // are the response cookies kept as the session.
            if (strBuf.IndexOf("<script>location='main.html';</script>") >= 0)
            {
                cookies = response.Cookies;
            }
            else if(strBuf.IndexOf("username and password do not match") >= 0)
            {
                throw new Exception("Invalid username or password.");
            }
            else
            {
                throw new Exception("Login failed.");
            }
        }
        /// <summary>
        /// Requests the keeplive page and ignores the body; going through GetWebResponseText means
        /// an expired session triggers a re-login.
        /// </summary>
        private async void KeepLive()
        {
            await GetWebResponseText(Host + "/keeplive.html");
        }

        /// <summary>
        /// Returns the value of the last cookie in the collection; with no cookies it returns the
        /// previous value, which is null before any cookie has been read.
        /// </summary>
        public string GetUID()
        {
            foreach(Cookie cookie in cookies)
            {
                strCookies = cookie.Value;
            }
            return strCookies;
        }

        /// <summary>
        /// Path.GetExtension keeps the dot, so "a.txt" maps to Host + "/icons/.txt_b.gif", and a
        /// name with no extension maps to "/icons/_b.gif".
        /// </summary>
        public string GetIconUrl(string filename)
        {
            return Host + "/icons/" + Path.GetExtension(filename) + "_b.gif";
        }

        /// <summary>
        /// Tries the cached thumbnail named by the file's MD5 first and, if it is missing, asks the
        /// server to make one. An empty URL leaves the image unchanged.
        /// </summary>
        async public Task GetThumbImage(WingFileInfo info)
        {
            string url = string.Empty;
            if (await UrlIsExist(Host + "/thumbimg/" + info.MD5 + ".jpg"))
            {
                url = Host + "/thumbimg/" + info.MD5 + ".jpg";
            }else
            {
                url = await GetThumbUrl(info.Name);
            }

            if (url == string.Empty)
            {
                return;
            }
            Random rnd = new Random();
            // A random query value gives each fetch a distinct URL so a cached image is not
            // reused.
            url = url + "?r=" + rnd.Next().ToString();

            // Runs after awaits that may resume off the UI thread, so the Image assignment is
            // posted to the main thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                info.Image = url;
            });
        }

        /// <summary>
        /// makethumb.html returns a relative path ending in a newline, e.g. "t/a.jpg\n" becomes
        /// Host + "/t/a.jpg". A failed request or an "error\n" body gives an empty string.
        /// </summary>
        async public Task<string> GetThumbUrl(string filename)
        {
            string buf = await GetWebResponseText(Host + "/makethumb.html?filename=" + Uri.EscapeDataString(filename) + "&nowpath=" + Uri.EscapeDataString(CurrentDir));
            if (buf == null)
            {
                return string.Empty;
            }
            if (buf == "error\n")
            {
                return string.Empty;
            }
            buf = buf.TrimEnd('\n');
            return Host + "/" + buf;
        }

        public string GetDownloadUrlWithUID(string filename)
        {
            // The name is escaped twice, in the path and in the filename parameter, and the
            // session value from GetUID travels as the UID parameter.
            return Host + "/" + Uri.EscapeDataString(filename) + "?download&filename=" + Uri.EscapeDataString(filename) + "&nowpath=" + Uri.EscapeDataString(CurrentDir) + "&UID=" + GetUID();
        }

        public string GetNextImageUrlWithUID(string filename)
        {
            // An empty name means there is no next image, and the empty string is passed on for
            // the caller to test.
            string url = GetNextImageName(filename);
            if(url == "")
            {
                return "";
            }
            return Host + "/main.html?download&filename=" + Uri.EscapeDataString(url) + "&nowpath=" + Uri.EscapeDataString(CurrentDir) + "&UID=" + GetUID();
        }

        /// <summary>
        /// Linear search by exact name. In [a,b,c], b gives c, while c or an unknown name gives "".
        /// With duplicates, the first match that has a successor wins.
        /// </summary>
        public string GetNextImageName(string filename)
        {
            for (int i = 0; i < image_name_list.Count; i++)
            {
                if (filename == image_name_list[i])
                {
                    if (i + 1 < image_name_list.Count)
                    {
                        return image_name_list[i + 1];
                    }
                }
            }
            return "";
        }
        /// <summary>
        /// Builds the same main.html download URL as the image variant, from the video list.
        /// </summary>
        public string GetNextVideoUrlWithUID(string filename)
        {
            string url = GetNextVideoName(filename);
            if (url == "")
            {
                return "";
            }
            return Host + "/main.html?download&filename=" + Uri.EscapeDataString(url) + "&nowpath=" + Uri.EscapeDataString(CurrentDir) + "&UID=" + GetUID();
        }

        public string GetNextVideoName(string filename)
        {
            for (int i = 0; i < video_name_list.Count; i++)
            {
                if (filename == video_name_list[i])
                {
                    if (i + 1 < video_name_list.Count)
                    {
                        return video_name_list[i + 1];
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Same walk as GetNextImageName over the audio list.
        /// </summary>
        public string GetNextAudioName(string filename)
        {
            for (int i = 0; i < audio_name_list.Count; i++)
            {
                if (filename == audio_name_list[i])
                {
                    if (i + 1 < audio_name_list.Count)
                    {
                        return audio_name_list[i + 1];
                    }
                    
                }
            }
            return "";
        }

        public string GetNextAudioUrlWithUID(string filename)
        {
            string url = GetNextAudioName(filename);
            if (url == "")
            {
                return "";
            }
            return Host + "/main.html?download&filename=" + Uri.EscapeDataString(url) + "&nowpath=" + Uri.EscapeDataString(CurrentDir) + "&UID=" + GetUID();
        }

        public string GetPreviousImageUrlWithUID(string filename)
        {
            string url = GetPreviousImageName(filename);
            if (url == "")
            {
                return "";
            }
            return Host + "/main.html?download&filename=" + Uri.EscapeDataString(url) + "&nowpath=" + Uri.EscapeDataString(CurrentDir) + "&UID=" + GetUID();
        }

        /// <summary>
        /// In [a,b,c], c gives b, while a or an unknown name gives ""; the check i - 1 &gt; -1
        /// stops at the first entry.
        /// </summary>
        public string GetPreviousImageName(string filename)
        {
            for (int i = 0; i < image_name_list.Count; i++)
            {
                if (filename == image_name_list[i])
                {
                    if (i - 1 > -1)
                    {
                        return image_name_list[i - 1];
                    }
                    
                }
            }
            return "";
        }

        public string GetPreviousVideoUrlWithUID(string filename)
        {
            string url = GetPreviousVideoName(filename);
            if (url == "")
            {
                return "";
            }
            return Host + "/main.html?download&filename=" + Uri.EscapeDataString(url) + "&nowpath=" + Uri.EscapeDataString(CurrentDir) + "&UID=" + GetUID();
        }

        public string GetPreviousVideoName(string filename)
        {
            for (int i = 0; i < video_name_list.Count; i++)
            {
                if (filename == video_name_list[i])
                {
                    if (i - 1 > -1)
                    {
                        return video_name_list[i - 1];
                    }
                    
                }
            }
            return "";
        }

        public string GetPreviousAudioUrlWithUID(string filename)
        {
            string url = GetPreviousAudioName(filename);
            if (url == "")
            {
                return "";
            }
            return Host + "/main.html?download&filename=" + Uri.EscapeDataString(url) + "&nowpath=" + Uri.EscapeDataString(CurrentDir) + "&UID=" + GetUID();
        }

        public string GetPreviousAudioName(string filename)
        {
            for (int i = 0; i < audio_name_list.Count; i++)
            {
                if (filename == audio_name_list[i])
                {
                    if (i - 1 > -1)
                    {
                        return audio_name_list[i - 1];
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Registered with executeOnlyOnce true. It runs once, either when the request finishes or
        /// when the wait times out, and only a timeout aborts the request, which makes the pending
        /// EndGetResponse throw.
        /// </summary>
        static void TimeoutCallback(object state, bool timedOut)
        {
            if (timedOut)
            {
                HttpWebRequest request = state as HttpWebRequest;
                if (state != null)
                {
                    request.Abort();
                }
            }
        }

        /// <summary>
        /// HTTP and HTTPS go to the web variant, SFTP to the SFTP variant, and every other protocol
        /// value to FTP; the other dispatchers below split the same way.
        /// </summary>
        async public Task<bool> ChangeDir(string dir)
        {
			if (Protocol == Protocol.HTTP || Protocol == Protocol.HTTPS)
			{
				return await ChangeWebDir(dir);
			}
			else if (Protocol == Protocol.SFTP)
			{
				return await ChangeSFTPDir(dir);
			}
			else
			{
				return await ChangeFTPDir(dir);
			}
		}

		/// <summary>
		/// After a reconnect the SFTP session starts in its default directory, so CurrentDir is
		/// restored before the relative dir is applied. The server resolves dir, including ".." and
		/// "/", and CurrentDir is copied from its answer.
		/// </summary>
		async public Task<bool> ChangeSFTPDir(string dir)
		{
			try
			{
				await Task.Run(() =>
				{
					if (!SFTPCon.IsConnected)
					{
						SFTPCon.Connect();
						SFTPCon.ChangeDirectory(CurrentDir);
					}
					SFTPCon.ChangeDirectory(dir);
					CurrentDir = SFTPCon.WorkingDirectory;
					if (CurrentDir != "/")
					{
						CurrentDir += "/";
					}
				});
				return true;
			}
			catch (Exception ex)
			{
				WingHelper.GuiHelper.ShowToast(ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Computes the new path locally, asks the server to enter it, and restores the previous
		/// CurrentDir if anything throws.
		/// </summary>
		async public Task<bool> ChangeFTPDir(string dir)
		{
			string oldCurrentDir = CurrentDir;
			try
			{
				if (dir == "/")
				{
					CurrentDir = "/";
				}
				else if (dir == "..")
				{
					if (CurrentDir == "/")
					{
						return true;
					}
					// Worked trace: "/home/src/" loses its last character to give "/home/src",
					// whose last '/' is at index 5, so Substring(0, 6) yields "/home/".
					CurrentDir = CurrentDir.Substring(0, CurrentDir.Length - 1); // ex: /home/src/
					int lastidx = CurrentDir.LastIndexOf('/'); // ex: /home/src
					CurrentDir = CurrentDir.Substring(0, lastidx + 1);
				}
				else
				{
					// dir is taken as one name below CurrentDir, e.g. "docs" from "/home/" gives
					// "/home/docs/".
					CurrentDir = CurrentDir + dir + "/";
				}
				if (!FTPCon.IsConnected)
				{
					// Reconnects without the timeout token that LoginFTP uses.
					await FTPCon.ConnectAsync();
				}
				await FTPCon.SetWorkingDirectoryAsync(CurrentDir);
				return true;
			}
			catch (Exception ex)
			{
				CurrentDir = oldCurrentDir;
				WingHelper.GuiHelper.ShowToast(ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Uses the same path arithmetic as ChangeFTPDir, then has chdir.html enter the new path.
		/// Only the exact body "Operation successful!" keeps the new CurrentDir; any other body is
		/// shown as a toast and the old path is restored.
		/// </summary>
		async public Task<bool> ChangeWebDir(string dir)
		{
			string oldCurrentDir = CurrentDir;
			if (dir == "/")
			{
				CurrentDir = "/";
			}else if (dir == "..")
			{
				if (CurrentDir == "/")
				{
					return true;
				}
				CurrentDir = CurrentDir.Substring(0, CurrentDir.Length - 1); // ex: /home/src/
				int lastidx = CurrentDir.LastIndexOf('/'); // ex: /home/src
				CurrentDir = CurrentDir.Substring(0, lastidx + 1);
			}else
			{
				CurrentDir = CurrentDir + dir + "/";
			}
			string buf = await GetWebResponseText(Host + "/chdir.html?dir=" + Uri.EscapeDataString(CurrentDir));
			if (buf == null)
			{
				CurrentDir = oldCurrentDir;
				WingHelper.GuiHelper.ShowToast("Change directory failed. Check network connection.");
				return false;
			}
			else if (buf == "Operation successful!")
			{
				return true;
			}
			else
			{
				CurrentDir = oldCurrentDir;
				WingHelper.GuiHelper.ShowToast(buf);
				return false;
			}
		}

		async public Task<bool> DeleteFile(string filename)
		{
			if (Protocol == Protocol.HTTP || Protocol == Protocol.HTTPS)
			{
				return await DeleteWebFile(filename);
			}else if(Protocol == Protocol.SFTP)
			{
				return await DeleteSFTPFile(filename);
			}else
			{
				return await DeleteFTPFile(filename);
			}
        }

		/// <summary>
		/// Sends the name as given with isdir=0, not joined with CurrentDir as the FTP variant
		/// does.
		/// </summary>
		async public Task<bool> DeleteWebFile(string filename)
		{
			string buf = await GetWebResponseText(Host + "/rmdir.html?isdir=0&dir=" + Uri.EscapeDataString(filename));
			if (buf == null)
			{
				WingHelper.GuiHelper.ShowToast("Delete file failed. Check network connection.");
				return false;
			}
			else if (buf == "Operation successful!")
			{
				return true;
			}
			else
			{
				WingHelper.GuiHelper.ShowToast(buf);
				return false;
			}
		}
        
		async public Task<bool> DeleteFTPFile(string filename)
		{
			try
			{
				// FTP deletion uses an absolute path, e.g. "/home/" plus "a.txt" gives
				// "/home/a.txt".
				filename = CurrentDir + filename;
				if (!FTPCon.IsConnected)
				{
					await FTPCon.ConnectAsync();
				}
				await FTPCon.DeleteFileAsync(filename);
				return true;
			}
			catch (Exception ex)
			{
				WingHelper.GuiHelper.ShowToast(ex.Message);
				return false;
			}
		}

		/// <summary>
		/// The name is resolved against the SFTP session's working directory, which a reconnect
		/// restores to CurrentDir.
		/// </summary>
		async public Task<bool> DeleteSFTPFile(string filename)
		{
			try
			{
				await Task.Run(() =>
				{
					if (!SFTPCon.IsConnected)
					{
						SFTPCon.Connect();
						SFTPCon.ChangeDirectory(CurrentDir);
					}
					SFTPCon.DeleteFile(filename);
				});
				return true;
			}
			catch (Exception ex)
			{
				WingHelper.GuiHelper.ShowToast(ex.Message);
				return false;
			}
		}

		async public Task<bool> DeleteDir(string dirname)
		{
			if (Protocol == Protocol.HTTP || Protocol == Protocol.HTTPS)
			{
				return await DeleteWebDir(dirname);
			}
			else if (Protocol == Protocol.SFTP)
			{
				return await DeleteSFTPDir(dirname);
			}
			else
			{
				return await DeleteFTPDir(dirname);
			}
		}

		/// <summary>
		/// Deletes depth first: each file and subdirectory under dirname goes before dirname
		/// itself, e.g. "a/b/c.txt", then "a/b", then "a". Nested failures show their own toast
		/// without stopping the loop, and anything left behind makes the final DeleteDirectory
		/// throw into the catch.
		/// </summary>
		async public Task<bool> DeleteSFTPDir(string dirname)
		{
			try
			{
				var list = await ListSFTPDir(dirname);
				foreach (var item in list)
				{
					if(item.Name == "." || item.Name == "..")
					{
						continue;
					}
					if (item.Dir)
					{
						await DeleteSFTPDir(dirname + "/" + item.Name);
					}else
					{
						await DeleteSFTPFile(dirname + "/" + item.Name);
					}
				}

				await Task.Run(() =>
				{
					if (!SFTPCon.IsConnected)
					{
						SFTPCon.Connect();
						SFTPCon.ChangeDirectory(CurrentDir);
					}
					SFTPCon.DeleteDirectory(dirname);
				});
				return true;
			}
			catch (Exception ex)
			{
				WingHelper.GuiHelper.ShowToast(ex.Message);
				return false;
			}
		}
        
		async public Task<bool> DeleteFTPDir(string dirname)
		{
			try
			{
				// The name is joined onto CurrentDir to form an absolute path before deletion.
				dirname = CurrentDir + dirname;
				if (!FTPCon.IsConnected)
				{
					await FTPCon.ConnectAsync();
				}
				await FTPCon.DeleteDirectoryAsync(dirname);
				return true;
			}
			catch (Exception ex)
			{
				WingHelper.GuiHelper.ShowToast(ex.Message);
				return false;
			}
		}

		async public Task<bool> DeleteWebDir(string dirname)
		{
			// Same page as file deletion, with isdir=1 marking a directory.
			string buf = await GetWebResponseText(Host + "/rmdir.html?isdir=1&dir=" + Uri.EscapeDataString(dirname));

			if (buf == null)
			{
				WingHelper.GuiHelper.ShowToast("Delete directory failed. Check network connection.");
				return false;
			}
			else if (buf == "Operation successful!")
			{
				return true;
			}
			else
			{
				WingHelper.GuiHelper.ShowToast(buf);
				return false;
			}
		}

		/// <summary>
		/// An enabled link is updated with expiry, download limit and password, while a disabled
		/// one is deleted. Success is the trimmed body "operation successful" in lower case, or an
		/// empty body.
		/// </summary>
		async public Task<bool> UpdateWebLink(string filename, WebLinkStatus webstatus)
		{
			string expiretime;
			if (webstatus.EnableExpire)
			{
				// DateTime.ToString follows the current culture, so the text sent depends on the
				// device locale; any '/' separators become '-'.
				expiretime = Uri.EscapeDataString(webstatus.DateTime.ToString().Replace('/', '-'));
			}
			else
			{
				expiretime = "";
			}

			string downloadlimit = Uri.EscapeDataString(webstatus.Limit);
			string downloadpass = Uri.EscapeDataString(webstatus.Pass);
			string url;
			if (webstatus.Enable)
			{
				url = Host + "/weblink_update.html?&filename=" + Uri.EscapeDataString(filename) + "&expiretime=" + expiretime + "&downloadlimit=" + downloadlimit + "&downloadpass=" + downloadpass;
			}
			else
			{
				url = Host + "/weblink.html?operation=del&filename=" + Uri.EscapeDataString(filename);
			}
			string buf = await GetWebResponseText(url);

			if (buf == null)
			{
				WingHelper.GuiHelper.ShowToast("Change weblink failed. Check network connection.");
				return false;
			}
			buf = buf.Trim();
			if (buf == "operation successful" || buf == "")
			{
				return true;
			}
			else
			{
				WingHelper.GuiHelper.ShowToast(buf);
				return false;
			}
		}
        
		/// <summary>
		/// Parses a CRLF-separated reply: link, download limit ("-1" for none), expiry in Unix
		/// seconds ("-1" or blank for none), then an optional password. For example
		/// "L\r\n5\r\n-1\r\npw" gives Link "L", Limit "5", no expiry and Pass "pw".
		/// </summary>
		async public Task<WebLinkStatus> GetWebLink(string filename)
		{
			string buf = await GetWebResponseText(Host + "/weblink.html?operation=get&filename=" + Uri.EscapeDataString(filename));
			if (buf == null)
			{
				WingHelper.GuiHelper.ShowToast("Get weblink failed. Check network connection.");
				return null;
			}
			buf = buf.Trim();
			WebLinkStatus status = new WebLinkStatus();
			// These replies mean no link exists, so a disabled status with empty fields is
			// returned.
			if (buf == "" || buf == "noperm" || buf == "deleted")
			{
				status.Enable = false;
				status.Limit = "";
				status.Pass = "";
				status.Link = "";
				status.EnableExpire = false;
				return status;
			}
			status.Enable = true;
			// A non-empty reply without CRLF still sets Enable but leaves the other fields at
			// their defaults.
			if (buf.IndexOf("\r\n") != -1)
			{
				string[] datas = buf.Split(new[] { "\r\n" }, StringSplitOptions.None);
				status.Link = datas[0];
				if(datas[1] == "-1")
				{
					status.Limit = "";
				}else
				{
					status.Limit = datas[1];
				}
				if (datas.Length < 3 || datas[2] == "" || datas[2]=="-1")
				{
					status.EnableExpire = false;
				}else
				{
					try
					{
						// Expiry "86400" yields epoch plus one day. A non-numeric value, an
						// overflow or an out-of-range date throws and turns expiry off.
						DateTime expiretime = epoch.AddSeconds(long.Parse(datas[2]));
						status.DateTime = expiretime;
						status.EnableExpire = true;
					}
					catch (Exception)
					{
						status.EnableExpire = false;
					}
				}
				if (datas.Length > 3)
				{
					status.Pass = datas[3];
				}else
				{
					status.Pass = "";
				}
			}
			return status;
		}

		/// <summary>
		/// Both names go to the server unchanged; unlike DeleteFTPFile, nothing is joined with
		/// CurrentDir.
		/// </summary>
		async public Task<bool> RenameFTPFile(string oldname, string newname)
		{
			try
			{
				if (!FTPCon.IsConnected)
				{
					await FTPCon.ConnectAsync();
				}
				await FTPCon.RenameAsync(oldname, newname);
				return true;
			}
			catch (Exception ex)
			{
				WingHelper.GuiHelper.ShowToast(ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Names are resolved against the SFTP working directory, which is restored to CurrentDir
		/// after a reconnect.
		/// </summary>
		async public Task<bool> RenameSFTPFile(string oldname, string newname)
		{
			try
			{
				await Task.Run(() =>
				{
					if (!SFTPCon.IsConnected)
					{
						SFTPCon.Connect();
						SFTPCon.ChangeDirectory(CurrentDir);
					}
					SFTPCon.RenameFile(oldname, newname);
				});
				return true;
			}
			catch (Exception ex)
			{
				WingHelper.GuiHelper.ShowToast(ex.Message);
				return false;
			}
		}
        
		async public Task<bool> RenameFile(string oldname, string newname)
		{
			if (Protocol == Protocol.HTTP || Protocol == Protocol.HTTPS)
			{
				return await RenameWebFile(oldname, newname);
			}
			else if (Protocol == Protocol.SFTP)
			{
				return await RenameSFTPFile(oldname, newname);
			}
			else
			{
				return await RenameFTPFile(oldname, newname);
			}
		}

		/// <summary>
		/// This page's success text is compared with a trailing newline, unlike chdir.html and
		/// mkdir.html, whose text is compared without one.
		/// </summary>
		async public Task<bool> RenameWebFile(string oldname, string newname)
		{
			string buf = await GetWebResponseText(Host + "/rename.html?oldname=" + Uri.EscapeDataString(oldname) + "&newname=" + Uri.EscapeDataString(newname));
			if (buf == null)
			{
				WingHelper.GuiHelper.ShowToast("Rename file failed. Check network connection.");
				return false;
			}
			if (buf == "Operation successful!\n")
			{
				WingHelper.GuiHelper.ShowToast("Rename file succeed!");
				return true;
			}
			WingHelper.GuiHelper.ShowToast(buf);
			return false;
		}

		async public Task<bool> CreateDirectory(string dirname)
		{
			if (Protocol == Protocol.HTTP || Protocol == Protocol.HTTPS)
			{
				return await CreateWebDirectory(dirname);
			}
			else if (Protocol == Protocol.SFTP)
			{
				return await CreateSFTPDirectory(dirname);
			}
			else
			{
				return await CreateFTPDirectory(dirname);
			}
		}
        
		/// <summary>
		/// dirname is passed as given, so a relative name resolves on the server side rather than
		/// through CurrentDir.
		/// </summary>
		async public Task<bool> CreateFTPDirectory(string dirname)
		{
			try
			{
				if (!FTPCon.IsConnected)
				{
					await FTPCon.ConnectAsync();
				}
				await FTPCon.CreateDirectoryAsync(dirname);
				return true;
			}
			catch (Exception ex)
			{
				WingHelper.GuiHelper.ShowToast(ex.Message);
				return false;
			}
		}

		async public Task<bool> CreateSFTPDirectory(string dirname)
		{
			try
			{
				await Task.Run(() =>
				{
					if (!SFTPCon.IsConnected)
					{
						SFTPCon.Connect();
						SFTPCon.ChangeDirectory(CurrentDir);
					}
					SFTPCon.CreateDirectory(dirname);
				});
				return true;
			}
			catch (Exception ex)
			{
				WingHelper.GuiHelper.ShowToast(ex.Message);
				return false;
			}
		}
        
		/// <summary>
		/// Shows a toast on success as well as on failure; any body other than the exact success
		/// text is shown as the error.
		/// </summary>
		async public Task<bool> CreateWebDirectory(string dirname)
		{
			string buf = await GetWebResponseText(Host + "/mkdir.html?dir=" + Uri.EscapeDataString(dirname));
			if (buf == null)
			{
				WingHelper.GuiHelper.ShowToast("Create directory failed. Check network connection.");
				return false;
			}
			if (buf == "Operation successful!")
			{
				WingHelper.GuiHelper.ShowToast("Create directory succeed!");
				return true;
			}
			WingHelper.GuiHelper.ShowToast(buf);
			return false;
		}

		/// <summary>
		/// Registered by ListSFTPDir with a 60 second wait. On timeout it disconnects the client,
		/// which ends the pending listing with an error; the next operation reconnects through its
		/// IsConnected check.
		/// </summary>
		private static void SftpCallback(object state, bool timedOut)
		{
			if (timedOut)
			{
				Renci.SshNet.SftpClient sshclient = state as Renci.SshNet.SftpClient;
				if (state != null)
				{
					sshclient.Disconnect();
				}
			}
		}

		/// <summary>
		/// Reconnects and restores CurrentDir if needed, then lists dir under the 60 second
		/// watchdog. Errors become a toast, and the entries converted before the failure are
		/// returned.
		/// </summary>
		async public Task<List<WingFileInfo>> ListSFTPDir(string dir)
		{
			var list = new List<WingFileInfo>();
			try
			{
				await Task.Run(() =>
				{
					if (!SFTPCon.IsConnected)
					{
						SFTPCon.Connect();
						SFTPCon.ChangeDirectory(CurrentDir);
					}
				});
				// The lambda fits BeginListDirectory, which takes the path before the callback and
				// state, to the two-argument form FromAsync expects.
				var t = new TaskFactory().FromAsync((AsyncCallback callback, object obj) => SFTPCon.BeginListDirectory(dir, callback, obj), SFTPCon.EndListDirectory, SFTPCon);
				ThreadPool.RegisterWaitForSingleObject(((IAsyncResult)t).AsyncWaitHandle, SftpCallback, SFTPCon, 60000, true);
				var items = await t;
				foreach (var item in items)
				{
					// The "." and ".." entries are skipped so they never appear as real folders or
					// get recursed into by DeleteSFTPDir.
					if (item.Name == "." || item.Name == "..")
					{
						continue;
					}
					WingFileInfo info = new WingFileInfo()
					{
						Name = item.Name,
						Date = item.LastWriteTime.ToLongDateString(),
						Dir = item.IsDirectory,
						Size = item.Length,
					};
					if (info.Dir)
					{
						info.Description = info.Date;
					}else
					{
						// Files show the formatted size and date separated by two spaces, while
						// directories show only the date.
						info.Description = DoubleExtensions.FormatBytes(info.Size) + "  " + info.Date;
					}
					info.Image = WingHelper.GetImage(info);
					list.Add(info);
				}
			}
			catch (Exception ex)
			{
				WingHelper.GuiHelper.ShowToast(ex.Message);
				return list;
			}
			return list;
		}

		async public Task<List<WingFileInfo>> ListFTPDir(string dir)
		{
			List<WingFileInfo> list = new List<WingFileInfo>();
			// dir is appended to CurrentDir, so an empty string lists the current directory
			// itself.
			dir = CurrentDir + dir;
			try
			{
				if (!FTPCon.IsConnected)
				{
					await FTPCon.ConnectAsync();
				}
				var items = await FTPCon.GetListingAsync(dir);
				foreach (var item in items)
				{
					if (item.Name == "." || item.Name == "..")
					{
						continue;
					}
					WingFileInfo info = new WingFileInfo()
					{
						Name = item.Name,
						Date = item.Modified.ToLongDateString(),
						Dir = item.Type == FtpFileSystemObjectType.Directory,
						Size = item.Size,
					};
					if (info.Dir)
					{
						info.Description = info.Date;
					}else
					{
						info.Description = DoubleExtensions.FormatBytes(info.Size) + "  " + info.Date;
					}
					info.Image = WingHelper.GetImage(info);
					list.Add(info);
				}
				return list;
			}
			catch (Exception ex)
			{
				WingHelper.GuiHelper.ShowToast(ex.Message);
				return list;
			}
		}

		/// <summary>
		/// Requests dir.html and parses its XML, with rowdata entries under alldata/dirdata holding
		/// an escaped name, date, md5, dir flag and size. Parsing runs on the thread pool, and on
		/// any error a toast is shown and an empty list is returned.
		/// </summary>
		async public Task<List<WingFileInfo>> ListWebDir(string dir)
		{
			List<WingFileInfo> list = new List<WingFileInfo>();
			dir = CurrentDir + dir;
			string buf = await GetWebResponseText(Host + "/dir.html?dir=" + Uri.EscapeDataString(dir));
			if (buf == null)
			{
				WingHelper.GuiHelper.ShowToast("List directory failed. Check network connection.");
				return list;
			}
			await Task.Run(() =>
			{
				try
				{
					// A missing element gives a NullReferenceException and a non-numeric size a
					// FormatException; both reach the catch below before list is reassigned.
					XDocument doc = XDocument.Parse(buf);
					XElement alldata = doc.Element(XName.Get("alldata"));
					XElement dirdata = alldata.Element(XName.Get("dirdata"));
					list = dirdata.Elements(XName.Get("rowdata")).Select(element =>
					{
						WingFileInfo info = new WingFileInfo()
						{
							Name = Uri.UnescapeDataString(element.Element(XName.Get("name")).Value),
							Date = element.Element(XName.Get("date")).Value,
							MD5 = element.Element(XName.Get("md5")).Value,
							Dir = element.Element(XName.Get("dir")).Value == "1",
							Size = long.Parse(element.Element(XName.Get("size")).Value),
						};
						if (info.Dir)
						{
							info.Description = info.Date;
						}else
						{
							info.Description = DoubleExtensions.FormatBytes(info.Size) + "  " + info.Date;
						}
						info.Image = WingHelper.GetImage(info);
						// An md5 of "1" marks an entry with no thumbnail; other entries start a
						// thumbnail fetch that is not awaited, so the listing returns without
						// waiting for the images.
						if (info.MD5 != "1")
						{
							GetThumbImage(info);
						}
						return info;
					}
					).ToList();
					// Rebuilt on each successful listing so next and previous image lookups follow
					// the latest directory order, and it holds only names whose md5 is not "1".
					image_name_list.Clear();
					foreach (WingFileInfo item in list)
					{
						if (item.MD5 != "1")
						{
							image_name_list.Add(item.Name);
						}
					}
				}
				catch (Exception ex)
				{
					WingHelper.GuiHelper.ShowToast(ex.Message);
					return;
				}
			});

			
			
			return list;
		}
        
		/// <summary>
		/// dir is relative to CurrentDir for the FTP and web variants, and handed unchanged to the
		/// SFTP listing.
		/// </summary>
		async public Task<List<WingFileInfo>> ListDir(string dir)
        {
			if (Protocol == Protocol.HTTP || Protocol == Protocol.HTTPS)
			{
				return await ListWebDir(dir);
			}
			else if (Protocol == Protocol.SFTP)
			{
				return await ListSFTPDir(dir);
			}
			else
			{
				return await ListFTPDir(dir);
			}
        }

        //将UTF8编码的字符串转换成默认编码的字符串
        private string UTF8ToDefault(string str)
        {
            // The UTF-8 bytes of str are decoded with Encoding.Default, so the result equals str
            // only where both encodings read those bytes the same way.
            Encoding utf8 = System.Text.Encoding.UTF8;
            return System.Text.Encoding.Default.GetString(utf8.GetBytes(str));
        }

    }
}
