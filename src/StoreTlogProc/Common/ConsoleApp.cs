/*
 * Scaffolding for a console program. The constructor splits the arguments into dash-named options
 * and sends Serilog's global logger to the console, at Debug when verbose and Information
 * otherwise. AcquireMutex blocks a second running copy with a machine-wide mutex named after the
 * app domain. Dispose releases that mutex only if it was taken, then flushes the log.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Serilog;
using Serilog.Events;

namespace CydeRex.Common
{
    public class ConsoleApp : IDisposable
    {
        Mutex _mutex;
        bool _mutexHeld;

        public CommandLineParser CommandLineParser { get; private set; }

        public ConsoleApp(string[] args, bool verbose)
        {
            CommandLineParser = new CommandLineParser(args);
            Log.Logger = new LoggerConfiguration().MinimumLevel.Is(verbose ? LogEventLevel.Debug : LogEventLevel.Information).WriteTo.Console().CreateLogger();
        }

        public bool AcquireMutex()
        {
            _mutex = new Mutex(false, @"Global\" + AppDomain.CurrentDomain.FriendlyName);
            // WaitOne(0) tries once without waiting. A mutex abandoned by a holder that died still
            // passes ownership to this thread, so that case counts as held.
            try { _mutexHeld = _mutex.WaitOne(0); }
            catch (AbandonedMutexException) { _mutexHeld = true; }
            return _mutexHeld;
        }

        public void LoadStaticSettings()
        {
            Settings.Load();
        }

        public void Dispose()
        {
            // A mutex belongs to the thread that took it, so Dispose must run on the thread that
            // called AcquireMutex.
            if (_mutexHeld) _mutex.ReleaseMutex();
            Log.CloseAndFlush();
        }
    }

    public class CommandLineParser
    {
        public Dictionary<string, string> Params = new Dictionary<string, string>();

        public CommandLineParser(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
                if (args[i].StartsWith("-"))
                    Params[args[i].Substring(1)] = i + 1 < args.Length && !args[i + 1].StartsWith("-") ? args[++i] : "";
        }
    }

    public static class ExceptionHandler
    {
        public static void Handle(Exception x)
        {
            Log.Error(x, "{Message}", x.Message);
        }
    }

    public class MissingSettingException : Exception
    {
        public MissingSettingException(string message) : base(message) { }
    }
}
