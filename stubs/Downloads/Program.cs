// Stand-in for the downloads server: serves the files of a folder (version.txt, the installer) on 127.0.0.1
// only to requests carrying the given Basic credentials (401 otherwise); the path's last segment names the file.
// Usage: Downloads <folder> <user> <password> [port, default 8095]
using System;
using System.IO;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

var folder = Path.GetFullPath(args[0]);
var authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{args[1]}:{args[2]}"));
var port = args.Length > 3 ? int.Parse(args[3]) : 8095;
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
var app = builder.Build();
app.Run(async context =>
{
    var file = Path.Combine(folder, Path.GetFileName(context.Request.Path.Value ?? ""));
    context.Response.StatusCode = context.Request.Headers.Authorization != authorization ? StatusCodes.Status401Unauthorized
        : File.Exists(file) ? StatusCodes.Status200OK : StatusCodes.Status404NotFound;
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {context.Request.Method} {context.Request.Path} -> {context.Response.StatusCode}");
    if (context.Response.StatusCode == StatusCodes.Status200OK)
    {
        context.Response.ContentLength = new FileInfo(file).Length;
        await context.Response.SendFileAsync(file);
    }
});
app.Start();
Console.WriteLine($"Downloads stand-in serving {folder} on 127.0.0.1:{port}");
app.WaitForShutdown();
