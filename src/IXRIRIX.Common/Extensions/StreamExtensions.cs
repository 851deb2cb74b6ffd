/*
 * Reads a stream to its end into one byte array, in chunks of the given size.
 */
using System.IO;
using System.Threading.Tasks;

namespace IXRIRIX.Common.Extensions
{
    public static class StreamExtensions
    {
        public static async Task<byte[]> ReadFullyAsync(this Stream stream, int bufferSize)
        {
            var buffer = new byte[bufferSize];
            using (var ms = new MemoryStream())
            {
                int read;
                // Only a zero-byte read, meaning end of stream, stops the loop.
                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    ms.Write(buffer, 0, read);

                return ms.ToArray();
            }
        }
    }
}
