/*
 * The launcher window: a WebView2 on RecursosWeb.Origem, whose requests RecursosWeb answers (404
 * where it gives null), and the page's messages: iniciar, entrar, jogar and sair. Network calls
 * run off the UI thread; a network failure answers "erro".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PelreTix
{
    // A janela do launcher: o WebView2 com a página embutida e as mensagens dela.
    internal sealed class JanelaLauncher : Form
    {
        /// <summary>
        /// Every action reads this config: Pasta for the session file and the game's folder,
        /// Servidor for login, and Jogo for the game to start.
        /// </summary>
        readonly LauncherConfig _config;
        readonly RecursosWeb _recursos;
        readonly WebView2 _web = new WebView2 { Dock = DockStyle.Fill };
        readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        // O login em uso e as suas contas; null fora dele.
        SessaoEmail.Dados _sessao;
        /// <summary>
        /// The account names from the last accepted login. The page's "jogar" message sends an
        /// index into this list, not a name.
        /// </summary>
        List<string> _contas;

        public JanelaLauncher(LauncherConfig config)
        {
            _config = config;
            _recursos = new RecursosWeb(config, config.Noticias);
            Text = "WYD M";
            ClientSize = new Size(1100, 650);
            Controls.Add(_web);
            // Preparar is started without being awaited, so the constructor can return before the
            // WebView is ready. The handlers are attached only after EnsureCoreWebView2Async
            // completes.
            Preparar();
        }

        /// <summary>
        /// Only WebView2RuntimeNotFoundException maps to false. The version string is thrown away,
        /// and any other exception reaches the caller.
        /// </summary>
        public static bool RuntimeInstalado()
        {
            try
            {
                CoreWebView2Environment.GetAvailableBrowserVersionString();
                return true;
            }
            catch (WebView2RuntimeNotFoundException)
            {
                return false;
            }
        }

        async void Preparar()
        {
            // CoreWebView2 is null until this await completes, and every line below needs it.
            await _web.EnsureCoreWebView2Async(null);
            _web.CoreWebView2.AddWebResourceRequestedFilter(RecursosWeb.Origem + "*", CoreWebView2WebResourceContext.All);
            // Both handlers are attached before Navigate, so the first request for the page
            // already gets an answer.
            _web.CoreWebView2.WebResourceRequested += AoPedir;
            _web.CoreWebView2.WebMessageReceived += AoReceber;
            _web.CoreWebView2.Navigate(RecursosWeb.Origem);
        }

        void AoPedir(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            // Only AbsolutePath reaches RecursosWeb, so the scheme, host and query are dropped.
            // For example, a request ending in "/arte/noticia/0?v=2" is looked up as
            // "/arte/noticia/0".
            RecursosWeb.Resposta resposta = _recursos.Responder(new Uri(e.Request.Uri).AbsolutePath);
            // A null answer becomes a 404 with no headers. Otherwise the bytes are wrapped in a
            // new MemoryStream and sent as a 200 with Cabecalhos as the header block.
            e.Response = resposta == null
                ? _web.CoreWebView2.Environment.CreateWebResourceResponse(null, 404, "Not Found", string.Empty)
                : _web.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(resposta.Dados), 200, "OK", resposta.Cabecalhos);
        }

        async void AoReceber(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            var mensagem = (Dictionary<string, object>)_json.DeserializeObject(e.WebMessageAsJson);
            try
            {
                // An "acao" that matches no case is ignored without a reply.
                switch ((string)mensagem["acao"])
                {
                    case "iniciar":
                        await Iniciar();
                        break;
                    case "entrar":
                        // A fresh login always starts with account 0 preselected. The await
                        // returns to the UI thread before Conectar touches the window's state.
                        Conectar((string)mensagem["email"], await Entrar(new { email = mensagem["email"], senha = mensagem["senha"] }), 0);
                        break;
                    case "jogar":
                        // JavaScriptSerializer gives small whole numbers as int, which is why this
                        // cast works.
                        Jogar((int)mensagem["conta"]);
                        break;
                    case "sair":
                        // Only the saved session is cleared. _contas keeps the old list.
                        SessaoEmail.Apagar(_config.Pasta);
                        _sessao = null;
                        break;
                }
            }
            catch (WebException ex)
            {
                // Only network failures arrive here, since ClienteLogin turns a 401 into a
                // Resultado with Erro set.
                Enviar(new { tipo = "erro", mensagem = "Não foi possível falar com o servidor: " + ex.Message });
            }
        }

        async Task Iniciar()
        {
            SessaoEmail.Dados salva = SessaoEmail.Carregar(_config.Pasta);
            // The "inicio" message is sent even when no session is saved. Its email field lets the
            // page prefill the login form, and each news item carries an imagem flag matched to
            // its position in the list.
            Enviar(new
            {
                tipo = "inicio",
                fundo = _recursos.TemFundo,
                noticias = _config.Noticias.Select((n, i) => new { titulo = n.Titulo, texto = n.Texto, imagem = _recursos.TemImagemDaNoticia(i) }),
                email = salva == null ? null : salva.Email
            });
            if (salva == null) return;
            // The saved session token is sent alone, with no password.
            ClienteLogin.Resultado resultado = await Entrar(new { sessao = salva.Sessao });
            // Sessão recusada: some do disco, e a página fica no login com o e-mail preenchido.
            if (resultado.Erro != null)
                SessaoEmail.Apagar(_config.Pasta);
            else
                Conectar(salva.Email, resultado, salva.UltimaConta);
        }

        Task<ClienteLogin.Resultado> Entrar(object corpo)
        {
            // Task.Run keeps the blocking WebClient call off the UI thread, and the callers await
            // the result.
            return Task.Run(() => ClienteLogin.Entrar(_config.Servidor, corpo));
        }

        void Conectar(string email, ClienteLogin.Resultado resultado, int ultima)
        {
            // A refusal leaves _sessao, _contas and the saved file as they were.
            if (resultado.Erro != null)
            {
                Enviar(new { tipo = "erro", mensagem = resultado.Erro });
                return;
            }
            // The session the server returns replaces the old one. It is written to disk before
            // the page hears of the accounts.
            _sessao = new SessaoEmail.Dados { Email = email, Sessao = resultado.Sessao, UltimaConta = ultima };
            _contas = resultado.Contas;
            SessaoEmail.Salvar(_config.Pasta, _sessao);
            Enviar(new { tipo = "contas", email = email, contas = _contas, ultima = ultima });
        }

        void Jogar(int conta)
        {
            // This needs an accepted login first, since _sessao and _contas must be set. An index
            // outside _contas throws ArgumentOutOfRangeException.
            _sessao.UltimaConta = conta;
            SessaoEmail.Salvar(_config.Pasta, _sessao);
            // The session and the account name are each wrapped in double quotes. For example,
            // session abc and account Mago give "abc" "Mago". With UseShellExecute off, the file
            // is started directly, with Pasta as its working directory.
            var jogo = new ProcessStartInfo(Path.Combine(_config.Pasta, _config.Jogo),
                "\"" + _sessao.Sessao + "\" \"" + _contas[conta] + "\"") { WorkingDirectory = _config.Pasta, UseShellExecute = false };
            // The Process handle is released at once. The launcher does not wait for the game.
            using (Process.Start(jogo)) { }
        }

        void Enviar(object mensagem)
        {
            _web.CoreWebView2.PostWebMessageAsJson(_json.Serialize(mensagem));
        }
    }
}
