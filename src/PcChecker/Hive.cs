/*
 * Parses an in-memory copy of a Windows registry hive (regf format) without using the registry
 * API. The constructor checks the header and locates the root key. Callers then walk from RootKey
 * with Find, Subkey or Subkeys and read data with KeyName, KeyTime and Value. Every offset is a
 * cell reference that Cell resolves. Out-of-range reads fall back to zero, empty or null instead
 * of throwing, so a truncated or damaged hive yields missing keys rather than exceptions.
 */
using System.IO;
using System.Text;

namespace PcChecker
{
    /// <summary>
    /// A reader for Windows registry hive files, without calling the registry.
    /// It walks keys and subkeys, reads key last write times and decodes values.
    /// </summary>
    internal sealed class Hive
    {
        private const int BinsStart = 4096; // 0x1000
        private readonly byte[] _data;
        public int RootKey { get; }

        public Hive(byte[] data)
        {
            // The length check ensures the 4096-byte base block plus at least one small cell
            // exists before any offset is read.
            if (data.Length < BinsStart + 32
            || data[0] != 'r' 
            || data[1] != 'e' 
            || data[2] != 'g' 
            || data[3] != 'f')
                throw new InvalidDataException("Not a regf file.");
            _data = data;
            // The base block holds the root key's cell reference at offset 36.
            RootKey = I32(36);
            if (Sig(RootKey) != "nk") throw new InvalidDataException("Invalid root key.");
        }

        /// <summary>
        /// Out-of-range reads return 0, which Cell then treats as an absent reference.
        /// </summary>
        int I32(int o) => o < 0 || o + 4 > _data.Length ? 0 : BitConverter.ToInt32(_data, o);
        int U16(int o) => o < 0 || o + 2 > _data.Length ? 0 : BitConverter.ToUInt16(_data, o);

        // A cell reference is the offset from the first bin, which starts at 0x1000. Zero
        // and negative references are free cells and must read as absent.
        int Cell(int off)
        {
            // The returned position skips the 4-byte cell size, so callers index from the cell
            // signature.
            int p = BinsStart + off;
            return off > 0 && p + 8 <= _data.Length ? p + 4 : -1;
        }

        string Sig(int off)
        {
            int c = Cell(off);
            return c < 0 ? "" : Encoding.ASCII.GetString(_data, c, 2);
        }

        public string KeyName(int nk)
        {
            int c = Cell(nk);
            if (c < 0) return "";
            // In a key cell, the name length sits at 72 and the name starts at 76.
            int len = U16(c + 72);
            if (c + 76 + len > _data.Length) return "";
            // Flag 0x20 marks a name stored as one byte per character; otherwise it is UTF-16.
            return (U16(c + 2) & 0x20) != 0
                ? Encoding.Latin1.GetString(_data, c + 76, len)
                : Encoding.Unicode.GetString(_data, c + 76, len);
        }

         public DateTime? KeyTime(int nk)
        {
            int c = Cell(nk);
            if (c < 0 || c + 12 > _data.Length) return null;
            // The last write time is a FILETIME; values out of range throw in FromFileTimeUtc and
            // become null.
            long ft = BitConverter.ToInt64(_data, c + 4);
            if (ft <= 0) return null;
            try { return DateTime.FromFileTimeUtc(ft).ToLocalTime(); }
            catch { return null; }
        }

        public IEnumerable<int> Subkeys(int nk)
        {
            int c = Cell(nk);
            if (c < 0 || Sig(nk) != "nk") return Array.Empty<int>();
            var outList = new List<int>();
            // The subkey list reference sits at 28 in the key cell.
            CollectList(I32(c + 28), outList, 0);
            return outList;
        }

        void CollectList(int listOff, List<int> output, int depth)
        {
            int c = Cell(listOff);
            // The depth cap stops runaway recursion through nested or looping ri lists.
            if (c < 0 || depth > 4) return;
            string s = Encoding.ASCII.GetString(_data, c, 2);
            int n = U16(c + 2);
            // lf and lh entries are 8 bytes (reference plus hash), li entries are 4, and ri
            // entries point at further lists. Any other signature adds nothing.
            if (s == "lf" || s == "lh")
                for (int i = 0; i < n && c + 4 + i * 8 + 4 <= _data.Length; i++)
                    output.Add(I32(c + 4 + i * 8));
            else if (s == "li")
                for (int i = 0; i < n && c + 4 + i * 4 + 4 <= _data.Length; i++)
                    output.Add(I32(c + 4 + i * 4));
            else if (s == "ri")
                for (int i = 0; i < n && c + 4 + i * 4 + 4 <= _data.Length; i++)
                    CollectList(I32(c + 4 + i * 4), output, depth + 1);
        }

        public int? Subkey(int nk, string name)
        {
            foreach (int k in Subkeys(nk))
                if (KeyName(k).Equals(name, StringComparison.OrdinalIgnoreCase)) return k;
            return null;
        }

        public int? Find(int nk, params string[] path)
        {
            int? cur = nk;
            foreach (string p in path)
            {
                // A missing segment ends the walk with null. An empty path returns nk itself.
                if (cur is null) return null;
                cur = Subkey(cur.Value, p);
            }
            return cur;
        }

        /// <summary>Value data, decoded for the types that concern us. Null when absent.</summary>
        public object? Value(int nk, string name)
        {
            int c = Cell(nk);
            if (c < 0) return null;
            // In a key cell, the value count sits at 36 and the value list reference at 40. Counts
            // above 4096 are rejected as implausible.
            int count = I32(c + 36);
            int list = Cell(I32(c + 40));
            if (list < 0 || count <= 0 || count > 4096) return null;
            for (int i = 0; i < count && list + i * 4 + 4 <= _data.Length; i++)
            {
                int vk = Cell(I32(list + i * 4));
                if (vk < 0 || vk + 20 > _data.Length || _data[vk] != 'v' || _data[vk + 1] != 'k') continue;
                int nameLen = U16(vk + 2);
                if (vk + 20 + nameLen > _data.Length) continue;
                // Flag bit 1 in the value cell marks a one-byte-per-character name, as with key
                // names.
                bool comp = (U16(vk + 16) & 1) != 0;
                string vname = comp
                    ? Encoding.Latin1.GetString(_data, vk + 20, nameLen)
                    : Encoding.Unicode.GetString(_data, vk + 20, nameLen);
                if (vname.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return ReadData(vk);
            }
            return null;
        }

        object? ReadData(int v)
        {
            uint len = BitConverter.ToUInt32(_data, v + 4);
            int type = I32(v + 12);
            byte[] data;
            // When the high bit of the length is set, the data sits inline in the 4-byte offset
            // field. For example, 0x80000004 yields those 4 bytes.
            if ((len & 0x80000000) != 0)
            {
                int n = (int)Math.Min(len & 0x7FFFFFFF, 4);
                data = _data.AsSpan(v + 8, n).ToArray();
            }
            else
            {
                // Longer data is not decoded and reads as null.
                if (len > 16344) return null;
                int cell = Cell(I32(v + 8));
                if (cell < 0 || cell + len > _data.Length) return null;
                data = _data.AsSpan(cell, (int)len).ToArray();
            }
            // Types 1 and 2 become strings with trailing NULs trimmed, 4 becomes an unsigned
            // 32-bit value held in a long, and 11 becomes a 64-bit value. Other types, or data too
            // short, return the raw bytes.
            return type switch
            {
                1 or 2 => Encoding.Unicode.GetString(data).TrimEnd('\0'),
                4 when data.Length >= 4 => (long)BitConverter.ToUInt32(data, 0),
                11 when data.Length >= 8 => BitConverter.ToInt64(data, 0),
                _ => data,
            };
        }
    }
}
