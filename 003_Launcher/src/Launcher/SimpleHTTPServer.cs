/*
 * Serves a directory's files over HTTP on the loopback address with Griffin.WebServer, on a given
 * port or one the operating system picks, and keeps the server running until Stop sets a flag that
 * a background loop polls.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Griffin.WebServer;
using Griffin.WebServer.Files;
using Griffin.WebServer.Modules;

namespace Launcher {
	internal class SimpleHTTPServer {
		private int _port { get; set; }
		public int Port { get => _port; }

		private volatile bool _StopRequested = false;

		public SimpleHTTPServer(string path, int port) {
			Initialize(path, port);
		}

		public SimpleHTTPServer(string path) {
			// Binding to port 0 lets the operating system choose a free port, which is released
			// again before the server binds to it.
			TcpListener _TempListener = new TcpListener(IPAddress.Loopback, 0);
			_TempListener.Start();
			int _AvailablePort = ((IPEndPoint)_TempListener.LocalEndpoint).Port;
			_TempListener.Stop();
			Initialize(path, _AvailablePort);
		}

		public void Stop() {
			_StopRequested = true;
		}

		private async void Initialize(string path, int port) {
			_port = port;

			var _ModuleManager = new ModuleManager();
			var _fileModule = new FileModule(new DiskFileService("/", path, false)) { AllowFileListing = true };
			_ModuleManager.Add(_fileModule);

			var _HttpServer = new HttpServer(_ModuleManager);
			_HttpServer.Start(IPAddress.Loopback, port);

			await Task.Run(() => {
				while(!_StopRequested) {
					Thread.Sleep(250);
				}
			});
			_HttpServer.Stop();
		}
	}
}
