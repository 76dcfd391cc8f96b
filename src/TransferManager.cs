/*
 * Runs file and folder transfers over FTP (FluentFTP), SFTP (SSH.NET) and an HTTP page interface,
 * and reports progress on each TransferItem. One instance is shared through Init and Instance. The
 * public entry points UploadFile, DownloadFile, UploadDir and DownloadDir call Reset on the item
 * and then pick the method for its protocol. The folder methods walk the tree by rewriting the
 * item's RemoteName and LocalName, then call the per-file methods in a loop until the result is
 * something other than TryAgain. RetryTransfer restores the task's original paths and runs the
 * whole task again, then refreshes the page that lists the written folder.
 */
namespace FTPRush
{
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

using FluentFTP;

using FTPRush.ViewModels;

using Rg.Plugins.Popup.Services;

using Renci.SshNet.Sftp;
using Renci.SshNet.Common;

/// <summary>
/// Transfer manager.
/// </summary>
class TransferManager
{

    /// <summary>
    /// The one shared instance. It is only set by Init, so Instance returns null until Init has
    /// run.
    /// </summary>
    private static TransferManager _instance;

    /// <summary>
    /// Gives the instance created by the last Init call. Callers must call Init first or they get
    /// null.
    /// </summary>
    public static TransferManager Instance()
    {
        return _instance;
    }

    /// <summary>
    /// Each call builds a new manager and replaces the old one. The constructor's process-wide
    /// settings are applied again each time.
    /// </summary>
    public static void Init()
    {
        _instance = new TransferManager();
    }

    /// <summary>
    /// Both settings are static on ServicePointManager, so they change every HttpWebRequest in the
    /// process, not just the ones made here. The protocol setting allows only TLS 1.2 for those
    /// connections.
    /// </summary>
    TransferManager()
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // Certificate checks for every HTTPS request in the process now go through
        // AcceptAllCertifications at the end of this class.
        ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(AcceptAllCertifications);
    }
    
    public TransferViewModel TransferViewModel { get; set; }

    System.Timers.Timer timer;

    /// <summary>
    /// Its signature matches a System.Timers.Timer Elapsed handler. Each call forces a full garbage
    /// collection.
    /// </summary>
    public void TimerElapsed(Object source, System.Timers.ElapsedEventArgs e)
    {
        GC.Collect();
    }

    /// <summary>
    /// Number of bytes each read in the transfer loops asks for. It is also the size of the buffer
    /// those loops allocate.
    /// </summary>
    int bufferSize = 15240;
    /// <summary>
    /// Milliseconds. It is the abort timeout for ranged GET requests in GetWebResponse and the
    /// cancel delay for the FTP reply waits after a transfer.
    /// </summary>
    int io_timeout = 30000;

    /// <summary>
    /// Separator for the multipart/form-data body that UploadWebFile builds. It appears in the
    /// Content-Type header, before the file part and in the closing delimiter.
    /// </summary>
    const string BOUNDARY = "------------09be26117d56";

    /// <summary>
    /// Turns the multipart header and trailer text into bytes. The same encoding must be used when
    /// ContentLength is computed and when the bytes are written, or the declared length will not
    /// match the body.
    /// </summary>
    Encoding encoding = Encoding.Default;

    /// <summary>
    /// Raises the download progress event.
    /// </summary>
    /// <param name="transferItem">Transfer item.</param>
    public void OnDownloadProgress(TransferItem transferItem)
    {
        // The fraction done, from 0 to 1. For example, 512 of 2048 bytes gives 0.25. Both values
        // are cast to float, so a Size of 0 gives NaN or infinity instead of throwing.
        transferItem.Percent= (float)transferItem.Transfered / (float)transferItem.Size;
        // Builds the "done/total" text, for example "1.5 MB/4 MB", using the shared byte
        // formatter.
        transferItem.TaskSize = DoubleExtensions.FormatBytes(transferItem.Transfered) + "/" + DoubleExtensions.FormatBytes(transferItem.Size);
    }

    /// <summary>
    /// Raises the download start event.
    /// </summary>
    /// <param name="transferItem">Transfer item.</param>
    public void OnDownloadStart(TransferItem transferItem)
    {
    }

    /// <summary>
    /// Raises the upload start event.
    /// </summary>
    /// <param name="transferItem">Transfer item.</param>
    public void OnUploadStart(TransferItem transferItem)
    {
    }

    /// <summary>
    /// Raises the upload progress event.
    /// </summary>
    /// <param name="transferItem">Transfer item.</param>
    public void OnUploadProgress(TransferItem transferItem)
    {
        // This is the same calculation as the download case. Upload loops call it once before the
        // loop, at most once per 200 ms window inside it, and once after it.
        transferItem.Percent= (float)transferItem.Transfered / (float)transferItem.Size;
        transferItem.TaskSize = DoubleExtensions.FormatBytes(transferItem.Transfered) + "/" + DoubleExtensions.FormatBytes(transferItem.Size);
    }
    


    /// <summary>
    /// Gets the web response text.
    /// </summary>
    /// <returns>The web response text.</returns>
    /// <param name="uri">URI.</param>
    public async Task<string> GetWebResponseText(Uri uri,CookieCollection cookies)
    {
        // Sends a GET and returns the whole body as text. Any failure, including a timeout abort,
        // returns the exception message. Callers can only tell success from failure by comparing
        // the text with the reply they expect, such as "Operation successful!".
        try
        {
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(uri);
            // A new container per request holds only the item's cookies. No cookies set by the
            // server are kept between calls.
            request.CookieContainer = new CookieContainer();
            request.CookieContainer.Add(uri, cookies);

            TaskFactory taskFactory = new TaskFactory();
            var task = taskFactory.FromAsync<WebResponse>(request.BeginGetResponse, request.EndGetResponse, request);

            // Waits on the task's handle for 5000 ms, once only. If the response has not arrived
            // by then, TimeoutCallback aborts the request, the awaited task faults, and the catch
            // returns the message.
            ThreadPool.RegisterWaitForSingleObject(((IAsyncResult)task).AsyncWaitHandle, TimeoutCallback, request, 5000, true);

            var response = (HttpWebResponse)(await task);

            var stream = response.GetResponseStream();
            StreamReader reader = new StreamReader(stream);
            string content = await reader.ReadToEndAsync();
            // Closing the response frees the connection for the next request. KeepAlive reuse
            // depends on it.
            response.Close();

            return content;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }


    /// <summary>
    /// Starts a GET and returns the response still open, so the caller owns it and must close its
    /// stream. It returns null on any failure, including the io_timeout abort after 30000 ms.
    /// </summary>
    public async Task<HttpWebResponse> GetWebResponse(Uri uri,CookieCollection cookies,long range=0)
    {
        try
        {
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(uri);
            request.CookieContainer = new CookieContainer();
            request.CookieContainer.Add(uri, cookies);
            // A nonzero range asks for the bytes from that offset to the end, which is how a
            // partial local file resumes. Zero sends no Range header.
            if (range != 0)
            {
                request.AddRange(range);
            }

            TaskFactory taskFactory = new TaskFactory();
            var task = taskFactory.FromAsync<WebResponse>(request.BeginGetResponse, request.EndGetResponse, request);

            ThreadPool.RegisterWaitForSingleObject(((IAsyncResult)task).AsyncWaitHandle, TimeoutCallback, request, io_timeout, true);

            return (HttpWebResponse)(await task);
            
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Opens the body stream of a prepared request, such as the multipart POST in UploadWebFile. It
    /// returns null on failure or after the 5000 ms abort. Headers such as ContentLength must be
    /// set before this call.
    /// </summary>
    public async Task<Stream> GetRequestStream(HttpWebRequest request)
    {
        try
        {
            TaskFactory taskFactory = new TaskFactory();
            var task = taskFactory.FromAsync<Stream>(request.BeginGetRequestStream, request.EndGetRequestStream, request);

            ThreadPool.RegisterWaitForSingleObject(((IAsyncResult)task).AsyncWaitHandle, TimeoutCallback, request, 5000, true);

            return await task;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Finishes a request whose body has already been written and returns the reply text. As in
    /// GetWebResponseText, a failure returns the exception message instead of throwing.
    /// </summary>
    public async Task<string> GetRequestRespondText(HttpWebRequest request)
    {
        try
        {
            TaskFactory taskFactory = new TaskFactory();
            var task = taskFactory.FromAsync<WebResponse>(request.BeginGetResponse, request.EndGetResponse, request);

            ThreadPool.RegisterWaitForSingleObject(((IAsyncResult)task).AsyncWaitHandle, TimeoutCallback, request, 5000, true);

            var response = (HttpWebResponse)(await task);

            var stream = response.GetResponseStream();
            StreamReader reader = new StreamReader(stream);
            string content = await reader.ReadToEndAsync();
            response.Close();

            return content;
        }
        catch (Exception e)
        {
            return e.Message;
        }
    }

    /// <summary>
    /// timedOut is true only when the registered wait ran out before the task's handle was
    /// signalled. Abort then makes the pending End call throw, which ends the await in the caller.
    /// </summary>
    static void TimeoutCallback(object state, bool timedOut)
    {
        if (timedOut)
        {
            WebRequest request = state as WebRequest;
            if (state != null)
            {
                request.Abort();
            }
        }
    }

    /// <summary>
    /// Turns the item's cancellation token into a bool: true once cancellation has been requested,
    /// false otherwise. Every transfer loop polls it before each block.
    /// </summary>
    bool CheckCancel(TransferItem transferItem)
    {
        try
        {
            transferItem.CancelTokenSource.Token.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException)
        {
            return true;
        }


        return false;
    }

    static void SftpCallback(object state, bool timedOut)
{
    }

    /// <summary>
    /// Keeps only names that add exactly one path level. For example, "a.txt" passes, while "",
    /// ".", "..", "../x" and "sub/x" are skipped, so joining strRemote or strLocal with a listed
    /// name cannot reach outside the folder being copied.
    /// </summary>
    static bool IsSingleEntryName(string name)
    {
        return !string.IsNullOrEmpty(name)
            && name != "." && name != ".."
            && name.IndexOfAny(new[] { '/', '\\', Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }) < 0;
    }

    /// <summary>
    /// Lists the FTP dir.
    /// </summary>
    /// <returns>The FTP dir.</returns>
    /// <param name="transferItem">Transfer item.</param>
    public async Task<List<DirInfo>> ListFTPDir(TransferItem transferItem)
    {
        // Lists RemoteName on the item's FTP client and keeps only the name and the directory
        // flag. Links and other entry types are counted as files.
        List<DirInfo> result = new List<DirInfo>();

        try
        {
            var list = await transferItem.FtpClient.GetListingAsync(transferItem.RemoteName);
            foreach (var item in list)
            {
                DirInfo dirInfo = new DirInfo()
                {
                    Name = item.Name,
                    IsDir = item.Type == FtpFileSystemObjectType.Directory
                };

                result.Add(dirInfo);
            }
        }

        catch (Exception ex)
        {
            transferItem.Log(ex.Message);
            // Null means the listing failed, and it differs from an empty list for an empty
            // folder. The folder walkers retry while they get null.
            return null;
        }

        return result;

    }

    public async Task<List<DirInfo>> ListSFTPDir(TransferItem transferItem)
    {
        List<DirInfo> result = new List<DirInfo>();

        try
        {
            TaskFactory taskFactory = new TaskFactory();
            // Wraps SSH.NET's Begin/EndListDirectory pair in a Task. The client object is passed
            // as the async state.
            var task = taskFactory.FromAsync<IEnumerable<SftpFile>>((callback, state) => transferItem.SftpClient.BeginListDirectory(transferItem.RemoteName, callback, state), transferItem.SftpClient.EndListDirectory, transferItem.SftpClient);

            // Registers SftpCallback on the task's handle with a 600000 ms (ten-minute) single
            // wait.
            ThreadPool.RegisterWaitForSingleObject(((IAsyncResult)task).AsyncWaitHandle, SftpCallback, transferItem.SftpClient, 600000, true);

            var list = await task;
            foreach (var item in list)
            {
                DirInfo dirInfo = new DirInfo()
                {
                    Name = item.Name,
                    IsDir = item.IsDirectory
                };

                result.Add(dirInfo);
            }
        }

        catch (Exception ex)
        {
            transferItem.Log(ex.Message);
            return null;
        }

        return result;

    }


    /// <summary>
    /// Lists the web dir.
    /// </summary>
    /// <returns>The web dir.</returns>
    /// <param name="transferItem">Transfer item.</param>
    public async Task<List<DirInfo>> ListWebDir(TransferItem transferItem)
    {
        try
        {
            // Uses a two-step page protocol. First chdir.html makes the escaped RemoteName the
            // server's current folder, and only if that replies with the exact success text does
            // dir.html return the listing for it.
            Uri uri = new Uri(transferItem.Host + "/chdir.html?dir=" + Uri.EscapeDataString(transferItem.RemoteName));
            var response = await GetWebResponseText(uri, transferItem.Cookies);
            if (response == "Operation successful!")
            {
                uri = new Uri(transferItem.Host + "/dir.html");
                response = await GetWebResponseText(uri, transferItem.Cookies);
                // The listing is XML of the form alldata/dirdata/rowdata, where each row has a
                // name element holding a URL-escaped name and a dir element holding "1" for
                // folders. A missing element throws a NullReferenceException, which the catch
                // turns into null.
                var result = XDocument.Parse(response).Element(XName.Get("alldata")).Element(XName.Get("dirdata")).Elements(XName.Get("rowdata")).Select(element =>
                {
                    return new DirInfo
                    {
                        Name = Uri.UnescapeDataString(element.Element(XName.Get("name")).Value),
                        IsDir = element.Element(XName.Get("dir")).Value == "1",
                    };

                }).ToList();

                return result;
            }
            else
            {
                transferItem.Log(response);
                //error
                return null;
            }
        }
        catch (Exception e)
        {
            // Parse errors and request errors end up here, and the walker's retry loop receives
            // null.
            transferItem.Log(e.Message);
            return null;
        }

    }
    /// <summary>
    /// Downloads the file.
    /// </summary>
    /// <returns>The file.</returns>
    /// <param name="transferItem">Transfer item.</param>
    public async Task<TaskState> DownloadFile(TransferItem transferItem)
    {
        // Reset runs before every attempt, and the protocol picks the method. Any protocol other
        // than HTTP, HTTPS or SFTP goes to FTP.
        try
        {
            await transferItem.Reset();

            //Web
            if (transferItem.Protocol == Protocol.HTTP || transferItem.Protocol == Protocol.HTTPS)
            {
                return await DownloadWebFile(transferItem);
            }
            else if (transferItem.Protocol == Protocol.SFTP)
            {
                return await DownloadSFTPFile(transferItem);
            }
            else
            {
                return await DownloadFTPFile(transferItem);
            }
        }
        catch (Exception e)
        {
            transferItem.Log(e.Message);
        }

        // Reached only when Reset or the chosen method throws. The failure is reported as
        // TryAgain, so the caller retries instead of stopping.
        return TaskState.TryAgain;
    }

    public async Task<TaskState> DownloadSFTPFile(TransferItem transferItem)
    {
        FileStream fs = null;
        SftpFileStream stream = null;

        // Copies one SFTP file into LocalName. If the item is set to resume and the local file
        // exists, it appends after the local bytes; otherwise it creates the file anew. It returns
        // Succeed only when the byte count reaches the remote size.
        OnDownloadStart(transferItem);
        try {
            long fileLength = 0;

            // The file opens and SSH.NET's OpenRead are blocking calls, so they run on the thread
            // pool.
            await Task.Run(
            () => {
                if (transferItem.TaskExist == TaskExist.Resume && File.Exists(transferItem.LocalName))
                {
                    fileLength = new FileInfo(transferItem.LocalName).Length;
                    fs = new FileStream(transferItem.LocalName, FileMode.Append, FileAccess.Write, FileShare.None);
                    transferItem.Transfered = fileLength;
                }
                else
                {
                    fs = new FileStream(transferItem.LocalName, FileMode.Create, FileAccess.Write, FileShare.None);
                    transferItem.Transfered = 0;
                }

                stream = transferItem.SftpClient.OpenRead(transferItem.RemoteName);
                // Skips the bytes already held locally. For example, a 3000-byte local file and an
                // 8000-byte remote file: reading starts at 3000 and Transfered starts at 3000.
                stream.Seek(fileLength, SeekOrigin.Begin);

                 // This is the full remote length, not the remaining part. Transfered also started
                 // from the local length, so the final equality test compares totals (3000 + 5000
                 // = 8000 in the example).
                 transferItem.Size = stream.Length;

            }
            );
        
        
            // Cancellation is checked after both files are open, so the finally block still closes
            // them.
            if (CheckCancel(transferItem))
            {
                return TaskState.Cancel;
            }

            OnDownloadProgress(transferItem);

            var count = 0;
            var buf = new byte[bufferSize];
            var beforDT = System.DateTime.Now;
            var beforeTransfer = transferItem.Transfered;
            // A read of 0 bytes ends the loop. An exception, such as a dropped session, goes to
            // the catch below and becomes TryAgain or Cancel.
            while ((count = await stream.ReadAsync(buf, 0, bufferSize)) > 0)
        {
            if (CheckCancel(transferItem))
            {
                return TaskState.Cancel;
            }
            await fs.WriteAsync(buf, 0, count);
            transferItem.Transfered += count;
        
            // Speed is sampled only after more than 200 ms has passed, which also limits how often
            // progress is published.
            var ts = System.DateTime.Now.Subtract(beforDT);
            if (ts.TotalMilliseconds > 200)
            {
                var speed = (double)(transferItem.Transfered - beforeTransfer) / ts.TotalSeconds;
                // The new value is the mean of the old speed and this window's rate. For example,
                // an old 100000 B/s and 90000 bytes in 0.3 s (300000 B/s) give 200000 B/s.
                transferItem.Speed = (transferItem.Speed + speed) / 2.0;
                OnDownloadProgress(transferItem);
        
                beforDT = System.DateTime.Now;
                beforeTransfer= transferItem.Transfered;
            }
        }
        
        OnDownloadProgress(transferItem);
        
        // A short read, where the stream ended before the remote size, gives TryAgain. The callers
        // then retry with TaskExist set to Resume.
        if (transferItem.Transfered == transferItem.Size)
        {
            return TaskState.Succeed;
        }
        
        return TaskState.TryAgain;
        }
        catch (Exception e)
        {
            GC.Collect();
            transferItem.Log(e.Message);

            // An abort caused by cancellation often surfaces as an I/O exception. Checking the
            // token here reports it as Cancel instead of a retry.
            if (CheckCancel(transferItem))
            {
                return TaskState.Cancel;
            }

            return TaskState.TryAgain;

        }
        finally
        {
            // Both streams are closed on every exit path, including the early Cancel returns
            // inside the loop.
            if (fs != null)
            {
                fs.Close();
                fs.Dispose();
            }
            if (stream != null)
            {
                stream.Close();
                stream.Dispose();
            }
        }
    }

    public async Task<TaskState> DownloadFTPFile(TransferItem transferItem)
    {
        FileStream fs = null;
        Stream stream = null;

        OnDownloadStart(transferItem);

        try
        {
            //Load file
            long fileLength = 0;
            // Same resume rule as the SFTP method. The local length becomes both the append point
            // and the starting Transfered count.
            if (transferItem.TaskExist == TaskExist.Resume && File.Exists(transferItem.LocalName))
            {
                FileInfo fileInfo = new FileInfo(transferItem.LocalName);
                fileLength = fileInfo.Length;
                fs = new FileStream(transferItem.LocalName, FileMode.Append, FileAccess.Write, FileShare.None);
                transferItem.Transfered = fileLength;
            }
            else
            {
                fs = new FileStream(transferItem.LocalName, FileMode.Create, FileAccess.Write, FileShare.None);
                transferItem.Transfered = 0;
            }

            // The second argument is the restart offset, so the server sends only the bytes after
            // fileLength.
            stream = await transferItem.FtpClient.OpenReadAsync(transferItem.RemoteName, fileLength);
            transferItem.Size = stream.Length;


            if (CheckCancel(transferItem))
            {
                return TaskState.Cancel;
            }

            OnDownloadProgress(transferItem);

            var count = 0;
            var buf = new byte[bufferSize];
            var beforDT = System.DateTime.Now;
            var beforeTransfer = transferItem.Transfered;
            while ((count = await stream.ReadAsync(buf, 0, bufferSize)) > 0)
            {
                if (CheckCancel(transferItem))
                {
                    return TaskState.Cancel;
                }
                await fs.WriteAsync(buf, 0, count);
                transferItem.Transfered += count;
            
                var ts = System.DateTime.Now.Subtract(beforDT);
                if (ts.TotalMilliseconds > 200)
                {
                    var speed = (double)(transferItem.Transfered - beforeTransfer) / ts.TotalSeconds;
                    transferItem.Speed = (transferItem.Speed + speed) / 2.0;
                    OnDownloadProgress(transferItem);
            
                    beforDT = System.DateTime.Now;
                    beforeTransfer= transferItem.Transfered;
                }
            }
            
            OnDownloadProgress(transferItem);
            //Avoid pending
            try
            {
                // The token cancels the wait for the server's reply after io_timeout (30000 ms). A
                // missing or failed reply is only logged and does not change the result decided
                // below.
                CancellationTokenSource ts = new CancellationTokenSource(io_timeout);
                await transferItem.FtpClient.GetReplyAsync(ts.Token);
            }
            catch (Exception e) {
                transferItem.Log(e.Message);
            }

            if (transferItem.Transfered == transferItem.Size)
            {
                return TaskState.Succeed;
            }

            return TaskState.TryAgain;
        }
        catch (Exception e)
        {
            GC.Collect();
            transferItem.Log(e.Message);

            if (CheckCancel(transferItem))
            {
                return TaskState.Cancel;
            }

            return TaskState.TryAgain;

        }
        finally
        {
            if (fs != null)
            {
                fs.Close();
                fs.Dispose();
            }

            if (stream != null)
            {
                stream.Close();
                stream.Dispose();
            }
        }
    }

    /// <summary>
    /// Downloads the web file.
    /// </summary>
    /// <returns>The web file.</returns>
    /// <param name="transferItem">Transfer item.</param>
    public async Task<TaskState> DownloadWebFile(TransferItem transferItem)
    {
        string path = transferItem.RemoteName;
        // Splits at the last slash. For example, "/pub/doc/a.txt" gives dir "/pub/doc" and name
        // "a.txt", and "/a.txt" gives an empty dir. With no slash, Substring throws before the
        // try, and the exception reaches the caller.
        string dir = path.Substring(0, path.LastIndexOf("/"));
        string strName = path.Substring(path.LastIndexOf("/") + 1, path.Length - path.LastIndexOf("/") - 1);


        FileStream fs = null;
        Stream stream = null;

        OnDownloadStart(transferItem);
        try
        {
            // The server downloads by bare file name from its current folder, so the folder must
            // be selected first. Any reply other than the exact success text ends at the log
            // below.
            Uri uri = new Uri(transferItem.Host + "/chdir.html?dir=" + Uri.EscapeDataString(dir));
            var response = await GetWebResponseText(uri, transferItem.Cookies);
            if (response == "Operation successful!")
            {
                long fileLength = 0;

                // Here Size starts at the local length and grows by the Content-Length of the
                // ranged reply. For example, 1000 local bytes plus a reply of 4000 give a Size of
                // 5000.
                if (transferItem.TaskExist == TaskExist.Resume && File.Exists(transferItem.LocalName))
                {
                    FileInfo fileInfo = new FileInfo(transferItem.LocalName);
                    fileLength = fileInfo.Length;
                    fs = new FileStream(transferItem.LocalName, FileMode.Append, FileAccess.Write, FileShare.None);
                    transferItem.Transfered = fileLength;
                    transferItem.Size = fileLength;
                }
                else
                {
                    fs = new FileStream(transferItem.LocalName, FileMode.Create, FileAccess.Write, FileShare.None);
                    transferItem.Transfered = 0;
                    transferItem.Size = 0;

                }

                uri = new Uri(transferItem.Host + "/main.html?download&filename=" + Uri.EscapeDataString(strName));
                // Null covers both a failed request and a timeout. Neither carries a message, so
                // nothing is logged before the retry.
                var result = await GetWebResponse(uri,transferItem.Cookies,fileLength);
                if (result == null)
                {
                    return TaskState.TryAgain;
                }
                stream = result.GetResponseStream();
                WebHeaderCollection respons_header = result.Headers;
                if (respons_header[HttpResponseHeader.ContentLength] != null)
                {
                    // A reply without Content-Length leaves Size at the local length. The final
                    // equality test then passes only if no bytes arrive.
                    transferItem.Size += Convert.ToInt64(respons_header[HttpResponseHeader.ContentLength]);
                }

                if (CheckCancel(transferItem))
                {
                    return TaskState.Cancel;
                }

                OnDownloadProgress(transferItem);

                var count = 0;
                var buf = new byte[bufferSize];
                var beforDT = System.DateTime.Now;
                var beforeTransfer = transferItem.Transfered;
                while ((count = await stream.ReadAsync(buf, 0, bufferSize)) > 0)
                {
                    if (CheckCancel(transferItem))
                    {
                        return TaskState.Cancel;
                    }
                    await fs.WriteAsync(buf, 0, count);
                    transferItem.Transfered += count;

                    var ts = System.DateTime.Now.Subtract(beforDT);
                    if (ts.TotalMilliseconds > 200)
                    {
                        var speed = (double)(transferItem.Transfered - beforeTransfer) / ts.TotalSeconds;
                        transferItem.Speed = (transferItem.Speed + speed) / 2.0;
                        OnDownloadProgress(transferItem);

                        beforDT = System.DateTime.Now;
                        beforeTransfer= transferItem.Transfered;
                    }
                }

                OnDownloadProgress(transferItem);

                if (transferItem.Transfered == transferItem.Size)
                {
                    return TaskState.Succeed;
                }

                return TaskState.TryAgain;
            }


            // The chdir reply was not the success text. It may be an error page or an exception
            // message from GetWebResponseText.
            transferItem.Log(response);
            return TaskState.TryAgain;

        }
        catch (Exception e)
        {
            GC.Collect();
            transferItem.Log(e.Message);

            if (CheckCancel(transferItem))
            {
                return TaskState.Cancel;
            }

            return TaskState.TryAgain;

        }
        finally
        {
            if (fs != null)
            {
                fs.Close();
                fs.Dispose();
            }

            if (stream != null)
            {
                stream.Close();
                stream.Dispose();
            }
        }

    }

    /// <summary>
    /// Downloads the dir.
    /// </summary>
    /// <returns>The dir.</returns>
    /// <param name="transferItem">Transfer item.</param>
    public async Task<TaskState> DownloadDir(TransferItem transferItem)
    {
        try
        {
            // Folder entry point. Reset runs once here; the walkers call Reset again only between
            // retries.
            await transferItem.Reset();

            //Web
            if ((transferItem.Protocol == Protocol.HTTP || transferItem.Protocol == Protocol.HTTPS))
            {
                return await DownloadWebDir(transferItem);
            }
            else if (transferItem.Protocol == Protocol.SFTP)
            {
                return await DownloadSFTPDir(transferItem);
            }
            else
            {
                return await DownloadFTPDir(transferItem);
            }
        }
        catch (Exception e)
        {
            transferItem.Log(e.Message);
        }

        return TaskState.TryAgain;
    }

    public async Task<TaskState> DownloadSFTPDir(TransferItem transferItem)
    {

        // Create local dir
        bool bCancel = false;
        // Task.Run with an async lambda returns the inner task, so this await waits for the whole
        // make-directory loop. bCancel is the only way that loop reports a cancel back.
        await Task.Run(async () =>
        {
            while (!WingHelper.MkDir(transferItem.LocalName))
            {
                transferItem.Log("Failed to make dir: " + transferItem.LocalName);

                if (CheckCancel(transferItem))
                {
                    bCancel = true;
                    break;
                }

                await transferItem.Delay();
            }

            return;
        }
        );

        if (bCancel)
        {
            return TaskState.Cancel;
        }

        //List
        List<DirInfo> listDir = null;
        // Retries the listing until it succeeds or the task is cancelled. It waits between tries
        // and resets the item, so each new try uses a fresh session.
        while ((listDir = await ListSFTPDir(transferItem)) == null)
        {
            transferItem.Log("Failed to List dir: " + transferItem.RemoteName);

            if (CheckCancel(transferItem))
            {
                return TaskState.Cancel;
            }
            await transferItem.Delay();
            await transferItem.Reset();
        }

        //Download all files
        var strRemote = transferItem.RemoteName;
        // The item's names are rewritten for each child, so this level's paths are saved first.
        // Every entry is built from these saved values, not from whatever a deeper call left
        // behind.
        var strLocal = transferItem.LocalName;
        foreach (var item in listDir)
        {
            // Entries that fail the one-level name check are skipped without a log entry.
            if (!IsSingleEntryName(item.Name))
            {
                continue;
            }

            if (item.IsDir)
            {
                transferItem.RemoteName = strRemote + "/" + item.Name;
                transferItem.LocalName = strLocal + "/" + item.Name;

                // A subfolder's Succeed or TryAgain lets the walk go on. Only Cancel or Failed
                // ends the walk and is passed up unchanged.
                var result = await DownloadSFTPDir(transferItem);
                if (result == TaskState.Cancel || result == TaskState.Failed)
                {
                    return result;
                }
            }
            else
            {
                transferItem.RemoteName = strRemote + "/" + item.Name;
                transferItem.LocalName = strLocal + "/" + item.Name;

                // Retries switch the item to Resume. The original mode is saved here and restored
                // after the file, so the next file does not start by appending to an older copy.
                TaskExist tryOldTask = transferItem.TaskExist;
                TaskState result;
                while (true)
                {
                    result = await DownloadSFTPFile(transferItem);
                    //Task successed
                    if (result != TaskState.TryAgain)
                    {
                        break;
                    }

                    // A TryAgain usually means part of the file arrived. Resuming keeps those
                    // bytes instead of starting over.
                    transferItem.TaskExist = TaskExist.Resume;
                    await transferItem.Delay();
                    await transferItem.Reset();
                }

                if (result == TaskState.Cancel || result == TaskState.Failed)
                {
                    return result;
                }

                transferItem.TaskExist = tryOldTask;
            }
        }

        return TaskState.Succeed;
    }

    /// <summary>
    /// Downloads the FTP dir.
    /// </summary>
    /// <returns>The FTP dir.</returns>
    /// <param name="transferItem">Transfer item.</param>
    public async Task<TaskState> DownloadFTPDir(TransferItem transferItem)
    {
        // Create local dir
        bool bCancel = false;
        await Task.Run(async () =>
        {
            while (!WingHelper.MkDir(transferItem.LocalName))
            {
                transferItem.Log("Failed to make dir: " + transferItem.LocalName);

                if (CheckCancel(transferItem))
                {
                    bCancel = true;
                    break;
                }

                await transferItem.Delay();
            }

            return;
        }
        );

        if (bCancel)
        {
            return TaskState.Cancel;
        }

        //List
        List<DirInfo> listDir = null;
        // Same walk as the SFTP version, but the listing comes from the FTP client. A null listing
        // loops here until cancelled, however long the server keeps failing.
        while ((listDir = await ListFTPDir(transferItem)) == null)
        {
            transferItem.Log("Failed to List dir: " + transferItem.RemoteName);

            if (CheckCancel(transferItem))
            {
                return TaskState.Cancel;
            }
            await transferItem.Delay();
            await transferItem.Reset();
        }

        //Download all files
        var strRemote = transferItem.RemoteName;
        var strLocal = transferItem.LocalName;
        foreach (var item in listDir)
        {
            if (!IsSingleEntryName(item.Name))
            {
                continue;
            }

            if (item.IsDir)
            {
                transferItem.RemoteName = strRemote + "/" + item.Name;
                transferItem.LocalName = strLocal + "/" + item.Name;

                // The FTP client is shared across the whole tree, so each level and file uses the
                // same connection state that Reset restores.
                var result = await DownloadFTPDir(transferItem);
                if (result == TaskState.Cancel || result == TaskState.Failed)
                {
                    return result;
                }
            }
            else
            {
                transferItem.RemoteName = strRemote + "/" + item.Name;
                transferItem.LocalName = strLocal + "/" + item.Name;

                TaskExist tryOldTask = transferItem.TaskExist;
                TaskState result;
                while (true)
                {
                    result = await DownloadFTPFile(transferItem);
                    //Task successed
                    if (result != TaskState.TryAgain)
                    {
                        break;
                    }

                    transferItem.TaskExist = TaskExist.Resume;
                    await transferItem.Delay();
                    await transferItem.Reset();
                }

                if (result == TaskState.Cancel || result == TaskState.Failed)
                {
                    return result;
                }

                transferItem.TaskExist = tryOldTask;
            }
        }

        return TaskState.Succeed;
    }

    /// <summary>
    /// Downloads the web dir.
    /// </summary>
    /// <returns>The web dir.</returns>
    /// <param name="transferItem">Transfer item.</param>
    public async Task<TaskState> DownloadWebDir(TransferItem transferItem)
    {
        // Create local dir
        bool bCancel = false;
        await Task.Run(async () =>
        {
            while (!WingHelper.MkDir(transferItem.LocalName))
            {
                transferItem.Log("Failed to make dir: " + transferItem.LocalName);

                if (CheckCancel(transferItem))
                {
                    bCancel = true;
                    break;
                }

                await transferItem.Delay();
            }

            return;
        }
        );

        if (bCancel)
        {
            return TaskState.Cancel;
        }

        //List
        List<DirInfo> listDir = null;
        // The web listing depends on chdir succeeding for the current RemoteName, so a failed
        // chdir is retried here in the same way as a failed listing.
        while ((listDir = await ListWebDir(transferItem)) == null)
        {
            transferItem.Log("Failed to List dir: " + transferItem.RemoteName);

            if (CheckCancel(transferItem))
            {
                return TaskState.Cancel;
            }
            await transferItem.Delay();
            await transferItem.Reset();
        }

        //Download all files
        var strRemote = transferItem.RemoteName;
        var strLocal = transferItem.LocalName;
        foreach (var item in listDir)
        {
            if (!IsSingleEntryName(item.Name))
            {
                continue;
            }

            if (item.IsDir)
            {
                transferItem.RemoteName = strRemote + "/" + item.Name;
                transferItem.LocalName = strLocal + "/" + item.Name;

                var result = await DownloadWebDir(transferItem);
                if (result == TaskState.Cancel || result == TaskState.Failed)
                {
                    return result;
                }
            }
            else
            {
                transferItem.RemoteName = strRemote + "/" + item.Name;
                transferItem.LocalName = strLocal + "/" + item.Name;

                TaskExist tryOldTask = transferItem.TaskExist;
                TaskState result;
                while (true)
                {
                    // DownloadWebFile selects the file's folder again on each attempt, so a retry
                    // does not depend on which folder the server last had selected.
                    result = await DownloadWebFile(transferItem);
                    //Task successed
                    if (result != TaskState.TryAgain)
                    {
                        break;
                    }

                    transferItem.TaskExist = TaskExist.Resume;
                    await transferItem.Delay();
                    await transferItem.Reset();
                }

                if (result == TaskState.Cancel || result == TaskState.Failed)
                {
                    return result;
                }

                transferItem.TaskExist = tryOldTask;
            }
        }

        return TaskState.Succeed;
    }

    /// <summary>
    /// Uploads the file.
    /// </summary>
    /// <returns>The file.</returns>
    /// <param name="transferItem">Transfer item.</param>
    public async Task<TaskState> UploadFile(TransferItem transferItem)
    {
        try
        {
            // Upload entry point. It mirrors DownloadFile: Reset first, then the protocol method,
            // and TryAgain if either throws.
            await transferItem.Reset();

            //Web
            if (transferItem.Protocol == Protocol.HTTP || transferItem.Protocol == Protocol.HTTPS)
            {
                return await UploadWebFile(transferItem);
            }
            else if (transferItem.Protocol == Protocol.SFTP)
            {
                return await UploadSFTPFile(transferItem);
            }
            else
            {
                return await UploadFTPFile(transferItem);
            }
        }
        catch (Exception e)
        {
            transferItem.Log(e.Message);
        }

        return TaskState.TryAgain;
    }

    public async Task<TaskState> UploadSFTPFile(TransferItem transferItem)
    {

        SftpFileStream stream = null;
        OnUploadStart(transferItem);
        
        // An item that already holds a FileStream reuses it. The finally block closes and drops
        // whichever stream the item holds, so the next file or attempt opens its own.
        if (transferItem.FileStream == null)
        {
            // The local file is opened for reading outside the try. If the open throws, the
            // exception goes straight to the caller.
            transferItem.FileStream = new FileStream(transferItem.LocalName, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        
        try
        {
            await Task.Run(
                () => {
                //Load file
                long nLength = 0;
                // The remote size is read only when the item is set to resume and the remote file
                // exists. Otherwise the upload starts at 0.
                if (transferItem.TaskExist == TaskExist.Resume && transferItem.SftpClient.Exists(transferItem.RemoteName))
                {
                    nLength = transferItem.SftpClient.Get(transferItem.RemoteName).Length;
                    
                }
                // A remote file longer than the local one cannot be a partial copy of it, so the
                // upload restarts. For example, remote 6000 and local 5000 give a fresh upload.
                if (nLength > transferItem.FileStream.Length)
                {
                    nLength = 0;
                }

                // Ten seconds for each SFTP operation started on this client from here on.
                transferItem.SftpClient.OperationTimeout = new TimeSpan(0,0,10);
                // OpenWrite keeps the bytes past what is written, so a fresh upload truncates.
                stream = nLength > 0 ? transferItem.SftpClient.OpenWrite(transferItem.RemoteName) : transferItem.SftpClient.Open(transferItem.RemoteName, FileMode.Create, FileAccess.Write);

                // A stream that cannot seek falls to the else branch and counts from 0, although
                // it was opened without truncating.
                if (nLength > 0 && stream.CanSeek)
                {
                    stream.Seek(nLength, SeekOrigin.Begin);
                    transferItem.FileStream.Seek(nLength, SeekOrigin.Begin);

                    transferItem.Transfered = nLength;

                    transferItem.Percent=nLength / transferItem.FileStream.Length;
                    transferItem.Size = transferItem.FileStream.Length;
                }
                else
                {
                    transferItem.Transfered = 0;
                    transferItem.Size = transferItem.FileStream.Length;
                }
                }
            );

            OnUploadProgress(transferItem);

            int count = 0;
            var file_buffer = new byte[bufferSize];
            var beforDT = System.DateTime.Now;
            var beforeTransfer = transferItem.Transfered;
            // The cancel check runs before each read. The last pass reads 0 bytes and writes 0
            // bytes before the loop ends.
            do
            {
                if (CheckCancel(transferItem))
                {
                    return TaskState.Cancel;
                }

                count = await transferItem.FileStream.ReadAsync(file_buffer, 0, file_buffer.Length);

                await stream.WriteAsync(file_buffer, 0, count);

                transferItem.Transfered += count;


                var ts = DateTime.Now.Subtract(beforDT);
                if (ts.TotalMilliseconds > 200)
                {
                    var speed = ((double)(transferItem.Transfered - beforeTransfer) / ts.TotalSeconds);
                    transferItem.Speed = (transferItem.Speed + speed) / 2.0;

                    OnUploadProgress(transferItem);

                    beforDT = System.DateTime.Now;
                    beforeTransfer= transferItem.Transfered;
                }
            }
            while (count > 0);

            OnUploadProgress(transferItem);

            // Size is the local file length, so success means every local byte after the resume
            // point was written in this attempt.
            if (transferItem.Transfered == transferItem.Size)
            {
                return TaskState.Succeed;
            }
            else
            {
                return TaskState.TryAgain;
            }

        }
        catch (Exception e)

        {
            GC.Collect();
            transferItem.Log(e.Message);

            if (CheckCancel(transferItem))
            {
                return TaskState.Cancel;
            }

            return TaskState.TryAgain;

        }

        finally
        {
            // The item's stream is set to null so that the next attempt or file opens the file it
            // names, not a closed handle.
            if (transferItem.FileStream != null)
            {
                transferItem.FileStream.Close();
                transferItem.FileStream.Dispose();
                transferItem.FileStream = null;
            }
            if (stream != null)
            {
                stream.Close();
                stream.Dispose();
            }
        }
    }

public async Task<TaskState> UploadFTPFile(TransferItem transferItem)
    {
        Stream stream = null;
        OnUploadStart(transferItem);

        if (transferItem.FileStream == null)
        {
            transferItem.FileStream = new FileStream(transferItem.LocalName, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        try
        {
            //Load file
            long nLength = 0;
            // Only the resume mode asks the server for the remote size. A negative or zero size
            // fails the nLength > 0 test below and leads to a fresh write.
            if (transferItem.TaskExist == TaskExist.Resume)
            {
                nLength = await transferItem.FtpClient.GetFileSizeAsync(transferItem.RemoteName);
            }
            if (nLength > transferItem.FileStream.Length)
            {
                nLength = 0;
            }


            if (nLength > 0)
            {
                // Append mode adds to the end of the remote file, so the local read position is
                // moved to the same offset. For example, 4000 bytes on the server means the file
                // is read from 4000.
                stream = await transferItem.FtpClient.OpenAppendAsync(transferItem.RemoteName);
                transferItem.FileStream.Seek(nLength, SeekOrigin.Begin);

                transferItem.Transfered = nLength;

                transferItem.Percent=nLength / transferItem.FileStream.Length;
                transferItem.Size = transferItem.FileStream.Length;
            }
            else
            {
                stream = await transferItem.FtpClient.OpenWriteAsync(transferItem.RemoteName);
                transferItem.Transfered = 0;
                transferItem.Size = transferItem.FileStream.Length;
            }

            OnUploadProgress(transferItem);

            int count = 0;
            byte[] file_buffer = new byte[bufferSize];
            var beforDT = System.DateTime.Now;
            var beforeTransfer = transferItem.Transfered;
            do
            {
                if (CheckCancel(transferItem))
                {
                    return TaskState.Cancel;
                }

                count = await transferItem.FileStream.ReadAsync(file_buffer, 0, file_buffer.Length);
                await stream.WriteAsync(file_buffer, 0, count);
                transferItem.Transfered += count;


                var ts = DateTime.Now.Subtract(beforDT);
                if (ts.TotalMilliseconds > 200)
                {
                    var speed = ((double)(transferItem.Transfered - beforeTransfer) / ts.TotalSeconds);
                    transferItem.Speed = (transferItem.Speed + speed) / 2.0;

                    OnUploadProgress(transferItem);

                    beforDT = System.DateTime.Now;
                    beforeTransfer= transferItem.Transfered;
                }
            }
            while (count > 0);

            OnUploadProgress(transferItem);
            // Closing the data stream ends the transfer, so the server can send the reply that the
            // next step waits for.
            stream.Close();

            //Avoid pending
            try
            {
                CancellationTokenSource ts = new CancellationTokenSource(io_timeout);
                await transferItem.FtpClient.GetReplyAsync(ts.Token);
            }
            catch (Exception e) {
                transferItem.Log(e.Message);
            }

            if (transferItem.Transfered == transferItem.Size)
            {
                return TaskState.Succeed;
            }
            else
            {
                return TaskState.TryAgain;
            }

        }
        catch (Exception e)

        {

            GC.Collect();
            transferItem.Log(e.Message);

            if (CheckCancel(transferItem))
            {
                return TaskState.Cancel;
            }

            return TaskState.TryAgain;

        }
        finally
        {
            if (transferItem.FileStream != null)
            {
                transferItem.FileStream.Close();
                transferItem.FileStream.Dispose();
                transferItem.FileStream = null;
            }

            if (stream != null)
            {
                stream.Close();
                stream.Dispose();
            }
        }
    }
    /// <summary>
    /// Uploads the web file.
    /// </summary>
    /// <returns>The web file.</returns>
    /// <param name="transferItem">Transfer item.</param>
    public async Task<TaskState> UploadWebFile(TransferItem transferItem)
    {
        OnUploadStart(transferItem);

        // Split the same way as in DownloadWebFile. The folder goes to chdir, and the name is used
        // for the size query and the multipart filename.
        string path = transferItem.RemoteName;
        string dir = path.Substring(0, path.LastIndexOf("/"));
        string strName = path.Substring(path.LastIndexOf("/") + 1, path.Length - path.LastIndexOf("/") - 1);


        Uri uri = new Uri(transferItem.Host + "/chdir.html?dir=" + Uri.EscapeDataString(dir));
        var response = await GetWebResponseText(uri, transferItem.Cookies);

        if (response == "Operation successful!")
        {
            //Load File
            long nLength = 0;

            if (transferItem.TaskExist == TaskExist.Resume)
            {
                uri = new Uri(transferItem.Host + "/filesize.html?filename=" + Uri.EscapeDataString(strName));
                response = await GetWebResponseText(uri, transferItem.Cookies);
                // "0" means nothing to resume. Any other text that is not a number, including an
                // error message, falls to 0 through the catch.
                if (response != "0")
                {
                    try
                    {
                        nLength = long.Parse(response);
                    }
                    catch (Exception)
                    {
                        nLength = 0;
                    }
                }
            }

            Stream stream = null;
            // Opened only after chdir succeeded. A failed chdir returns without touching the
            // item's stream.
            if (transferItem.FileStream == null)
            {
                transferItem.FileStream = new FileStream(transferItem.LocalName, FileMode.Open, FileAccess.Read, FileShare.Read);
            }

            try
            {
                if (nLength > transferItem.FileStream.Length)
                {
                    nLength = 0;
                }


                uri = new Uri(transferItem.Host + "/uploadok.html");
                var request = (HttpWebRequest)HttpWebRequest.Create(uri);
                // With buffering off, ContentLength must be set before GetRequestStream, and the
                // bytes written must match it exactly.
                request.AllowWriteStreamBuffering = false;
                request.CookieContainer = new CookieContainer();
                request.CookieContainer.Add(uri, transferItem.Cookies);

                request.Method = "POST";

                // One form part named "file" carries the name and binary content type. The blank
                // line ends the part headers, and the file bytes follow directly.
                string fileHeader = "--" + BOUNDARY + "\r\n";
                fileHeader += "Content-Disposition: form-data; name=\"file\"; filename=\"" + strName + "\"\r\n";
                fileHeader += "Content-Type: application/octet-stream\r\n\r\n";
                byte[] buffer = encoding.GetBytes(fileHeader);

                request.ContentType = "multipart/form-data; boundary=" + BOUNDARY;
                request.KeepAlive = true;
                request.UserAgent = "shockwave flash";

                //文件大小为分割文件头和文件和结束标志部分的大小

                long files_length = buffer.Length;
                files_length += transferItem.FileStream.Length;
                files_length += encoding.GetBytes("\r\n--" + BOUNDARY + "--").Length;


                if (nLength != 0)
                {
                    request.AddRange(nLength);

                    // Worked example: a 150-byte header, a 10000-byte file and a 20-byte trailer
                    // give 10170. Resuming at 4000 declares 6170, because only the last 6000 file
                    // bytes are sent after the full header.
                    request.ContentLength = files_length - nLength;

                    transferItem.FileStream.Seek(nLength, SeekOrigin.Begin);

                    transferItem.Transfered = nLength;

                    transferItem.Percent=nLength / transferItem.FileStream.Length;
                    transferItem.Size = transferItem.FileStream.Length;
                }
                else
                {
                    request.ContentLength = files_length;
                    transferItem.Transfered = 0;
                    transferItem.Size = transferItem.FileStream.Length;
                }

                // Null here means the request stream could not be opened or timed out, and the
                // caller retries.
                stream = await GetRequestStream(request);

                if (stream==null)
                {
                    return TaskState.TryAgain;
                }

                // The part header is written before the file bytes and is not counted in
                // Transfered, so progress covers only file content.
                await stream.WriteAsync(buffer, 0, buffer.Length);

                OnUploadProgress(transferItem);

                int count = 0;
                byte[] file_buffer = new byte[bufferSize];
                var beforDT = System.DateTime.Now;
                var beforeTransfer = transferItem.Transfered;
                do
                {
                    if (CheckCancel(transferItem))
                    {
                        return TaskState.Cancel;
                    }

                    count = await transferItem.FileStream.ReadAsync(file_buffer, 0, file_buffer.Length);
                    await stream.WriteAsync(file_buffer, 0, count);
                    transferItem.Transfered += count;

                    var ts = DateTime.Now.Subtract(beforDT);
                    if (ts.TotalMilliseconds > 200)
                    {
                        var speed = ((double)(transferItem.Transfered - beforeTransfer) / ts.TotalSeconds);
                        transferItem.Speed = (transferItem.Speed + speed) / 2.0;

                        OnUploadProgress(transferItem);

                        beforDT = System.DateTime.Now;
                        beforeTransfer= transferItem.Transfered;
                    }
                }
                while (count > 0);

                // The closing delimiter ends the multipart body. Its byte count is the last term
                // of the ContentLength sum.
                buffer = encoding.GetBytes("\r\n--" + BOUNDARY + "--");
                await stream.WriteAsync(buffer, 0, buffer.Length);

                OnUploadProgress(transferItem);

                response = await GetRequestRespondText(request);
                // The server reports the result in its reply body. Without this text the attempt
                // is logged and retried, even if every byte was sent.
                if (response.IndexOf("Upload successful!") >= 0)
                {
                    if (transferItem.Transfered == transferItem.Size)
                    {
                        return TaskState.Succeed;
                    }
                    else
                    {
                        return TaskState.TryAgain;
                    }
                }
                else
                {
                    transferItem.Log(response);
                    return TaskState.TryAgain;
                }
            }
            catch (Exception e)

            {
                GC.Collect();
                transferItem.Log(e.Message);

                if (CheckCancel(transferItem))
                {
                    return TaskState.Cancel;
                }

                return TaskState.TryAgain;

            }
            finally
            {
                if (transferItem.FileStream != null)
                {
                    transferItem.FileStream.Close();
                    transferItem.FileStream.Dispose();
                    transferItem.FileStream = null;
                }
                if (stream != null)
                {
                    stream.Close();
                    stream.Dispose();
                }
            }

        }
        else
        {
            // A failed chdir is logged with whatever text came back and reported as TryAgain.
            transferItem.Log(response);
            return TaskState.TryAgain;
        }

    }
    /// <summary>
    /// Uploads the dir.
    /// </summary>
    /// <returns>The dir.</returns>
    /// <param name="transferItem">Transfer item.</param>
    public async Task<TaskState> UploadDir(TransferItem transferItem)
    {
        try
        {
            // Folder upload entry point with the same dispatch as DownloadDir.
            await transferItem.Reset();

            //Web
            if ((transferItem.Protocol == Protocol.HTTP || transferItem.Protocol == Protocol.HTTPS))
            {
                return await UploadWebDir(transferItem);
            }
            else if (transferItem.Protocol == Protocol.SFTP)
            {
                return await UploadSFTPDir(transferItem);
            }
            else
            {
                return await UploadFTPDir(transferItem);
            }
        }
        catch (Exception e)
        {
            transferItem.Log(e.Message);
        }

        return TaskState.TryAgain;

    }

    public async Task<TaskState> UploadFTPDir(TransferItem transferItem)
    {
        var strLocal = transferItem.LocalName;
        var strRemote = transferItem.RemoteName;

        // The remote folder must exist before its files are written. The loop retries with a delay
        // and a reset until creation succeeds or the task is cancelled.
        while (!await CreateFTPDirectory(transferItem))
        {
            transferItem.Log("Failed to create dir: " + strRemote);

            if (CheckCancel(transferItem))
            {
                return TaskState.Cancel;
            }

            await transferItem.Delay();
            await transferItem.Reset();
        }

        //Upload
        List<WingFileInfo> listDir=WingHelper.ListDir(strLocal, false);

        foreach (var item in listDir)
        {
            // The local listing is read once per level. Only "." and ".." are filtered here,
            // unlike the download walkers' name check.
            if (item.Name == "." || item.Name == "..")
            {
                continue;
            }

            if (item.Dir)
            {
                transferItem.RemoteName = strRemote + "/" + item.Name;
                transferItem.LocalName = strLocal + "/" + item.Name;

                // Recursion rewrites the item's names. The saved strLocal and strRemote rebuild
                // each sibling path afterwards.
                var result = await UploadFTPDir(transferItem);
                if (result == TaskState.Cancel || result == TaskState.Failed)
                {
                    return result;
                }
            }
            else
            {
                transferItem.RemoteName = strRemote + "/" + item.Name;
                transferItem.LocalName = strLocal + "/" + item.Name;

                TaskExist tryOldTask = transferItem.TaskExist;
                TaskState result;
                while (true)
                {
                    result = await UploadFTPFile(transferItem);
                    //Task successed
                    if (result != TaskState.TryAgain)
                    {
                        break;
                    }

                    transferItem.TaskExist = TaskExist.Resume;
                    await transferItem.Delay();
                    await transferItem.Reset();
                }


                if (result == TaskState.Cancel || result == TaskState.Failed)
                {
                    return result;
                }

                transferItem.TaskExist = tryOldTask;
            }
        }

        return TaskState.Succeed;
    }

    public async Task<TaskState> UploadSFTPDir(TransferItem transferItem)
    {
        var strLocal = transferItem.LocalName;
        var strRemote = transferItem.RemoteName;

        // Same walk as UploadFTPDir over SFTP. CreateSFTPDirectory treats an existing folder as
        // success, so a retried walk can recreate folders it already made.
        while (!await CreateSFTPDirectory(transferItem))
        {
            transferItem.Log("Failed to create dir: " + strRemote);

            if (CheckCancel(transferItem))
            {
                return TaskState.Cancel;
            }

            await transferItem.Delay();
            await transferItem.Reset();
        }

        //Upload
        List<WingFileInfo> listDir=WingHelper.ListDir(strLocal, false);

        foreach (var item in listDir)
        {
            if (item.Name == "." || item.Name == "..")
            {
                continue;
            }

            if (item.Dir)
            {
                transferItem.RemoteName = strRemote + "/" + item.Name;
                transferItem.LocalName = strLocal + "/" + item.Name;

                var result = await UploadSFTPDir(transferItem);
                if (result == TaskState.Cancel || result == TaskState.Failed)
                {
                    return result;
                }
            }
            else
            {
                transferItem.RemoteName = strRemote + "/" + item.Name;
                transferItem.LocalName = strLocal + "/" + item.Name;

                TaskExist tryOldTask = transferItem.TaskExist;
                TaskState result;
                while (true)
                {
                    result = await UploadSFTPFile(transferItem);
                    //Task successed
                    if (result != TaskState.TryAgain)
                    {
                        break;
                    }

                    transferItem.TaskExist = TaskExist.Resume;
                    await transferItem.Delay();
                    await transferItem.Reset();
                }


                if (result == TaskState.Cancel || result == TaskState.Failed)
                {
                    return result;
                }

                transferItem.TaskExist = tryOldTask;
            }
        }

        return TaskState.Succeed;
    }

    /// <summary>
    /// Uploads the web dir.
    /// </summary>
    /// <returns>The web dir.</returns>
    /// <param name="transferItem">Transfer item.</param>
    public async Task<TaskState> UploadWebDir(TransferItem transferItem)
    {
        var strLocal = transferItem.LocalName;
        var strRemote = transferItem.RemoteName;

        // For the web protocol, an existing folder counts as created through the server's "already
        // exists" reply.
        while (!await CreateWebDirectory(transferItem))
        {
            transferItem.Log("Failed to create dir: " + strRemote);

            if (CheckCancel(transferItem))
            {
                return TaskState.Cancel;
            }

            await transferItem.Delay();
            await transferItem.Reset();
        }

        //Upload
        List<WingFileInfo> listDir=WingHelper.ListDir(strLocal, false);

        // Every listed entry is used here, and each one becomes one more path level under
        // strRemote and strLocal.
        foreach (var item in listDir)
        {
            if (item.Dir)
            {
                transferItem.RemoteName = strRemote + "/" + item.Name;
                transferItem.LocalName = strLocal + "/" + item.Name;

                var result = await UploadWebDir(transferItem);
                if (result == TaskState.Cancel || result == TaskState.Failed)
                {
                    return result;
                }
            }
            else
            {
                transferItem.RemoteName = strRemote + "/" + item.Name;
                transferItem.LocalName = strLocal + "/" + item.Name;

                TaskExist tryOldTask = transferItem.TaskExist;
                TaskState result;
                while (true)
                {
                    result = await UploadWebFile(transferItem);
                    //Task successed
                    if (result != TaskState.TryAgain)
                    {
                        break;
                    }

                    transferItem.TaskExist = TaskExist.Resume;
                    await transferItem.Delay();
                    await transferItem.Reset();
                }


                if (result == TaskState.Cancel || result == TaskState.Failed)
                {
                    return result;
                }

                transferItem.TaskExist = tryOldTask;
            }
        }

        return TaskState.Succeed;
    }
    /// <summary>
    /// Retries the transfer.
    /// </summary>
    /// <returns>The transfer.</returns>
    /// <param name="transferItem">Transfer item.</param>
    public async Task<bool> RetryTransfer(TransferItem transferItem)
    {
        // The folder walks leave the item's names pointing at the last entry they visited.
        // Restoring the task's own paths makes the rerun start at the top.
        transferItem.RemoteName = transferItem.TaskRemoteName;
        transferItem.LocalName = transferItem.TaskLocalName;
        transferItem.Restart();
        TaskState result;
        // Folder tasks run once, because the walkers already retry each file. File tasks loop
        // below.
        if (transferItem.TaskType == TaskType.DownloadDir)
            result = await DownloadDir(transferItem);
        else if (transferItem.TaskType == TaskType.UploadDir)
            result = await UploadDir(transferItem);
        else
        {
            bool upload = transferItem.TaskType == TaskType.UploadFile;
            // The same loop as MainPage: every further attempt resumes.
            while ((result = upload ? await UploadFile(transferItem) : await DownloadFile(transferItem)) == TaskState.TryAgain)
            {
                await transferItem.Delay();
                transferItem.TaskExist = TaskExist.Resume;
            }
        }
        // Records the final state on the item before any page refresh.
        transferItem.SetTransferResult(result);
        // As after the first run, the page that shows the written folder reloads.
        if (result == TaskState.Succeed && (transferItem.TaskType == TaskType.UploadFile || transferItem.TaskType == TaskType.UploadDir))
            ((Views.MainPage)App.GetPage(MenuType.Main)).Refresh(transferItem.TaskRemoteName.Substring(0, transferItem.TaskRemoteName.LastIndexOf('/') + 1));
        else if (result == TaskState.Succeed)
            ((Views.LocalFilePage)App.GetPage(MenuType.Local)).Refresh(WingHelper.WithSeparator(Path.GetDirectoryName(transferItem.TaskLocalName)));
        // Refresh examples: an upload to "/pub/a.txt" reloads "/pub/", and a download to a local
        // file reloads its parent folder. The bool is true only for Succeed.
        return result == TaskState.Succeed;
    }

    /// <summary>
    /// Creates the FTP directory.
    /// </summary>
    /// <returns>The FTP directory.</returns>
    /// <param name="transferItem">Transfer item.</param>
    public async Task<bool> CreateFTPDirectory(TransferItem transferItem)
    {
        try
        {
            // The client skips a name that is already taken, so only an existing folder counts.
            return await transferItem.FtpClient.CreateDirectoryAsync(transferItem.RemoteName) || await transferItem.FtpClient.DirectoryExistsAsync(transferItem.RemoteName);
        }
        catch (Exception e)
        {
            // Logging and then returning false hands the retry to the caller's loop.
            transferItem.Log(e.Message);
            return false;
        }
    }

    public async Task<bool> CreateSFTPDirectory(TransferItem transferItem)
    {
        bool result = false;

        // SSH.NET calls block, so creation runs on the thread pool. An SshException counts as
        // success only when the existing path is a directory. If the lookup in that handler
        // throws, the exception leaves this method.
        await Task.Run(
            () => {
            try
            {
                transferItem.SftpClient.CreateDirectory(transferItem.RemoteName);
                result = true;
            }
            catch (SshException)
            {
                // If the directory already exists, we don't need to error out.
                if (transferItem.SftpClient.Get(transferItem.RemoteName).IsDirectory)
                {
                    // ok
                    result = true;
                }
            }
            catch (Exception e)
            {
                result = false;
                transferItem.Log(e.Message);
            }

            return;
        }
        );
        return result;
    }

    /// <summary>
    /// Creats the web directory.
    /// </summary>
    /// <returns>The web directory.</returns>
    /// <param name="transferItem">Transfer item.</param>
    public async Task<bool> CreateWebDirectory(TransferItem transferItem)
    {
        try
        {
            // The remote path is sent escaped as one query value. The server creates it relative
            // to its own root handling.
            Uri uri = new Uri(transferItem.Host + "/mkdir.html?dir=" + Uri.EscapeDataString(transferItem.RemoteName));

            string content = await GetWebResponseText(uri, transferItem.Cookies);

            // Both replies mean the folder can be used, so an existing folder is not an error for
            // the upload walker.
            if (content == "Operation successful!" || content == "Error: file already exists")
            {
                return true;
            }

            transferItem.Log(content);

            return false;
        }
        catch (Exception e)
        {
            transferItem.Log(e.Message);
            return false;
        }
    }

    public bool AcceptAllCertifications(object sender, X509Certificate certification, X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
        // The connection is accepted only when the platform found no SSL policy errors. Any name
        // mismatch, untrusted chain or unavailable certificate causes a rejection.
        return sslPolicyErrors == SslPolicyErrors.None;
    }

}
}
