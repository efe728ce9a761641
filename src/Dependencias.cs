/*
 * Registrar loads the WebView2 assemblies embedded in PelreTix.exe on AssemblyResolve.
 * ExtrairCarregador writes the process architecture's WebView2Loader.dll into a per-user folder,
 * puts it on PATH and returns it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace PelreTix
{
    // O WebView2 vem dentro do PelreTix.exe: nada de DLLs soltas ao lado dele.
    internal static class Dependencias
    {
        public static void Registrar()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                string nome = new AssemblyName(e.Name).Name;
                // Carregar duas vezes daria dois tipos diferentes para a mesma classe.
                Assembly carregada = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == nome);
                byte[] dados = carregada == null ? Ler(nome + ".dll") : null;
                return dados == null ? carregada : Assembly.Load(dados);
            };
        }

        public static string ExtrairCarregador()
        {
            string arquitetura = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
            byte[] carregador = Ler("WebView2Loader." + arquitetura + ".dll");
            if (carregador == null)
                throw new PlatformNotSupportedException("Não há WebView2Loader.dll para a arquitetura " + arquitetura + ".");
            string pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PelreTix", "WebView2", arquitetura);
            Directory.CreateDirectory(pasta);
            File.WriteAllBytes(Path.Combine(pasta, "WebView2Loader.dll"), carregador);
            Environment.SetEnvironmentVariable("PATH", pasta + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            return pasta;
        }

        static byte[] Ler(string recurso)
        {
            using (Stream fonte = typeof(Dependencias).Assembly.GetManifestResourceStream(recurso))
            using (var destino = new MemoryStream())
            {
                if (fonte == null) return null;
                fonte.CopyTo(destino);
                return destino.ToArray();
            }
        }
    }
}
