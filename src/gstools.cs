/*
 * Gathers static helpers that turn raw byte buffers into readable or usable form: debug dumps,
 * in-place byte reversal with XOR, deflate decompression and ASCII conversions. It also holds
 * formatting and path helpers used when building stream requests and storing files. None of the
 * methods calls another or keeps state between calls, so they can be used in any order.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;

namespace ZY_viewer
{
    internal class gstools            // klasse nur wegen alter hex funktionen
    {
        public static int PacketNumber = 0;

        /// <summary>
        /// Writes two debug files named after fname, and only when a fixed debug folder already
        /// exists. fname.c.txt holds a hex dump of the first len bytes, 16 per line, each line
        /// followed by the same bytes cast to chars. fname.d.txt holds raw bytes.
        /// </summary>
        public static void WriteBuffer2File(byte[] buffer, int len, string fname)
        {
            if (!Directory.Exists("j:\\dbg\\"))
                return;
            TextWriter sw = new StreamWriter("j:\\dbg\\" + fname + ".c.txt");
            string hex = "";
            string ascii = "";
            for (int i = 0; i < len; i++)
            {
                ascii = ascii + (char)buffer[i];
                hex = hex + " " + buffer[i].ToString("X2");
                // Flushes a line after every 16th byte (i = 15, 31, 47 ...); with len = 20, one
                // full line is written here and the last 4 bytes go out after the loop.
                if ((i % 16) == 15)
                {
                    sw.WriteLine(hex + "  " + ascii);
                    ascii = "";
                    hex = "";
                }
            }
            // Writes the remainder; when len is a multiple of 16, or zero, this line holds only
            // the two separating spaces.
            sw.WriteLine(hex + "  " + ascii);
            sw.Close();

            #region file with binary data
            FileStream FS = new FileStream("j:\\dbg\\" + fname + ".d.txt", FileMode.Create, FileAccess.Write);
            // Uses buffer.Count() rather than len, so the binary file always contains the whole
            // array.
            FS.Write(buffer, 0, buffer.Count());
            FS.Close();
            #endregion
        }
        /// <summary>
        /// Reverses the first len bytes and XORs each with 0x5B, in place: {0x00, 0x01} with len 2
        /// becomes {0x5A, 0x5B}. The temporary array is needed because reversing within one array
        /// in a single pass would overwrite bytes before they are read. Bytes from index len on
        /// stay unchanged, and buffer must hold at least len bytes.
        /// </summary>
        public static void decode(byte[] buffer, int len)
        {
            byte[] editbuffer = new byte[len];
            for (int i = 0; i < len; i++)
                editbuffer[len - i - 1] = (byte)(buffer[i] ^ 0x5B);
            editbuffer.CopyTo(buffer, 0);
        }

        /// <summary>
        /// Any character outside ASCII comes back as '?', the replacement used by Encoding.ASCII's
        /// default fallback; "Grüße" becomes "Gr??e".
        /// </summary>
        public static string UTF8toASCII(string text)
        {
            byte[] utfBytes = Encoding.UTF8.GetBytes(text);

            byte[] asciiBytes = Encoding.Convert(Encoding.UTF8, Encoding.ASCII, utfBytes);

            return Encoding.ASCII.GetString(asciiBytes);
        }

        /// <summary>
        /// Skips the first two bytes before handing the rest to DeflateStream, which reads raw
        /// deflate data without a header; output is collected 4096 bytes at a time until Read
        /// returns 0. Any failure, including null or invalid input, is printed to the console and
        /// yields null, so callers must check for null.
        /// </summary>
        public static byte[] Decompress(byte[] gzip)
        {
            try
            {
                //read gzip
                MemoryStream ms = new MemoryStream(gzip);
                ms.Seek(2, SeekOrigin.Begin);

                using (DeflateStream unzip = new DeflateStream(ms, CompressionMode.Decompress))
                {
                    byte[] buffer = new byte[4096];

                    using (MemoryStream resultms = new MemoryStream())
                    {
                        int read;
                        do
                        {
                            read = unzip.Read(buffer, 0, 4096);
                            if (read > 0)
                                resultms.Write(buffer, 0, read);
                        } while (read > 0);
                        return resultms.ToArray();
                    }
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Both conversions use ASCII, so characters outside ASCII encode as '?' and bytes above
        /// 0x7F decode as '?'; stboxdata uses them for the answer header and the stored EPG
        /// description.
        /// </summary>
        public static byte[] GetBytes(string str)
        {
            return Encoding.ASCII.GetBytes(str);
        }

        public static string GetString(byte[] bytes)
        {
            return Encoding.ASCII.GetString(bytes);
        }
        /// <summary>
        /// Convert.ToString follows the current culture, so with a decimal comma 0.35 prints as
        /// "0,35"; the Replace turns it back into "0.35" for URL query values.
        /// </summary>
        public static string FloatToStringPkt(float flt)
        {
            return Convert.ToString(flt).Replace(",", ".");
        }
        // https://stackoverflow.com/questions/1600962/displaying-the-build-date
        public static string RetrieveLinkerTimestamp()
        {
            // Reads the first 2048 bytes of the calling assembly's file, follows the PE header
            // offset stored at byte 60 and takes the 32-bit linker timestamp 8 bytes into the PE
            // header, counted in seconds from the Unix epoch.
            string filePath = Assembly.GetCallingAssembly().Location;
            const int c_PeHeaderOffset = 60;
            const int c_LinkerTimestampOffset = 8;
            byte[] b = new byte[2048];
            Stream s = null;

            try
            {
                s = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                s.Read(b, 0, 2048);
            }
            finally
            {
                if (s != null)
                {
                    s.Close();
                }
            }
            int i = BitConverter.ToInt32(b, c_PeHeaderOffset);
            int secondsSince1970 = BitConverter.ToInt32(b, i + c_LinkerTimestampOffset);
            DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            dt = dt.AddSeconds(secondsSince1970);
            dt = dt.ToLocalTime();
            // Packs the local time into a short stamp: (Year-2000)*10 + Day + Month*10, a dot,
            // then Hour*10 + Minute + Second. With Year-2000 = 21, Month = 3, Day = 5, Hour = 14,
            // Minute = 30, Second = 20 this gives 210+5+30 = 245 and 140+30+20 = 190, so
            // "245.190".
            return (dt.Year - 2000) * 10 + dt.Day + dt.Month * 10 + "." + (dt.Hour * 10 + dt.Minute + dt.Second);
        }

        /// <summary>
        /// Returns the per-user roaming ApplicationData path plus a ".zy viewer" subfolder,
        /// creating it when missing; stboxdata keeps an identical private copy.
        /// </summary>
        public static string datafolder()
        {
            string commonapplicationdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string localfolder = Path.Combine(commonapplicationdata, ".zy viewer");
            if (!Directory.Exists(localfolder))
                Directory.CreateDirectory(localfolder);
            return localfolder;
        }
    }
}
