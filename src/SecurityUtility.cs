using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace PRUtility
{
    /// <summary>
    /// Encryption at rest of the data files, by DPAPI (ProtectedData). An encrypted file starts
    /// with Marker and the protection scope (1 CurrentUser, 2 LocalMachine), then the
    /// protected bytes.
    /// </summary>
    public static class SecurityUtility
    {
        static readonly byte[] Marker = { 0, (byte)'E', (byte)'N', (byte)'C' };

        static bool IsEncrypted(byte[] data)
        {
            return data.Length > Marker.Length && data.Take(Marker.Length).SequenceEqual(Marker);
        }

        /// <summary>
        /// Encrypts the file in place; a file that is already encrypted stays as it is. err is
        /// "", or the error when it fails.
        /// </summary>
        public static bool EncryptAshEMVFile(string path, ref string err, int protectionScope)
        {
            err = "";
            try
            {
                byte[] data = File.ReadAllBytes(path);
                if (IsEncrypted(data))
                    return true;
                DataProtectionScope scope = protectionScope == 1 ? DataProtectionScope.CurrentUser : DataProtectionScope.LocalMachine;
                byte[] enc = ProtectedData.Protect(data, null, scope);
                File.WriteAllBytes(path, Marker.Concat(new byte[] { (byte)(scope == DataProtectionScope.CurrentUser ? 1 : 2) }).Concat(enc).ToArray());
                return true;
            }
            catch (Exception ex)
            {
                err = "Encryption of '" + path + "' failed: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The file's bytes, decrypted when it carries the marker.
        /// </summary>
        public static byte[] ReadAshEMVFile(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            if (!IsEncrypted(data))
                return data;
            DataProtectionScope scope = data[Marker.Length] == 1 ? DataProtectionScope.CurrentUser : DataProtectionScope.LocalMachine;
            return ProtectedData.Unprotect(data.Skip(Marker.Length + 1).ToArray(), null, scope);
        }
    }
}
