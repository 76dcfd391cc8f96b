// Stand-in for the phone platform that hosts the app (the Android/iOS renderers are not rebuilt).
// It gives Xamarin.Forms' core what a platform gives it: a UI thread with its SynchronizationContext,
// timers, named sizes, an isolated store, Application.Properties kept in a file, pages that are
// platform-enabled as they join the app, and the app's device services. Nothing is drawn: alerts and
// action sheets are answered from Answers (else cancelled), and what would reach the device
// (toasts, shares, players, opened URIs, quit) is printed and recorded in Log.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace PlatformStandIn
{
    public static class Host
    {
        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        static Thread uiThread;

        /// <summary>"Android" or "iOS"; Device.RuntimePlatform reads it.</summary>
        public static string RuntimePlatform { get; set; } = Device.Android;
        public static string DataDir { get; private set; }
        public static string StorageRoot { get; private set; }
        public static string DownloadFolder => Path.Combine(StorageRoot, "Download");

        /// <summary>What reached the device, as "kind: value" lines.</summary>
        public static readonly List<string> Log = new List<string>();
        /// <summary>Answers for the next dialogs: a bool for an alert, a button text for an action sheet.</summary>
        public static readonly Queue<object> Answers = new Queue<object>();
        /// <summary>Exceptions that escaped to the UI thread.</summary>
        public static readonly List<Exception> Errors = new List<Exception>();

        /// <summary>What the album picker returns next (null: cancelled).</summary>
        public static List<FTPRush.UploadParam> AlbumPick { get; set; }
        /// <summary>What the file picker returns next (null: cancelled).</summary>
        public static string FilePick { get; set; }
        public static bool VlcInstalled { get; set; }

        public static void Record(string kind, string value)
        {
            lock (Log)
                Log.Add(kind + ": " + value);
            Console.WriteLine("[" + kind + "] " + value);
        }

        public static bool Logged(string kind, string value)
        {
            lock (Log)
                return Log.Contains(kind + ": " + value);
        }

        /// <summary>
        /// Starts the UI thread and registers the platform; dataDir keeps the app's files, storageRoot
        /// is the device storage that the Local tab browses.
        /// </summary>
        public static void Init(string dataDir, string storageRoot)
        {
            DataDir = dataDir;
            StorageRoot = storageRoot;
            Directory.CreateDirectory(dataDir);
            Directory.CreateDirectory(DownloadFolder);
            if (uiThread != null)
                return;
            uiThread = new Thread(Loop) { IsBackground = true, Name = "UI" };
            uiThread.Start();
            Invoke(() =>
            {
                Device.PlatformServices = new PlatformServices();
                Device.Info = new StandInDeviceInfo();
                Device.SetIdiom(TargetIdiom.Phone);
                DependencyService.Register<ISystemResourcesProvider, SystemResources>();
                DependencyService.Register<IDeserializer, PropertiesFile>();
                DependencyService.Register<FTPRush.IDeviceService, DeviceService>();
                MessagingCenter.Subscribe<Page, AlertArguments>(typeof(Host), Page.AlertSignalName, (page, args) =>
                {
                    bool answer = Next(args.Title + ": " + args.Message) as bool? ?? false;
                    Record("alert", args.Title + ": " + args.Message + " -> " + (answer ? args.Accept : args.Cancel));
                    args.SetResult(answer);
                });
                MessagingCenter.Subscribe<Page, ActionSheetArguments>(typeof(Host), Page.ActionSheetSignalName, (page, args) =>
                {
                    string answer = Next(args.Title) as string ?? args.Cancel;
                    Record("sheet", args.Title + " [" + string.Join(", ", args.Buttons) + "] -> " + answer);
                    args.SetResult(answer);
                });
            });
        }

        static object Next(string dialog)
        {
            lock (Answers)
                return Answers.Count > 0 ? Answers.Dequeue() : null;
        }

        public static void Answer(params object[] answers)
        {
            lock (Answers)
                foreach (var answer in answers)
                    Answers.Enqueue(answer);
        }

        static void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new UiContext());
            foreach (var action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    lock (Errors)
                        Errors.Add(ex);
                    Console.WriteLine("[error] " + ex);
                }
            }
        }

        internal static bool OnUiThread => Thread.CurrentThread == uiThread;

        internal static void Post(Action action) => queue.Add(action);

        /// <summary>Runs on the UI thread and waits for it; exceptions come back to the caller.</summary>
        public static T Invoke<T>(Func<T> func)
        {
            if (OnUiThread)
                return func();
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(() =>
            {
                try { done.SetResult(func()); }
                catch (Exception ex) { done.SetException(ex); }
            });
            return done.Task.GetAwaiter().GetResult();
        }

        public static void Invoke(Action action) => Invoke(() => { action(); return true; });

        /// <summary>Waits until the condition, read on the UI thread, holds.</summary>
        public static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!Invoke(condition))
            {
                if (DateTime.UtcNow > end)
                    throw new TimeoutException("The app did not reach the awaited state");
                Thread.Sleep(50);
            }
        }

        /// <summary>Creates the app on the UI thread, makes its pages platform-enabled and starts it.</summary>
        public static T Start<T>(Func<T> create) where T : Application => Invoke(() =>
        {
            var app = create();
            app.DescendantAdded += (sender, e) => Enable(e.Element);
            app.PageAppearing += (sender, page) => Enable(page);
            EnableTree(app.MainPage);
            typeof(Application).GetMethod("SendStart", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(app, null);
            return app;
        });

        /// <summary>The device's Back button: the top popup first, else the app's pages.</summary>
        public static bool Back() => Invoke(() =>
        {
            var popups = PopupNavigation.Instance.PopupStack;
            return popups.Count > 0 ? popups[popups.Count - 1].SendBackButtonPressed() : Application.Current.MainPage.SendBackButtonPressed();
        });

        static readonly PropertyInfo isPlatformEnabled =
            typeof(VisualElement).GetProperty("IsPlatformEnabled", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        static void Enable(Element element)
        {
            if (element is Page page && !(bool)isPlatformEnabled.GetValue(page))
                isPlatformEnabled.SetValue(page, true);
        }

        static void EnableTree(Element element)
        {
            Enable(element);
            foreach (var child in ((IElementController)element).LogicalChildren.ToList())
                EnableTree(child);
        }

        class UiContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => Host.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));
        }
    }
}
