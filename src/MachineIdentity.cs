using System;
using System.Security.Cryptography;
using System.Text;

namespace JalvaNor
{
    /// <summary>Identificador estable de este equipo: SHA-256 (hex) del nombre del equipo.</summary>
    internal static class MachineIdentity
    {
        public static string MachineId { get; } =
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName))).ToLowerInvariant();
    }
}
