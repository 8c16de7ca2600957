// Stand-in for EmbedIO: the web server calls of LicenseServerBase and its helpers, handed on to
// ASP.NET Core's Kestrel. Modules run in registration order; the first that handles a request ends it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace EmbedIO
{
    public enum HttpListenerMode
    {
        EmbedIO
    }

    public sealed class WebServerOptions
    {
        internal List<string> UrlPrefixes { get; } = new List<string>();

        internal X509Certificate2 Certificate { get; private set; }

        public WebServerOptions WithUrlPrefix(string urlPrefix)
        {
            UrlPrefixes.Add(urlPrefix);
            return this;
        }

        /// <summary>
        /// The mode is ignored in this stub, whereas EmbedIO uses it to choose between its own
        /// listener and the Microsoft HttpListener.
        /// </summary>
        public WebServerOptions WithMode(HttpListenerMode mode) => this;

        public WebServerOptions WithCertificate(X509Certificate2 certificate)
        {
            Certificate = certificate;
            return this;
        }
    }

    public sealed class WebServer : IDisposable
    {
        private readonly WebServerOptions options = new WebServerOptions();
        private readonly List<WebModuleBase> modules = new List<WebModuleBase>();
        private readonly TaskCompletionSource stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        private WebApplication app;

        public WebServer(Action<WebServerOptions> configure)
        {
            configure(options);
        }

        public WebServer WithModule(WebModuleBase module)
        {
            modules.Add(module);
            return this;
        }

        public WebServer WithStaticFolder(string baseRoute, string folderPath, bool isImmutable, Action<FileModule> configure)
        {
            var module = new FileModule(baseRoute, folderPath, isImmutable);
            configure?.Invoke(module);
            return WithModule(module);
        }

        public WebServer OnAny(string baseRoute, Func<IHttpContext, Task> handler) => WithModule(new ActionModule(baseRoute, handler));

        /// <summary>
        /// Starts listening before it returns; a listener that cannot start (a taken port) faults the
        /// returned task, as an async method's failure does. The task ends when the server is disposed.
        /// </summary>
        public Task RunAsync()
        {
            // Unlike EmbedIO's RunAsync, this one takes no cancellation token, so its task can end
            // only through Dispose.
            var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
            // No console lifetime: the host that owns this server handles Ctrl+C and SIGTERM.
            builder.Services.AddSingleton<IHostLifetime, NoLifetime>();
            builder.WebHost.UseKestrelCore().ConfigureKestrel(kestrel =>
            {
                kestrel.AllowSynchronousIO = true;
                var bound = new HashSet<(IPAddress, int)>();
                foreach (var prefix in options.UrlPrefixes.Where(p => !string.IsNullOrWhiteSpace(p)))
                {
                    var address = BindingAddress.Parse(prefix);
                    IPAddress[] ips;
                    if (address.Host == "*" || address.Host == "+")
                        ips = new[] { IPAddress.IPv6Any };
                    else if (IPAddress.TryParse(address.Host, out var ip))
                        ips = new[] { ip };
                    else if (bound.Any(b => b.Item2 == address.Port))
                        continue; // a host name on a port already bound is served there
                    else
                        ips = Dns.GetHostAddresses(address.Host);

                    foreach (var ip in ips.Where(ip => bound.Add((ip, address.Port))))
                    {
                        if (ip.Equals(IPAddress.IPv6Any))
                            kestrel.ListenAnyIP(address.Port, listen => UseScheme(listen, address));
                        else
                            kestrel.Listen(ip, address.Port, listen => UseScheme(listen, address));
                    }
                }
            });

            app = builder.Build();
            app.Run(HandleAsync);
            try
            {
                app.StartAsync().GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                return Task.FromException(e);
            }
            return stopped.Task;
        }

        private void UseScheme(Microsoft.AspNetCore.Server.Kestrel.Core.ListenOptions listen, BindingAddress address)
        {
            if (address.Scheme == "https")
                listen.UseHttps(options.Certificate);
        }

        private async Task HandleAsync(HttpContext httpContext)
        {
            var context = new KestrelHttpContext(httpContext);
            var path = httpContext.Request.Path.Value ?? "/";
            foreach (var module in modules)
            {
                if (module.TryMatch(path, out var subPath) && await module.HandleAsync(context, subPath))
                    return;
            }

            httpContext.Response.StatusCode = 404;
        }

        public void Dispose()
        {
            if (app != null)
            {
                app.StopAsync().GetAwaiter().GetResult();
                app.DisposeAsync().AsTask().GetAwaiter().GetResult();
                app = null;
            }

            stopped.TrySetResult();
        }

        private sealed class NoLifetime : IHostLifetime
        {
            public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

            public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        }
    }

    /// <summary>
    /// A module handles the requests whose path is its base route or lies under it; a base route
    /// that is not a path ("/" first) matches nothing.
    /// </summary>
    public abstract class WebModuleBase
    {
        /// <summary>
        /// A base route that is not a path is kept here and simply never matches, whereas EmbedIO's
        /// module constructor rejects an invalid route with an exception.
        /// </summary>
        protected WebModuleBase(string baseRoute)
        {
            BaseRoute = baseRoute;
        }

        public string BaseRoute { get; }

        internal bool TryMatch(string path, out string subPath)
        {
            var route = BaseRoute?.TrimEnd('/');
            subPath = null;
            if (BaseRoute == null || !BaseRoute.StartsWith('/') || (path != route && !path.StartsWith(route + "/")))
                return false;
            subPath = path.Substring(route.Length);
            return true;
        }

        /// <returns>Whether the module handled the request.</returns>
        protected internal abstract Task<bool> HandleAsync(IHttpContext context, string subPath);
    }

    internal sealed class ActionModule : WebModuleBase
    {
        private readonly Func<IHttpContext, Task> handler;

        public ActionModule(string baseRoute, Func<IHttpContext, Task> handler) : base(baseRoute)
        {
            this.handler = handler;
        }

        protected internal override async Task<bool> HandleAsync(IHttpContext context, string subPath)
        {
            await handler(context);
            return true;
        }
    }

    public delegate Task HttpExceptionHandlerCallback(IHttpContext context, IHttpException httpException);

    public interface IHttpException
    {
        int StatusCode { get; }

        string Message { get; }
    }

    internal sealed class HttpException : Exception, IHttpException
    {
        public HttpException(int statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }

        public int StatusCode { get; }
    }

    /// <summary>
    /// Serves the files that exist under the folder to GET and HEAD; any other request goes on to the
    /// next module.
    /// </summary>
    public sealed class FileModule : WebModuleBase
    {
        private static readonly FileExtensionContentTypeProvider ContentTypes = new FileExtensionContentTypeProvider();
        private readonly ConcurrentDictionary<string, byte[]> cache = new ConcurrentDictionary<string, byte[]>();
        private readonly string folder;
        private readonly bool isImmutable;
        private bool contentCaching;

        public FileModule(string baseRoute, string folderPath, bool isImmutable) : base(baseRoute)
        {
            folder = Path.GetFullPath(folderPath);
            this.isImmutable = isImmutable;
        }

        public HttpExceptionHandlerCallback OnHttpException { get; set; }

        public FileModule WithContentCaching(bool value)
        {
            contentCaching = value;
            return this;
        }

        protected internal override async Task<bool> HandleAsync(IHttpContext context, string subPath)
        {
            var method = context.Request.HttpMethod;
            var file = Path.GetFullPath(Path.Combine(folder, subPath.TrimStart('/')));
            // A path that names a folder goes on to the next module in this stub, whereas
            // EmbedIO's FileModule answers it with the folder's default document.
            if ((method != "GET" && method != "HEAD") || !file.StartsWith(folder + Path.DirectorySeparatorChar) || !File.Exists(file))
                return false;

            byte[] content;
            try
            {
                content = contentCaching ? cache.GetOrAdd(file, File.ReadAllBytes) : File.ReadAllBytes(file);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                var exception = new HttpException(500, e.Message);
                context.Response.StatusCode = exception.StatusCode;
                if (OnHttpException != null)
                    await OnHttpException(context, exception);
                return true;
            }

            context.Response.StatusCode = 200;
            context.Response.ContentType = ContentTypes.TryGetContentType(file, out var type) ? type : "application/octet-stream";
            if (isImmutable)
                context.Response.Headers["Cache-Control"] = "public, max-age=31536000, immutable";
            if (method == "GET")
                await context.Response.OutputStream.WriteAsync(content);
            return true;
        }
    }

    public interface IHttpContext
    {
        IHttpRequest Request { get; }

        IHttpResponse Response { get; }

        IPEndPoint RemoteEndPoint { get; }
    }

    public interface IHttpRequest
    {
        string HttpMethod { get; }

        Uri Url { get; }

        string RawUrl { get; }

        NameValueCollection QueryString { get; }

        bool IsSecureConnection { get; }
    }

    public interface IHttpResponse
    {
        int StatusCode { get; set; }

        Encoding ContentEncoding { get; set; }

        /// <summary>Set after <see cref="ContentEncoding"/>, it carries that charset.</summary>
        string ContentType { get; set; }

        Stream OutputStream { get; }

        IHeaderDictionary Headers { get; }
    }

    /// <summary>One Kestrel request seen as the context, its request and its response.</summary>
    internal sealed class KestrelHttpContext : IHttpContext, IHttpRequest, IHttpResponse
    {
        private readonly HttpContext context;

        public KestrelHttpContext(HttpContext context)
        {
            this.context = context;
            var remote = context.Connection.RemoteIpAddress ?? IPAddress.None;
            // A dual-mode socket reports IPv4 clients as IPv4-mapped IPv6 addresses.
            RemoteEndPoint = new IPEndPoint(remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote, context.Connection.RemotePort);
            QueryString = new NameValueCollection();
            foreach (var pair in context.Request.Query)
            {
                foreach (var value in pair.Value)
                    QueryString.Add(pair.Key, value);
            }
        }

        public IHttpRequest Request => this;

        public IHttpResponse Response => this;

        public IPEndPoint RemoteEndPoint { get; }

        public string HttpMethod => context.Request.Method;

        public Uri Url => new Uri(context.Request.GetEncodedUrl());

        public string RawUrl => context.Features.Get<IHttpRequestFeature>()?.RawTarget;

        public NameValueCollection QueryString { get; }

        public bool IsSecureConnection => context.Request.IsHttps;

        public int StatusCode
        {
            get => context.Response.StatusCode;
            set => context.Response.StatusCode = value;
        }

        public Encoding ContentEncoding { get; set; }

        public string ContentType
        {
            get => context.Response.ContentType;
            set => context.Response.ContentType = ContentEncoding == null ? value : value + "; charset=" + ContentEncoding.WebName;
        }

        public Stream OutputStream => context.Response.Body;

        public IHeaderDictionary Headers => context.Response.Headers;

        internal Stream InputStream => context.Request.Body;
    }

    public static class HttpContextExtensions
    {
        public static void SetEmptyResponse(this IHttpResponse response, int statusCode)
        {
            response.StatusCode = statusCode;
        }

        public static async Task<MemoryStream> GetRequestBodyAsMemoryStreamAsync(this IHttpContext context)
        {
            var body = new MemoryStream();
            await ((KestrelHttpContext)context).InputStream.CopyToAsync(body);
            body.Position = 0;
            return body;
        }

        /// <summary>Runs the writer at once and returns its task.</summary>
        public static Task SendDataAsync(this IHttpContext context, Func<IHttpContext, object, Task> writer, object data)
        {
            return writer(context, data);
        }
    }
}

namespace EmbedIO.Actions
{
    public sealed class RedirectModule : WebModuleBase
    {
        private readonly string redirectUrl;
        private readonly Func<IHttpContext, bool> shouldRedirect;
        private readonly HttpStatusCode statusCode;

        public RedirectModule(string baseRoute, string redirectUrl, HttpStatusCode statusCode)
            : this(baseRoute, redirectUrl, null, statusCode)
        {
        }

        public RedirectModule(string baseRoute, string redirectUrl, Func<IHttpContext, bool> shouldRedirect, HttpStatusCode statusCode)
            : base(baseRoute)
        {
            this.redirectUrl = redirectUrl;
            this.shouldRedirect = shouldRedirect;
            this.statusCode = statusCode;
        }

        protected internal override Task<bool> HandleAsync(IHttpContext context, string subPath)
        {
            if (shouldRedirect != null && !shouldRedirect(context))
                return Task.FromResult(false);
            context.Response.StatusCode = (int)statusCode;
            context.Response.Headers.Location = redirectUrl;
            return Task.FromResult(true);
        }
    }
}

namespace EmbedIO.WebApi
{
    // Keeps the EmbedIO.WebApi namespace, which the callers import.
    internal static class WebApiNamespace
    {
    }
}
