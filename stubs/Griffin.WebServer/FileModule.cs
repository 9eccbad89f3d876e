// Stand-in for Griffin.WebServer.Files: static files from a folder with their content types, and folder listings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Griffin.WebServer.Modules;

namespace Griffin.WebServer.Files
{
    /// <summary>
    /// The interface is empty in this stub, while Griffin's IFileService declares the members a
    /// file module uses to look up files.
    /// </summary>
    public interface IFileService
    {
    }

    public class DiskFileService : IFileService
    {
        readonly string _RootUri;
        readonly string _RootFilePath;

        /// <summary>
        /// This stub ignores substituteGzipFiles, while Griffin can use it to serve an existing
        /// gzip copy of a file in place of the file.
        /// </summary>
        public DiskFileService(string rootUri, string rootFilePath, bool substituteGzipFiles = false)
        {
            if (!Directory.Exists(rootFilePath))
            {
                throw new ArgumentOutOfRangeException("rootFilePath", rootFilePath, "Folder does not exist.");
            }
            _RootUri = rootUri.EndsWith("/") ? rootUri : rootUri + "/";
            _RootFilePath = Path.GetFullPath(rootFilePath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }

        // the file or folder a request path names, or null when it lies outside the root
        internal string GetPath(string uriPath)
        {
            if (!(uriPath + "/").StartsWith(_RootUri, StringComparison.Ordinal))
            {
                return null;
            }
            string _Relative = Uri.UnescapeDataString(uriPath.Length > _RootUri.Length ? uriPath.Substring(_RootUri.Length) : string.Empty);
            string _Full = Path.GetFullPath(Path.Combine(_RootFilePath, _Relative.Replace('/', Path.DirectorySeparatorChar)));
            return (_Full + Path.DirectorySeparatorChar).StartsWith(_RootFilePath, StringComparison.Ordinal) ? _Full : null;
        }
    }

    public class FileModule : IWorkerModule
    {
        static readonly Dictionary<string, string> _ContentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html" }, { ".htm", "text/html" }, { ".txt", "text/plain" }, { ".css", "text/css" },
            { ".js", "application/javascript" }, { ".mjs", "application/javascript" }, { ".json", "application/json" }, { ".map", "application/json" },
            { ".xml", "application/xml" }, { ".svg", "image/svg+xml" }, { ".png", "image/png" }, { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" },
            { ".gif", "image/gif" }, { ".ico", "image/x-icon" }, { ".pdf", "application/pdf" }, { ".zip", "application/zip" },
            { ".woff", "font/woff" }, { ".woff2", "font/woff2" }, { ".ttf", "font/ttf" }, { ".otf", "font/otf" },
        };

        readonly DiskFileService _FileService;

        public FileModule(IFileService fileService)
        {
            // The cast means only a DiskFileService works here and any other IFileService throws,
            // whereas Griffin's FileModule works through the interface.
            _FileService = (DiskFileService)fileService;
        }

        public bool AllowFileListing { get; set; }

        // answers GET and HEAD for files (415 for an unknown type) and, when allowed, folders
        internal bool HandleRequest(HttpListenerContext context)
        {
            HttpListenerRequest _Request = context.Request;
            HttpListenerResponse _Response = context.Response;
            if (_Request.HttpMethod != "GET" && _Request.HttpMethod != "HEAD")
            {
                return false;
            }
            string _Path = _FileService.GetPath(_Request.Url.AbsolutePath);
            if (_Path == null)
            {
                return false;
            }
            if (Directory.Exists(_Path))
            {
                if (!AllowFileListing)
                {
                    return false;
                }
                StringBuilder _Listing = new StringBuilder("<!DOCTYPE html><html><body><ul>");
                string _Base = _Request.Url.AbsolutePath.TrimEnd('/') + "/";
                foreach (string _Entry in Directory.GetDirectories(_Path).Select(_D => Path.GetFileName(_D) + "/").Concat(Directory.GetFiles(_Path).Select(Path.GetFileName)).OrderBy(_E => _E, StringComparer.Ordinal))
                {
                    _Listing.AppendFormat("<li><a href=\"{0}{1}\">{2}</a></li>", _Base, Uri.EscapeUriString(_Entry), WebUtility.HtmlEncode(_Entry));
                }
                _Listing.Append("</ul></body></html>");
                Send(_Request, _Response, "text/html", Encoding.UTF8.GetBytes(_Listing.ToString()), DateTime.UtcNow);
                return true;
            }
            if (!File.Exists(_Path))
            {
                return false;
            }
            string _ContentType;
            if (!_ContentTypes.TryGetValue(Path.GetExtension(_Path), out _ContentType))
            {
                _Response.StatusCode = 415;
                return true;
            }
            Send(_Request, _Response, _ContentType, File.ReadAllBytes(_Path), File.GetLastWriteTimeUtc(_Path));
            return true;
        }

        static void Send(HttpListenerRequest request, HttpListenerResponse response, string contentType, byte[] body, DateTime modified)
        {
            response.StatusCode = 200;
            response.ContentType = contentType.StartsWith("text/") || contentType == "application/javascript" || contentType == "application/json" ? contentType + "; charset=utf-8" : contentType;
            response.AddHeader("Last-Modified", modified.ToString("R"));
            response.ContentLength64 = body.Length;
            if (request.HttpMethod == "GET")
            {
                response.OutputStream.Write(body, 0, body.Length);
            }
        }
    }
}
