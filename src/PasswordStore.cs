/*
 * Stores one password per server in a file named by the uppercase hex SHA-256 of the server
 * string, ending in .bin when protect and unprotect delegates are given and .txt when not. In
 * plaintext mode the directory and each new file get restrictive modes through libc chmod. Save
 * writes a uniquely named temporary file and then replaces or moves it onto the destination, and
 * storage errors are reported through warn rather than thrown.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace RememberPassword
{
    internal sealed class PasswordStore : IPasswordStore
    {
        private const uint PrivateDirectory = 448;
        private const uint PrivateFile = 384;

        [DllImport("libc", EntryPoint = "chmod", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int Chmod(string path, uint mode);

        private readonly string directory;
        private readonly Action<string> warn;
        /// <summary>
        /// Both delegates receive the data and the server's hash as a second argument; with protect
        /// null the store is plaintext and unprotect is never called.
        /// </summary>
        private readonly Func<byte[], byte[], byte[]> protect;
        private readonly Func<byte[], byte[], byte[]> unprotect;

        internal PasswordStore(string directory, Action<string> warn, Func<byte[], byte[], byte[]> protect = null, Func<byte[], byte[], byte[]> unprotect = null)
        {
            this.directory = directory;
            this.warn = warn;
            this.protect = protect;
            this.unprotect = unprotect;
        }

        public bool IsPlaintext => protect == null;

        public string Read(string server)
        {
            try
            {
                byte[] key = KeyFor(server);
                byte[] data = File.ReadAllBytes(PathFor(key));
                byte[] password = IsPlaintext ? data : unprotect(data, key);
                return Encoding.UTF8.GetString(password);
            }
            catch (Exception error) when (error is FileNotFoundException || error is DirectoryNotFoundException)
            {
                // No saved password for this server: nothing to do.
            }
            catch (Exception error) when (IsStorageError(error))
            {
                // Other storage errors, including a failed decryption, are reported by type name
                // only and return null, just like a missing file.
                warn($"Couldn't read the saved server password ({error.GetType().Name}).");
            }
            return null;
        }

        public void Save(string server, string password)
        {
            string temporaryPath = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
            bool temporaryCreated = false;
            try
            {
                byte[] key = KeyFor(server);
                byte[] data = Encoding.UTF8.GetBytes(password);
                if (!IsPlaintext)
                    data = protect(data, key);
                string destination = PathFor(key);
                Directory.CreateDirectory(directory);
                if (IsPlaintext)
                    SetPrivatePermissions(directory, PrivateDirectory);
                // CreateNew fails if the name already exists, so no existing file is reused;
                // temporaryCreated is set only afterwards, so the finally block never deletes a
                // file this call didn't create.
                using (FileStream stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    temporaryCreated = true;
                    // Permissions are tightened before any password bytes are written.
                    if (IsPlaintext)
                        SetPrivatePermissions(temporaryPath, PrivateFile);
                    stream.Write(data, 0, data.Length);
                }
                // File.Replace requires an existing destination, so the first save for a server
                // uses Move instead.
                if (File.Exists(destination))
                    File.Replace(temporaryPath, destination, null);
                else
                    File.Move(temporaryPath, destination);
            }
            catch (Exception error) when (IsStorageError(error))
            {
                warn($"Couldn't save the server password ({error.GetType().Name}).");
            }
            finally
            {
                // After a successful replace or move the temporary path is gone and File.Delete
                // ignores a missing file, so this only cleans up after a failure.
                if (temporaryCreated)
                    DeleteFile(temporaryPath);
            }
        }

        public bool Forget(string server)
        {
            // Deleting a file that isn't there counts as success, so forgetting an unknown server
            // returns true.
            return DeleteFile(PathFor(KeyFor(server)));
        }

        private bool DeleteFile(string path)
        {
            try
            {
                File.Delete(path);
                return true;
            }
            catch (DirectoryNotFoundException)
            {
                // A missing directory likewise means nothing is stored.
                return true;
            }
            catch (Exception error) when (IsStorageError(error))
            {
                warn($"Couldn't remove the password file ({error.GetType().Name}).");
                return false;
            }
        }

        private static byte[] KeyFor(string server)
        {
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(server));
        }

        private string PathFor(byte[] key)
        {
            // Example: BitConverter gives "AB-01-..." and stripping the dashes leaves 64 hex
            // characters before the extension.
            return Path.Combine(directory, BitConverter.ToString(key).Replace("-", "") + (IsPlaintext ? ".txt" : ".bin"));
        }

        private static void SetPrivatePermissions(string path, uint mode)
        {
            // A reparse point is refused before its mode is changed; that or a nonzero chmod
            // result becomes an IOException, which callers' storage-error handling catches.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || Chmod(path, mode) != 0)
                throw new IOException("Unable to set private permissions for password storage.");
        }

        private static bool IsStorageError(Exception error)
        {
            // Besides IO and access errors, failed encryption, unsupported platforms and
            // unloadable native code all count as storage errors.
            return error is IOException || error is UnauthorizedAccessException ||
                   error is CryptographicException || error is PlatformNotSupportedException ||
                   error is DllNotFoundException || error is EntryPointNotFoundException;
        }
    }
}
