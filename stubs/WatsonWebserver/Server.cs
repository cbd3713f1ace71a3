// Stand-in for WatsonWebserver's Server (package not served): an HTTP server on HttpListener. A request goes
// to the first match of: a [StaticRoute] (exact path), a [ParameterRoute] ({name} segments), a content route
// (a file under Routes.Content.BaseDirectory), else the default route. Route methods are the static methods
// with those attributes in the loaded assemblies that reference this one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;

namespace WatsonWebserver
{
    /// <summary>
    /// Lacks CONNECT and TRACE, which the library's enum has.
    /// </summary>
    public enum HttpMethod
    {
        GET,
        HEAD,
        PUT,
        POST,
        DELETE,
        PATCH,
        OPTIONS
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class StaticRoute : Attribute
    {
        public StaticRoute(HttpMethod method, string path)
        {
            Method = method;
            Path = path;
        }

        public HttpMethod Method { get; }

        public string Path { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ParameterRoute : Attribute
    {
        public ParameterRoute(HttpMethod method, string path)
        {
            Method = method;
            Path = path;
        }

        public HttpMethod Method { get; }

        public string Path { get; }
    }

    public class ContentRoutes
    {
        private readonly List<(string Path, bool IsDirectory)> routes = new List<(string, bool)>();

        public string BaseDirectory { get; set; }

        public void Add(string path, bool isDirectory)
        {
            routes.Add((path, isDirectory));
        }

        internal bool Matches(string path)
        {
            return routes.Any(r => r.IsDirectory
                ? path.StartsWith(r.Path, StringComparison.OrdinalIgnoreCase)
                : string.Equals(path, r.Path, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class RouteManager
    {
        public ContentRoutes Content { get; } = new ContentRoutes();
    }

    public class Server : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Func<HttpContext, Task> defaultRoute;
        private List<(HttpMethod Method, string Path, bool IsParameter, Func<HttpContext, Task> Handler)> routes;

        public Server(string ip, int port, bool ssl, Func<HttpContext, Task> defaultRoute)
        {
            this.defaultRoute = defaultRoute;
            listener.Prefixes.Add($"{(ssl ? "https" : "http")}://{ip}:{port}/");
        }

        public RouteManager Routes { get; } = new RouteManager();

        public void Start()
        {
            routes = FindRoutes();
            listener.Start();
            Task.Run(Listen);
        }

        public void Stop()
        {
            if (listener.IsListening)
            {
                listener.Stop();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        private static List<(HttpMethod, string, bool, Func<HttpContext, Task>)> FindRoutes()
        {
            string self = typeof(Server).Assembly.GetName().Name;
            var found = new List<(HttpMethod, string, bool, Func<HttpContext, Task>)>();
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic || !assembly.GetReferencedAssemblies().Any(a => a.Name == self))
                {
                    continue;
                }
                foreach (Type type in assembly.GetTypes())
                {
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                    {
                        foreach (StaticRoute r in method.GetCustomAttributes<StaticRoute>())
                        {
                            found.Add((r.Method, r.Path, false, method.CreateDelegate<Func<HttpContext, Task>>()));
                        }
                        foreach (ParameterRoute r in method.GetCustomAttributes<ParameterRoute>())
                        {
                            found.Add((r.Method, r.Path, true, method.CreateDelegate<Func<HttpContext, Task>>()));
                        }
                    }
                }
            }
            return found;
        }

        private async Task Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Handle(context));
            }
        }

        private async Task Handle(HttpListenerContext context)
        {
            var ctx = new HttpContext(context);
            try
            {
                Func<HttpContext, Task> handler = Match(ctx.Request);
                if (handler != null)
                {
                    await handler(ctx);
                }
                else if (ctx.Request.Method is HttpMethod.GET or HttpMethod.HEAD && Routes.Content.Matches(ctx.Request.Url.RawWithoutQuery))
                {
                    await SendContent(ctx);
                }
                else
                {
                    await defaultRoute(ctx);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                ctx.Response.StatusCode = 500;
            }
            ctx.Response.Close();
        }

        private Func<HttpContext, Task> Match(HttpRequest request)
        {
            string[] elements = request.Url.Elements;
            foreach (var route in routes.Where(r => r.Method == request.Method))
            {
                if (!route.IsParameter)
                {
                    if (string.Equals(route.Path, request.Url.RawWithoutQuery, StringComparison.OrdinalIgnoreCase))
                    {
                        return route.Handler;
                    }
                    continue;
                }
                string[] parts = route.Path.Split('/', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != elements.Length)
                {
                    continue;
                }
                var parameters = new Dictionary<string, string>();
                bool matched = true;
                for (int i = 0; i < parts.Length && matched; i++)
                {
                    if (parts[i].StartsWith("{") && parts[i].EndsWith("}"))
                    {
                        parameters[parts[i].Substring(1, parts[i].Length - 2)] = elements[i];
                    }
                    else
                    {
                        matched = string.Equals(parts[i], elements[i], StringComparison.OrdinalIgnoreCase);
                    }
                }
                if (matched)
                {
                    request.Url.Parameters = parameters;
                    return route.Handler;
                }
            }
            return null;
        }

        private async Task SendContent(HttpContext ctx)
        {
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(Routes.Content.BaseDirectory) ? "." : Routes.Content.BaseDirectory);
            string file = Path.GetFullPath(Path.Combine(baseDir, Uri.UnescapeDataString(ctx.Request.Url.RawWithoutQuery).TrimStart('/')));
            if (!file.StartsWith(baseDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar) || !File.Exists(file))
            {
                ctx.Response.StatusCode = 404;
                await ctx.Response.Send();
                return;
            }
            var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = MimeTypes.GetFromExtension(Path.GetExtension(file));
            await ctx.Response.Send(stream.Length, stream);
        }
    }
}
