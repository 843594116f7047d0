/*
 * Keeps one API key in a file encrypted with Windows DPAPI for the current user, with fixed extra
 * entropy. Save validates the key and writes it through a temporary file. Load decrypts it and
 * turns read or decryption failures into null. HasKey only checks for a non-empty file, so it can
 * be true while Load returns null.
 */
using System.Security.Cryptography;
using System.Text;

namespace CosmicBrowser.Services;

public sealed class SecretStore
{
    /// <summary>
    /// This value must be the same for Save and Load. Any other value makes existing files fail to
    /// decrypt, and Load then returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CosmicBrowser.Groq.v1");
    private readonly string _path;
    public SecretStore(string path) => _path = path;
    public string Path => _path;
    public bool HasKey
    {
        get
        {
            try { return File.Exists(_path) && new FileInfo(_path).Length > 0; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { LogService.Warn($"État de la clé Groq illisible : {ex.GetType().Name}"); return false; }
        }
    }
    public void Save(string key)
    {
        string cleaned = (key ?? string.Empty).Trim();
        // Accepts 8 to 512 characters after trimming, with no control characters. For example, "
        // abc  " trims to 3 characters and throws.
        if (cleaned.Length is < 8 or > 512 || cleaned.Any(char.IsControl))
            throw new ArgumentException("La clé API n'a pas un format valide.", nameof(key));
        byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(cleaned), Entropy, DataProtectionScope.CurrentUser);
        string? folder = System.IO.Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        string temp = _path + ".tmp";
        // Only the temporary file receives the write, and Move with overwrite then replaces the
        // key file.
        File.WriteAllBytes(temp, protectedBytes);
        File.Move(temp, _path, overwrite: true);
    }
    public string? Load()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser);
            string value = Encoding.UTF8.GetString(plain).Trim();
            return value.Length == 0 ? null : value;
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
        { LogService.Warn($"Clé Groq illisible : {ex.GetType().Name}"); return null; }
    }
    public void Clear()
    {
        // Unlike Load and HasKey, failures here are logged and rethrown, so callers learn that the
        // key file was not removed.
        try { if (File.Exists(_path)) File.Delete(_path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { LogService.Warn($"Suppression de la clé Groq impossible : {ex.GetType().Name}"); throw; }
    }
}
