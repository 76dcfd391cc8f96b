using System;
using System.IO;
using System.Net;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using FluentFTP;
using Renci.SshNet;

namespace FTPRush.ViewModels
{
    /// <summary>
    /// One task of the Transfer tab. It opens its own connection, so a transfer does not share the
    /// Remote tab's session.
    /// </summary>
    public class TransferItem : ObservableObject
    {
        long transfered, size;
        double speed, percent;
        string taskSize, remoteName, localName, error;
        TaskState taskState;

        public string Host { get; set; }
        public int Port { get; set; }
        public Protocol Protocol { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string TaskRemoteName { get; set; }
        public string TaskLocalName { get; set; }
        public TaskType TaskType { get; set; }
        public TaskExist TaskExist { get; set; }
        public Stream FileStream { get; set; }

        public FtpClient FtpClient { get; private set; }
        public SftpClient SftpClient { get; private set; }
        public CookieCollection Cookies { get; private set; }
        public CancellationTokenSource CancelTokenSource { get; } = new CancellationTokenSource();

        public string RemoteName { get => remoteName; set { SetProperty(ref remoteName, value); OnPropertyChanged(nameof(RelativeFileName)); } }
        public string LocalName { get => localName; set { SetProperty(ref localName, value); OnPropertyChanged(nameof(RelativeFileName)); } }
        public long Transfered { get => transfered; set => SetProperty(ref transfered, value); }
        public long Size { get => size; set => SetProperty(ref size, value); }
        public double Speed { get => speed; set { SetProperty(ref speed, value); OnPropertyChanged(nameof(SpeedString)); } }
        public double Percent { get => percent; set { SetProperty(ref percent, value); OnPropertyChanged(nameof(PercentString)); } }
        public string TaskSize { get => taskSize; set => SetProperty(ref taskSize, value); }
        public TaskState TaskState { get => taskState; private set => SetProperty(ref taskState, value); }
        public string Error { get => error; private set => SetProperty(ref error, value); }

        bool IsUpload => TaskType == TaskType.UploadFile || TaskType == TaskType.UploadDir;
        public string Name => Path.GetFileName(IsUpload ? TaskLocalName : TaskRemoteName);
        public string TaskName => (IsUpload ? "Upload " : "Download ") + Name;
        public string Image => IsUpload ? "upload.png" : "download.png";
        public string ProtocolString => Protocol.ToString();
        public string PercentString => string.Format("{0:0}%", Percent * 100);
        public string SpeedString => DoubleExtensions.FormatBytes(Speed) + "/s";

        /// <summary>
        /// The entry being moved, relative to the task's own folder (the file name for a file task).
        /// </summary>
        public string RelativeFileName
        {
            get
            {
                string root = IsUpload ? TaskLocalName : TaskRemoteName, current = IsUpload ? LocalName : RemoteName;
                return root != null && current != null && current.StartsWith(root) && current != root
                    ? current.Substring(root.Length).TrimStart('/') : Name;
            }
        }

        /// <summary>
        /// Opens a new connection before an attempt, with the connection timeout setting.
        /// </summary>
        public async Task Reset()
        {
            // A cancelled task makes no further attempt, so its next step ends as Cancel.
            if (CancelTokenSource.IsCancellationRequested)
                return;
            FtpClient?.Dispose();
            SftpClient?.Dispose();
            var timeout = TimeSpan.FromSeconds(SettingViewModel.Instance().TimeOut);
            if (Protocol == Protocol.HTTP || Protocol == Protocol.HTTPS)
            {
                var client = new WingWebClient { Host = Host, UserName = UserName, Password = Password };
                await client.LoginWeb();
                Cookies = client.cookies;
            }
            else if (Protocol == Protocol.SFTP)
            {
                SftpClient = new SftpClient(Host, Port, UserName, Password) { OperationTimeout = timeout };
                SftpClient.ConnectionInfo.Timeout = timeout;
                await Task.Run(() => SftpClient.Connect());
            }
            else
            {
                FtpClient = new FtpClient(Host, Port, new NetworkCredential(UserName, Password))
                {
                    EncryptionMode = Protocol == Protocol.FTPSE ? FtpEncryptionMode.Explicit
                        : Protocol == Protocol.FTPSI ? FtpEncryptionMode.Implicit : FtpEncryptionMode.None,
                    SslProtocols = SslProtocols.Tls12,
                    ConnectTimeout = (int)timeout.TotalMilliseconds,
                };
                FtpClient.ValidateCertificate += (control, e) => e.Accept = e.PolicyErrors == System.Net.Security.SslPolicyErrors.None;
                // ConnectAsync does not apply ConnectTimeout, so the token bounds the connect.
                await FtpClient.ConnectAsync(new CancellationTokenSource(timeout).Token);
            }
        }

        /// <summary>
        /// The pause between attempts; it ends early on cancel.
        /// </summary>
        public async Task Delay()
        {
            try
            {
                await Task.Delay(1000, CancelTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
            }
        }

        public void Log(string msg) => Error = msg;

        /// <summary>
        /// Succeed and Cancel stand; any other end is a failure, which the Transfer tab offers to retry.
        /// </summary>
        public void SetTransferResult(TaskState state) =>
            TaskState = state == TaskState.Succeed || state == TaskState.Cancel ? state : TaskState.Failed;

        /// <summary>
        /// Marks a task as running again before a retry; the failed attempt's error goes.
        /// </summary>
        public void Restart()
        {
            TaskState = TaskState.Running;
            Error = null;
        }

        /// <summary>
        /// Stops the task and takes it off the Transfer tab.
        /// </summary>
        public void Cancel()
        {
            CancelTokenSource.Cancel();
            TransferManager.Instance().TransferViewModel.Items.Remove(this);
        }
    }
}
