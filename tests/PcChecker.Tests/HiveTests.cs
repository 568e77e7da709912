/*
 * Builds a minimal registry hive file in memory and checks that Hive reads it and refuses damaged
 * copies. HiveBuilder appends cells to a bin area and returns each cell's offset from the bin
 * start. Build then prefixes a 4096-byte header holding the signature and the root key's offset.
 * SampleHive adds cells from the bottom up, so every reference in a key or value points to a cell
 * appended earlier: data first, then values, the value list, the keys, the subkey list and finally
 * the root.
 */
using System.Text;
using Xunit;

namespace PcChecker.Tests;

/// <summary>The offline registry hive reader, on a small hive built here.</summary>
public class HiveTests
{
    private sealed class HiveBuilder
    {
        /// <summary>
        /// The bin area opens with "hbin" and 28 zero bytes, a 32-byte bin header, so the first
        /// cell sits at offset 32.
        /// </summary>
        private readonly List<byte> _bins = new(Encoding.ASCII.GetBytes("hbin").Concat(new byte[28]));

        /// <summary>Appends a cell and returns its reference (offset from the first bin).</summary>
        public int Cell(byte[] payload)
        {
            int offset = _bins.Count;
            // The size is stored negative and counts its own 4 bytes. In the regf format a
            // negative size marks the cell as in use.
            _bins.AddRange(BitConverter.GetBytes(-(payload.Length + 4)));
            _bins.AddRange(payload);
            return offset;
        }

        /// <summary>
        /// Lays out an nk record: flags 0x20 (ASCII name) at 2, the FILETIME at 4, the subkey list
        /// reference at 28, the value count at 36, the value list reference at 40, the name length
        /// at 72 and the name at 76.
        /// </summary>
        public static byte[] Key(string name, DateTime lastWrite, int subkeyList, int valueCount, int valueList)
        {
            var b = new byte[76 + name.Length];
            Encoding.ASCII.GetBytes("nk").CopyTo(b, 0);
            BitConverter.GetBytes((ushort)0x20).CopyTo(b, 2);
            BitConverter.GetBytes(lastWrite.ToFileTimeUtc()).CopyTo(b, 4);
            BitConverter.GetBytes(subkeyList).CopyTo(b, 28);
            BitConverter.GetBytes(valueCount).CopyTo(b, 36);
            BitConverter.GetBytes(valueList).CopyTo(b, 40);
            BitConverter.GetBytes((ushort)name.Length).CopyTo(b, 72);
            Encoding.ASCII.GetBytes(name).CopyTo(b, 76);
            return b;
        }

        /// <summary>
        /// Lays out a vk record: the name length at 2, the data length at 4, the data or its cell
        /// reference at 8, the type at 12, flag 1 (ASCII name) at 16 and the name at 20.
        /// </summary>
        public static byte[] Value(string name, int type, uint length, int dataOrOffset)
        {
            var b = new byte[20 + name.Length];
            Encoding.ASCII.GetBytes("vk").CopyTo(b, 0);
            BitConverter.GetBytes((ushort)name.Length).CopyTo(b, 2);
            BitConverter.GetBytes(length).CopyTo(b, 4);
            BitConverter.GetBytes(dataOrOffset).CopyTo(b, 8);
            BitConverter.GetBytes(type).CopyTo(b, 12);
            BitConverter.GetBytes((ushort)1).CopyTo(b, 16);
            Encoding.ASCII.GetBytes(name).CopyTo(b, 20);
            return b;
        }

        public byte[] Build(int root)
        {
            var file = new byte[4096 + _bins.Count];
            Encoding.ASCII.GetBytes("regf").CopyTo(file, 0);
            BitConverter.GetBytes(root).CopyTo(file, 36);
            _bins.CopyTo(file, 4096);
            return file;
        }
    }

    private static readonly DateTime Written = new(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc);

    private static byte[] SampleHive()
    {
        var h = new HiveBuilder();
        // "Verity" plus its terminator is 7 UTF-16 characters, which is the 14-byte length given
        // to the Name value below.
        int text = h.Cell(Encoding.Unicode.GetBytes("Verity\0"));
        int big = h.Cell(BitConverter.GetBytes(1L << 40));
        int name = h.Cell(HiveBuilder.Value("Name", 1, 14, text));
        // The top bit of the length marks the 4 bytes as stored inline, so 42 sits in the
        // reference field itself rather than in a cell.
        int count = h.Cell(HiveBuilder.Value("Count", 4, 0x80000004, 42));
        int size = h.Cell(HiveBuilder.Value("Size", 11, 8, big));
        int values = h.Cell(new[] { name, count, size }.SelectMany(BitConverter.GetBytes).ToArray());
        int software = h.Cell(HiveBuilder.Key("Software", Written, 0, 3, values));
        int system = h.Cell(HiveBuilder.Key("System", Written.AddDays(-1), 0, 0, 0));
        // An "lf" list holds a count of 2, then one 8-byte entry per subkey: the cell reference
        // followed by a hash, left zero here.
        int list = h.Cell(Encoding.ASCII.GetBytes("lf").Concat(BitConverter.GetBytes((ushort)2))
            .Concat(BitConverter.GetBytes(software)).Concat(new byte[4]).Concat(BitConverter.GetBytes(system)).Concat(new byte[4]).ToArray());
        int root = h.Cell(HiveBuilder.Key("ROOT", Written, list, 0, 0));
        return h.Build(root);
    }

    [Fact]
    public void KeysSubkeysTimesAndValuesAreRead()
    {
        var hive = new Hive(SampleHive());
        Assert.Equal("ROOT", hive.KeyName(hive.RootKey));
        Assert.Equal(new[] { "Software", "System" }, hive.Subkeys(hive.RootKey).Select(hive.KeyName));

        // Looking up "software" and "name" in lower case still finds "Software" and "Name", so
        // both are matched without regard to case.
        int software = hive.Find(hive.RootKey, "software")!.Value;
        // The time was written as UTC, and KeyTime gives it back as local time.
        Assert.Equal(Written.ToLocalTime(), hive.KeyTime(software));
        Assert.Equal("Verity", hive.Value(software, "name"));
        Assert.Equal(42L, hive.Value(software, "Count"));
        Assert.Equal(1L << 40, hive.Value(software, "Size"));
        Assert.Null(hive.Value(software, "Missing"));
        Assert.Null(hive.Find(hive.RootKey, "Software", "Nothing"));
    }

    [Fact]
    public void ACorruptFileIsRefused()
    {
        var bytes = SampleHive();
        // 4000 bytes is shorter than the 4096-byte header alone.
        Assert.Throws<InvalidDataException>(() => new Hive(bytes.Take(4000).ToArray()));
        var badSignature = (byte[])bytes.Clone();
        // This turns the signature "regf" into "regx".
        badSignature[3] = (byte)'x';
        Assert.Throws<InvalidDataException>(() => new Hive(badSignature));
        var badRoot = (byte[])bytes.Clone();
        // Offset 32 is the first cell appended, the UTF-16 text. It is not a key record, so it
        // cannot serve as the root.
        BitConverter.GetBytes(32).CopyTo(badRoot, 36);
        Assert.Throws<InvalidDataException>(() => new Hive(badRoot));
    }
}
