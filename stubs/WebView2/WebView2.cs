/*
 * STAND-IN for the WebView2 control and Runtime: the package's names, only what src/ calls, no
 * rendering. Navigate and stdin lines that are paths go to WebResourceRequested (printing status,
 * Content-Type, length); JSON lines go to WebMessageReceived; PostWebMessageAsJson prints.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
    }

    public enum CoreWebView2WebResourceContext { All }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// This stub does nothing here, whereas WebView2 uses this folder to find
        /// WebView2Loader.dll.
        /// </summary>
        public static void SetLoaderDllFolderPath(string folderPath) { }

        /// <summary>
        /// The browserExecutableFolder argument is ignored. This stub throws only when the
        /// environment variable names a missing folder, unlike WebView2, which throws whenever no
        /// Runtime can be found.
        /// </summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null)
        {
            string pasta = Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            if (pasta != null && !Directory.Exists(pasta))
                throw new WebView2RuntimeNotFoundException();
            return "0.0.0.0";
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers)
        {
            return new CoreWebView2WebResourceResponse { Content = Content, StatusCode = StatusCode, Headers = new CoreWebView2HttpResponseHeaders { Texto = Headers } };
        }
    }

    public class CoreWebView2WebResourceResponse
    {
        public Stream Content { get; set; }
        public int StatusCode { get; set; }
        public CoreWebView2HttpResponseHeaders Headers { get; internal set; }
    }

    public class CoreWebView2HttpResponseHeaders
    {
        internal string Texto;

        public string GetHeader(string name)
        {
            return Texto.Split(new[] { "\r\n" }, 0).Where(l => l.StartsWith(name + ": "))
                .Select(l => l.Substring(name.Length + 2)).FirstOrDefault();
        }
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; internal set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2
    {
        string _endereco = "about:blank";

        public CoreWebView2Environment Environment { get; } = new CoreWebView2Environment();
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>
        /// The filter is ignored, so every path given to Entrada raises WebResourceRequested, not
        /// just those under the filtered URI.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext) { }

        public void Navigate(string uri)
        {
            _endereco = uri;
            Entrada(uri);
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.WriteLine(webMessageAsJson);
        }

        // Uma linha da entrada padrão (pública para os testes).
        public void Entrada(string linha)
        {
            if (linha.TrimStart().StartsWith("{"))
            {
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = linha });
                return;
            }
            string uri = new Uri(new Uri(_endereco), linha.Trim()).ToString();
            var pedido = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri } };
            WebResourceRequested?.Invoke(this, pedido);
            CoreWebView2WebResourceResponse r = pedido.Response;
            Console.WriteLine(r == null ? "sem resposta: " + uri
                : r.StatusCode + " " + r.Headers.GetHeader("Content-Type") + " " + (r.Content == null ? 0 : r.Content.Length));
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// This returns a task that has already completed, so code awaiting it carries on
        /// synchronously.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            CoreWebView2 = new CoreWebView2();
            SynchronizationContext contexto = SynchronizationContext.Current;
            new Thread(() =>
            {
                for (string linha; (linha = Console.ReadLine()) != null;)
                    contexto.Post(l => CoreWebView2.Entrada((string)l), linha);
            }) { IsBackground = true }.Start();
            return Task.FromResult(0);
        }
    }
}
