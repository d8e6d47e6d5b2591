/*
 * Protects short secrets such as the chat API key with Windows DPAPI for the current user, so the
 * settings file holds only base64 ciphertext that other accounts and machines cannot read back.
 * Empty input maps to empty output in both directions.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace GuluPet.Chat
{
    /// <summary>用当前 Windows 用户的 DPAPI 加解密（API Key 等）。</summary>
    public static class SecretStore
    {
        public static string Protect(string plain)
        {
            if (string.IsNullOrEmpty(plain)) return "";
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        /// <summary>解不开（换了用户/机器、内容损坏）时抛异常。</summary>
        public static string Unprotect(string protectedText)
        {
            if (string.IsNullOrEmpty(protectedText)) return "";
            byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(protectedText), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
    }
}
