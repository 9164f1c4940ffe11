// Console entry of the stand-in for the outside Clara gateway server (see GatewayServer).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;

namespace Melritec.Spaces.Gateway
{
    /// <summary>
    /// Runs the stand-in gateway until Ctrl+C or SIGTERM. Settings come from the command line
    /// (<c>--port</c>, <c>--api-key</c>, <c>--limit</c>, <c>--window</c>), else from the
    /// environment (<c>GATEWAY_PORT</c>, <c>GATEWAY_API_KEY</c>, <c>GATEWAY_LIMIT</c>,
    /// <c>GATEWAY_WINDOW_SECONDS</c>), else the defaults.
    /// </summary>
    internal static class Program
    {
        private const string Usage =
            "Usage: Gateway [--port PORT] [--api-key KEY] [--limit REQUESTS] [--window SECONDS]\n" +
            "Defaults: port 8765 (GATEWAY_PORT), api key dev-key (GATEWAY_API_KEY), " +
            "limit 1000 (GATEWAY_LIMIT), window 3600 (GATEWAY_WINDOW_SECONDS).";

        /// <summary>Starts the server, prints its URL and waits for Ctrl+C or SIGTERM.</summary>
        private static int Main(string[] args)
        {
            GatewayServer server;
            int port;
            try
            {
                Dictionary<string, string> arguments = ReadArguments(args);
                port = ReadInt(arguments, "--port", "GATEWAY_PORT", 8765);
                string apiKey = ReadString(arguments, "--api-key", "GATEWAY_API_KEY", "dev-key");
                int limit = ReadInt(arguments, "--limit", "GATEWAY_LIMIT", 1000);
                int window = ReadInt(arguments, "--window", "GATEWAY_WINDOW_SECONDS", 3600);
                server = new GatewayServer(port, apiKey, limit, window);
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(Usage);
                return 2;
            }

            using (server)
            using (var stopRequested = new ManualResetEventSlim())
            {
                try
                {
                    server.Start();
                }
                catch (HttpListenerException e)
                {
                    Console.Error.WriteLine($"Cannot listen on port {port}: {e.Message}");
                    return 1;
                }

                Action<PosixSignalContext> stop = context =>
                {
                    context.Cancel = true;
                    stopRequested.Set();
                };
                using (PosixSignalRegistration.Create(PosixSignal.SIGINT, stop))
                using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, stop))
                {
                    Console.WriteLine($"Clara gateway stand-in listening on {server.Url}");
                    stopRequested.Wait();
                }
            }
            return 0;
        }

        private static Dictionary<string, string> ReadArguments(string[] args)
        {
            var arguments = new Dictionary<string, string>();
            for (int index = 0; index < args.Length; index++)
            {
                string name = args[index];
                if (name != "--port" && name != "--api-key" && name != "--limit" && name != "--window")
                {
                    throw new ArgumentException($"Unknown argument: {name}");
                }
                if (index + 1 >= args.Length)
                {
                    throw new ArgumentException($"Missing value for {name}");
                }
                arguments[name] = args[++index];
            }
            return arguments;
        }

        private static string ReadString(Dictionary<string, string> arguments, string name, string environmentVariable, string defaultValue)
        {
            if (arguments.TryGetValue(name, out string value))
            {
                return value;
            }
            string environmentValue = Environment.GetEnvironmentVariable(environmentVariable);
            return string.IsNullOrEmpty(environmentValue) ? defaultValue : environmentValue;
        }

        private static int ReadInt(Dictionary<string, string> arguments, string name, string environmentVariable, int defaultValue)
        {
            string text = ReadString(arguments, name, environmentVariable, null);
            if (text == null)
            {
                return defaultValue;
            }
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
            {
                throw new ArgumentException($"Not a whole number for {name}: {text}");
            }
            return value;
        }
    }
}
