/*
 * Downloads presentation background images and keeps a disk cache under the local application data
 * folder so each distinct background is fetched once. LoadAsync first tries the cached file and
 * decodes it; only when that yields nothing does it download, decode and write the bytes back, and
 * bytes are cached only after they decode as an image. The cache reader and the downloader share
 * an 8 MiB cap and return null beyond it. Decoded bitmaps are frozen so callers can use them on
 * any thread.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Cyvitec.Windows.Models;

namespace Cyvitec.Windows.Services
{
    public sealed class PresentationCacheService : IDisposable
    {
        /// <summary>
        /// Cap for both downloads and cache reads: 8 MiB.
        /// </summary>
        private const int MaxBackgroundBytes = 8 * 1024 * 1024;
        private readonly HttpClient _httpClient;
        private readonly string _cacheDirectory;

        public PresentationCacheService()
        {
            // One client reused for every download and released by Dispose; requests give up after
            // 15 seconds.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("Cyvitec-Windows/0.1");
            _cacheDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Cyvitec", "presentation-cache");
            // Created up front so later cache writes need no directory check.
            Directory.CreateDirectory(_cacheDirectory);
        }

        /// <summary>
        /// Loads a background image. The image ID and URL form the cache key:
        /// a different background gets a different key and therefore downloads
        /// once. A bounded local cache avoids repeatedly downloading the same
        /// background.
        /// </summary>
        public async Task<BitmapSource> LoadAsync(PresentationBackground background, CancellationToken cancellationToken)
        {
            if (background == null || string.IsNullOrWhiteSpace(background.ImageUrl))
            {
                return null;
            }
            string cachePath = GetCachePath(background);
            byte[] bytes = null;
            try
            {
                if (File.Exists(cachePath))
                {
                    // An unreadable cache file is treated as a miss; an empty, oversized or
                    // truncated file comes back as null and also leads to a download.
                    bytes = await ReadCacheAsync(cachePath, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (IOException)
            {
                bytes = null;
            }
            // Corrupt cached bytes decode to null and fall through to a fresh download that
            // overwrites the file.
            BitmapSource cached = Decode(bytes);
            if (cached != null)
            {
                return cached;
            }
            // HTTP errors, timeouts and cancellation from the download reach the caller; an
            // oversized body gives null bytes and so a null result.
            bytes = await DownloadAsync(background.ImageUrl.Trim(), cancellationToken).ConfigureAwait(false);
            BitmapSource decoded = Decode(bytes);
            if (decoded == null)
            {
                return null;
            }
            // A failed write is ignored because the image is already decoded in memory; the next
            // call simply downloads again.
            try
            {
                File.WriteAllBytes(cachePath, bytes);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            return decoded;
        }

        private async Task<byte[]> DownloadAsync(string url, CancellationToken cancellationToken)
        {
            using (HttpResponseMessage response = await _httpClient
                .GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // Rejects early when the server declares a size over the cap; the loop below
                // enforces the same cap when the header is missing or understates the body.
                if (response.Content.Headers.ContentLength.HasValue &&
                    response.Content.Headers.ContentLength.Value > MaxBackgroundBytes)
                {
                    return null;
                }
                using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (MemoryStream output = new MemoryStream())
                {
                    byte[] buffer = new byte[8192];
                    int total = 0;
                    for (;;)
                    {
                        int read = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false);
                        if (read <= 0)
                        {
                            break;
                        }
                        total += read;
                        // Checked before writing, so the buffer never grows past 8 MiB.
                        if (total > MaxBackgroundBytes)
                        {
                            return null;
                        }
                        output.Write(buffer, 0, read);
                    }
                    return output.ToArray();
                }
            }
        }

        private static async Task<byte[]> ReadCacheAsync(string path, CancellationToken cancellationToken)
        {
            // Opened for asynchronous reads with shared read access.
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 8192, true))
            {
                // Length 0 and sizes over the cap return null, as does a file that ends before its
                // reported length.
                if (input.Length <= 0 || input.Length > MaxBackgroundBytes)
                {
                    return null;
                }
                byte[] bytes = new byte[(int)input.Length];
                int offset = 0;
                while (offset < bytes.Length)
                {
                    int read = await input.ReadAsync(bytes, offset, bytes.Length - offset, cancellationToken).ConfigureAwait(false);
                    if (read <= 0)
                    {
                        return null;
                    }
                    offset += read;
                }
                return bytes;
            }
        }

        private static BitmapSource Decode(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return null;
            }
            try
            {
                using (MemoryStream stream = new MemoryStream(bytes, false))
                {
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad reads the whole stream during EndInit, which lets the using block
                    // dispose it afterwards; IgnoreColorProfile skips embedded color profiles.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                    image.StreamSource = stream;
                    image.EndInit();
                    // Freezing makes the bitmap read-only and usable across threads, which matters
                    // because LoadAsync may resume off the UI thread after ConfigureAwait(false).
                    image.Freeze();
                    return image;
                }
            }
            catch (NotSupportedException)
            {
                // Unsupported or malformed image data gives null instead of an exception.
                return null;
            }
            catch (FileFormatException)
            {
                return null;
            }
        }

        private string GetCachePath(PresentationBackground background)
        {
            // Id and trimmed URL together form the key, so the same URL under another id, or a
            // changed URL, gets its own file.
            string identity = background.Id + "|" + background.ImageUrl.Trim();
            byte[] hash;
            using (SHA256 sha = SHA256.Create())
            {
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(identity));
            }
            StringBuilder result = new StringBuilder(hash.Length * 2);
            foreach (byte value in hash)
            {
                // SHA-256 as lowercase hex gives a 64-character file name free of URL characters.
                result.Append(value.ToString("x2"));
            }
            return Path.Combine(_cacheDirectory, result.ToString() + ".img");
        }

        public void Dispose()
        {
            _httpClient.Dispose();
        }
    }
}
