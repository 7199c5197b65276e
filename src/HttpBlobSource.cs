/*
 * Opens gzip blobs from the blob folder of the configuration, named <sha>.gz. The streams it hands
 * out count the compressed bytes read into one total shared by all parallel downloads, which the
 * progress bar reads through BytesRead; ResetCounter starts a new round.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using PrilaLio.Launcher.Core;

namespace PrilaLio.Launcher
{
    internal sealed class HttpBlobSource : IBlobSource
    {
        private readonly HttpClient _http;
        private readonly LauncherIni _ini;
        private long _bytesRead;

        public HttpBlobSource(HttpClient http, LauncherIni ini)
        {
            _http = http;
            _ini = ini;
        }

        public long BytesRead { get { return Interlocked.Read(ref _bytesRead); } }

        public void ResetCounter() { Interlocked.Exchange(ref _bytesRead, 0); }

        // Chamado fora da thread da tela (Install e SelfUpdate rodam em Task.Run).
        public Stream OpenGz(string sha)
        {
            var uri = new Uri(_ini.BlobUri.AbsoluteUri + sha + ".gz");
            HttpResponseMessage response = _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
            try
            {
                response.EnsureSuccessStatusCode();
                return new Counting(this, response, response.Content.ReadAsStreamAsync().GetAwaiter().GetResult());
            }
            catch { response.Dispose(); throw; }
        }

        /// <summary>Read-only pass-through that adds every read to the owner's total.</summary>
        private sealed class Counting : Stream
        {
            private readonly HttpBlobSource _owner;
            private readonly HttpResponseMessage _response;
            private readonly Stream _inner;

            public Counting(HttpBlobSource owner, HttpResponseMessage response, Stream inner)
            {
                _owner = owner;
                _response = response;
                _inner = inner;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int n = _inner.Read(buffer, offset, count);
                Interlocked.Add(ref _owner._bytesRead, n);
                return n;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing) { _inner.Dispose(); _response.Dispose(); }
                base.Dispose(disposing);
            }

            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        }
    }
}
