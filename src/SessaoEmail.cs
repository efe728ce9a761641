/*
 * Keeps the e-mail, the session and the last account index as one tab-separated UTF-8 line in
 * email.dat under the given folder, encrypted with DPAPI for the current user together with the
 * fixed entropy. Carregar, Salvar and Apagar each absorb the expected I/O, permission and (where
 * relevant) cryptographic failures: loading returns null, saving and deleting quietly do nothing,
 * and any other exception is rethrown. A null folder makes the file name relative to the working
 * directory.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PelreTix
{
    // O e-mail e a sessão ficam salvos, criptografados pelo DPAPI: só a conta do
    // Windows que os gravou consegue ler de volta, neste computador.
    internal static class SessaoEmail
    {
        public const string Arquivo = "email.dat";

        // Entropia fixa do launcher (não é segredo): impede que outro app do mesmo
        // usuário leia o arquivo direto, sem passar por aqui.
        static readonly byte[] Entropia = Encoding.UTF8.GetBytes("PelreTix/email/v1");

        public sealed class Dados
        {
            public string Email;
            public string Sessao;
            /// <summary>
            /// Zero when the stored field is absent or is not a number.
            /// </summary>
            public int UltimaConta;
        }

        public static Dados Carregar(string pasta)
        {
            try
            {
                string caminho = Path.Combine(pasta ?? string.Empty, Arquivo);
                if (!File.Exists(caminho)) return null;
                // The same entropy and scope as in Salvar are required, otherwise Unprotect throws
                // CryptographicException, which leads to null below.
                byte[] clara = ProtectedData.Unprotect(File.ReadAllBytes(caminho), Entropia,
                    DataProtectionScope.CurrentUser);
                string[] partes = Encoding.UTF8.GetString(clara).Split(new[] { '\t' });
                // Arquivos de versões anteriores só tinham e-mail e sessão; o terceiro
                // campo (a última conta usada) entra sem precisar refazer o login.
                if (partes.Length < 2 || partes[0].Length == 0 || partes[1].Length == 0)
                    return null;
                int ultima;
                // "a@b\tXYZ\t3" gives Email a@b, Sessao XYZ and UltimaConta 3; "a@b\tXYZ" gives
                // UltimaConta 0.
                return new Dados
                {
                    Email = partes[0],
                    Sessao = partes[1],
                    UltimaConta = partes.Length > 2 && int.TryParse(partes[2], out ultima) ? ultima : 0
                };
            }
            catch (Exception ex)
            {
                // Corrompido, de outra conta do Windows, ou de outro computador:
                // a tela de login preenche no lugar.
                if (!(ex is IOException || ex is UnauthorizedAccessException || ex is CryptographicException))
                    throw;
                return null;
            }
        }

        public static void Salvar(string pasta, Dados dados)
        {
            try
            {
                // All three fields are always written, in the order Carregar reads them.
                string texto = dados.Email + "\t" + dados.Sessao + "\t" + dados.UltimaConta.ToString();
                // WriteAllBytes replaces any previous file in full.
                File.WriteAllBytes(Path.Combine(pasta ?? string.Empty, Arquivo),
                    ProtectedData.Protect(Encoding.UTF8.GetBytes(texto), Entropia,
                        DataProtectionScope.CurrentUser));
            }
            catch (Exception ex)
            {
                // A failed save leaves any earlier file untouched, and the caller is not told.
                if (!(ex is IOException || ex is UnauthorizedAccessException || ex is CryptographicException))
                    throw;
            }
        }

        public static void Apagar(string pasta)
        {
            try
            {
                string caminho = Path.Combine(pasta ?? string.Empty, Arquivo);
                // A missing file is not an error, so deleting twice is harmless.
                if (File.Exists(caminho)) File.Delete(caminho);
            }
            catch (Exception ex)
            {
                if (!(ex is IOException || ex is UnauthorizedAccessException)) throw;
            }
        }
    }
}
