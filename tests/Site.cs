/*
 * Site runs the stub server in-process on free ports over a temporary folder. It records every
 * request line the stub logs, so tests can check what the launcher asked for.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace IxlaNix.Tests
{
    /// <summary>A folder served by StubServer on a free port of this machine.</summary>
    sealed class Site : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "ixlanix-site-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        /// <summary>
        /// The stub accepts and at once closes TCP connections on GamePort, so a launcher pointed
        /// at it sees an open game port.
        /// </summary>
        public readonly int GamePort = Game.FreePort();
        public readonly List<string> Requests = new List<string>();
        readonly StubServer.Server server;

        public Site()
        {
            Directory.CreateDirectory(Dir);
            int port = Game.FreePort();
            Url = "http://127.0.0.1:" + port + "/";
            server = new StubServer.Server(Dir, port, GamePort);
            // Set before Start, so every request is recorded. Requests are served on thread-pool
            // threads, so adding to the list needs the lock. Entries read like "GET
            // /files/part.bin.gz bytes=20-".
            server.Log = delegate (string s) { lock (Requests) Requests.Add(s); };
            server.Start();
        }

        public void Write(string rel, byte[] data)
        {
            string p = Path.Combine(Dir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllBytes(p, data);
        }

        public void Write(string rel, string text) { Write(rel, Encoding.UTF8.GetBytes(text)); }

        public static byte[] Gz(byte[] data)
        {
            var m = new MemoryStream();
            using (var z = new GZipStream(m, CompressionMode.Compress)) z.Write(data, 0, data.Length);
            // ToArray is called after the using block, because disposing the GZipStream writes the
            // gzip trailer. A MemoryStream still gives its bytes once closed.
            return m.ToArray();
        }

        public void Dispose()
        {
            server.Stop();
            try { Directory.Delete(Dir, true); }
            catch (IOException) { }
        }
    }
}
