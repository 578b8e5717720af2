// A stand-in for the WebDAV server that DavManager talks to; it is not part of the library.
// It serves one local folder on 127.0.0.1 with the methods DavManager calls (PROPFIND, GET, PUT,
// DELETE, MKCOL), takes any credentials, and keeps the stored extended properties
// (InitializationVector, ParanoidKey) in memory only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Serialization;

namespace Stubs
{
    public sealed class DavServer : IDisposable
    {
        private const string ExtendedPropsHeader = "Extended-Props";
        private const string InitializationVector = "InitializationVector";
        private const string ParanoidKey = "ParanoidKey";

        private readonly string _folder;
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, Dictionary<string, string>> _props = new Dictionary<string, Dictionary<string, string>>();

        public DavServer(string folder, int port)
        {
            _folder = Path.GetFullPath(folder);
            Url = string.Format("http://127.0.0.1:{0}/", port);
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public string Url { get; }

        /// <summary>
        /// Serves the folder on a free port.
        /// </summary>
        public static DavServer Start(string folder)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return new DavServer(folder, port);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                string relative = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).Trim('/');
                string path = Path.Combine(_folder, relative.Replace('/', Path.DirectorySeparatorChar)).TrimEnd(Path.DirectorySeparatorChar);
                switch (context.Request.HttpMethod)
                {
                    case "PROPFIND":
                        // PROPFIND always answers with the item plus its direct children and
                        // ignores the Depth header. A WebDAV server under RFC 4918 gives the item
                        // alone for Depth 0 and treats a missing Depth as infinity.
                        PropFind(path, relative, response);
                        break;
                    case "GET":
                        if (!File.Exists(path))
                        {
                            Fail(response, 404, "Not found: " + relative);
                            break;
                        }
                        using (FileStream file = File.OpenRead(path))
                        {
                            response.ContentLength64 = file.Length;
                            file.CopyTo(response.OutputStream);
                        }
                        break;
                    case "PUT":
                        Put(path, context.Request);
                        // PUT answers 201 even when it replaces an existing file, where HTTP has a
                        // server answer 200 or 204. A PUT into a folder that does not exist fails
                        // in File.Create and comes back as 500 here, where RFC 4918 requires 409
                        // Conflict.
                        response.StatusCode = 201;
                        break;
                    case "DELETE":
                        Delete(path, relative, response);
                        break;
                    case "MKCOL":
                        if (Directory.Exists(path) || File.Exists(path))
                        {
                            Fail(response, 405, "Already exists: " + relative);
                        }
                        else if (!Directory.Exists(Path.GetDirectoryName(path)))
                        {
                            Fail(response, 409, "No parent folder: " + relative);
                        }
                        else
                        {
                            Directory.CreateDirectory(path);
                            response.StatusCode = 201;
                        }
                        break;
                    default:
                        Fail(response, 405, "Method not allowed: " + context.Request.HttpMethod);
                        break;
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is HttpListenerException)
            {
                try
                {
                    Fail(response, 500, e.Message);
                }
                catch (Exception)
                {
                    // The client is gone; nothing can be answered.
                }
            }
            finally
            {
                try
                {
                    response.Close();
                }
                catch (Exception)
                {
                    // The client is gone.
                }
            }
        }

        private static void Fail(HttpListenerResponse response, int status, string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = "text/plain; charset=utf-8";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }

        private void PropFind(string path, string relative, HttpListenerResponse response)
        {
            if (!File.Exists(path) && !Directory.Exists(path))
            {
                Fail(response, 404, "Not found: " + relative);
                return;
            }
            var responses = new List<multistatusResponse> { Describe(path) };
            if (Directory.Exists(path))
            {
                responses.AddRange(Directory.GetDirectories(path).Concat(Directory.GetFiles(path)).Select(Describe));
            }
            using (var body = new MemoryStream())
            {
                new XmlSerializer(typeof(multistatus)).Serialize(body, new multistatus { Items = responses.ToArray() });
                response.StatusCode = 207;
                response.ContentType = "text/xml; charset=utf-8";
                response.ContentLength64 = body.Length;
                body.WriteTo(response.OutputStream);
            }
        }

        private multistatusResponse Describe(string path)
        {
            bool isFolder = Directory.Exists(path);
            string relative = path.Substring(_folder.Length).Trim(Path.DirectorySeparatorChar);
            string href = "/" + string.Join("/", relative.Split(Path.DirectorySeparatorChar).Select(Uri.EscapeDataString));
            if (isFolder && !href.EndsWith("/"))
            {
                href += "/";
            }
            DateTime lastModified = isFolder ? Directory.GetLastWriteTimeUtc(path) : File.GetLastWriteTimeUtc(path);
            long length = isFolder ? 0 : new FileInfo(path).Length;
            var prop = new multistatusResponsePropstatProp
            {
                getlastmodified = lastModified.ToString("r"),
                getcontentlength = length.ToString(),
                getetag = string.Format("\"{0:x}-{1:x}\"", lastModified.Ticks, length),
                displayname = Path.GetFileName(path),
                resourcetype = new[] { new multistatusResponsePropstatPropResourcetype { collection = isFolder ? string.Empty : null } }
            };
            lock (_props)
            {
                Dictionary<string, string> stored;
                if (_props.TryGetValue(path, out stored) && stored.Count > 0)
                {
                    prop.extendedprops = new[]
                    {
                        new multistatusResponsePropstatPropExtendedprops
                        {
                            InitializationVector = stored.GetValueOrDefault(InitializationVector),
                            ParanoidKey = stored.GetValueOrDefault(ParanoidKey)
                        }
                    };
                }
            }
            return new multistatusResponse
            {
                href = href,
                propstat = new[] { new multistatusResponsePropstat { status = "HTTP/1.1 200 OK", prop = new[] { prop } } }
            };
        }

        private void Put(string path, HttpListenerRequest request)
        {
            using (FileStream file = File.Create(path))
            {
                request.InputStream.CopyTo(file);
            }
            string header = request.Headers[ExtendedPropsHeader];
            if (header == null)
            {
                return;
            }
            // The new content comes with its own vector and key: what the header leaves out or
            // leaves empty is cleared.
            lock (_props)
            {
                _props[path] = ParseExtendedProps(header)
                    .Where(p => (p.Key == InitializationVector || p.Key == ParanoidKey) && p.Value.Length > 0)
                    .ToDictionary(p => p.Key, p => p.Value);
            }
        }

        /// <summary>
        /// Reads Name="value" pairs separated by "; ", undoing the backslash escapes of quotes,
        /// backslashes and CRLF.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> ParseExtendedProps(string header)
        {
            int i = 0;
            while (i < header.Length)
            {
                int equals = header.IndexOf('=', i);
                if (equals < 0 || equals + 1 >= header.Length || header[equals + 1] != '"')
                {
                    yield break;
                }
                string name = header.Substring(i, equals - i).Trim(' ', ';');
                var value = new StringBuilder();
                for (i = equals + 2; i < header.Length && header[i] != '"'; i++)
                {
                    if (header[i] == '\\' && i + 1 < header.Length)
                    {
                        i++;
                        value.Append(header[i] == 'r' ? '\r' : header[i] == 'n' ? '\n' : header[i]);
                    }
                    else
                    {
                        value.Append(header[i]);
                    }
                }
                yield return new KeyValuePair<string, string>(name, value.ToString());
                i++;
            }
        }

        private void Delete(string path, string relative, HttpListenerResponse response)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            else if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
            else
            {
                Fail(response, 404, "Not found: " + relative);
                return;
            }
            lock (_props)
            {
                foreach (string key in _props.Keys.Where(k => k == path || k.StartsWith(path + Path.DirectorySeparatorChar)).ToList())
                {
                    _props.Remove(key);
                }
            }
            response.StatusCode = 204;
        }
    }
}
