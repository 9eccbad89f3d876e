// Stand-in for Griffin.WebServer: an HTTP server on HttpListener that hands each request to its file modules, only the members TalvoLia's launcher calls.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Griffin.WebServer.Files;
using Griffin.WebServer.Modules;

namespace Griffin.WebServer.Modules
{
    /// <summary>
    /// Both module interfaces are empty in this stub, while Griffin's declare the request methods a
    /// module implements.
    /// </summary>
    public interface IHttpModule
    {
    }

    public interface IWorkerModule : IHttpModule
    {
    }
}

namespace Griffin.WebServer
{
    public interface IModuleManager
    {
        void Add(IHttpModule module);
    }

    public class ModuleManager : IModuleManager
    {
        internal readonly List<IHttpModule> Modules = new List<IHttpModule>();

        public void Add(IHttpModule module)
        {
            Modules.Add(module);
        }
    }

    public class HttpServer
    {
        readonly ModuleManager _Modules;
        HttpListener _Listener;

        public HttpServer(IModuleManager moduleManager)
        {
            _Modules = (ModuleManager)moduleManager;
        }

        // listens on the address (loopback also answers to "localhost") and serves on background threads
        public void Start(IPAddress ipAddress, int port)
        {
            _Listener = new HttpListener();
            if (IPAddress.Any.Equals(ipAddress) || IPAddress.IPv6Any.Equals(ipAddress))
            {
                _Listener.Prefixes.Add(string.Format("http://+:{0}/", port));
            }
            else
            {
                _Listener.Prefixes.Add(string.Format("http://{0}:{1}/", ipAddress.AddressFamily == AddressFamily.InterNetworkV6 ? "[" + ipAddress + "]" : ipAddress.ToString(), port));
                if (IPAddress.IsLoopback(ipAddress))
                {
                    _Listener.Prefixes.Add(string.Format("http://localhost:{0}/", port));
                }
            }
            _Listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "HttpServer" }.Start(_Listener);
        }

        public void Stop()
        {
            HttpListener _Stopped = _Listener;
            _Listener = null;
            if (_Stopped != null)
            {
                _Stopped.Close();
            }
        }

        void Listen(object listener)
        {
            HttpListener _Listener = (HttpListener)listener;
            while (_Listener.IsListening)
            {
                try
                {
                    HttpListenerContext _Context = _Listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Handle(_Context));
                }
                catch (Exception)
                {
                    // the listener was stopped
                }
            }
        }

        void Handle(HttpListenerContext context)
        {
            try
            {
                bool _Handled = false;
                // Only FileModule instances get a request in this stub and any other added module
                // is skipped, whereas Griffin's module manager invokes every module it holds.
                foreach (IHttpModule _Module in _Modules.Modules)
                {
                    FileModule _FileModule = _Module as FileModule;
                    if (_FileModule != null && _FileModule.HandleRequest(context))
                    {
                        _Handled = true;
                        break;
                    }
                }
                if (!_Handled)
                {
                    context.Response.StatusCode = 404;
                }
            }
            catch (Exception)
            {
                context.Response.StatusCode = 500;
            }
            finally
            {
                try
                {
                    context.Response.Close();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
