/*
 * Main holds a named mutex to keep a single copy running, waiting up to five seconds for an
 * earlier copy to let go before refusing to start. It then sets up the UI defaults, a dialog for
 * UI-thread exceptions, networking and dependencies, and hands over to Iniciar. Iniciar points
 * WebView2 at the loader folder, checks the runtime and runs the launcher window with the
 * configuration read from the application's base directory. The mutex stays owned for the whole
 * message loop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace PelreTix
{
    static class Program
    {
        const string MutexNome = @"PelreTix.InstanciaUnica";
        const string DownloadRuntime = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

        [STAThread]
        static void Main()
        {
            bool primeira;
            // With initiallyOwned true, this thread owns the mutex only when it was created here;
            // if it already existed, primeira is false and ownership still has to be won by
            // waiting.
            using (var mutex = new Mutex(true, MutexNome, out primeira))
            {
                // Short-circuit: the wait runs only for a second copy, and the notice appears only
                // if that wait also fails.
                if (!primeira && !EsperarOutra(mutex))
                {
                    MessageBox.Show("O launcher já está aberto.",
                        "WYD M", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Unhandled exceptions raised on the UI thread show their message in a dialog and
                // the message loop keeps running, instead of the process closing.
                Application.ThreadException += (s, e) => MessageBox.Show(
                    "Ocorreu um erro no launcher:\r\n\r\n" + e.Exception.Message,
                    "WYD M", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Antes da primeira requisição: a rede é preparada antes de existir
                // qualquer thread de UI do WebView2.
                ClienteLogin.PrepararRede();
                // Tudo antes da primeira classe do WebView2: extrair a biblioteca,
                // ajustar o PATH e ligar a resolução das DLLs do launcher.
                Dependencias.Registrar();
                Iniciar();
                // Keeps the mutex object reachable until Iniciar has returned, that is, until the
                // window's message loop has ended.
                GC.KeepAlive(mutex);
            }
        }

        // Interface mínima, fora deste método: a instalação e os caminhos da pasta sua
        // só são carregados (e pedidos pelas Assemblies) depois que o carregador existe.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Iniciar()
        {
            try
            {
                CoreWebView2Environment.SetLoaderDllFolderPath(Dependencias.ExtrairCarregador());
            }
            catch (Exception ex)
            {
                // Only file-system, permission and platform errors become a dialog; any other
                // exception is rethrown with its stack intact.
                if (!(ex is IOException || ex is UnauthorizedAccessException || ex is PlatformNotSupportedException))
                    throw;
                MessageBox.Show("Não foi possível preparar o launcher:\r\n\r\n" + ex.Message,
                    "WYD M", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (!JanelaLauncher.RuntimeInstalado())
            {
                var abrir = MessageBox.Show(
                    "O launcher precisa do Microsoft Edge WebView2 Runtime, que não está instalado neste Windows.\r\n\r\nAbrir a página de download da Microsoft?",
                    "WYD M", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (abrir == DialogResult.Yes)
                {
                    // The using disposes the returned Process handle at once, and it also accepts
                    // the null that a shell start can return.
                    using (Process.Start(new ProcessStartInfo(DownloadRuntime) { UseShellExecute = true })) { }
                }
                // The launcher exits whether or not the page was opened, so it must be started
                // again once the runtime is installed.
                return;
            }
            Application.Run(new JanelaLauncher(LauncherConfig.Carregar(AppDomain.CurrentDomain.BaseDirectory)));
        }

        // Dá tempo de a outra instância terminar de fechar. Sem isso, o mutex
        // ainda está ali e o aviso de "já aberto" apareceria à toa.
        static bool EsperarOutra(Mutex mutex)
        {
            try
            {
                // True as soon as the earlier copy releases the mutex; false after five seconds,
                // which leads to the "already open" notice.
                return mutex.WaitOne(5000);
            }
            catch (AbandonedMutexException)
            {
                // A outra instância caiu no meio do caminho: este processo assumiu o
                // mutex e pode abrir normalmente.
                return true;
            }
        }
    }
}
