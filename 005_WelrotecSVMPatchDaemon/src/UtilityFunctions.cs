using System;
using System.IO;
using System.Security.Cryptography;

namespace Welrotec.SVM.Patch.Daemon
{
    public static class UtilityFunctions
    {
        public static string GetHash<Alg>(Stream data) where Alg : HashAlgorithm, new()
        {
            var alg = new Alg();
            using (data)
                return BitConverter.ToString(alg.ComputeHash(data)).Replace("-", "");
        }

        public static string GetSha1Hash(Stream data)
        {
            return GetHash<SHA1CryptoServiceProvider>(data);
        }

        public static string GetSha256Hash(Stream data)
        {
            return GetHash<SHA256CryptoServiceProvider>(data);
        }
    }
}
