/*
 * Reads launcher.json in the given folder: the background, the news, the login server's URL and
 * the game, paths relative to Pasta. A missing file gives Pasta alone and no news.
 */
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace PelreTix
{
    // As configurações do launcher, lidas do launcher.json ao lado do executável.
    internal sealed class LauncherConfig
    {
        public const string Arquivo = "launcher.json";

        public string Pasta;
        public string Fundo;
        public List<Noticia> Noticias = new List<Noticia>();
        public string Servidor;
        public string Jogo;

        public static LauncherConfig Carregar(string pasta)
        {
            string caminho = Path.Combine(pasta, Arquivo);
            LauncherConfig config = File.Exists(caminho)
                ? new JavaScriptSerializer().Deserialize<LauncherConfig>(File.ReadAllText(caminho))
                : new LauncherConfig();
            config.Pasta = pasta;
            return config;
        }
    }

    internal sealed class Noticia
    {
        public string Titulo;
        public string Texto;
        public string Imagem;
    }
}
