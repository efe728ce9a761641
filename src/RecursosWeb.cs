/*
 * Turns request paths from the launcher page into response bodies and headers. Fixed paths read
 * resources embedded in the assembly. The background and news images are read from disk, using
 * paths resolved once in the constructor. Every response goes through Montar, so all of them carry
 * the same Content-Security-Policy and no-store header. A null result means there is nothing to
 * serve: an unknown path, a missing resource or an unreadable file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace PelreTix
{
    // Tudo que o HTML do launcher entrega, com o seu tipo e cabeçalhos de segurança.
    // Os arquivos de fora (imagem de fundo, imagens das notícias) só entram aqui
    // se existirem e tiverem extensão de imagem conhecida.
    internal sealed class RecursosWeb
    {
        public const string Origem = "https://launcher.local/";

        // Só o próprio launcher: nada externo, nada embutido, eval proibido.
        const string Politica =
            "default-src 'none'; script-src 'self'; style-src 'self'; img-src 'self'; font-src 'self'; media-src 'self'";

        /// <summary>
        /// Full path of the background image, or null when the configured file is missing or does
        /// not have a supported image extension.
        /// </summary>
        readonly string _fundo;
        /// <summary>
        /// One entry per news item, in the same order as the list, with null where there is no
        /// usable image, so index i here always matches news item i.
        /// </summary>
        readonly List<string> _imagens = new List<string>();

        public RecursosWeb(LauncherConfig config, IList<Noticia> noticias)
        {
            _fundo = CaminhoDaImagem(config.Pasta, config.Fundo);
            foreach (Noticia noticia in noticias)
                _imagens.Add(CaminhoDaImagem(config.Pasta, noticia.Imagem));
        }

        public bool TemFundo { get { return _fundo != null; } }
        /// <summary>
        /// Unlike Responder, this does not check bounds, so an index outside the list throws.
        /// </summary>
        public bool TemImagemDaNoticia(int indice) { return _imagens[indice] != null; }

        /// <summary>
        /// Paths are compared exactly and case-sensitively, so a path with a query string or
        /// different casing gets null.
        /// </summary>
        public Resposta Responder(string caminho)
        {
            switch (caminho)
            {
                case "/":
                    return Embutido("PelreTix.web.index.html", "text/html; charset=utf-8");
                case "/app.js":
                    return Embutido("PelreTix.web.app.js", "text/javascript; charset=utf-8");
                case "/estilo.css":
                    return Embutido("PelreTix.web.estilo.css", "text/css; charset=utf-8");
                case "/fontes/Marcellus-Regular.ttf":
                    return Embutido("PelreTix.fontes.Marcellus-Regular.ttf", "font/ttf");
                case "/fontes/Outfit-Variavel.ttf":
                    return Embutido("PelreTix.fontes.Outfit-Variavel.ttf", "font/ttf");
                case "/arte/hero.jpg":
                    return Embutido("PelreTix.hero.jpg", "image/jpeg");
                case "/arte/logo.png":
                    return Embutido("PelreTix.logo.png", "image/png");
                case "/arte/fundo":
                    return Imagem(_fundo);
                case "/som/musica.mp3":
                    return Embutido("PelreTix.musica.mp3", "audio/mpeg");
                case "/som/pop.mp3":
                    return Embutido("PelreTix.pop.mp3", "audio/mpeg");
                case "/som/erro.mp3":
                    return Embutido("PelreTix.erro.mp3", "audio/mpeg");
            }
            int indice;
            // "/arte/noticia/2" parses to 2 and serves _imagens[2] when at least three news items
            // exist; a negative or out-of-range number falls through to null.
            if (caminho.StartsWith("/arte/noticia/", StringComparison.Ordinal)
                && int.TryParse(caminho.Substring("/arte/noticia/".Length), out indice)
                && indice >= 0 && indice < _imagens.Count)
                return Imagem(_imagens[indice]);
            return null;
        }

        static Resposta Embutido(string nome, string tipo)
        {
            // GetManifestResourceStream gives null for an unknown resource name, and the using
            // statement accepts that null, so the check below can run inside it.
            using (Stream fonte = typeof(RecursosWeb).Assembly.GetManifestResourceStream(nome))
            using (var destino = new MemoryStream())
            {
                if (fonte == null) return null;
                fonte.CopyTo(destino);
                return Montar(destino.ToArray(), tipo);
            }
        }

        /// <summary>
        /// The file is read at request time, so an image deleted or locked after construction
        /// yields null here rather than an exception.
        /// </summary>
        static Resposta Imagem(string caminho)
        {
            if (caminho == null) return null;
            try
            {
                // The content type comes from the extension, which CaminhoDaImagem has already
                // checked.
                return Montar(File.ReadAllBytes(caminho), TipoDaImagem(caminho));
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        static Resposta Montar(byte[] dados, string tipo)
        {
            if (dados == null) return null;
            // The headers are a single CRLF-separated string, and each response, images included,
            // gets the same policy and no-store cache rule.
            return new Resposta
            {
                Dados = dados,
                Cabecalhos = "Content-Type: " + tipo +
                             "\r\nContent-Security-Policy: " + Politica +
                             "\r\nCache-Control: no-store"
            };
        }

        // Só caminhos reais de imagem válida; relativos são tomados a partir da pasta do launcher.
        static string CaminhoDaImagem(string pasta, string caminho)
        {
            // Empty values and unsupported extensions are rejected before the disk is touched.
            if (string.IsNullOrEmpty(caminho)) return null;
            if (TipoDaImagem(caminho) == null) return null;
            try
            {
                // A relative value such as "noticias/a.PNG" becomes that path under pasta, and is
                // kept only if the file exists there.
                string real = Path.IsPathRooted(caminho) ? caminho : Path.Combine(pasta, caminho);
                return File.Exists(real) ? real : null;
            }
            catch (ArgumentException)
            {
                // Paths with invalid characters throw ArgumentException here and are treated as no
                // image.
                return null;
            }
        }

        static string TipoDaImagem(string caminho)
        {
            // The extension is matched case-insensitively, so ".JPG" and ".jpg" both give
            // image/jpeg; anything else gives null and the path is refused.
            switch ((Path.GetExtension(caminho) ?? string.Empty).ToLowerInvariant())
            {
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".png": return "image/png";
                case ".webp": return "image/webp";
                case ".bmp": return "image/bmp";
            }
            return null;
        }

        public sealed class Resposta
        {
            public byte[] Dados;
            public string Cabecalhos;
        }
    }
}
