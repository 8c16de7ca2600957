// Stand-in for the licensing server: listens on 127.0.0.1 (port from the first argument, default 8094), logs each request
// (method, target, scheme of the Authorization header) and refuses it with 403. Reached as an HTTP proxy too, so targets
// may come in absolute form (POST http://licensing.example/... HTTP/1.1).
using System;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

var port = args.Length > 0 ? int.Parse(args[0]) : 8094;
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
var app = builder.Build();
app.Run(context =>
{
    var target = context.Features.Get<IHttpRequestFeature>()!.RawTarget;
    var scheme = context.Request.Headers.Authorization.ToString().Split(' ')[0];
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {context.Request.Method} {target} Authorization: {(scheme.Length > 0 ? scheme : "(none)")} -> 403");
    context.Response.StatusCode = StatusCodes.Status403Forbidden;
    return Task.CompletedTask;
});
app.Start();
Console.WriteLine($"Licensing server stand-in listening on 127.0.0.1:{port}, refusing every request");
app.WaitForShutdown();
