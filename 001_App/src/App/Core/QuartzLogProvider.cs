/*
 * Routes Quartz logging into Log2. Messages without an exception go to LogWarning whatever their
 * level, with the level written in front, and messages with an exception go to LogError.
 */
using Quartz.Logging;
using System;

namespace App.Core {
  internal class QuartzLogProvider : ILogProvider
  {
    public Logger GetLogger(string name)
    {
      return (logLevel, messageFunc, exception, formatParameters) =>
      {
        // A null messageFunc logs nothing, yet the logger still returns true.
        if (messageFunc != null)
        {
          if (exception == null)
          {
            // The level is placed before the message text, then Quartz's parameters fill it.
            Log2.LogWarning(string.Format(string.Format("{0} {1}", logLevel, messageFunc()), formatParameters));
          }
          else
          {
            // Concatenating with "" turns a null message into an empty format string.
            Log2.LogError(exception, string.Format("" + messageFunc(), formatParameters));
          }
        }

        return true;
      };
    }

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
