/*
 * Hashing helpers that return uppercase hex without separators, plus helpers that run an action
 * and ignore the given exception types.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Welrotec.SVM.Patch.Daemon
{
    public static class UtilityFunctions
    {
        /// <summary>
        /// Disposes the passed stream after hashing. For example, bytes 0A FF become "0A-FF" from
        /// BitConverter and then "0AFF".
        /// </summary>
        public static string GetHash<Alg>(Stream data) where Alg : HashAlgorithm, new()
        {
            using var alg = new Alg();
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

        /// <summary>
        /// Exceptions of any other type still propagate.
        /// </summary>
        public static void Catching<E>(Action action) where E : Exception
        {
            try { action(); } catch (E) { }
        }

        public static void Catching<E1, E2>(Action action) where E1 : Exception where E2 : Exception
        {
            try { action(); } catch (E1) { } catch (E2) { }
        }
    }
}
