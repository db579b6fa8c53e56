/*
 * Checks whether a local JSON file holds a non-blank string at a nested property path, and reports
 * the outcome as a TokenFileStatus instead of throwing. Inspect follows the names in fields one
 * level at a time from the root, and Issue turns a status into a Portuguese message worded for
 * either the activation file or the CORE configuration.
 */
using System.Text.Json;

namespace TalneLor.Runtime
{
    public static class LocalTokenPresence
    {
        public static TokenFileStatus Inspect(string path, params string[] fields)
        {
            // Open and parse failures become statuses: a missing file or directory gives
            // MissingFile, malformed JSON gives InvalidJson, and other IO or permission errors
            // give Unreadable.
            try
            {
                // FileShare.ReadWrite lets the read succeed while another process holds the file
                // open for writing.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // Files over 1 MiB (1,048,576 bytes) are rejected before any parsing.
                if (stream.Length > 1_048_576) return TokenFileStatus.TooLarge;
                using var document = JsonDocument.Parse(stream);
                var root = document.RootElement;
                foreach (var field in fields)
                {
                    // Every step needs an object; with fields ("a","b") and {"a":5}, the second
                    // step returns InvalidJson.
                    if (root.ValueKind != JsonValueKind.Object) return TokenFileStatus.InvalidJson;
                    if (!root.TryGetProperty(field, out root)) return TokenFileStatus.MissingToken;
                }
                if (root.ValueKind is not (JsonValueKind.String or JsonValueKind.Null))
                    return TokenFileStatus.InvalidJson;
                // A JSON null gives a null string, so it reports MissingToken, as an empty or
                // whitespace-only value does.
                return string.IsNullOrWhiteSpace(root.GetString()) ? TokenFileStatus.MissingToken : TokenFileStatus.Present;
            }
            catch (FileNotFoundException) { return TokenFileStatus.MissingFile; }
            catch (DirectoryNotFoundException) { return TokenFileStatus.MissingFile; }
            catch (JsonException) { return TokenFileStatus.InvalidJson; }
            catch (IOException) { return TokenFileStatus.Unreadable; }
            catch (UnauthorizedAccessException) { return TokenFileStatus.Unreadable; }
        }

        public static string Issue(TokenFileStatus status, bool engine)
        {
            // TooLarge has the same wording for both kinds of file, and Unreadable falls to the
            // default arm.
            return status switch
            {
                TokenFileStatus.Present => "",
                TokenFileStatus.MissingFile => engine ? "Arquivo de ativacao nao encontrado" : "Configuracao local do CORE nao encontrada",
                TokenFileStatus.MissingToken => engine ? "Arquivo de ativacao sem token" : "Token nao encontrado na configuracao do CORE",
                TokenFileStatus.InvalidJson => engine ? "Arquivo de ativacao corrompido ou invalido" : "Configuracao local do CORE corrompida ou invalida",
                TokenFileStatus.TooLarge => "Arquivo local excede o limite de leitura",
                _ => engine ? "Nao foi possivel ler a ativacao local" : "Nao foi possivel ler a configuracao do CORE"
            };
        }
    }
}
