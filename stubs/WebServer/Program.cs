// Usage: dotnet run --project stubs/WebServer -- <folder> <port> <user> <password> [certificate.pfx]
using System;
using System.Security.Cryptography.X509Certificates;
using WebServer;

if (args.Length < 4)
{
    Console.Error.WriteLine("usage: WebServer <folder> <port> <user> <password> [certificate.pfx]");
    return 2;
}
var server = new WebFileServer(args[0], args[2], args[3]);
await server.StartAsync(int.Parse(args[1]), args.Length > 4 ? X509CertificateLoader.LoadPkcs12FromFile(args[4], "") : null);
Console.WriteLine("Serving " + args[0] + " on 127.0.0.1:" + args[1]);
await System.Threading.Tasks.Task.Delay(System.Threading.Timeout.Infinite);
return 0;
