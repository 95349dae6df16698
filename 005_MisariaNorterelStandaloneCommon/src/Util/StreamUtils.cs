/*
 * Copies the rest of any readable stream into a new MemoryStream in 8192-byte reads, or hands back
 * a MemoryStream argument itself, and rewinds the result to position 0.
 */
using System;
using System.IO;

namespace Misaria.Norterel.Standalone.Common.Util
{
    public static class StreamUtils
    {
        /// <summary>Stream型から<see cref="System.IO.MemoryStream"/>を作成し、位置を0にセットして返します。呼出し元で使用後に<see cref="IDisposable.Dispose()"/>してください。</summary>
        /// <param name="src"><see cref="Stream.Read(byte[], int, int)"/>が呼び出し可能な<see cref="Stream"/>。</param>
        /// <returns><paramref name="src"/>から作成された<see cref="MemoryStream"/>。</returns>
        public static MemoryStream ConvertStreamToMemoryStream(Stream src)
        {
            var buff = new byte[8192];

            MemoryStream ms = null;

            try
            {
                if (src is MemoryStream)
                {
                    // This is the same instance, not a copy: disposing the result disposes src,
                    // and its position is reset.
                    ms = (MemoryStream)src;
                }
                else
                {
                    ms = new MemoryStream();

                    while (true)
                    {
                        var readed = src.Read(buff, 0, buff.Length);
                        if (readed <= 0) break;
                        ms.Write(buff, 0, readed);
                    }
                }
            }
            catch
            {
                // A read failure disposes the partial copy before rethrowing; src is never
                // disposed here.
                if (ms != null)
                    ms.Dispose();

                throw;
            }

            _ = ms.Seek(0, SeekOrigin.Begin);
            return ms;
        }
    }
}
