/*
 * Drives JanelaLauncher through the WebView2 stand-in and the login server stand-in.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using PelreTix.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelreTix.Testes
{
    public sealed class LauncherTestes : IDisposable
    {
        static readonly Lazy<int> Porta = new Lazy<int>(() =>
        {
            var livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            ServidorLogin.Iniciar(porta);
            return porta;
        });

        /// <summary>
        /// xUnit builds one instance per test, so each test gets its own temporary folder, which
        /// Dispose deletes.
        /// </summary>
        readonly string _pasta = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        readonly StringWriter _saida = new StringWriter();
        readonly TextWriter _console = Console.Out;

        public LauncherTestes() { Console.SetOut(_saida); }

        public void Dispose()
        {
            Console.SetOut(_console);
            Directory.Delete(_pasta, true);
        }

        /// <summary>
        /// With no argument this gives the path of the saved-session file.
        /// </summary>
        string Arquivo(string nome = SessaoEmail.Arquivo) { return Path.Combine(_pasta, nome); }

        CoreWebView2 Abrir(string json = null)
        {
            File.WriteAllText(Arquivo("launcher.json"), json ?? "{'Servidor':'http://localhost:" + Porta.Value + "/','Jogo':'jogo.sh'}");
            return new JanelaLauncher(LauncherConfig.Carregar(_pasta)).Controls.OfType<WebView2>().Single().CoreWebView2;
        }

        /// <summary>
        /// This polls up to 500 times, 20 ms apart (about 10 s). DoEvents pumps the message loop so
        /// awaited continuations posted to the UI thread can run. The final check is returned, so a
        /// timeout gives false.
        /// </summary>
        bool Esperar(Func<bool> pronto)
        {
            for (int i = 0; i < 500 && !pronto(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return pronto();
        }

        /// <summary>
        /// The whole output is returned even if the fragment never appeared.
        /// </summary>
        string Esperar(string trecho)
        {
            Esperar(() => _saida.ToString().Contains(trecho));
            return _saida.ToString();
        }

        CoreWebView2 Entrar(string senha = "senha123")
        {
            CoreWebView2 web = Abrir();
            web.Entrada("{'acao':'entrar','email':'jogador@exemplo.com','senha':'" + senha + "'}");
            // Any "tipo" message ends the wait, whether it is "contas" or "erro".
            Esperar("\"tipo\"");
            return web;
        }

        [Fact]
        public void JanelaServeAPaginaComPoliticaE404ForaDela()
        {
            CoreWebView2 web = Abrir("{}");
            CoreWebView2WebResourceResponse resposta = null;
            // This handler is added after the window's own, so it sees the response the window has
            // already set.
            web.WebResourceRequested += (s, e) => resposta = e.Response;
            web.Entrada("/");
            Assert.Equal(200, resposta.StatusCode);
            Assert.StartsWith("default-src 'none'", resposta.Headers.GetHeader("Content-Security-Policy"));
            web.Entrada("/nada");
            Assert.Equal(404, resposta.StatusCode);
        }

        [Fact]
        public void ExtrairCarregadorDeixaOCarregadorNaPasta()
        {
            Assert.True(File.Exists(Path.Combine(Dependencias.ExtrairCarregador(), "WebView2Loader.dll")));
        }

        [Fact]
        public void CarregarLeOLauncherJsonOuFicaSoComAPasta()
        {
            Assert.Empty(LauncherConfig.Carregar(_pasta).Noticias);
            File.WriteAllText(Arquivo("launcher.json"),
                "{'Fundo':'f','Noticias':[{'Titulo':'t','Texto':'x','Imagem':'n'}],'Servidor':'s','Jogo':'j'}");
            LauncherConfig c = LauncherConfig.Carregar(_pasta);
            Noticia n = c.Noticias.Single();
            // One concatenation checks all seven fields in a single assertion.
            Assert.Equal(_pasta + "fsjtxn", c.Pasta + c.Fundo + c.Servidor + c.Jogo + n.Titulo + n.Texto + n.Imagem);
        }

        [Fact]
        public void IniciarDizOFundoEAsImagensQueODiscoServe()
        {
            File.WriteAllBytes(Arquivo("fundo.jpg"), new byte[1]);
            File.WriteAllBytes(Arquivo("n0.png"), new byte[1]);
            // No n1.png is written, so the second news item has no image.
            CoreWebView2 web = Abrir("{'Fundo':'fundo.jpg','Noticias':[{'Titulo':'A','Imagem':'n0.png'},{'Imagem':'n1.png'}]}");
            foreach (string linha in new[] { "{'acao':'iniciar'}", "/arte/fundo", "/arte/noticia/0", "/arte/noticia/1" })
                web.Entrada(linha);
            // This expects the "inicio" message first, then the three resource lines in order.
            // Missing news fields serialize as null, and the art request for the second item gets
            // a 404.
            Assert.Contains("\"fundo\":true,\"noticias\":[{\"titulo\":\"A\",\"texto\":null,\"imagem\":true},{\"titulo\":null,\"texto\":null,"
                + "\"imagem\":false}],\"email\":null}\n200 image/jpeg 1\n200 image/png 1\n404", _saida.ToString().Replace("\r", ""));
        }

        [Fact]
        public void EntrarSalvaASessaoERespondeAsContas()
        {
            Entrar();
            Assert.Contains("{\"tipo\":\"contas\",\"email\":\"jogador@exemplo.com\",\"contas\":[\"Guerreiro\",\"Mago\"],\"ultima\":0}", _saida.ToString());
            Assert.Equal("jogador@exemplo.com", SessaoEmail.Carregar(_pasta).Email);
        }

        [Fact]
        public void SenhaErradaOuServidorForaDaoErroENaoSalvam()
        {
            Entrar("errada");
            Assert.Contains("{\"tipo\":\"erro\",\"mensagem\":\"E-mail ou senha incorretos.\"}", _saida.ToString());
            // Nothing listens on port 1, so the connection fails. The WebException then becomes
            // the "erro" message.
            Abrir("{'Servidor':'http://localhost:1/'}").Entrada("{'acao':'entrar','email':'a','senha':'b'}");
            Assert.Contains("Não foi possível falar com o servidor", Esperar("servidor:"));
            // Neither the refused login nor the failed connection wrote a session file.
            Assert.False(File.Exists(Arquivo()));
        }

        [Fact]
        public void SessaoSalvaVoltaComAUltimaContaOuSomeSeRecusada()
        {
            Entrar();
            SessaoEmail.Dados salva = SessaoEmail.Carregar(_pasta);
            // The last account is changed on disk only, to show that "iniciar" reads it back.
            salva.UltimaConta = 1;
            SessaoEmail.Salvar(_pasta, salva);
            Abrir().Entrada("{'acao':'iniciar'}");
            Assert.Contains("\"contas\":[\"Guerreiro\",\"Mago\"],\"ultima\":1}", Esperar("\"ultima\":1"));
            // The server never issued this token, so it answers 401 and the window deletes the
            // file.
            salva.Sessao = "recusada";
            SessaoEmail.Salvar(_pasta, salva);
            Abrir().Entrada("{'acao':'iniciar'}");
            Assert.True(Esperar(() => !File.Exists(Arquivo())));
        }

        [Fact]
        public void JogarAbreOJogoComSessaoEContaEGuardaAConta()
        {
            // The script writes its arguments to "argumentos" in its working directory, which is
            // the test folder. It needs a Unix shell and chmod.
            File.WriteAllText(Arquivo("jogo.sh"), "#!/bin/sh\necho \"$@\" > argumentos\n");
            Process.Start("chmod", "+x " + Arquivo("jogo.sh")).WaitForExit();
            Entrar().Entrada("{'acao':'jogar','conta':1}");
            // The test waits for the trailing newline so that it reads a complete file.
            Assert.True(Esperar(() => File.Exists(Arquivo("argumentos")) && File.ReadAllText(Arquivo("argumentos")).EndsWith("\n")));
            SessaoEmail.Dados salva = SessaoEmail.Carregar(_pasta);
            // echo joins the arguments with a space. Index 1 picks the second account name.
            Assert.Equal(salva.Sessao + " Mago\n", File.ReadAllText(Arquivo("argumentos")));
            Assert.Equal(1, salva.UltimaConta);
        }

        [Fact]
        public void SairApagaASessao()
        {
            CoreWebView2 web = Entrar();
            web.Entrada("{'acao':'sair'}");
            // "sair" runs with no await, so the file is already gone and no waiting is needed.
            Assert.False(File.Exists(Arquivo()));
        }
    }
}
