/*
 * Checks a ZIP archive, then either writes a listing of its entries or extracts them into a new
 * folder. Main takes an operation, an archive path and an output path. Every entry passes SafeName
 * and the duplicate, size and ratio checks before anything is written, so a rejected archive
 * leaves no extracted files. Extraction checks each name again, confirms each resolved path stays
 * inside the destination, and counts the bytes it actually copies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

class ZipImport {
    /// <summary>
    /// 128 MiB, which is 134,217,728 bytes; it caps each entry and the running total.
    /// </summary>
    const long Limit = 128L * 1024 * 1024;

    static string SafeName(ZipArchiveEntry e) {
        string n = e.FullName.Replace('\\', '/');
        if (n.Length == 0 || n.StartsWith("/") || n.IndexOf(':') >= 0 || n.Length > 220) throw new Exception("The ZIP contains an unsafe path.");
        foreach (char c in n) if (c < 32) throw new Exception("The ZIP contains a control character in a file name.");
        // The upper 16 bits hold the Unix mode; masking with 0xF000 keeps the file type, and
        // 0xA000 marks a symlink. Bit 0x400 is the Windows reparse-point attribute.
        int type = (e.ExternalAttributes >> 16) & 0xF000;
        if (type == 0xA000 || (e.ExternalAttributes & 0x400) != 0) throw new Exception("ZIP links and reparse points are not allowed.");
        // Trimming the trailing slash lets a directory entry "a/b/" split into "a" and "b". An
        // empty part means a doubled slash.
        foreach (string part in n.TrimEnd('/').Split('/')) {
            if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new Exception("The ZIP contains a path that cannot be safely extracted.");
            // Only the text before the first dot counts, so "con.txt" gives "CON" and "com1.log"
            // gives "COM1".
            string s = part.Split('.')[0].ToUpperInvariant();
            if (s == "CON" || s == "PRN" || s == "AUX" || s == "NUL" || ((s.StartsWith("COM") || s.StartsWith("LPT")) && s.Length == 4 && s[3] >= '1' && s[3] <= '9')) throw new Exception("The ZIP contains a reserved Windows device name.");
        }
        return n;
    }
    static int Main(string[] args) {
        // Exit code 2 means wrong usage, and no error file is written.
        if (args.Length != 3) return 2;
        try {
            bool extract = args[0] == "extract";
            if (!extract && args[0] != "inspect") throw new Exception("Invalid ZIP operation.");
            using (FileStream f = new FileStream(args[1], FileMode.Open, FileAccess.Read, FileShare.Read))
            using (ZipArchive archive = new ZipArchive(f, ZipArchiveMode.Read)) {
                if (archive.Entries.Count > 4096) throw new Exception("ZIP files are limited to 4,096 entries.");
                long total = 0;
                HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                List<string> list = new List<string>();
                foreach (ZipArchiveEntry e in archive.Entries) {
                    string n = SafeName(e);
                    // Names are compared case-insensitively and without a trailing slash, so
                    // "Dir/" conflicts with "dir".
                    if (!seen.Add(n.TrimEnd('/'))) throw new Exception("The ZIP contains conflicting names. Extract it to a folder and resolve those names first.");
                    // The total is checked against the declared sizes. For example, two 100 MB
                    // entries fail on the second, at 200 MB.
                    if (e.Length < 0 || e.Length > Limit || (total += e.Length) > Limit) throw new Exception("The ZIP exceeds the 128 MB extraction limit.");
                    // Integer division is used. A 2 MB entry compressed to 1 KB gives 2097152/1024
                    // = 2048, which is over 1000 and fails.
                    if (e.Length > 1024 * 1024 && e.CompressedLength > 0 && e.Length / e.CompressedLength > 1000) throw new Exception("The ZIP compression ratio exceeds the extraction limit.");
                    list.Add(n + "  (" + e.Length + " bytes)");
                }
                if (!extract) {
                    File.WriteAllLines(args[2], list, Encoding.UTF8);
                    return 0;
                }
                string dest = Path.TrimEndingDirectorySeparator(Path.GetFullPath(args[2]));
                if (Directory.Exists(dest) || File.Exists(dest)) throw new Exception("The temporary extraction destination already exists.");
                Directory.CreateDirectory(dest);
                // The trailing separator stops the prefix check from accepting a sibling folder
                // such as "dest2".
                dest = dest + Path.DirectorySeparatorChar;
                byte[] buf = new byte[65536];
                long written = 0;
                foreach (ZipArchiveEntry e in archive.Entries) {
                    string n = SafeName(e);
                    string p = Path.GetFullPath(Path.Combine(dest, n.Replace('/', Path.DirectorySeparatorChar)));
                    if (!p.StartsWith(dest, StringComparison.OrdinalIgnoreCase)) throw new Exception("An archive entry escapes the extraction folder.");
                    if (n.EndsWith("/")) Directory.CreateDirectory(p); else {
                        Directory.CreateDirectory(Path.GetDirectoryName(p));
                        long entryWritten = 0;
                        using (Stream src = e.Open())
                        using (FileStream dst = new FileStream(p, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                            int r;
                            while ((r = src.Read(buf, 0, buf.Length)) > 0) {
                                entryWritten += r;
                                written += r;
                                // The declared Length is not relied on. Actual decompressed bytes
                                // are counted per entry and across the archive.
                                if (entryWritten > e.Length || written > Limit) throw new Exception("ZIP extraction exceeded its declared size.");
                                dst.Write(buf, 0, r);
                            }
                            if (entryWritten != e.Length) throw new Exception("A ZIP member is truncated.");
                        }
                    }
                }
            }
            return 0;
        } catch (Exception ex) {
            // If writing the error file fails, that failure is ignored and the exit code is still
            // 1.
            try { File.WriteAllText(args[2] + ".error.txt", ex.Message, Encoding.UTF8); } catch {}
            return 1;
        }
    }
}
