using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Server.Hubs;

public partial class Program {
    /// <summary>
    /// Hub instances are created per call, so all session state lives in this single static
    /// instance.
    /// </summary>
    public static TalvoLiaServer CurrentServer { get; } = new TalvoLiaServer();

    public static void Main(string[] args) {
        // The port must be the first argument. A missing or non-numeric port exits with code 1
        // without starting the server.
        if (args.Length < 1 || !int.TryParse(args[0], out int _Port)) {
            Console.WriteLine("Usage: Server <port> [--echo] [--verbose]");
            Environment.ExitCode = 1;
            return;
        }
        CurrentServer.Echo = args.Contains("--echo");
        CurrentServer.Verbose = args.Contains("--verbose");

        var _Builder = WebApplication.CreateBuilder();
        _Builder.Logging.SetMinimumLevel(LogLevel.Warning);
        _Builder.WebHost.UseUrls($"http://0.0.0.0:{_Port}");
        // Null removes the size limit on incoming hub messages.
        _Builder.Services.AddSignalR(_Options => _Options.MaximumReceiveMessageSize = null);
        _Builder.Services.AddCors(_Options => _Options.AddDefaultPolicy(_Policy => _Policy
            .SetIsOriginAllowed(_Origin => Uri.TryCreate(_Origin, UriKind.Absolute, out Uri _Uri) && _Uri.IsLoopback)
            .AllowAnyHeader().AllowAnyMethod().AllowCredentials()));

        var _App = _Builder.Build();
        _App.UseCors();
        _App.MapHub<TalvoLiaHub>("/talvoLiaHub");
        _App.Lifetime.ApplicationStarted.Register(() => CurrentServer.WriteToConsole("Server Running."));
        _App.Start();

        string _Line;
        // Typing "stop" ends the server. End of input (null) switches to waiting for a host
        // shutdown signal instead.
        while ((_Line = Console.ReadLine()) != "stop") {
            if (_Line == null) {
                _App.WaitForShutdown();
                return;
            }
        }
        _App.StopAsync().Wait();
    }
}

public class TalvoLiaServer {
    private readonly object _ConsoleLock = new object();
    private readonly Random _Random = new Random();

    public Dictionary<string, ConnectionInfo> Connections { get; set; } = new Dictionary<string, ConnectionInfo>();
    public bool Echo { get; set; }
    public bool Verbose { get; set; }

    /// <summary>
    /// Ids are four digits, from 1000 to 9999. The loop repeats until it draws one that is not
    /// already a key.
    /// </summary>
    public string GenerateId() {
        string _Id;
        do {
            _Id = _Random.Next(1000, 10000).ToString();
        } while (Connections.ContainsKey(_Id));
        return _Id;
    }

    /// <summary>
    /// Hub calls run in parallel, so console writes are serialized to keep lines whole.
    /// </summary>
    public void WriteToConsole(string message) {
        lock (_ConsoleLock) {
            Console.WriteLine(message);
        }
    }
}

public class ConnectionInfo {
    public string HostId { get; set; }
    public List<string> CliendIds { get; set; }
}
