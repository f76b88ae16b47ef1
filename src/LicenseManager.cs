/*
 * Holds one process-wide license status and answers the dialog's questions from it, fetching it
 * from a web API on first use and falling back to an encrypted per-machine cache file when the
 * request throws. A recognized check reply rewrites the cache, and LoadCachedStatus honours that
 * file only within a grace window counted from when it was written. Activation and deactivation
 * call the same API by blocking on thread-pool tasks and, on success, drop the held status and
 * fetch again so the getters reflect the server's new state. LicenseStatus is the immutable record
 * every path produces, and its raw status string alone decides whether use is allowed.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace JalvaNor
{
    /// <summary>
    /// Gestiona la licencia y el periodo de prueba de WeldeLix Tools.
    ///
    /// Flujo:
    ///   1. EstaActivado() devuelve true si el modo es "trial" o "active".
    ///   2. La fecha de inicio del periodo de prueba vive en el servidor.
    ///   3. Activa y desactiva con clave contactando la API de WeldeLix.
    ///   4. Caché local cifrado para funcionamiento offline.
    /// </summary>
    internal static class LicenseManager
    {
        /// <summary>
        /// Read on every request, so setting the environment variable redirects all API calls; when
        /// it is unset the built-in endpoint is used.
        /// </summary>
        private static string API_BASE =>
            Environment.GetEnvironmentVariable("JALVANOR_LICENSE_API") ?? "https://tools.example/arcprotools/api.php";
        private const int TRIAL_DAYS = 21;
        private const int GRACE_DAYS = 5;

        // ──────────────────────────────────────────────────────────────────
        //  CACHÉ LOCAL PARA ESTADO (incluidos grace_days)
        // ──────────────────────────────────────────────────────────────────

        private static readonly string CacheDir = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData), "JalvaNor");

        private static string CachePath => Path.Combine(CacheDir, "lic.dat");

        /// <summary>
        /// Derived from the machine id on each use, so the cache file decrypts only with the key of
        /// the machine that wrote it.
        /// </summary>
        private static byte[] AesKey => DeriveKey(MachineIdentity.MachineId);

        // ──────────────────────────────────────────────────────────────────
        //  `_status` es la única fuente de verdad en memoria.
        //  Se carga bajo demanda y se refresca tras cada acción del usuario.
        // ──────────────────────────────────────────────────────────────────

        private static LicenseStatus? _status = null;

        // ──────────────────────────────────────────────────────────────────
        //  API PÚBLICA
        // ──────────────────────────────────────────────────────────────────

        public static bool EstaActivado()
        {
            // The first getter call triggers a blocking fetch; if both the network and the cache
            // fail, _status stays null, this returns false and the next call tries again.
            if (_status == null) RefreshStatus();
            return _status?.IsAllowed ?? false;
        }

        public static int DaysLeftInTrial()
        {
            if (_status == null) RefreshStatus();
            return _status?.DaysLeft ?? 0;
        }

        public static string StatusText()
        {
            if (_status == null) RefreshStatus();
            return _status?.StatusText ?? "Unknown";
        }

        /// <summary>Sincroniza con el servidor de licencias. Bloqueante.</summary>
        public static void RefreshStatus()
        {
            // Any exception from the request, including the 10-second timeout, a non-success HTTP
            // status or an unreachable host, lands in the catch and switches to the cached status.
            try
            {
                // Running the async fetch on the thread pool keeps its continuations off the
                // caller's synchronization context, so blocking here from the UI thread does not
                // deadlock, though the caller still waits for the whole request.
                _status = Task.Run(FetchStatusAsync).GetAwaiter().GetResult();
            }
            catch
            {
                // Red caída — usa caché válido dentro del grace period
                _status = LoadCachedStatus();
            }
        }

        /// <summary>Activa la licencia en el servidor. Devuelve (ok, mensaje).</summary>
        public static (bool ok, string message) Activar(string key)
        {
            try
            {
                var (ok, message) = Task.Run(() => ActivateAsync(key)).GetAwaiter().GetResult();
                // If the refresh after activation cannot reach the server, the cache written
                // before activation is used instead.
                if (ok) { _status = null; RefreshStatus(); }
                return (ok, message);
            }
            catch (Exception ex)
            {
                // Timeouts, HTTP errors and bodies that are not JSON come back as a failed result
                // carrying the exception message instead of reaching the dialog.
                return (false, "Network error: " + ex.Message);
            }
        }

        /// <summary>Desactiva la licencia en este equipo. Devuelve (ok, mensaje).</summary>
        public static (bool ok, string message) Desactivar()
        {
            try
            {
                var (ok, message) = Task.Run(() => DeactivateAsync()).GetAwaiter().GetResult();
                if (ok)
                {
                    _status = null;
                    // The cache is removed before refreshing so that, with the server unreachable,
                    // the fallback finds no file and the status ends up null instead of the old
                    // licensed one.
                    try { File.Delete(CachePath); } catch { }
                    RefreshStatus();
                }
                return (ok, message);
            }
            catch (Exception ex)
            {
                return (false, "Network error: " + ex.Message);
            }
        }

        // ──────────────────────────────────────────────────────────────────
        //  CHECK CONTRA EL SERVIDOR (uso interno)
        // ──────────────────────────────────────────────────────────────────

        private static async Task<LicenseStatus> FetchStatusAsync()
        {
            string mid = MachineIdentity.MachineId;
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("JalvaNor/1.0");

            string url = API_BASE + "?action=check&mid=" + Uri.EscapeDataString(mid);
            string body = await client.GetStringAsync(url).ConfigureAwait(false);

            var status = ParseResponse(body);
            // ParseResponse returns null for malformed JSON or an unknown status value; that case
            // falls back to the cache and then to expired.
            if (status != null)
            {
                SaveCachedStatus(status);
                return status;
            }

            // Parseo falló — fallback a caché o expirado
            return LoadCachedStatus() ?? LicenseStatus.Expired();
        }

        private static async Task<(bool ok, string message)> ActivateAsync(string key)
        {
            string mid = MachineIdentity.MachineId;
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("JalvaNor/1.0");

            // The key is normalized again here, so callers may pass it in any case or with
            // surrounding spaces.
            string url = $"{API_BASE}?action=activate" +
                         $"&mid={Uri.EscapeDataString(mid)}" +
                         $"&key={Uri.EscapeDataString(key.Trim().ToUpperInvariant())}";
            string body = await client.GetStringAsync(url).ConfigureAwait(false);

            using var doc = JsonDocument.Parse(body);
            var root    = doc.RootElement;
            string status  = root.TryGetProperty("status",  out var sv) ? sv.GetString() ?? "" : "";
            string message = root.TryGetProperty("message", out var mv) ? mv.GetString() ?? "" : "";

            // Only the exact status "active" counts as success; any other reply reports the
            // server's message, or a generic one when the message is missing or empty.
            return status == "active"
                ? (true, "License activated successfully.")
                : (false, string.IsNullOrEmpty(message) ? "Invalid or already-used key." : message);
        }

        private static async Task<(bool ok, string message)> DeactivateAsync()
        {
            string mid = MachineIdentity.MachineId;
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("JalvaNor/1.0");

            string url = API_BASE + "?action=deactivate&mid=" + Uri.EscapeDataString(mid);
            string body = await client.GetStringAsync(url).ConfigureAwait(false);

            using var doc = JsonDocument.Parse(body);
            var root    = doc.RootElement;
            string status  = root.TryGetProperty("status",  out var sv) ? sv.GetString() ?? "" : "";
            string message = root.TryGetProperty("message", out var mv) ? mv.GetString() ?? "" : "";

            // Deactivation succeeds only on status "ok", a different word from the "active" that
            // activation expects.
            return status == "ok"
                ? (true, "License deactivated. You can now activate it on another machine.")
                : (false, string.IsNullOrEmpty(message) ? "Could not deactivate. Please contact support." : message);
        }

        // ──────────────────────────────────────────────────────────────────
        //  CACHÉ LOCAL CIFRADO — almacena el estado completo del servidor
        // ──────────────────────────────────────────────────────────────────

        private static void SaveCachedStatus(LicenseStatus status)
        {
            try
            {
                if (!Directory.Exists(CacheDir))
                    Directory.CreateDirectory(CacheDir);

                // Formato: status|days_left|unix_ts|expires_at|plan|grace_days
                string raw = $"{status.RawStatus}|{status.DaysLeft}" +
                             $"|{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}" +
                             $"|{status.ExpiresAt ?? ""}|{status.Plan ?? ""}|{status.GraceDays}";
                // Pipe-separated fields: a trial with 12 days and no expiry or plan writes
                // "trial|12|<seconds now>|||0", and the timestamp is the time of this write, not a
                // server value.
                byte[] cipher  = AesEncrypt(Encoding.UTF8.GetBytes(raw), AesKey);
                // Any failure here, including an unwritable folder, is swallowed, so a missing
                // cache matters only when the network is down.
                File.WriteAllBytes(CachePath, cipher);
            }
            catch { /* caché es opcional — fallo silencioso */ }
        }

        private static LicenseStatus? LoadCachedStatus()
        {
            try
            {
                if (!File.Exists(CachePath)) return null;

                byte[] cipher = File.ReadAllBytes(CachePath);
                string raw    = Encoding.UTF8.GetString(AesDecrypt(cipher, AesKey));
                var parts     = raw.Split('|');
                // Status, days and timestamp are required; later fields are optional, so shorter
                // records still load.
                if (parts.Length < 3) return null;

                string status   = parts[0];
                // A non-numeric field throws here and the outer catch turns it into null, the same
                // result as a missing or undecryptable file.
                int    days     = int.Parse(parts[1]);
                long   cachedTs = long.Parse(parts[2]);
                string? expiresAt = parts.Length > 3 && !string.IsNullOrEmpty(parts[3]) ? parts[3] : null;
                string? plan      = parts.Length > 4 && !string.IsNullOrEmpty(parts[4]) ? parts[4] : null;
                int     grace     = parts.Length > 5 && int.TryParse(parts[5], out var gv) ? gv : 0;

                // Grace period: trial = 5 días; licencia = grace_days (180 por defecto)
                long diffSinceCache = (long)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - cachedTs);
                // Trial caches last 5 days; other statuses use the stored grace_days, or 180 when
                // it is zero or missing.
                int maxGrace = status == "trial" ? 5 : (grace > 0 ? grace : 180);

                // Whole days by integer division: a trial cached 5 days and 23 hours ago gives 5,
                // which is not over 5, so it still loads; at 6 days it gives 6 and yields expired.
                if (diffSinceCache / 86400 > maxGrace) return LicenseStatus.Expired();

                // The cached days_left comes back as stored, not reduced by the time elapsed since
                // caching.
                return new LicenseStatus(status, days, fromCache: true,
                                         expiresAt: expiresAt, plan: plan, graceDays: grace);
            }
            catch { return null; }
        }

        // ──────────────────────────────────────────────────────────────────
        //  AES-256-CBC
        // ──────────────────────────────────────────────────────────────────

        private static byte[] DeriveKey(string seed)
        {
            using var sha = SHA256.Create();
            // SHA-256 of a fixed prefix plus the seed yields exactly 32 bytes, the key size for
            // AES-256.
            return sha.ComputeHash(Encoding.UTF8.GetBytes("JalvaNor#" + seed));
        }

        private static byte[] AesEncrypt(byte[] data, byte[] key)
        {
            // Aes.Create defaults to CBC with PKCS7 padding, and a fresh random IV per write makes
            // the same record encrypt differently each time.
            using var aes = Aes.Create();
            aes.Key = key;
            aes.GenerateIV();
            using var enc = aes.CreateEncryptor();
            byte[] enc_b = enc.TransformFinalBlock(data, 0, data.Length);
            // Layout is the 16-byte IV followed by the ciphertext; a 40-byte record pads to 48
            // bytes and becomes a 64-byte file.
            byte[] result = new byte[16 + enc_b.Length];
            Buffer.BlockCopy(aes.IV, 0, result, 0, 16);
            Buffer.BlockCopy(enc_b, 0, result, 16, enc_b.Length);
            return result;
        }

        private static byte[] AesDecrypt(byte[] data, byte[] key)
        {
            byte[] iv     = new byte[16];
            // Expects the layout AesEncrypt writes; input that is too short, a wrong key or
            // damaged padding throws, and LoadCachedStatus turns that into null.
            byte[] cipher = new byte[data.Length - 16];
            Buffer.BlockCopy(data,  0, iv,     0, 16);
            Buffer.BlockCopy(data, 16, cipher, 0, cipher.Length);
            using var aes = Aes.Create();
            aes.Key = key;
            aes.IV  = iv;
            using var dec = aes.CreateDecryptor();
            return dec.TransformFinalBlock(cipher, 0, cipher.Length);
        }

        // ──────────────────────────────────────────────────────────────────
        //  PARSEO DE RESPUESTA
        // ──────────────────────────────────────────────────────────────────

        private static LicenseStatus? ParseResponse(string json)
        {
            try
            {
                using var doc    = JsonDocument.Parse(json);
                var root         = doc.RootElement;
                string status    = root.TryGetProperty("status",    out var sv)  ? sv.GetString()        ?? "" : "";
                // GetInt32 throws when days_left or grace_days is not an integer, and the catch
                // returns null so the caller falls back to the cache.
                int days         = root.TryGetProperty("days_left", out var dv)  ? dv.GetInt32()               : 0;
                string? expiresAt= root.TryGetProperty("expires_at",out var eav) ? eav.GetString()             : null;
                string? plan     = root.TryGetProperty("plan",      out var pv)  ? pv.GetString()              : null;
                int grace        = root.TryGetProperty("grace_days",out var gv)  ? gv.GetInt32()               : 0;

                // An "expired" reply drops every other field, a trial keeps no plan, and any other
                // status string gives null.
                return status switch
                {
                    "trial"   => new LicenseStatus("trial",   days, expiresAt: expiresAt, graceDays: grace),
                    "active"  => new LicenseStatus("active",  days, expiresAt: expiresAt, plan: plan, graceDays: grace),
                    "expired" => LicenseStatus.Expired(),
                    _         => null
                };
            }
            catch { return null; }
        }

        // ──────────────────────────────────────────────────────────────────
        //  ACCESORES
        // ──────────────────────────────────────────────────────────────────

        public static string? LicenseExpiresAt()
        {
            // Reads the held status without fetching, so it returns null until another call has
            // loaded one.
            return _status?.ExpiresAt;
        }

        public static string? LicensePlan()
        {
            return _status?.Plan;
        }

        // ──────────────────────────────────────────────────────────────────
        //  COMPAT: alias para consumidores antiguos
        // ──────────────────────────────────────────────────────────────────

        [Obsolete("Use EstaActivado() instead.")]
        public static bool ValidarClave(string email, string key) => EstaActivado();

        public static string EmailRegistrado() => StatusText();
    }

    internal sealed class LicenseStatus
    {
        public string  RawStatus  { get; }
        public int     DaysLeft   { get; }
        public bool    FromCache  { get; }
        public string? ExpiresAt  { get; }
        public string? Plan       { get; }
        public int     GraceDays  { get; }

        /// <summary>
        /// Only "trial" and "active" allow use; any other string, including an unrecognized one
        /// read from the cache, denies it.
        /// </summary>
        public bool IsAllowed => RawStatus == "trial" || RawStatus == "active";
        public bool IsTrial   => RawStatus == "trial";
        public bool IsActive  => RawStatus == "active";
        public bool IsExpired => RawStatus == "expired";

        /// <summary>
        /// A trial with 0 days reads "Trial — last day", with 1 "1 day remaining" and with 3 "3
        /// days remaining".
        /// </summary>
        public string StatusText => RawStatus switch
        {
            "trial"   => DaysLeft > 0 ? $"Trial — {DaysLeft} day{(DaysLeft==1?"":"s")} remaining"
                                      : "Trial — last day",
            "active"  => "Licensed ✓",
            "expired" => "Trial expired — license required",
            _         => "Unknown"
        };

        public LicenseStatus(string raw, int daysLeft, bool fromCache = false,
                             string? expiresAt = null, string? plan = null, int graceDays = 0)
        {
            RawStatus  = raw;
            DaysLeft   = daysLeft;
            FromCache  = fromCache;
            ExpiresAt  = expiresAt;
            Plan       = plan;
            GraceDays  = graceDays;
        }

        /// <summary>
        /// Zero days and no expiry, plan or grace; FromCache is false even when LoadCachedStatus
        /// returns it.
        /// </summary>
        public static LicenseStatus Expired() => new("expired", 0);
    }
}
