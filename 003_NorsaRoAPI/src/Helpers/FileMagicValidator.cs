using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;

namespace NorsaRo.API.Helpers
{
    /// <summary>
    /// Valida a assinatura de magic bytes de um arquivo de entrada para garantir que a
    /// extensão declarada corresponde ao conteúdo real. Sem essa validação, um atacante
    /// pode renomear um executável para ".ofx" e contornar o filtro de extensão.
    /// </summary>
    public static class FileMagicValidator
    {
        /// <summary>
        /// Only this many leading bytes are sniffed. The text checks for .csv/.txt, OFX and QIF
        /// therefore judge just this prefix, never the whole file.
        /// </summary>
        private const int MaxSignatureBytes = 64;

        /// <summary>
        /// Verifica se o conteúdo do stream condiz com a extensão declarada. O stream é
        /// repositionado para o início após a leitura, mantendo seu comportamento transparente
        /// para o consumidor seguinte.
        /// </summary>
        /// <param name="stream">Stream do arquivo</param>
        /// <param name="extension">Extensão em minúsculas, ex: ".pdf"</param>
        public static async Task<bool> ValidateAsync(Stream stream, string extension)
        {
            if (stream == null) return false;
            if (string.IsNullOrWhiteSpace(extension)) return false;

            // Nem todo stream é seekable (ex: FormFile do MVC é, mas alguns adapters não).
            // Se não dá pra voltar, falha fechado.
            if (!stream.CanSeek) return false;

            // The position is captured before reading so the finally block can restore it even
            // when a check returns early or throws.
            var originalPosition = stream.Position;
            try
            {
                var buffer = new byte[MaxSignatureBytes];
                // A single ReadAsync may return fewer bytes than requested. Every check below
                // therefore bounds itself by read, never by the buffer length.
                var read = await stream.ReadAsync(buffer.AsMemory(0, MaxSignatureBytes));
                // An empty stream fails every format, including text, since nothing can be
                // sniffed.
                if (read == 0) return false;

                // The extension is matched exactly and case-sensitively, so ".PDF" falls to the
                // default and is rejected. Callers must lowercase it first.
                return extension switch
                {
                    ".pdf" => StartsWith(buffer, read, new byte[] { 0x25, 0x50, 0x44, 0x46, 0x2D }),                    // %PDF-
                    ".png" => StartsWith(buffer, read, new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }),  // \x89PNG\r\n\x1a\n
                    ".jpg" or ".jpeg" => StartsWith(buffer, read, new byte[] { 0xFF, 0xD8, 0xFF }),                     // FF D8 FF
                    ".gif" => StartsWith(buffer, read, new byte[] { 0x47, 0x49, 0x46, 0x38 }),                          // GIF8
                    ".webp" => IsWebp(buffer, read),
                    ".ofx" or ".qfx" => IsOfx(buffer, read),
                    ".csv" or ".txt" => IsMostlyText(buffer, read),
                    ".xlsx" => IsZip(buffer, read),   // xlsx é um container ZIP (assinatura PK\x03\x04)
                    ".xls" => StartsWith(buffer, read, new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }), // OLE2
                    ".qif" => IsQif(buffer, read),    // QIF é texto plano começando por "!Type" ou "!Account"
                    _ => false
                };
            }
            finally
            {
                // This runs on every path, including the early returns, so the next consumer
                // always reads from where it started.
                stream.Position = originalPosition;
            }
        }

        private static bool StartsWith(byte[] buffer, int read, byte[] signature)
        {
            // A short read, such as a 3-byte file checked against an 8-byte signature, is rejected
            // before any index could go past read.
            if (read < signature.Length) return false;
            for (var i = 0; i < signature.Length; i++)
            {
                if (buffer[i] != signature[i]) return false;
            }
            return true;
        }

        private static bool IsWebp(byte[] buffer, int read)
        {
            // RIFF....WEBP
            if (read < 12) return false;
            // Bytes 4 to 7 hold the RIFF chunk size and are deliberately skipped. Only the tag at
            // 0 to 3 and the form type at 8 to 11 are compared.
            return buffer[0] == 0x52 && buffer[1] == 0x49 && buffer[2] == 0x46 && buffer[3] == 0x46 &&
                   buffer[8] == 0x57 && buffer[9] == 0x45 && buffer[10] == 0x42 && buffer[11] == 0x50;
        }

        private static bool IsOfx(byte[] buffer, int read)
        {
            // OFX v1 começa com "OFXHEADER:..." após eventuais bytes de BOM.
            // OFX v2 é XML e começa com "<?xml". Aceita ambos.
            var offset = 0;
            // A UTF-8 BOM is skipped. A UTF-16 BOM is not, so UTF-16 files fail every prefix test.
            if (read >= 3 && buffer[0] == 0xEF && buffer[1] == 0xBB && buffer[2] == 0xBF)
            {
                offset = 3;
            }
            // Pula espaços iniciais
            while (offset < read && (buffer[offset] == ' ' || buffer[offset] == '\r' || buffer[offset] == '\n' || buffer[offset] == '\t'))
            {
                offset++;
            }
            // Math.Max keeps the count non-negative when the whole read is BOM and whitespace. In
            // that case head is empty and all three prefix tests fail.
            var head = System.Text.Encoding.ASCII.GetString(buffer, offset, Math.Max(0, read - offset));
            return head.StartsWith("OFXHEADER", StringComparison.OrdinalIgnoreCase) ||
                   head.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase) ||
                   head.StartsWith("<OFX", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsZip(byte[] buffer, int read)
        {
            // ZIP: PK\x03\x04 (entrada local) ou PK\x05\x06 (vazio) ou PK\x07\x08 (split)
            if (read < 4) return false;
            // Both the 2-byte PK marker and one of the three record-type pairs must match.
            if (buffer[0] != 0x50 || buffer[1] != 0x4B) return false;
            return (buffer[2] == 0x03 && buffer[3] == 0x04)
                || (buffer[2] == 0x05 && buffer[3] == 0x06)
                || (buffer[2] == 0x07 && buffer[3] == 0x08);
        }

        private static bool IsQif(byte[] buffer, int read)
        {
            // QIF: pula BOM/whitespace, primeiro caractere significativo deve ser '!' (ex: "!Type", "!Account")
            var offset = 0;
            if (read >= 3 && buffer[0] == 0xEF && buffer[1] == 0xBB && buffer[2] == 0xBF)
            {
                offset = 3;
            }
            while (offset < read && (buffer[offset] == ' ' || buffer[offset] == '\r' || buffer[offset] == '\n' || buffer[offset] == '\t'))
            {
                offset++;
            }
            // A read made only of BOM and whitespace leaves offset equal to read and returns
            // false.
            return offset < read && buffer[offset] == '!';
        }

        /// <summary>
        /// Valida integridade estrutural de um pacote OOXML (xlsx/docx/pptx — todo zip).
        /// Defesa em profundidade:
        /// (1) bound de entradas evita ataque clássico "billion entries" que estoura RAM no
        ///     open do `ZipArchive` (ele materializa o central directory inteiro);
        /// (2) bound de bytes totais descompactados bloqueia bombas de descompressão;
        /// (3) bound de ratio compactado/descompactado bloqueia uma única entry inflando
        ///     dentro do limite total.
        /// Stream é repositionado para a posição original após inspeção, para o caller downstream
        /// (ExcelDataReader, parser QIF etc.) poder reabrir sem surpresa.
        /// </summary>
        public static bool IsSafeOoxml(Stream stream, long maxUncompressedBytes = 300L * 1024 * 1024, int maxRatio = 200, int maxEntries = 2000)
        {
            if (stream == null || !stream.CanSeek) return false;

            var originalPosition = stream.Position;
            try
            {
                // The archive is always read from offset 0, whatever the caller's position was.
                // That position is restored in finally.
                stream.Position = 0;
                using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);

                // Opening the archive and reading Entries parses the central directory; the entry
                // cap is checked before any entry is iterated.
                if (zip.Entries.Count > maxEntries) return false;

                long totalSize = 0;
                foreach (var entry in zip.Entries)
                {
                    // Length is the size declared in the archive header. It is summed before the
                    // check, so the archive fails as soon as the running total crosses the cap.
                    totalSize += entry.Length;
                    if (totalSize > maxUncompressedBytes) return false;

                    // Entries with a zero compressed length are skipped to avoid dividing by zero.
                    // Integer division truncates: 1000 bytes from 5 is ratio 200 and passes, while
                    // 1005 from 5 is 201 and fails.
                    if (entry.CompressedLength > 0 && entry.Length / entry.CompressedLength > maxRatio) return false;
                }
                return true;
            }
            catch (InvalidDataException)
            {
                // Only InvalidDataException, meaning a corrupt or non-zip stream, maps to false.
                // Any other exception propagates after the position is restored.
                return false;
            }
            finally
            {
                stream.Position = originalPosition;
            }
        }

        private static bool IsMostlyText(byte[] buffer, int read)
        {
            // Sniff conservador: aceita BOM UTF-8; rejeita bytes de controle (<0x20) exceto tab/CR/LF.
            var offset = 0;
            if (read >= 3 && buffer[0] == 0xEF && buffer[1] == 0xBB && buffer[2] == 0xBF)
            {
                offset = 3;
            }
            for (var i = offset; i < read; i++)
            {
                var b = buffer[i];
                // Bytes at 0x80 and above are accepted, so UTF-8 and Latin-1 text pass. Any other
                // C0 control byte, such as NUL, rejects the file.
                if (b != 0x09 && b != 0x0A && b != 0x0D && b < 0x20)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
