// The start: does the host's part (the platform stand-in), creates the real App, starts it and
// prints what the first screen shows. Usage: dotnet run --project example [data folder] [storage folder]
using System;
using System.IO;
using System.Linq;
using FTPRush;
using FTPRush.Views;
using PlatformStandIn;
using Xamarin.Forms;

string dataDir = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "ftprush", "data");
string storage = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "ftprush", "storage");
Host.Init(dataDir, storage);
var app = Host.Start(() => new App());
Host.Invoke(() =>
{
    Console.WriteLine("Tabs: " + string.Join(" | ", App.m_rootPage.Children.Select(page => page.Title)));
    var servers = (ServersPage)App.GetPage(FTPRush.ViewModels.MenuType.Login);
    Console.WriteLine(servers.Title + ":");
    foreach (var server in servers.ViewModel.Items)
        Console.WriteLine("  " + server.Protocol + " " + server.Address + ":" + server.Port + " " + server.UserName);
});
