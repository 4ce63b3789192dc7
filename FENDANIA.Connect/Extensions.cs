/*
 * Provides stream and string helpers for messages framed as a four-byte length, in the machine's
 * byte order, followed by that many bytes (the "Delphi stream"). The write methods total the
 * non-null arrays and send the length first. The read methods read the length, then loop until the
 * whole payload has arrived. Read and Write with a timeout wrap the Begin/End calls and wait on an
 * event. The NetworkStream ReadAllBytes reads until the peer pauses or a break handle fires. The
 * remaining helpers do ISO 7816-4 padding to 16-byte blocks and small conversions for strings,
 * dictionaries and NameValueCollection.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace FENDANIA.Connect
{
    public static class Extensions
    {
        /// <summary>
        /// Reads string from the stream
        /// </summary>
        /// <returns>Received string</returns>
        /// <param name="stream">Stream</param>
        /// <param name="size">The string size, -1 if you want to read to the end of package</param>
        /// <param name="encoding">Encoding type</param>
        public static async Task<string> ReadShortStringAsync(this Stream stream, int size = -1, Encoding encoding = null)
        {
            // One read fills at most the 8192-byte buffer, and a size of 0 or below asks for up to
            // 8192 bytes. A single ReadAsync may return fewer bytes than asked, so the string can
            // be shorter than size.
            if (size > 8192)
            {
                throw new ArgumentException("Only strings up to 8192 bytes are supported.");
            }

            var recData = new byte[8192];

            var sizeToRead = size > 0 ? size : recData.Length;
            var n = await stream.ReadAsync(recData, 0, sizeToRead);
            return (encoding ?? Encoding.UTF8).GetString(recData, 0, n);
        }

        /// <summary>
        /// Works like ReadShortStringAsync, but the single read is bounded by timeout milliseconds
        /// through Read below. A timeout of 0 or below waits without limit.
        /// </summary>
        public static string ReadShortString(this Stream stream, int size = -1, Encoding encoding = null, int timeout = -1)
        {
            if (size > 8192)
            {
                throw new ArgumentException("Only strings up to 8192 bytes are supported.");
            }

            var recData = new byte[8192];

            var sizeToRead = size > 0 ? size : recData.Length;
            var n = Read(stream, recData, 0, sizeToRead, timeout);
            return (encoding ?? Encoding.UTF8).GetString(recData, 0, n);
        }

        /// <summary>
        /// Reads the delphi stream and returns the string
        /// </summary>
        /// <returns>Data</returns>
        /// <param name="stream">Stream</param>
        /// <param name="timeout">Timeout</param>
        /// <param name="encoding">Encoding type</param>
        public static string ReadDelphiStreamAsString(this Stream stream, Encoding encoding = null, int timeout = -1)
        {
            var lenData = new byte[4];
            var nRead = 0;

            // The length prefix is read with the plain Read, so it is not under the timeout. A
            // read that returns fewer than 4 bytes counts as a bad length.
            if (stream.Read(lenData, 0, 4) != 4)
            {
                throw new Exception("Invalid stream length");
            }

            // BitConverter uses the machine's byte order, which matches WriteAsDelphiStream on a
            // machine of the same kind. Example: the bytes 0A 00 00 00 give 10 on a little-endian
            // machine.
            var len = BitConverter.ToInt32(lenData, 0);
            if (len < 0)
            {
                throw new Exception("Invalid stream length");
            }

            // The buffer is capped at 16 KB, so a large length does not allocate the whole payload
            // at once. A length of 0 gives an empty buffer; the loop is skipped and the result is
            // an empty string.
            var recData = new byte[Math.Min(len, 16 * 1024)];
            using (var ms = new MemoryStream())
            {
                while (nRead < len)
                {
                    // Each read asks for at most the bytes still missing, so bytes of the next
                    // message stay in the stream. Example: a length of 40000 takes reads of up to
                    // 16384, 16384 and 7232 bytes.
                    var n = Read(stream, recData, 0, Math.Min(recData.Length, len - nRead), timeout);
                    if (n == 0)
                    {
                        throw new EndOfStreamException();
                    }
                    ms.Write(recData, 0, n);
                    nRead += n;
                }

                // GetBuffer avoids a copy. Only its first Length bytes are valid, which is why the
                // count is passed.
                return (encoding ?? Encoding.UTF8).GetString(ms.GetBuffer(), 0, (int)ms.Length);
            }
        }

        public static async Task<string> ReadDelphiStreamAsStringAsync(this Stream stream, Encoding encoding = null)
        {
            var lenData = new byte[4];

            if (await stream.ReadAsync(lenData, 0, 4) != 4)
            {
                throw new Exception("Invalid stream length");
            }

            // The payload may be longer than one read returns, so reading goes on to its length.
            var recData = new byte[BitConverter.ToInt32(lenData, 0)];
            // This version has no timeout. A length of 0 skips the loop and returns an empty
            // string.
            var nRead = 0;
            while (nRead < recData.Length)
            {
                var n = await stream.ReadAsync(recData, nRead, recData.Length - nRead);
                if (n == 0)
                {
                    throw new EndOfStreamException();
                }
                nRead += n;
            }
            return (encoding ?? Encoding.UTF8).GetString(recData, 0, nRead);
        }

        /// <summary>
        /// Sends without a write timeout: -1 makes Write below fall through to the plain
        /// Stream.Write.
        /// </summary>
        public static void WriteAsDelphiStream(this Stream stream, params byte[][] byteArrays)
        {
            WriteAsDelphiStream(stream, -1, byteArrays);
        }

        /// <summary>
        /// Writes byte arrays to stream. Before all data is send stream will contain length of whole package.
        /// Useful for sending big packages. After sending usually you need to clear the stream, to make sure it's in sync
        /// </summary>
        /// <param name="stream">Stream</param>
        /// <param name="byteArrays">array of datachunks (bytes) to send</param>
        public static void WriteAsDelphiStream(this Stream stream, int timeout, params byte[][] byteArrays)
        {
            //lets count total size of byteArrays
            var totalSize = 0;
            // Null arrays are skipped both in the total and in the writes, so the length prefix
            // always equals the number of bytes sent after it.
            foreach (var a in byteArrays)
            {
                if (a != null)
                {
                    totalSize += a.Length;
                }
            }
            var lenData = BitConverter.GetBytes(totalSize);
            // The prefix goes out with the plain Write, so only the payload chunks are bounded by
            // timeout.
            stream.Write(lenData, 0, lenData.Length);
            //write all buffers
            foreach (var a in byteArrays)
            {
                if (a != null)
                {
                    stream.Write(a, 0, a.Length, timeout);
                }
            }
            stream.Flush();
        }

        public static async Task WriteAsDelphiStreamAsync(this Stream stream, params byte[][] byteArrays)
        {
            //lets count total size of byteArrays
            int totalSize = 0;
            foreach (var a in byteArrays)
            {
                if (a != null)
                {
                    totalSize += a.Length;
                }
            }
            var lenData = BitConverter.GetBytes(totalSize);
            await stream.WriteAsync(lenData, 0, lenData.Length);
            //write all buffers
            foreach (var a in byteArrays)
            {
                if (a != null)
                {
                    await stream.WriteAsync(a, 0, a.Length);
                }
            }
            await stream.FlushAsync();
        }

        /// <summary>
        /// Reads until Read returns 0, that is to the end of the stream. On a network stream this
        /// means until the peer closes the connection.
        /// </summary>
        public static byte[] ReadAllBytes(this Stream input)
        {
            var buffer = new byte[16 * 1024];
            using (var ms = new MemoryStream())
            {
                int read;

                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }

                return ms.ToArray();
            }
        }

        public static int Read(this Stream stream, byte[] buffer, int offset, int count, int timeout)
        {
            // A timeout of 0, a negative value or int.MaxValue means no limit, and the plain
            // blocking Read is used. Otherwise BeginRead starts the read, and this thread waits on
            // an event that the callback sets.
            if (timeout <= 0 || timeout == int.MaxValue)
            {
                return stream.Read(buffer, offset, count);
            }

            var bytesRead = 0;
            Exception readError = null;
            using (var readCompleted = new AutoResetEvent(false))
            {
                // A read error is handed to the caller; after a timeout the event may be gone.
                stream.BeginRead(buffer, offset, count, ar =>
                    {
                        try
                        {
                            bytesRead = ((Stream)ar.AsyncState).EndRead(ar);
                        }
                        catch (Exception x)
                        {
                            readError = x;
                        }
                        try
                        {
                            readCompleted.Set();
                        }
                        catch (ObjectDisposedException)
                        {
                        }
                    }, stream);

                // On a timeout the read is not cancelled. It may still complete later and write
                // into buffer after TimeoutException has reached the caller.
                if (!readCompleted.WaitOne(timeout, false))
                {
                    throw new TimeoutException();
                }
            }

            if (readError != null)
            {
                throw readError;
            }
            return bytesRead;
        }

        public static void Write(this Stream stream, byte[] buffer, int offset, int count, int timeout)
        {
            // Follows the same timeout rule and event handshake as Read. An error from EndWrite is
            // stored by the callback and rethrown on the calling thread.
            if (timeout <= 0 || timeout == int.MaxValue)
            {
                stream.Write(buffer, offset, count);
                return;
            }

            Exception writeError = null;
            using (var writeCompleted = new AutoResetEvent(false))
            {
                // A write error is handed to the caller; after a timeout the event may be gone.
                stream.BeginWrite(buffer, offset, count, ar =>
                    {
                        try
                        {
                            ((Stream)ar.AsyncState).EndWrite(ar);
                        }
                        catch (Exception x)
                        {
                            writeError = x;
                        }
                        try
                        {
                            writeCompleted.Set();
                        }
                        catch (ObjectDisposedException)
                        {
                        }
                    }, stream);

                if (!writeCompleted.WaitOne(timeout, false))
                {
                    throw new TimeoutException();
                }
            }

            if (writeError != null)
            {
                throw writeError;
            }
        }

        public static void Write(this Stream stream, IEnumerable<byte> buffer)
        {
            byte[] data = buffer as byte[];
            if (data == null)
            {
                data = buffer.ToArray();
            }

            stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Copies exactly count bytes in chunks of at most bufferSize and throws if the source ends
        /// first. Example: count 10000 with bufferSize 4096 takes reads of up to 4096, 4096 and
        /// 1808 bytes.
        /// </summary>
        public static void CopyTo(this Stream source, Stream destination, int count, int bufferSize)
        {
            var buffer = new byte[bufferSize];
            var ntosend = count;
            while (ntosend > 0)
            {
                var cnt = source.Read(buffer, 0, Math.Min(bufferSize, ntosend));
                if (cnt == 0)
                {
                    if (ntosend == 0)
                        break;
                    throw new Exception("HTTP server - client disconnected during post");
                }
                ntosend -= cnt;
                destination.Write(buffer, 0, cnt);
            }
        }

        //clears all data in the stream, only if there is some
        public static void Clear(this NetworkStream stream)
        {
            // Reads and drops only bytes that have already arrived. DataAvailable turns false as
            // soon as they are used up, so data still on its way is not waited for.
            byte[] buffer = new byte[4096];
            while (stream.DataAvailable)
            {
                stream.Read(buffer, 0, buffer.Length);
            }
        }

        /// <summary>
        /// Collects what the peer sends in one burst. It ends when the peer closes (a read of 0),
        /// when breakHandle is signalled, or after a pause in the data.
        /// </summary>
        public static byte[] ReadAllBytes(this NetworkStream input, WaitHandle breakHandle = null, int waitForDataTimeout = 50)
        {
            int timeout = -1;

            // Reset before each read and set by the callback, which finds the event through
            // AsyncState because it is passed as the state argument.
            var endReadEvent = new ManualResetEventSlim(false);
            var bytesRead = 0;
            Exception readError = null;
            var buffer = new byte[16 * 1024];
            var ms = new MemoryStream();

            try
            {
                while (true)
                {
                    endReadEvent.Reset();

                    var ar = input.BeginRead(buffer, 0, buffer.Length, readResult =>
                        {
                            try
                            {
                                bytesRead = input.EndRead(readResult);
                                // The callback appends to ms itself, so ms holds the data of every
                                // read that completed before the wait returned.
                                ms.Write(buffer, 0, bytesRead);
                            }
                            catch (ObjectDisposedException)
                            {
                            }
                            catch (Exception x)
                            {
                                readError = x;
                            }
                            finally
                            {
                                try
                                {
                                    (readResult.AsyncState as ManualResetEventSlim)?.Set();
                                }
                                catch
                                {
                                }
                            }
                        },
                        endReadEvent);

                    //wait until either data or breakEvent
                    var waitHandles = breakHandle == null
                        ? new[] { endReadEvent.WaitHandle }
                        : new[] { endReadEvent.WaitHandle, breakHandle };

                    // idx is 0 when the read finished, 1 when breakHandle fired, and WaitTimeout
                    // when the wait ran out.
                    var idx = WaitHandle.WaitAny(waitHandles, timeout);
                    if (readError != null)
                    {
                        throw readError;
                    }

                    //if breakEvent with exit loop
                    //a read still pending is ended by its callback, which then finds ms and the event gone
                    if (idx == WaitHandle.WaitTimeout
                        || idx == 1
                        || bytesRead == 0)
                    {
                        break;
                    }
                    else
                    {
                        // From the second read on, a silence of waitForDataTimeout (50 ms by
                        // default) ends the loop. The first read waits without limit, since
                        // timeout starts at -1.
                        timeout = waitForDataTimeout;
                    }
                }

                return ms.ToArray();
            }
            finally
            {
                ms.Dispose();
                endReadEvent.Dispose();
            }
        }

        /// <summary>
        /// Strips ISO/IEC 7816-4 padding. Trailing zero bytes are skipped back to the last non-zero
        /// byte, which must be 0x80, and the array is cut just before it. Example: 41 42 80 00 00
        /// gives 41 42. Null and empty input come back unchanged. A lone 0x80 gives an empty array,
        /// and all zeros throws.
        /// </summary>
        public static byte[] RemoveISO7816d4Padding(this byte[] input)
        {
            if (input == null || input.Length == 0)
            {
                return input;
            }

            int i = input.Length - 1;

            while (i > 0 && input[i] == 0)
            {
                i--;
            }

            if (input[i] != 0x80)
            {
                throw new Exception("pad block corrupted");
            }

            // Array.Resize makes a new array and reassigns only the local parameter, so the
            // caller's array is left as it was and the returned array must be used.
            Array.Resize(ref input, i);

            return input;
        }

        /// <summary>
        /// Pads to the next multiple of 16 bytes with 0x80 and then zeros, always adding at least
        /// the 0x80 byte. Example: 5 bytes become 16, and 16 bytes become 32 (0x80 followed by 15
        /// zeros). Empty input stays empty.
        /// </summary>
        public static byte[] AddISO7816d4Padding(this byte[] input)
        {
            if (input == null || input.Length == 0)
            {
                return input;
            }

            // Work out how far along to a block boundary we are
            int origLen = input.Length + 1;
            int additionalLen = 0;
            // origLen already counts the 0x80 byte, so additionalLen ends up as the number of
            // zeros that follow it.
            while ((origLen + additionalLen) % 16 != 0)
            {
                additionalLen++;
            }

            Array.Resize(ref input, origLen + additionalLen);

            // Pad with 0x80 followed by zero bytes
            input[origLen - 1] = 0x80;
            for (int n = 0; n < additionalLen; n++)
            {
                input[origLen + n] = 0;
            }

            return input;
        }

        public static string XmlEncode(this string str)
            => XmlTools.Escape(str);

        /// <summary>
        /// Null or empty gives false. Any integer other than 0 gives true. "yes" and "no" match in
        /// any case, then "true" and "false" as bool.TryParse reads them; anything else is false.
        /// Examples: "-3" gives true, "Yes" gives true, "TRUE" gives true and "on" gives false.
        /// </summary>
        public static bool ToBool(this string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            else
            {
                int iValue;
                if (TryParseInt(value, out iValue))
                {
                    if (iValue == 0)
                    {
                        return false;
                    }
                    else
                    {
                        return true; // any integer except 0 should be true
                    }
                }
                else if (value.Equals("yes", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                else if (value.Equals("no", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                else
                {
                    bool bValue;
                    if (TryParseBool(value, out bValue))
                    {
                        return bValue;
                    }
                }
                return false;
            }
        }

        public static bool TryParseInt(string s, out int result)
        {
            result = 0;
            return int.TryParse(s, out result);
        }

        public static bool TryParseBool(string s, out bool result)
        {
            result = false;
            return bool.TryParse(s, out result);
        }

        /// <summary>
        /// Accepts only the ASCII digits 0 to 9, so other Unicode digits fail. An empty string
        /// gives true, and a null string throws at the foreach.
        /// </summary>
        public static bool IsDigitsOnly(this string str)
        {
            foreach (var c in str)
            {
                if (c < '0' || c > '9')
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The keys are copied to an array before the loop, so entries can be removed while it
        /// runs. The predicate sees each key together with its current value.
        /// </summary>
        public static void RemoveAll<K, V>(this IDictionary<K, V> dict, Func<K, V, bool> predicate)
        {
            foreach (var key in dict.Keys.ToArray().Where(key => predicate(key, dict[key])))
            {
                dict.Remove(key);
            }
        }

        /// <summary>
        /// Parses pairs such as "a=1;b=2" with separator ";". Each piece is split at its first "=",
        /// so a value may contain "=": "k=x=y" gives k and "x=y". Empty pieces are skipped. A piece
        /// without "=" makes Substring throw, because IndexOf gives -1. A repeated key is added
        /// again, and NameValueCollection then joins its values with a comma.
        /// </summary>
        public static void FromString(this NameValueCollection nvc, string value, string separator)
        {
            foreach (var attrib in value.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries))
            {
                var index = attrib.IndexOf("=", StringComparison.Ordinal);
                var key = attrib.Substring(0, index);
                var val = attrib.Substring(index + 1);
                nvc.Add(key, val);
            }
        }

        /// <summary>
        /// Reverses FromString: it joins key=value pairs with separator and adds none after the
        /// last pair. A key with several values is written once, with the values comma-joined as
        /// Get(i) returns them.
        /// </summary>
        public static string ToString(this NameValueCollection nvc, string separator)
        {
            var res = new StringBuilder();
            for (var i = 0; i < nvc.Count; i++)
            {
                res.Append(nvc.GetKey(i) + "=" + nvc.Get(i));
                if (i < nvc.Count - 1)
                    res.Append(separator);
            }
            return res.ToString();
        }
    }
}
