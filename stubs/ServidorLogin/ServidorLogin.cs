/*
 * STAND-IN for the game's login server: HTTP on localhost (port: first argument, or launcher.json),
 * users in usuarios.txt (e-mail, password, accounts). A login issues a random session kept in
 * memory, or resumes one: 200 {"sessao","contas"}, else 401 {"erro"}.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace PelreTix.Stubs
{
    public static class ServidorLogin
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        static readonly Dictionary<string, string> Sessoes = new Dictionary<string, string>();

        static void Main(string[] args)
        {
            var config = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Caminho("launcher.json")));
            Iniciar(args.Length > 0 ? int.Parse(args[0]) : new Uri((string)config["Servidor"]).Port);
            Thread.Sleep(Timeout.Infinite);
        }

        static string Caminho(string arquivo)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, arquivo);
        }

        public static void Iniciar(int porta)
        {
            Dictionary<string, string[]> usuarios = File.ReadAllLines(Caminho("usuarios.txt"))
                .Select(l => l.Split('\t')).ToDictionary(c => c[0]);
            var ouvinte = new HttpListener();
            ouvinte.Prefixes.Add("http://localhost:" + porta + "/");
            ouvinte.Start();
            new Thread(() => { while (true) Atender(ouvinte.GetContext(), usuarios); }) { IsBackground = true }.Start();
        }

        static void Atender(HttpListenerContext contexto, Dictionary<string, string[]> usuarios)
        {
            var pedido = Json.Deserialize<Dictionary<string, string>>(new StreamReader(contexto.Request.InputStream).ReadToEnd());
            string email = null, sessao, senha;
            string[] usuario;
            if (pedido.TryGetValue("sessao", out sessao))
                Sessoes.TryGetValue(sessao ?? "", out email);
            else if (pedido.TryGetValue("email", out email) && usuarios.TryGetValue(email ?? "", out usuario)
                && pedido.TryGetValue("senha", out senha) && senha == usuario[1])
                Sessoes[sessao = Guid.NewGuid().ToString("N")] = email;
            else
                email = null;
            object resposta = email == null ? (object)new { erro = sessao == null ? "E-mail ou senha incorretos." : "Sessão expirada. Entre de novo." } : new { sessao = sessao, contas = usuarios[email].Skip(2) };
            byte[] corpo = Encoding.UTF8.GetBytes(Json.Serialize(resposta));
            contexto.Response.StatusCode = email == null ? 401 : 200;
            contexto.Response.OutputStream.Write(corpo, 0, corpo.Length);
            contexto.Response.Close();
        }
    }
}
