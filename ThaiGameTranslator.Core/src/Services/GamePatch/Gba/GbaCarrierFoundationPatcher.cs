/*
 * Checks, patches and restores one fixed 16 MiB GBA ROM by comparing SHA-256 hashes against three
 * pinned values. Inspect sorts a path into a state by size, then by whole-file hash. Apply only
 * continues from the clean state. It then checks the embedded IPS, patches a copy in memory and
 * confirms the result hash before anything is written. After that it makes a backup, swaps the
 * file in through a temp file, and re-hashes the disk copy, restoring the backup on a mismatch.
 * Rollback looks for a backup that hashes to the clean ROM.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace ThaiGameTranslator.Core.Services.GamePatch.Gba;

/// <summary>
/// BackupPath is filled only on results produced after a backup exists: a failed write, a disk-hash
/// rollback, a successful apply, or the backup a rollback restored from.
/// </summary>
public sealed record GbaPatchResult(bool Success, string Message, string? BackupPath = null);

/// <summary>
/// GBA carrier foundation (ABI v1, RC1) patcher. Applies the embedded Thai carrier-foundation IPS
/// to a clean ROM.
///
/// Integrity contract:
///   input  : clean ROM  sha256 = CleanRomSha256  (exact 16 MiB, verified)
///   patch  : embedded IPS  sha256 = IpsSha256
///   output : patched ROM sha256 = PatchedRomSha256 (verified before AND after write)
///
/// Safety: refuses unknown/wrong-size input; always backs up via BackupManager before writing;
/// writes via a temp file + move; verifies the written bytes' hash; rollback restores the
/// first listed backup whose hash equals the clean ROM.
/// </summary>
public static class GbaCarrierFoundationPatcher
{
    public const int CarrierAbiVersion = 1;
    /// <summary>
    /// The hash constants are lowercase hex, so they match Sha256Hex output exactly in Inspect's
    /// switch. The other comparisons ignore case anyway.
    /// </summary>
    public const string CleanRomSha256 = "ca3d221e455f2aa5037d3419a914a8f1dd3d42b0a8969c64c211e8a11859fe82";
    public const string PatchedRomSha256 = "b628fa52536eaf2effc5b3c2a96d59031545e784f13efa87fa97bcac3ec4b60d";
    public const string IpsSha256 = "addbb1c7a4922f425bd4a5d3cfb37cd228c2dbc1e6f793ac244fc5a7fa922345";
    /// <summary>
    /// 16 MiB, which is 2^24 bytes. A 3-byte IPS offset tops out at 16,777,215, the last byte of a
    /// ROM this size.
    /// </summary>
    public const long RomSizeBytes = 16_777_216;

    /// <summary>
    /// Returns the state together with the hash and size it measured. Hash is empty unless the size
    /// check passed, and size is 0 when the file is missing.
    /// </summary>
    public static GbaFoundationStatus Inspect(string romPath)
    {
        if (string.IsNullOrWhiteSpace(romPath) || !File.Exists(romPath))
            return new GbaFoundationStatus(GbaRomState.NotFound, string.Empty, 0);

        // Size is checked before the full read, so a file of any other length is never loaded or
        // hashed.
        long size = new FileInfo(romPath).Length;
        if (size != RomSizeBytes)
            return new GbaFoundationStatus(GbaRomState.WrongSize, string.Empty, size);

        // The switch needs an exact match, which works because Sha256Hex lowercases its output.
        string hash = Sha256Hex(File.ReadAllBytes(romPath));
        GbaRomState state = hash switch
        {
            CleanRomSha256 => GbaRomState.CleanRom,
            PatchedRomSha256 => GbaRomState.FoundationInstalled,
            _ => GbaRomState.UnknownRom,
        };
        return new GbaFoundationStatus(state, hash, size);
    }

    /// <summary>Apply the carrier foundation to a clean ROM. Backs up first; verifies before and after write.</summary>
    public static GbaPatchResult Apply(string romPath, Action<string>? log = null)
    {
        GbaFoundationStatus status = Inspect(romPath);
        // Each state listed below returns a failure without touching the file. A clean ROM falls
        // through to patching.
        switch (status.State)
        {
            case GbaRomState.NotFound:
                return new GbaPatchResult(false, "ไม่พบไฟล์ ROM — เลือกไฟล์ .gba ก่อน");
            case GbaRomState.FoundationInstalled:
                return new GbaPatchResult(false, "ROM นี้ติดตั้ง foundation แล้ว (RC1) — ไม่ต้อง apply ซ้ำ");
            case GbaRomState.WrongSize:
            case GbaRomState.UnknownRom:
                return new GbaPatchResult(false, "ROM ไม่ตรงกับ Pokémon LeafGreen ต้นฉบับที่รองรับ (SHA-256 ไม่ตรง) — ABI v1 apply ได้จาก clean ROM เท่านั้น");
        }

        byte[] ips;
        // Convert.FromBase64String can throw FormatException and the hash check throws
        // InvalidDataException. The catch-all turns either into a failed result.
        try { ips = GetVerifiedIpsBytes(); }
        catch (Exception ex)
        {
            log?.Invoke($"[gba-abi1] embedded_ips_self_check_failed {ex.Message}");
            return new GbaPatchResult(false, "แพตช์ภายในแอปเสียหาย (IPS self-check ล้มเหลว) — ติดตั้งแอปใหม่");
        }

        byte[] rom = File.ReadAllBytes(romPath);
        // ApplyIps works on a clone, so the rom array and the file on disk stay as they were. A
        // hash mismatch below therefore means nothing has been changed yet.
        byte[] patched = ApplyIps(rom, ips);
        string patchedHash = Sha256Hex(patched);
        if (!string.Equals(patchedHash, PatchedRomSha256, StringComparison.OrdinalIgnoreCase))
        {
            log?.Invoke($"[gba-abi1] in_memory_output_hash_mismatch got={patchedHash}");
            return new GbaPatchResult(false, "ผล apply ไม่ตรง hash ที่ freeze ไว้ — ยกเลิก ไฟล์เดิมไม่ถูกแก้");
        }

        // The backup is made only after the in-memory result matches, so rejected inputs leave no
        // backup behind.
        string backup = new BackupManager(log).CreateBackup(romPath);

        // The full patched image goes to a sibling temp file first. The ROM is replaced only by
        // the move, so a failed WriteAllBytes leaves the original in place.
        string tmp = romPath + ".obvirixthai-apply-tmp";
        try
        {
            File.WriteAllBytes(tmp, patched);
            File.Move(tmp, romPath, overwrite: true);
        }
        catch (Exception ex)
        {
            // Errors while deleting the temp file are swallowed so that the original write
            // exception is the one that gets logged and returned.
            try
            {
                if (File.Exists(tmp))
                    File.Delete(tmp);
            }
            catch
            {
            }
            log?.Invoke($"[gba-abi1] write_failed {ex.GetType().Name}: {ex.Message}");
            return new GbaPatchResult(false, $"เขียนไฟล์ไม่สำเร็จ: {ex.Message} (มี backup ที่ {backup})", backup);
        }

        // The file is read back from disk, not checked from the patched array, so the hash covers
        // what the move actually left behind.
        string written = Sha256Hex(File.ReadAllBytes(romPath));
        if (!string.Equals(written, PatchedRomSha256, StringComparison.OrdinalIgnoreCase))
        {
            log?.Invoke($"[gba-abi1] disk_hash_mismatch got={written} rolling_back backup={backup}");
            // The copy comes from the backup made for this apply, which holds the clean bytes that
            // passed Inspect.
            File.Copy(backup, romPath, overwrite: true);
            return new GbaPatchResult(false, "ไฟล์บนดิสก์ไม่ตรง hash หลังเขียน — rollback จาก backup แล้ว", backup);
        }

        log?.Invoke($"[gba-abi1] apply_ok rom={romPath} sha={written} backup={backup}");
        return new GbaPatchResult(true, "ติดตั้ง Thai font/carrier foundation (RC1) สำเร็จ — SHA-256 ตรงกับที่ freeze ไว้", backup);
    }

    /// <summary>Restore the first listed backup whose hash equals the clean ROM.</summary>
    public static GbaPatchResult Rollback(string romPath, Action<string>? log = null)
    {
        // Only a blank path is rejected. A missing ROM file is still restored, because File.Copy
        // with overwrite creates the destination.
        if (string.IsNullOrWhiteSpace(romPath))
            return new GbaPatchResult(false, "ไม่พบไฟล์ ROM");
        var bm = new BackupManager(log);
        var backups = bm.ListBackups(romPath);
        // Backups are tried in the order ListBackups returns them. A backup that cannot be read is
        // skipped and the next one is tried.
        foreach (var b in backups)
        {
            string h;
            try { h = Sha256Hex(File.ReadAllBytes(b)); } catch { continue; }
            if (string.Equals(h, CleanRomSha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(b, romPath, overwrite: true);
                log?.Invoke($"[gba-abi1] rollback_ok rom={romPath} from={b}");
                return new GbaPatchResult(true, "กู้คืน clean ROM จาก backup สำเร็จ", b);
            }
        }
        return new GbaPatchResult(false, "ไม่พบ backup ที่เป็น clean ROM (SHA-256 ตรง) — กู้คืนไม่ได้");
    }

    /// <summary>Embedded IPS bytes, self-checked against the ledger SHA-256.</summary>
    public static byte[] GetVerifiedIpsBytes()
    {
        // Decoded and hashed on every call. Callers get the bytes only if the hash equals
        // IpsSha256.
        const string IpsBase64 = "UEFUQ0gTEawAA5xkhBYeCAADNGWEFt4MAAMQZYQa59gAAwRlhB8gcAAHUAEEBAQFBB8giAABBB8gigABBB8gjAABBB8gjwABAB8gkQABAB8gkwABAB8glQABAB8glwABAB8gsAAIQQURFUERQRUfIMgABkEAQQBVAB8gzwABAB8g0QABAB8g7wAJAFABBARUBBQFHyD8AAEAHyD+AAEAHyEIAAZUBQQEBAQfISwAAwAAAB8hMAAIVAABARUBRQEfIUgABlUBAQEBAR8hUAABFB8hUgABBB8hbwAJAEAFQARABUAQHyGIAAZAFEAFQAEfIa0AAQAfIa8ABABQBQQfIbQABEQFVAQfIbwAAQAfIb4AAQAfIcgAA1QFFB8hzAABBB8h6AABVB8h6gABRR8h7AACVAAfIe8ABABQBQQfIfQABAQVBBEfIfwAAQAfIf4AAQAfIggABhUVRAEFAR8iGwABQB8iHQABQB8iKAABBR8iKgABVR8iLAACVQEfIi8ACQBFBREVQRFBFR8iPgACAEAfIkgAAUEfIkoAAUEfIkwAAVUfInAABVQBAQQBHyJ2AAIBBB8igQABBB8igwABBB8ihQABBB8ihwALBEEFQQRBBQAAAAAfIpkABRVAREAFHyLoAAEUHyLqAAEEHyLsAAEFHyLwAAFUHyLyAAYBAVUBRQEfIvkAAUAfIvsAAUAfIwgABlUBEQFBAR8jDwABAB8jEQABAB8jKAABAR8jKgABVR8jLAACVQEfIzAAAVQfIzIABgEBVQFFAR8jSAAKVQERAUEBAAAAAB8jcAABVB8jcgAGAQFVAUUBHyOIAAtVAREBQQEAAEQBVB8jsAAIEAFEBFQFFAUfI8gAClQFRAQEBQAAAAAfI+gAARQfI+oAAQQfI+wAAQUfI/AAAUQfI/IABhEBVQFFAR8j+QABQB8j+wABQB8kCAAGVQERAUEBHyQPAAEAHyQRAAEAHyQqAAEVHyQsAAFVHyQwAAVBBUEERB8kNgACRAAfJDkAAUAfJDsAAUAfJD0AAUAfJEEAAUAfJEMAAUAfJEUAAUAfJEcAC0BQAFAAQAAAAAAAHyRZAAFAHyRbAAFAHyRdAAJAAB8kYAABAB8kcAAIBBUEEQQVBAEfJIIAAQAfJIgABhUBRAEFAR8kjwABAB8kkQABAB8kmwABQB8knQABQB8ksAAIBBUEEQQVBAEfJMIAAQAfJMgABAQBBAEfJM0AAQEfJM8AAQAfJNEAAQAfJOgAAlAVHyTrAAQQVAUEHyTwAAUEFQQRBB8k9gACBAEfJQQAAQAfJQYAAQAfJQgACgQBBAFUAQAAAAAfJRgAAQAfJRoAAQAfJRwAAQAfJR4AAQAfJSAAAQAfJSgAAUAfJSoAA1ABRB8lLgABBB8lMAAFBBUEEQQfJTYAAgQBHyVEAAEAHyVGAAEAHyVIAAoEAQQBVAEAAAAAHyVTAAEAHyVVAAEAHyVXAAIAAB8lWgABAB8lXAABAB8lXgABAB8lYAABAB8lYgABAB8lZAABAB8lZgABAB8lcAAIQQVBBEEFEQQfJYgAEFEEBQUBBAAAAAAAAAAAAAAfJagAARQfJaoAAQQfJawAAQUfJbAACEEFQQRBBREEHyW5AAFAHyW7AAFAHyXIABBRBAUFAQQAAEQBVAAAAAAAHyXwAAgEFRQRFBURAR8mAQABQB8mAwABQB8mBQABQB8mBwAJQEEBQQEAAQAAHyYRAAcAAAAAAAAAHyYZAAFAHyYbAAFAHyYdAAFAHyZwAAgEFQQRBBUEAR8mhAABAB8mhgABAB8miAADRAUUHyaMAAIEFR8mjwABAB8mkQABAB8mmAABAB8mmgABAB8mnAABAB8mngABAB8moAABAB8msAAIRAVEBEQFBAQfJsQAAQAfJsYAAQAfJsgACkQBBARUBQAAAAAfJtgAAQAfJtoAAQAfJtwAAQAfJt4AAQAfJuAAAQAfJygAAQEfJyoABFUBUAEfJzAABUQFRAREHyc2AAIEBB8nSAAKRAEEBFQFAAAAAB8nagAEUAFUBR8ncAAIRAVEBEQFBAQfJ4gACkQBBARUBQAAAAAfJ7AAAlQFHyezAAEQHye1AAEVHye3AAEAHyfJAAEBHyfLAAEBHyfNAAUBAAAAAB8oKAAGUAEUAVABHygwAAJUBR8oMwAFEEAVEAAfKEgAClABEAFQAQAAAAAfKGgAARAfKGoABFAFUBUfKHAAAlQFHyhzAAIQQB8oiQAJARABUAEAAAAAHyiwAANQBQQfKLUAAwEUBB8oyAAKRAVEBEQFAAAAAB8o3gABAB8o4AABAB8o6gABBB8o7AABBB8o8AADUAUEHyj1AAMBFAQfKQgACkQFRAREBQAAAAAfKTAACEAVEAAQABAAHylIAApQARABUAEAAAAAHylqAAEQHylsAAEQHylwAANAFRAfKXQAAhAAHyl3AAEAHymJAAEBHymLAAcBUAEAAAAAHymoAAZQARQBUAEfKbAABkAVEAAQAB8ptwABAB8pyQABAR8pywAHAVABAAAAAB8p7gABBB8p8AAIVAEUBAQEVAQfKgQAAQAfKgYAAQAfKggACRQFVAUEBAAAAB8qGAABAB8qGgABAB8qHAABAB8qHgABAB8qIAABAB8qLgABBB8qMAADUAVEHyo1AAMBFAQfKkAAAQAfKkIAAQAfKkQAAQAfKkYAAQAfKkgACUQFRAREBQAAAB8qWAABAB8qWgABAB8qXAABAB8qXgABAB8qYAABAB8qaAABBB8qagABBB8qbgABBB8qcAADUAVEHyp0AARUARQEHyqIAAtEBUQERAUAAEQBVB8qsAAGUAUEBAQAHyq3AAEFHyrIAAREBEQFHyrNAAUBAAAAAB8q6AABFB8q6gAEVAFUBR8q8AAIUAUEBAQARAUfKwgACkQERAVQAQAAAAAfKzEABgVAEQAFAB8rSAAKABVAEQAVAAAAAB8tMAADQBUQHy00AAQQABAAHy1IAAIQAB8tSwAHABAAAAAAAB8tcQABBB8tcwADBAAEHy2IAANABUAfLY4ABAAAAAAfLakABBBAFUAfLa4AAUAfLbAAAUAfLbIAAkAAHy21AAMAQAAfLcgAClQARABUAAAAAAAfNGgAAkAVHzRrAAERHzRtAAEVHzRvAAEBHzRxAAEBHzRzAAUBAAEAAR80iAAKUAEQAVABAAAAAB80mgABAB80qAAHQBRAFEAEQB80sAABQB80sgAGQABAAEAAHzTIAApUAEQAVAAAAAAAH11oABAAAAAAAAAAAFABBAQEBQQEH12IAAxEBUQERAUEAAQABAAfoCkACQgJCAgGCAoKDh+gMwABCB+gNQACCAgfoDgAAQkfoDoAAwgICB+gPwABCh+gQQACCAgfoEgAAQgfoEoAAQgfoEwABgcHBwgICB+gVAABBh+gXAACBwYfoHkAAQcfoR0AAQiEZJwAZ/wGASgmKAwDIBKr/gxRBhBSCxcSBAmr+x0RDA8qESASKTYiAQIqBQDKycUbx8nIq/sHEQgqAMm7xa37FgMRNSEaAQcRCyQaAyQ0GSABJTT+NRMRJzQoDh40BjQeHADKycUbx8nIrfuEZQQACPwGASsZra2thGUQABn8BgEBHiwUKgUCKgUA/QIANhUjKioBGTSrhGUsAAz8BgEBIAwEDfwGAQ1FT0Y=";
        byte[] ips = Convert.FromBase64String(IpsBase64);
        string hash = Sha256Hex(ips);
        if (!string.Equals(hash, IpsSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"embedded IPS sha256 {hash} != ledger {IpsSha256}");
        return ips;
    }

    /// <summary>Minimal IPS: PATCH magic, 3B big-endian offset + 2B size (+ RLE), 3B "EOF".</summary>
    public static byte[] ApplyIps(byte[] rom, byte[] ips)
    {
        // Eight bytes is the smallest valid patch: the 5-byte "PATCH" magic followed directly by
        // the 3-byte "EOF".
        if (ips.Length < 8 || ips[0] != (byte)'P' || ips[1] != (byte)'A' || ips[2] != (byte)'T' || ips[3] != (byte)'C' || ips[4] != (byte)'H')
            throw new InvalidDataException("not an IPS file (missing PATCH header)");
        byte[] outImg = (byte[])rom.Clone();
        // Records start right after the 5-byte magic.
        int i = 5;
        while (true)
        {
            if (i + 3 > ips.Length) throw new InvalidDataException("IPS truncated (no EOF)");
            // "EOF" counts as the end only when it is exactly the last three bytes. Otherwise
            // those bytes are read as a record with offset 0x454F46.
            if (ips[i] == (byte)'E' && ips[i + 1] == (byte)'O' && ips[i + 2] == (byte)'F' && i + 3 == ips.Length)
                break;
            // Offset is big-endian. For example, bytes 01 23 45 give 0x012345, which is 74565.
            int offset = (ips[i] << 16) | (ips[i + 1] << 8) | ips[i + 2];
            i += 3;
            if (i + 2 > ips.Length) throw new InvalidDataException("IPS truncated (size)");
            int size = (ips[i] << 8) | ips[i + 1];
            i += 2;
            // A size of zero marks an RLE record: a 2-byte big-endian run length, then one fill
            // byte. For example, 00 10 FF writes sixteen 0xFF bytes starting at offset.
            if (size == 0)
            {
                if (i + 3 > ips.Length) throw new InvalidDataException("IPS truncated (RLE)");
                int runLen = (ips[i] << 8) | ips[i + 1];
                byte val = ips[i + 2];
                i += 3;
                // The buffer grows if a record writes past its end, so the output can be longer
                // than the input ROM.
                EnsureLength(ref outImg, offset + runLen);
                for (int k = 0; k < runLen; k++) outImg[offset + k] = val;
            }
            else
            {
                // Checks that the record's data bytes are all present before copying them.
                if (i + size > ips.Length) throw new InvalidDataException("IPS truncated (data)");
                EnsureLength(ref outImg, offset + size);
                Buffer.BlockCopy(ips, i, outImg, offset, size);
                i += size;
            }
        }
        return outImg;
    }

    /// <summary>
    /// Array.Resize swaps in a larger zero-filled copy. The ref parameter is what lets ApplyIps see
    /// the new array.
    /// </summary>
    private static void EnsureLength(ref byte[] buf, int required)
    {
        if (required <= buf.Length) return;
        Array.Resize(ref buf, required);
    }

    /// <summary>
    /// Lowercase hex, 64 characters, so the result can be compared directly with the pinned
    /// constants.
    /// </summary>
    private static string Sha256Hex(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
}
