/*
 * Each test starts the Server executable on a free port with a fresh temporary data folder and
 * waits for its "Server Running." line. It then drives the hub through RelayClient and checks both
 * hub callbacks and the server's output. The first test walks a whole session: host numbers, a
 * taken number, origin checks on negotiate, joining and leaving, messages both ways and the host
 * leaving. The second repeats a host and three clients disconnecting together thirty times. The
 * third joins a number no host holds; each test ends by asserting the Server exits on "stop".
 */
namespace TalvoLia.Tests;

public class ServerTests
{
    [Fact]
    public async Task Relays_between_host_and_client_and_reports_disconnects()
    {
        int _Port = RunningProgram.FreePort();
        using var _Server = new RunningProgram("Server", _Port.ToString(), Directory.CreateTempSubdirectory("talvolia-server").FullName);
        _Server.WaitForLine(_L => _L == "Server Running.");

        await using var _Host = new RelayClient(_Port);
        await _Host.Connection.InvokeAsync("startAsHost", "");
        // An empty number lets the server choose; the reply "startedAsHost:<number>" is split at
        // ':' and the number must be all digits.
        string _Number = RelayClient.WaitFor(_Host.Calls, "startedAsHost:").Split(':')[1];
        Assert.Matches("^[0-9]+$", _Number);

        // a host that asks for a number in use is started under another one
        await using var _Second = new RelayClient(_Port);
        await _Second.Connection.InvokeAsync("startAsHost", _Number);
        // Asking for a number already held still starts the second host, but under a different
        // number.
        Assert.NotEqual("startedAsHost:" + _Number, RelayClient.WaitFor(_Second.Calls, "startedAsHost:"));

        // a page on this machine may join; an origin that is no URI (a sandboxed or local page sends "null") is refused, not failed
        using var _Http = new HttpClient();
        foreach (var (_Origin, _Allowed) in new[] { ("http://localhost:8080", true), ("null", false) })
        {
            var _Request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{_Port}/talvoLiaHub/negotiate?negotiateVersion=1");
            _Request.Headers.Add("Origin", _Origin);
            var _Response = await _Http.SendAsync(_Request);
            // Both origins get status 200; only the allowed one gets an
            // Access-Control-Allow-Origin header, which is how "null" is refused without an error
            // status.
            Assert.Equal((200, _Allowed), ((int)_Response.StatusCode, _Response.Headers.Contains("Access-Control-Allow-Origin")));
        }

        await using var _Client = new RelayClient(_Port);
        await _Client.Connection.InvokeAsync("startAsClient", _Number);
        // The client is confirmed under the same number the host holds.
        RelayClient.WaitFor(_Client.Calls, "startedAsClient:" + _Number);

        // a client that leaves is reported
        var _Leaving = new RelayClient(_Port);
        await _Leaving.Connection.InvokeAsync("startAsClient", _Number);
        // Disposing closes the connection, which the server must log as "Client OFF".
        await _Leaving.DisposeAsync();
        _Server.WaitForLine(_L => _L.Contains("Client OFF"));

        await _Client.Connection.InvokeAsync("relayMessageToHost", _Number, "getports");
        // A client's message reaches the host unchanged.
        Assert.Equal("getports", RelayClient.WaitFor(_Host.Messages, "getports"));

        await _Host.Connection.InvokeAsync("sendMessageToClient", _Number, _Client.Connection.ConnectionId, 1UL, "to one");
        await _Host.Connection.InvokeAsync("broadcastMessage", _Number, 2UL, "to all");
        // Both messages share the prefix "to ", so these two waits also check that the direct
        // message arrives before the broadcast.
        Assert.Equal("to one", RelayClient.WaitFor(_Client.Messages, "to "));
        Assert.Equal("to all", RelayClient.WaitFor(_Client.Messages, "to "));

        // a host that leaves is reported and its clients are told
        await _Host.Connection.StopAsync();
        // Stopping the host's connection must make the server send disconnect to its clients.
        Assert.Equal("disconnect", RelayClient.WaitFor(_Client.Calls, "disconnect"));
        _Server.WaitForLine(_L => _L.Contains($"Host OFF") && _L.EndsWith(_Number));
        Assert.True(_Server.Stop());
    }

    [Fact]
    public async Task A_host_and_its_clients_leaving_at_once_are_all_reported()
    {
        int _Port = RunningProgram.FreePort();
        using var _Server = new RunningProgram("Server", _Port.ToString(), Directory.CreateTempSubdirectory("talvolia-server").FullName);
        _Server.WaitForLine(_L => _L == "Server Running.");

        // as when the launcher quits while the page closes
        for (int _Round = 0; _Round < 30; _Round++)
        {
            var _Host = new RelayClient(_Port);
            await _Host.Connection.InvokeAsync("startAsHost", "");
            string _Number = RelayClient.WaitFor(_Host.Calls, "startedAsHost:").Split(':')[1];
            var _Leaving = new List<RelayClient> { _Host };
            for (int _N = 0; _N < 3; _N++)
            {
                var _Client = new RelayClient(_Port);
                await _Client.Connection.InvokeAsync("startAsClient", _Number);
                RelayClient.WaitFor(_Client.Calls, "startedAsClient:");
                _Leaving.Add(_Client);
            }
            // The host and its three clients dispose concurrently, so the server sees the
            // disconnects at nearly the same time.
            await Task.WhenAll(_Leaving.Select(_C => _C.DisposeAsync().AsTask()));
            // The leading space keeps a number from matching another that ends with it: "Host OFF
            // 112" ends with "12" but not with " 12".
            _Server.WaitForLine(_L => _L.Contains("Host OFF") && _L.EndsWith(" " + _Number));
        }
        Assert.True(_Server.Stop());
    }

    [Fact]
    public async Task A_client_of_an_unknown_host_is_refused_and_disconnected()
    {
        int _Port = RunningProgram.FreePort();
        using var _Server = new RunningProgram("Server", _Port.ToString(), Directory.CreateTempSubdirectory("talvolia-server").FullName);
        _Server.WaitForLine(_L => _L == "Server Running.");

        await using var _Client = new RelayClient(_Port);
        await _Client.Connection.InvokeAsync("startAsClient", "424242");
        // The empty prefix takes the first call, so it fails if anything, such as startedAsClient,
        // arrives before disconnect.
        Assert.Equal("disconnect", RelayClient.WaitFor(_Client.Calls, ""));
        // The refusal must also be logged as a client error.
        _Server.WaitForLine(_L => _L.Contains("Client ERROR"));
        Assert.True(_Server.Stop());
    }
}
