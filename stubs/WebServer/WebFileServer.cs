// Stand-in for the web file server behind the app's HTTP and HTTPS protocol (the real one is not in
// the project and cannot be had). It serves a folder on disk on 127.0.0.1, written from the app's own
// requests (see WingWebClient and TransferManager): sessions by cookie or UID, listing, chdir, mkdir,
// rmdir, rename, ranged downloads, multipart uploads with Range resume, file sizes, thumbnails (an
// image serves as its own) and web links. Paths never leave the served folder.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;

namespace WebServer
{
    public class WebFileServer
    {
        const string Ok = "Operation successful!";
        static readonly DateTime Epoch = new DateTime(1970, 1, 1);
        static readonly string[] ImageTypes = { ".jpg", ".jpeg", ".png", ".gif", ".bmp" };

        class WebLink { public string Token, Path, Pass; public long Limit = -1, Expire = -1; }

        readonly string root, user;
        /// <summary>The password the server takes; changing it refuses the old one.</summary>
        public string Password { get; set; }
        readonly ConcurrentDictionary<string, string> sessions = new ConcurrentDictionary<string, string>();
        readonly ConcurrentDictionary<string, string> thumbs = new ConcurrentDictionary<string, string>();
        readonly ConcurrentDictionary<string, WebLink> links = new ConcurrentDictionary<string, WebLink>();
        WebApplication app;

        public WebFileServer(string root, string user, string password)
        {
            this.root = Path.GetFullPath(root).TrimEnd('/') + "/";
            this.user = user;
            Password = password;
        }

        /// <summary>Serves on 127.0.0.1:port, over HTTPS when a certificate is given.</summary>
        public async Task StartAsync(int port, X509Certificate2 certificate = null)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, o => { if (certificate != null) o.UseHttps(certificate); }));
            app = builder.Build();
            app.Run(Handle);
            await app.StartAsync();
        }

        public Task StopAsync() => app.StopAsync();

        /// <summary>Ends every session, as a server restart does.</summary>
        public void ForgetSessions() => sessions.Clear();

        async Task Handle(HttpContext context)
        {
            var request = context.Request;
            string Query(string name) => request.Query[name].ToString();
            string page = request.Path.Value.TrimStart('/');
            if (page == "loginok.html")
            {
                if (Query("username") != user || Query("password") != Password)
                {
                    await context.Response.WriteAsync("username and password do not match");
                    return;
                }
                string id = Guid.NewGuid().ToString("N");
                sessions[id] = "/";
                context.Response.Cookies.Append("UID", id);
                await context.Response.WriteAsync("<script>location='main.html';</script>");
                return;
            }
            if (page.StartsWith("thumbimg/"))
            {
                if (!thumbs.TryGetValue(Path.GetFileNameWithoutExtension(page), out string thumb))
                    context.Response.StatusCode = 404;
                else if (!HttpMethods.IsHead(request.Method))
                    await context.Response.SendFileAsync(thumb);
                return;
            }
            if (request.Query.ContainsKey("weblink"))
            {
                await SendLink(context, Query("weblink"));
                return;
            }
            string uid = request.Cookies["UID"] ?? Query("UID");
            if (uid == null || !sessions.TryGetValue(uid, out string current))
            {
                await context.Response.WriteAsync("session expired");
                return;
            }
            string Local(string name, string dir = null) => Resolve(name, dir ?? current);
            string answer;
            try
            {
                if (request.Query.ContainsKey("download"))
                {
                    string nowpath = Query("nowpath");
                    await SendFile(context, Local(Query("filename"), nowpath == "" ? null : nowpath));
                    return;
                }
                switch (page)
                {
                    case "chdir.html":
                        string dir = Local(Query("dir"));
                        if (!Directory.Exists(dir))
                            throw new IOException("Error: no such directory");
                        sessions[uid] = "/" + dir.Substring(root.Length);
                        answer = Ok;
                        break;
                    case "dir.html":
                        answer = Listing(request.Query.ContainsKey("dir") ? Local(Query("dir")) : Local(""));
                        break;
                    case "mkdir.html":
                        string made = Local(Query("dir"));
                        if (Directory.Exists(made))
                            throw new IOException("Error: file already exists");
                        Directory.CreateDirectory(made);
                        answer = Ok;
                        break;
                    case "rmdir.html":
                        if (Query("isdir") == "1")
                            Directory.Delete(Local(Query("dir")), true);
                        else
                            File.Delete(Local(Query("dir")));
                        answer = Ok;
                        break;
                    case "rename.html":
                        string from = Local(Query("oldname")), to = Local(Query("newname"));
                        if (Directory.Exists(from))
                            Directory.Move(from, to);
                        else
                            File.Move(from, to);
                        answer = Ok + "\n";
                        break;
                    case "filesize.html":
                        string sized = Local(Query("filename"));
                        answer = File.Exists(sized) ? new FileInfo(sized).Length.ToString() : "0";
                        break;
                    case "uploadok.html":
                        await Upload(request, current);
                        answer = "Upload successful!";
                        break;
                    case "makethumb.html":
                        string image = Local(Query("filename"), Query("nowpath"));
                        string md5 = Md5(image);
                        thumbs[md5] = image;
                        answer = "thumbimg/" + md5 + ".jpg\n";
                        break;
                    case "weblink.html":
                        answer = Query("operation") == "del" ? DeleteLink(Local(Query("filename"))) : GetLink(Local(Query("filename")));
                        break;
                    case "weblink_update.html":
                        answer = UpdateLink(Local(Query("filename")), Query("expiretime"), Query("downloadlimit"), Query("downloadpass"));
                        break;
                    default:
                        context.Response.StatusCode = 404;
                        return;
                }
            }
            catch (Exception ex)
            {
                // A thumbnail that cannot be made is answered as GetThumbUrl expects.
                answer = page == "makethumb.html" ? "error\n" : ex.Message.StartsWith("Error") ? ex.Message : "Error: " + ex.Message;
            }
            await context.Response.WriteAsync(answer);
        }

        /// <summary>A name in dir, or a path from the served root; refuses what leaves the root.</summary>
        string Resolve(string name, string dir)
        {
            string virtualPath = name.StartsWith("/") ? name : dir.TrimEnd('/') + "/" + name;
            string full = Path.GetFullPath(Path.Combine(root, virtualPath.TrimStart('/')));
            if (Directory.Exists(full))
                full = full.TrimEnd('/') + "/";
            if (!(full + "/").StartsWith(root))
                throw new IOException("Error: invalid path");
            return full;
        }

        static string Md5(string file)
        {
            using (var stream = File.OpenRead(file))
                return Convert.ToHexString(MD5.HashData(stream)).ToLowerInvariant();
        }

        string Listing(string dir)
        {
            var rows = new DirectoryInfo(dir).EnumerateFileSystemInfos().OrderBy(entry => entry.Name, StringComparer.Ordinal).Select(entry =>
            {
                bool isDir = entry is DirectoryInfo;
                bool isImage = !isDir && ImageTypes.Contains(entry.Extension.ToLowerInvariant());
                return new XElement("rowdata",
                    new XElement("name", Uri.EscapeDataString(entry.Name)),
                    new XElement("date", entry.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss")),
                    new XElement("md5", isImage ? Md5(entry.FullName) : "1"),
                    new XElement("dir", isDir ? "1" : "0"),
                    new XElement("size", isDir ? 0 : ((FileInfo)entry).Length));
            });
            return new XElement("alldata", new XElement("dirdata", rows)).ToString();
        }

        /// <summary>The file from the offset of a "Range: bytes=N-" header, or whole.</summary>
        static async Task SendFile(HttpContext context, string file)
        {
            using (var stream = File.OpenRead(file))
            {
                var range = context.Request.GetTypedHeaders().Range?.Ranges.FirstOrDefault();
                long from = range?.From ?? 0;
                if (range != null)
                    context.Response.StatusCode = 206;
                stream.Seek(from, SeekOrigin.Begin);
                context.Response.ContentLength = stream.Length - from;
                await stream.CopyToAsync(context.Response.Body);
            }
        }

        /// <summary>Writes the multipart field "file" into the current folder, from the Range offset on a resume.</summary>
        async Task Upload(HttpRequest request, string current)
        {
            string boundary = HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(request.ContentType).Boundary).Value;
            var reader = new MultipartReader(boundary, request.Body);
            long offset = request.GetTypedHeaders().Range?.Ranges.FirstOrDefault()?.From ?? 0;
            for (var section = await reader.ReadNextSectionAsync(); section != null; section = await reader.ReadNextSectionAsync())
            {
                var disposition = ContentDispositionHeaderValue.Parse(section.ContentDisposition);
                if (disposition.Name.Value.Trim('"') != "file")
                    continue;
                string file = Resolve(Path.GetFileName(HeaderUtilities.RemoveQuotes(disposition.FileName).Value), current);
                using (var stream = new FileStream(file, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    stream.SetLength(Math.Min(offset, stream.Length));
                    stream.Seek(offset, SeekOrigin.Begin);
                    await section.Body.CopyToAsync(stream);
                }
            }
        }

        string GetLink(string file)
        {
            var link = links.Values.FirstOrDefault(l => l.Path == file);
            if (link == null)
                return "";
            string text = link.Token + "\r\n" + link.Limit + "\r\n" + (link.Expire < 0 ? "" : link.Expire.ToString());
            return string.IsNullOrEmpty(link.Pass) ? text : text + "\r\n" + link.Pass;
        }

        string DeleteLink(string file)
        {
            foreach (var link in links.Values.Where(l => l.Path == file))
                links.TryRemove(link.Token, out _);
            return "operation successful";
        }

        /// <summary>The expiry comes as this machine's DateTime text with '/' written as '-'.</summary>
        string UpdateLink(string file, string expire, string limit, string pass)
        {
            if (!File.Exists(file))
                return "Error: no such file";
            var link = links.Values.FirstOrDefault(l => l.Path == file) ?? new WebLink { Token = Guid.NewGuid().ToString("N"), Path = file };
            link.Limit = limit == "" ? -1 : long.Parse(limit);
            link.Expire = expire == "" ? -1 : (long)(DateTime.Parse(expire.Replace('-', '/'), CultureInfo.CurrentCulture) - Epoch).TotalSeconds;
            link.Pass = pass;
            links[link.Token] = link;
            return "operation successful";
        }

        /// <summary>A shared link: the file, while it has downloads left, has not expired, and the password fits.</summary>
        async Task SendLink(HttpContext context, string token)
        {
            if (!links.TryGetValue(token, out WebLink link) || link.Limit == 0
                || (link.Expire >= 0 && (DateTime.Now - Epoch).TotalSeconds > link.Expire)
                || (!string.IsNullOrEmpty(link.Pass) && context.Request.Query["downloadpass"] != link.Pass))
            {
                context.Response.StatusCode = 403;
                return;
            }
            if (link.Limit > 0)
                link.Limit--;
            await SendFile(context, link.Path);
        }
    }
}
