/*
 * POST {servidor}entrar with JSON, the e-mail and password or a saved session: 200 gives the
 * session and account names, 401 the server's message in Erro; any other failure throws
 * WebException. PrepararRede sets what net48 needs before the first request.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace PelreTix
{
    // O login do jogo: e-mail e senha, ou a sessão salva, trocados por uma sessão e as contas.
    internal static class ClienteLogin
    {
        public sealed class Resultado
        {
            public string Sessao;
            public List<string> Contas;
            // A mensagem da recusa; null quando aceito.
            public string Erro;
        }

        public static void PrepararRede()
        {
            // O net48 pode começar sem TLS 1.2, que os servidores de hoje pedem.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        // corpo: { email, senha } para entrar, ou { sessao } para retomar a sessão salva.
        public static Resultado Entrar(string servidor, object corpo)
        {
            var json = new JavaScriptSerializer();
            string resposta;
            using (var cliente = new WebClient { Encoding = Encoding.UTF8 })
            {
                cliente.Headers[HttpRequestHeader.ContentType] = "application/json";
                try
                {
                    resposta = cliente.UploadString(servidor + "entrar", json.Serialize(corpo));
                }
                catch (WebException ex)
                {
                    // Só a recusa (401) é resposta; o resto sobe como erro de rede.
                    var http = ex.Response as HttpWebResponse;
                    if (http == null || http.StatusCode != HttpStatusCode.Unauthorized) throw;
                    using (var leitor = new StreamReader(http.GetResponseStream(), Encoding.UTF8))
                        resposta = leitor.ReadToEnd();
                }
            }
            return json.Deserialize<Resultado>(resposta);
        }
    }
}
