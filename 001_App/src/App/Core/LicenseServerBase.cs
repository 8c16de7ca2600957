/*
 * Hosts an EmbedIO web server that serves static files from wwwroot and passes requests at "/" to
 * a subclass's HandleRequest under one lock. Start stores the chosen URL in a static field and
 * then builds the server. ConfigureOptions, the options callback, runs while the server is
 * constructed and may load a certificate, which sets forceHttps. Start reads that flag only
 * afterwards to choose between HTTPS redirection with a CORS header and plain handling.
 */
using EmbedIO;
using System;
using System.Net;
using System.Threading.Tasks;

namespace App.Core {
  internal abstract class LicenseServerBase : IDisposable
  {
    private readonly object syncRoot = new object();
    private readonly DistributedLicense.Configuration.ServerConfiguration configuration;

    private WebServer server;

    /// <summary>
    /// Гарантия нормальной выдачи шифрованного/нешифрованного контента
    /// </summary>
    private bool forceHttps;

    /// <summary>
    /// Static, so BaseUrl returns the URL of whichever instance started last, for every instance.
    /// </summary>
    private static string baseUrl;

    protected LicenseServerBase(DistributedLicense.Configuration.ServerConfiguration configuration)
    {
      this.configuration = configuration;
    }

    public bool ForceHttps()
    {
      return forceHttps;
    }
    private void SetForceHttps(bool value)
    {
      forceHttps = value;
    }

    public static string BaseUrl()
    {
      return baseUrl;
    }
    private static void SetBaseUrl(string value)
    {
      baseUrl = value;
    }

    #region IDisposable Support

    /// <summary>
    /// The server is null until Start runs, hence the null-conditional call.
    /// </summary>
    public void Dispose()
    {
      server?.Dispose();
    }

    #endregion IDisposable Support

    public void Start(bool useAlternative = false)
    {
      // This has to come before the server is built, because ConfigureOptions reads BaseUrl as its
      // first URL prefix.
      SetBaseUrl(useAlternative
        ? configuration.AlternativeUrl
        : configuration.Url);
      Swan.Logging.ConsoleLogger.Instance.LogLevel = Swan.Logging.LogLevel.Fatal;

      server = new WebServer(options => this.ConfigureOptions(options, useAlternative))
        .WithModule(new EmbedIO.Actions.RedirectModule("(/)?(http://)*(.*)", "/", HttpStatusCode.Found)
        )
        .WithStaticFolder("/", System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wwwroot"), true,
          fileModule => fileModule
            .WithContentCaching(true)
            .OnHttpException = (context, exception) =>
            {
              // Errors raised by the static file module become a bare 404 with no body.
              context.Response.SetEmptyResponse(404);
              return Task.CompletedTask;
            }
        );

      if (this.ForceHttps())
      {
        // Requests not on a secure connection get a 302 to the certificate URL, or to a fixed
        // fallback when that URL is null.
        server
          .WithModule(new EmbedIO.Actions.RedirectModule("/", configuration.ServerCertifiateSettings.Url ?? "https://license.example",
                context => !context.Request.IsSecureConnection, HttpStatusCode.Found)
              )
          .OnAny("/", AddHeaderAndHandle);
      }
      else
      {
        server.OnAny("/", HandleWithoutHeaders);
      }

      // A listener that cannot start has faulted the task by now; that failure stops the start.
      var running = server.RunAsync();
      if (running.IsFaulted)
      {
        // GetResult rethrows the task's own exception rather than wrapping it in an
        // AggregateException.
        running.GetAwaiter().GetResult();
      }
    }

    private void ConfigureOptions(WebServerOptions options, bool useAlternative)
    {
      options
        .WithUrlPrefix(BaseUrl())
        .WithMode(HttpListenerMode.EmbedIO);

      // With an alias set, the alias URL is added as a second prefix; in alternative mode the
      // method returns at once, so no certificate is loaded and forceHttps stays false.
      if (!String.IsNullOrWhiteSpace(configuration.Alias))
      {
        if (useAlternative)
        {
          options.WithUrlPrefix(configuration.AlternativeAliasUrl);
          return;
        }
        else
        {
          options.WithUrlPrefix(configuration.AliasUrl);
        }
      }

      if (configuration.ServerCertifiateSettings?.UseCertificate ?? false)
      {
        var certificateSettings = configuration.ServerCertifiateSettings;
        // A missing file replaces the stored settings with disabled ones and returns, leaving the
        // server on HTTP.
        if (!System.IO.File.Exists(certificateSettings.FileName))
        {
          configuration.UpdateCertificateSettings(new DistributedLicense.Configuration.DisabledServerCertifiate());
          Log2.LogWarning("Файл сертификата не найден. Он был отключен.");
          return;
        }

        try
        {
          // UsePassword picks between the password constructor and the plain file constructor.
          var certificate = configuration.ServerCertifiateSettings.UsePassword ?
            new System.Security.Cryptography.X509Certificates.X509Certificate2(certificateSettings.FileName, certificateSettings.Password) :
            new System.Security.Cryptography.X509Certificates.X509Certificate2(certificateSettings.FileName);
          options
            .WithCertificate(certificate)
            .WithUrlPrefix(certificateSettings.Url);

          // This is reached only after the certificate loads; a load failure is logged and
          // forceHttps stays false.
          this.SetForceHttps(true);
        }
        catch (Exception e)
        {
          Log2.LogError(e, "Сертификат не удалось загрузить. Сервер работает без HTTPS.");
        }
      }
    }

    protected abstract Task HandleRequest(IHttpContext context);

    private Task AddHeaderAndHandle(IHttpContext context)
    {
      // Allows any origin; only the HTTPS branch of Start registers this handler.
      context.Response.Headers.Add("Access-Control-Allow-Origin", "*");
      return this.HandleWithLock(context);
    }

    private Task HandleWithoutHeaders(IHttpContext context)
    {
      return this.HandleWithLock(context);
    }

    /// <summary>
    /// The lock covers only the synchronous part of HandleRequest. Once it returns its Task the
    /// lock is released, so any remaining asynchronous work of one request can overlap with
    /// another's.
    /// </summary>
    internal Task HandleWithLock(IHttpContext context)
    {
      try
      {
        lock (syncRoot)
        {
          return this.HandleRequest(context);
        }
      }
      catch (Exception ex)
      {
        // Logs the raw URL when one is available, then rethrows so EmbedIO still sees the failure.
        Log2.LogError(ex, "Непредвиденная ошибка сервера " + context?.Request?.RawUrl + ".\t");
        throw;
      }
    }
  }
}
