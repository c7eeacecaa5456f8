/*
 * Keeps the signed-in session on disk as JSON encrypted with Windows DPAPI in current-user scope,
 * so only the same Windows account can decrypt it. Save validates, serializes and encrypts; Load
 * decrypts, deserializes and validates. Content that cannot be decrypted or parsed, or that lacks
 * a token or user, deletes the file, while file access errors keep it and just report no session.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using Cyvitec.Windows.Models;

namespace Cyvitec.Windows.Services
{
    public sealed class SessionStore
    {
        private readonly string _sessionPath;

        public SessionStore()
        {
            string directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Cyvitec");
            Directory.CreateDirectory(directory);
            _sessionPath = Path.Combine(directory, "session.dat");
        }

        public void Save(AuthSession session)
        {
            // Refuses sessions without a token or user, matching the checks Load makes on reading.
            if (session == null || string.IsNullOrWhiteSpace(session.Token) || session.User == null)
            {
                throw new ArgumentException("Sesi login tidak valid.", "session");
            }

            byte[] plain;
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(AuthSession));
            using (MemoryStream stream = new MemoryStream())
            {
                serializer.WriteObject(stream, session);
                plain = stream.ToArray();
            }
            // No extra entropy is passed, so decryption depends only on the user account.
            byte[] encrypted = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(_sessionPath, encrypted);
        }

        public AuthSession Load()
        {
            if (!File.Exists(_sessionPath))
            {
                return null;
            }
            try
            {
                byte[] encrypted = File.ReadAllBytes(_sessionPath);
                // Throws CryptographicException when the data belongs to another account or is
                // damaged, handled below by deleting the file.
                byte[] plain = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(AuthSession));
                using (MemoryStream stream = new MemoryStream(plain))
                {
                    AuthSession session = serializer.ReadObject(stream) as AuthSession;
                    // A readable but incomplete session is deleted so the next start does not
                    // retry it.
                    if (session == null || string.IsNullOrWhiteSpace(session.Token) || session.User == null)
                    {
                        TryClear();
                        return null;
                    }
                    return session;
                }
            }
            catch (CryptographicException)
            {
                TryClear();
                return null;
            }
            catch (System.Runtime.Serialization.SerializationException)
            {
                TryClear();
                return null;
            }
            catch (IOException)
            {
                // Access failures leave the file in place and only report no session.
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        public void Clear()
        {
            // Unlike TryClear, errors here reach the caller.
            if (File.Exists(_sessionPath))
            {
                File.Delete(_sessionPath);
            }
        }

        /// <summary>
        /// Delete used from Load, where a failed delete must not turn the null result into an
        /// exception.
        /// </summary>
        private void TryClear()
        {
            try
            {
                Clear();
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
