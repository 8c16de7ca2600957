using Quartz.Logging;
using System;

namespace App.Core {
  internal class QuartzLogProvider : ILogProvider
  {
    public Logger GetLogger(string name)
    {
      return (logLevel, messageFunc, exception, formatParameters) =>
      {
        if (messageFunc != null)
        {
          if (exception == null)
          {
            // The inner format gets only the level as its argument, so the message text is not
            // placed in the output.
            Log2.LogWarning(string.Format(string.Format("{0}", logLevel, messageFunc()), formatParameters));
          }
          else
          {
            Log2.LogError(exception, string.Format("" + messageFunc(), formatParameters));
          }
        }

        // Returning true reports every level as enabled to Quartz.
        return true;
      };
    }

    /// <summary>
    /// Quartz mapped and nested contexts are not supported; calling them throws.
    /// </summary>
    public IDisposable OpenMappedContext(string key, string value)
    {
      throw new NotImplementedException();
    }

    public IDisposable OpenNestedContext(string message)
    {
      throw new NotImplementedException();
    }
  }
}
