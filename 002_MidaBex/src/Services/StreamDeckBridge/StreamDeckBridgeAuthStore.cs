/*
 * Keeps one Stream Deck pairing token on disk as a DPAPI-protected SHA-256 hash, so the plain
 * token exists only in the value returned to whoever issued it. Issuing writes the hash record and
 * caches it. Checks use the cached hash, or load and unprotect the file. Revoking clears both the
 * cache and the file. All reads and writes of the file and the cache happen under one lock, and a
 * file that is missing, empty, or fails to unprotect or parse reads as "no token".
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MidaBex.Services.StreamDeckBridge;

/// <summary>DPAPI store for the desktop-owned Stream Deck pairing token (SHA-256 hash record).</summary>
public sealed class StreamDeckBridgeAuthStore
{
    public const string TokenPrefix = "scc_pair_";
    /// <summary>
    /// 32 random bytes become 64 hex characters in the token; EntropyBits is the same size in bits
    /// (32 × 8).
    /// </summary>
    public const int EntropyBytes = 32;
    public const int EntropyBits = 256;

    /// <summary>
    /// The decrypted record is this prefix followed by 64 lowercase hex characters of the hash.
    /// </summary>
    private const string HashRecordPrefix = "v2:sha256:";

    /// <summary>
    /// Fixed secondary entropy passed to both Protect and Unprotect; a file protected with
    /// different entropy fails to unprotect and reads as no token.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ZensaZaControls.StreamDeckBridge.v1");

    private readonly string _tokenPath;
    private readonly object _gate = new();
    /// <summary>
    /// Hash last read or written; null means the next check must read the file again.
    /// </summary>
    private byte[]? _cachedHash;

    public StreamDeckBridgeAuthStore(string appDataDir)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(appDataDir);
        _tokenPath = StreamDeckBridgeContract.TokenPath(appDataDir);
    }

    public bool HasToken
    {
        get
        {
            lock (_gate)
            {
                byte[]? hash = ReadHashLocked();
                return hash is { Length: > 0 };
            }
        }
    }

    public bool TokenEquals(string? presented)
    {
        if (string.IsNullOrEmpty(presented))
            return false;

        // The token is hashed before the lock is taken, so only the file access is serialized; the
        // comparison is always hash against hash, never token against token.
        byte[] presentedHash = HashToken(presented);
        lock (_gate)
        {
            byte[]? stored = ReadHashLocked();
            if (stored is null || stored.Length != presentedHash.Length)
                return false;
            // Constant-time comparison, so the time taken does not depend on how many leading
            // bytes match.
            return CryptographicOperations.FixedTimeEquals(stored, presentedHash);
        }
    }

    public string IssueNewToken() => GenerateDesktopOwnedToken();

    public string GenerateDesktopOwnedToken()
    {
        byte[] entropy = RandomNumberGenerator.GetBytes(EntropyBytes);
        // Example: 32 bytes print as the prefix plus 64 lowercase hex digits, 73 characters in
        // all. Each call replaces the stored hash, so any previously issued token stops matching.
        string token = TokenPrefix + Convert.ToHexString(entropy).ToLowerInvariant();
        lock (_gate)
            WriteHashLocked(HashToken(token));
        return token;
    }

    public void Revoke()
    {
        lock (_gate)
        {
            // Clearing the cache forces the next check to read the file; if the delete below
            // fails, the old record is simply read back from it.
            _cachedHash = null;
            try
            {
                if (File.Exists(_tokenPath))
                    File.Delete(_tokenPath);
            }
            catch
            {
                // best effort
            }
        }
    }

    public static bool IsDesktopOwnedTokenFormat(string? token)
    {
        if (string.IsNullOrWhiteSpace(token) || !token.StartsWith(TokenPrefix, StringComparison.Ordinal))
            return false;
        string hex = token[TokenPrefix.Length..];
        // Upper- and lower-case hex are both accepted, though issued tokens are lower case; the
        // prefix plus 63 or 65 digits fails.
        return hex.Length == 64 && IsHex(hex);
    }

    private byte[]? ReadHashLocked()
    {
        if (_cachedHash is not null)
            return _cachedHash;

        try
        {
            if (!File.Exists(_tokenPath))
                return null;
            byte[] protected1 = File.ReadAllBytes(_tokenPath);
            if (protected1.Length == 0)
                return null;
            // CurrentUser scope means only the same Windows user account can unprotect the file.
            byte[] plain = ProtectedData.Unprotect(protected1, Entropy, DataProtectionScope.CurrentUser);
            string text = Encoding.UTF8.GetString(plain);
            if (text.StartsWith(HashRecordPrefix, StringComparison.Ordinal))
            {
                string hex = text[HashRecordPrefix.Length..].Trim();
                _cachedHash = Convert.FromHexString(hex);
                return _cachedHash;
            }

            // Legacy plaintext token; migrate to hash-only storage.
            byte[] hash = HashToken(text);
            // Rewriting replaces the plaintext record with a hash record and fills the cache; if
            // the write throws, the catch below reports no token.
            WriteHashLocked(hash);
            return hash;
        }
        catch
        {
            // Any failure, such as unreadable files, ciphertext from another user or bad hex, is
            // reported as no token rather than thrown.
            return null;
        }
    }

    private void WriteHashLocked(byte[] hash)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_tokenPath)!);
        string record = HashRecordPrefix + Convert.ToHexString(hash).ToLowerInvariant();
        byte[] plain = Encoding.UTF8.GetBytes(record);
        byte[] protected1 = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
        // The record is written to a sibling temp file and then moved over the real path, so the
        // token file is replaced in one step instead of being left half written.
        string tmp = _tokenPath + ".tmp";
        File.WriteAllBytes(tmp, protected1);
        File.Move(tmp, _tokenPath, overwrite: true);
        try
        {
            var info = new FileInfo(_tokenPath);
            info.Attributes |= FileAttributes.Hidden;
        }
        catch
        {
            // best effort
        }

        // The cache is updated only after the move succeeds, so a failed write leaves the previous
        // cached hash in place.
        _cachedHash = hash;
    }

    private static byte[] HashToken(string token) => SHA256.HashData(Encoding.UTF8.GetBytes(token));

    private static bool IsHex(string value)
    {
        foreach (char c in value)
        {
            bool ok = c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F';
            if (!ok)
                return false;
        }

        return true;
    }
}
