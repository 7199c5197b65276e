/*
 * Reads a stream to its end into memory in 80 KiB chunks, checking for cancellation before each
 * read. It returns null as soon as the total would pass maxBytes.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PrilaLio.Launcher.Core
{
    // Leitura com teto: guardar em memória sem limite é convidar um
    // repositório corrompido a encher a memória.
    // null = estourou o teto; a etapa chamadora descarta.
    public static class BoundedRead
    {
        private const int BufferSize = 81920;

        public static async Task<byte[]> ReadAsync(Stream stream, int maxBytes, CancellationToken cancellationToken)
        {
            if (stream == null) throw new ArgumentNullException("stream");
            if (maxBytes < 0) throw new ArgumentOutOfRangeException("maxBytes");

            var buffer = new byte[BufferSize];
            using (var ms = new MemoryStream())
            {
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    int read = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false);
                    // A read of zero bytes means end of stream.
                    if (read <= 0) break;
                    // The check runs before the write, so the limit is inclusive: with maxBytes
                    // 100, exactly 100 bytes are returned and a 101st makes the result null.
                    // maxBytes 0 accepts only an empty stream.
                    if (ms.Length + read > maxBytes) return null;
                    ms.Write(buffer, 0, read);
                }
                // Cancelado depois de a leitura sair redonda: não entrega resultado.
                cancellationToken.ThrowIfCancellationRequested();
                return ms.ToArray();
            }
        }
    }
}
