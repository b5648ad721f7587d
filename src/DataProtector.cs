using System.Security.Cryptography;

namespace TelmeNo
{
    /// <summary>
    /// Decrypts data protected with the Windows data protection API (ProtectedData) in the given
    /// store.
    /// </summary>
    public class DataProtector
    {
        public enum Store { USE_MACHINE_STORE }

        private readonly DataProtectionScope scope;

        public DataProtector(Store store)
        {
            scope = store == Store.USE_MACHINE_STORE ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;
        }

        public byte[] Decrypt(byte[] cipher, byte[] entropy)
        {
            return ProtectedData.Unprotect(cipher, entropy, scope);
        }
    }
}
