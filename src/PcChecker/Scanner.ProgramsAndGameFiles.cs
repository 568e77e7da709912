/*
 * Turns executed-program records and game-folder contents into severity-ranked findings through
 * the class's Add and AddFile calls, while filling the capped _executions and _gameFiles lists.
 * EvaluateProgram handles one aggregated program: presence, signature and expected publisher,
 * hash, PE header and packer checks, size signatures, then deleted-file and launch-location rules;
 * it then appends recent runs to _executions, which EvasionTools reads for last-run times.
 * GameFilesCheck runs FiveMGameFiles and GtaGameFiles once per folder, and they route plugins to
 * InventoryPlugin, watched meta files to EvaluateGameFile and .rpf archives to InspectRpf, which
 * walks the archive table and nested archives. The shared counters _items and _rpfEncrypted and
 * the _notes list are updated along the way. The last helpers normalise identifier strings and
 * hash them.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace PcChecker
{
    public partial class Scanner
    {
        /// <summary>
        /// Only runs already recorded in _executions count as recent runs, so this gives full
        /// results only after EvaluateProgram has filled that list; otherwise it falls back to the
        /// Prefetch names.
        /// </summary>
        private void EvasionTools(HashSet<string> prefetchNames)
        {
            var tools = DefaultEvasionTools.ToList();
            // Configured entries with blank names are skipped. The key is the lowercased base name
            // and the label is the trimmed name as given; nothing removes duplicates, so a tool in
            // both lists is checked and reported twice.
            foreach (var k in _evasionToolList)
                if (!string.IsNullOrWhiteSpace(k.Name))
                    tools.Add((Path.GetFileNameWithoutExtension(k.Name.Trim()).ToLowerInvariant(), k.Name.Trim(), Sev(k.Severity)));
            // Groups executions by lowercased base name, so runs from different folders with the
            // same file name merge, and keeps the largest Time value in each group.
            var runTimes = _executions.GroupBy(e => Path.GetFileNameWithoutExtension(e.Name).ToLowerInvariant())
                                      .ToDictionary(g => g.Key, g => g.Max(x => x.Time));
            foreach (var (key, label, sev) in tools)
            {
                // Every tool on the list is counted as a checked item, found or not.
                _items++;
                // A recorded run is reported at the tool's own severity; only when there is none
                // does the Prefetch fallback apply.
                if (runTimes.TryGetValue(key, out var last))
                    Add(sev, "Trace-cleaning tool", label, $"{key}.exe ran in the last 24 hours (last: {last}).");
                else
                {
                    // Prefetch names are built by uppercasing the key and adding ".EXE", e.g. key
                    // "abc" gives "ABC.EXE"; the set passed in must use that same form.
                    var pf = (key + ".EXE").ToUpperInvariant();
                    // Keeps only the first 29 characters: a 27-character key plus ".EXE" is 31
                    // characters long, and the last two are dropped before the lookup.
                    if (pf.Length > 29) pf = pf.Substring(0, 29);
                    // A Prefetch hit alone is weaker evidence, so "high" becomes "medium" and
                    // every other severity becomes "low".
                    if (prefetchNames.Contains(pf))
                        Add(sev == "high" ? "medium" : "low", "Trace-cleaning tool", label, $"{key}.exe has run on this PC before (Prefetch).");
                }
            }
        }

        // Merge all observed instances of one program
        private void EvaluateProgram(ProgramAgg a)
        {
            // sig stays "unknown" unless a later step sets it, and size stays null when the file
            // is missing or its length cannot be read.
            var name = a.Name; var path = a.Path;
            bool present = false; string sig = "unknown"; string signer = null; long? size = null;
            // With no recorded runs, the current time stands in as the last run shown in the
            // messages.
            var lastRun = a.Runs.Count > 0 ? a.Runs.Max(r => r.ts) : DateTime.Now;

            if (path != null)
            {
                // Any exception leaves present false, so the path then takes the deleted-program
                // branch below.
                try { present = File.Exists(path); } catch { }
            }
            if (path != null && present)
            {
                try { size = new FileInfo(path).Length; } catch { }
                var ext = Path.GetExtension(path);
                // isPe is true for both .exe and .dll; it gates the signature, hash, PE header and
                // size checks.
                bool isPe = ext.Equals(".exe", StringComparison.OrdinalIgnoreCase) || ext.Equals(".dll", StringComparison.OrdinalIgnoreCase);
                // Paths that IsSystemOrStorePath accepts take its kind as sig and skip the
                // signature inspection.
                if (IsSystemOrStorePath(path, out var sysKind)) sig = sysKind;
                else if (isPe)
                {
                    // Once _sigSw shows more than 120 seconds, signatures are no longer inspected;
                    // sig stays "unknown", so the PE checks below still run and the packer message
                    // says "not checked".
                    if (_sigSw.Elapsed.TotalSeconds > 120) { _sigSkipped++; }
                    else
                    {
                        var (hasSig, pub) = InspectSignature(path);
                        // "valid" needs a valid signature; a publisher without a valid signature
                        // gives "invalid"; no publisher gives "none".
                        sig = hasSig ? "valid" : (pub != null ? "invalid" : "none");
                        signer = pub == null ? null : ShortPublisher(pub);
                        // The lookup is by bare file name, so any file with a listed name is
                        // reported high unless it is validly signed by a publisher that
                        // MatchesPublisher accepts; unsigned files are included.
                        if (_expectedSigners.TryGetValue(Path.GetFileName(path), out var official) && !(hasSig && pub != null && MatchesPublisher(pub, official)))
                        {
                            // The message text follows sig: it names the other publisher, or says
                            // the signature is invalid or missing.
                            var theirs = sig == "valid" ? ("a different publisher (" + signer + ")") : (sig == "invalid" ? "invalid signature" : "no signature");
                            Add("high", "Possible renamed program", name, $"{path}: the official publisher of {name} would be \"{official}\", but here: {theirs}. Possible renamed cheat or counterfeit.");
                        }
                    }
                }
                // Runs for every present .exe or .dll, signed or not, including files on system
                // paths.
                if (isPe || ext.Equals(".dll", StringComparison.OrdinalIgnoreCase))
                    CheckHash(path, "Executed program (hash)", true);
                // PE header fingerprint and packer/size signature
                if (isPe && sig != "valid" && sig != "system" && sig != "store")
                {
                    // When ReadPe returns null, the fingerprint and packer checks are skipped, but
                    // the size check below still runs.
                    var pe = ReadPe(path);
                    if (pe != null)
                    {
                        // Needs both TimeDateStamp and SizeOfImage to equal a listed pair; the
                        // first match is reported and the loop stops.
                        foreach (var (ts, soi, label, sev) in _peSigs)
                            if (pe.TimeDateStamp == ts && pe.SizeOfImage == soi) { Add(sev, "PE fingerprint match", label, path + " (compile time and image size match a known cheat file)"); break; }
                        // Only the first section name that IsPackerSection accepts is reported; a
                        // user-writable location raises it from low to medium.
                        var packer = pe.SectionNames.FirstOrDefault(IsPackerSection);
                        if (packer != null)
                            Add(InUserWritable(path) ? "medium" : "low", "Packelt program", name, $"{path}: protected (packed) program, typical section: {packer}, signature: {(sig == "unknown" ? "not checked" : sig)}");
                    }
                    if (size != null && _sizeSigs.Count > 0)
                    {
                        string meta = "";
                        // Joins four version-info fields and lowercases them; if reading fails,
                        // meta stays empty and only the file name can match a hint.
                        Try(() => { var fvi = FileVersionInfo.GetVersionInfo(path); meta = $"{fvi.OriginalFilename} {fvi.ProductName} {fvi.FileDescription} {fvi.CompanyName}".ToLowerInvariant(); });
                        foreach (var (sz, label, sev, hint) in _sizeSigs)
                            if (sz == size)
                            {
                                // The name test ignores case, but meta is lowercase and searched
                                // case-sensitively, so only a lowercase hint matches the metadata.
                                // An empty hint never raises the severity.
                                bool hintMatches = hint.Length > 0 && (name.Contains(hint, StringComparison.OrdinalIgnoreCase) || meta.Contains(hint));
                                // Exact byte-size equality with the first listed size decides; a
                                // hint match raises it to high, otherwise the entry's own severity
                                // is used.
                                Add(hintMatches ? "high" : sev, "File size match", label, $"{path}: the file size ({size} bytes) exactly matches a known cheat loader" + (hintMatches ? ", and the name/metadata also points to it" : " (not evidence by itself)"));
                                break;
                            }
                    }
                }
            }
            else if (path != null)
            {
                // Reached when a path is known but the file is absent; "deleted" is also the sig
                // value written to the execution list.
                sig = "deleted";
                // Deleted program: based on its own name, then the folder it came from, then bare
                var nameHit = FileNameHit(name);
                // The first rule that fits decides: a blocklisted name uses its own severity;
                // Recycle Bin or removable drive gives medium; a path under \downloads\, \desktop\
                // or \documents\ gives medium; \temp\ gives low; anything else gives info.
                string sev = nameHit != null ? nameHit.Severity
                    : (InRecycleBin(path) || Location(path) == "removable") ? "medium"
                    : (path.Contains("\\downloads\\", StringComparison.OrdinalIgnoreCase) || path.Contains("\\desktop\\", StringComparison.OrdinalIgnoreCase) || path.Contains("\\documents\\", StringComparison.OrdinalIgnoreCase)) ? "medium"
                    : path.Contains("\\temp\\", StringComparison.OrdinalIgnoreCase) ? "low"
                    : "info";
                // Reported once per program, with the newest run time.
                Add(sev, "Executed, then deleted program", name, $"{path} (last run: {TimeText(lastRun)}, since deleted or moved)");
            }
            // Launch location: unsigned program run from removable drive/Temp/Recycle Bin
            if (present && path != null && (sig == "none" || sig == "invalid") && Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase))
            {
                // The Recycle Bin is tested first, so an unsigned .exe run from a bin on a
                // removable drive is still rated high.
                var loc = Location(path); bool inBin = InRecycleBin(path);
                // Locations other than Recycle Bin, removable or temp yield null, so no finding is
                // added.
                var nice = inBin ? "from the Recycle Bin" : loc == "removable" ? "from a removable drive (flash drive)" : loc == "temp" ? "from a temporary (Temp) folder" : null;
                if (nice != null)
                    Add(inBin ? "high" : (loc == "removable" ? "medium" : "low"), "Suspicious launch location", name, $"{path}: {(sig == "none" ? "unsigned" : "invalidly signed")} program ran {nice} (last run: {TimeText(lastRun)}).");
            }
            // Executed program list (max 8 most recent)
            foreach (var rt in a.Runs.OrderByDescending(x => x.ts).Take(8))
            {
                // _executions is shared and capped at 1500 entries; once full, later programs add
                // no rows.
                if (_executions.Count >= 1500) break;
                // Up to eight of the program's newest runs are stored, each with the same
                // signature, signer, presence and size.
                _executions.Add(new ExecEntry(name, path, TimeText(rt.ts), rt.vol, sig, signer, present, size));
            }
        }

        private void AddGameFile(string path, string kind, string detail, string severity)
        {
            // The game-file list is capped at 1500 rows; later rows are dropped without notice.
            if (_gameFiles.Count < 1500) _gameFiles.Add(new GameFileEntry(path, kind, detail, severity));
        }

        // Files we interpret contextually
        private static bool IsWatchedGameFile(string name) =>
            System.Text.RegularExpressions.Regex.IsMatch(name, @"^weapon[a-z0-9_]*\.meta$", System.Text.RegularExpressions.RegexOptions.IgnoreCase) ||
            name.Equals("peds.meta", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("visualsettings.dat", StringComparison.OrdinalIgnoreCase);

        // Vegetation models (bushes, trees, plants, grass)
        private static bool IsVegetationModel(string name) =>
            System.Text.RegularExpressions.Regex.IsMatch(name, @"^(prop_bush|prop_veg|prop_plant|prop_tree|prop_grass|test_tree|veg_)[a-z0-9_]*\.(ydr|ytd|ydd)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        /// <summary>
        /// Takes the first tag of that name with a numeric value attribute, e.g. &lt;Damage
        /// value="32.5" /&gt; gives 32.5; returns null if the tag is missing or the number does not
        /// parse with invariant culture.
        /// </summary>
        private static float? MetaValue(string block, string tag)
        {
            var v = System.Text.RegularExpressions.Regex.Match(block, "<" + tag + @"\s+value=""([-0-9.eE+]+)""", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return v.Success && float.TryParse(v.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var f) ? f : null;
        }
        /// <summary>
        /// Severity starts at medium; only four or more zero-recoil firearms or any extreme
        /// headshot multiplier raise it to high. Zero spread and high damage add text but do not
        /// change the severity.
        /// </summary>
        private (string sev, List<string> hits) AnalyzeWeaponsMeta(string text)
        {
            var hits = new List<string>();
            int total = 0;
            var noRecoil = new List<string>(); var noSpread = new List<string>(); var bigHeadshot = new List<string>(); var bigDamage = new List<string>();
            // Lists at most five names, e.g. seven names give the first five followed by " and 2
            // more".
            string Names(List<string> t) => string.Join(", ", t.Take(5)) + (t.Count > 5 ? $" and {t.Count - 5} more" : "");
            // Splits at each CWeaponInfo item opening and skips the text before the first one;
            // each chunk runs up to the next item, so every tag search stays inside one weapon.
            foreach (var raw in System.Text.RegularExpressions.Regex.Split(text, @"<Item\s+type=""CWeaponInfo""\s*>", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Skip(1))
            {
                // Only INSTANT_HIT weapons are examined and counted in total.
                if (!System.Text.RegularExpressions.Regex.IsMatch(raw, @"<FireType>\s*INSTANT_HIT\s*</FireType>", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) continue;
                total++;
                // Takes the first Name tag in the chunk; if none is found the weapon is listed as
                // "?".
                var name = System.Text.RegularExpressions.Regex.Match(raw, @"<Name>\s*([^<\s]+)\s*</Name>").Groups[1].Value;
                if (name.Length == 0) name = "?";
                // Hitscan firearm only (FireType INSTANT_HIT). Explosives and thrown weapons leave all these values at 0, they do not count here.
                var r = MetaValue(raw, "RecoilShakeAmplitude"); if (r != null && r <= 0.0001f) noRecoil.Add(name);
                // Thresholds: spread at or below 0.0001 counts as zero, as recoil does above; a
                // headshot multiplier above 100 and damage above 500 count as extreme.
                var s = MetaValue(raw, "AccuracySpread"); if (s != null && s <= 0.0001f) noSpread.Add(name);
                var h = MetaValue(raw, "HeadShotDamageModifierPlayer"); if (h != null && h > 100f) bigHeadshot.Add($"{name} ({h:0.#}x)");
                var d = MetaValue(raw, "Damage"); if (d != null && d > 500f) bigDamage.Add($"{name} ({d:0.#})");
            }
            string sev = "medium";
            if (noRecoil.Count >= 4) { sev = "high"; hits.Add($"{noRecoil.Count} firearms with recoil set to zero (no recoil): {Names(noRecoil)}"); }
            if (bigHeadshot.Count > 0) { sev = "high"; hits.Add("extreme headshot multiplier: " + Names(bigHeadshot)); }
            if (noSpread.Count >= 4) hits.Add($"{noSpread.Count} firearms with zero spread (perfect accuracy): {Names(noSpread)}");
            if (bigDamage.Count > 0) hits.Add("extremely high damage: " + Names(bigDamage));
            // If nothing extreme was found, a single summary line carrying the firearm count is
            // returned, and the caller checks its "overridden" prefix.
            if (hits.Count == 0) hits.Add($"overridden weapon settings ({total} firearms), no extreme values");
            return (sev, hits);
        }

        /// <summary>
        /// readText is called only in the weapon branch, so ped and visual settings files are
        /// judged by name alone. The fivem flag decides how severe an override is and whether a
        /// finding is added.
        /// </summary>
        private void EvaluateGameFile(string name, string where, Func<string> readText, bool fivem)
        {
            _items++;
            // Callers pass names accepted by IsWatchedGameFile, so this branch covers weapon*.meta
            // files.
            if (name.StartsWith("weapon", StringComparison.OrdinalIgnoreCase))
            {
                var text = readText();
                string sev; List<string> hits;
                // Unreadable content still counts: medium for FiveM, info otherwise.
                if (text == null) { sev = fivem ? "medium" : "info"; hits = new List<string> { "weapon settings file (content unreadable)" }; }
                else
                {
                    (sev, hits) = AnalyzeWeaponsMeta(text);
                    // Outside FiveM, a file with only the summary line drops to info, so a plain
                    // override is listed but not reported.
                    if (!fivem && sev == "medium" && hits.Count == 1 && hits[0].StartsWith("overridden")) sev = "info";
                }
                AddGameFile(where, "meta file", string.Join("; ", hits), sev);
                // Info rows appear only in the game-file list; any other severity also adds a
                // finding.
                if (sev != "info") Add(sev, "Modified game file", name, where + ": " + string.Join("; ", hits) + ".");
            }
            else if (name.Equals("peds.meta", StringComparison.OrdinalIgnoreCase))
            {
                // Any ped override found under FiveM is rated medium.
                var sev = fivem ? "medium" : "info";
                AddGameFile(where, "meta file", "ped (character) settings are overridden", sev);
                if (fivem) Add(sev, "Modified game file", name, where + ": ped (character) settings are overridden.");
            }
            else
            {
                // Any other watched file here is visualsettings.dat, rated low under FiveM.
                var sev = fivem ? "low" : "info";
                AddGameFile(where, "meta file", "modified visual settings (fog, lighting, night visibility)", sev);
                if (fivem) Add(sev, "Modified game file", name, where + ": modified visual settings (fog, lighting, night visibility).");
            }
        }

        // RPF archive v7 (stock and FiveM model archives): unencrypted TOC, watched files examined, vegetation counted
        private static List<RpfEntry> ReadRpfToc(Stream s, long basePos, out string status)
        {
            // Returns null and sets status on any failure; callers only act on "encrypted".
            status = "";
            // The 16-byte header holds a format tag, the entry count, the name-block length and an
            // encryption word.
            var head = new byte[16]; s.Position = basePos;
            if (s.Read(head, 0, 16) != 16 || BitConverter.ToUInt32(head, 0) != 0x52504637) { status = "not RPF7"; return null; }
            int entryCount = BitConverter.ToInt32(head, 4), namesLen = BitConverter.ToInt32(head, 8);
            uint enc = BitConverter.ToUInt32(head, 12);
            // Zero and one other listed word are read as unencrypted; any other value ends reading
            // with "encrypted".
            if (enc != 0 && enc != 0x4E45504F) { status = "encrypted"; return null; }
            // Limits: 1 to 500000 entries and a name block up to 32 << 20 bytes (33,554,432), so a
            // damaged header cannot force a huge allocation.
            if (entryCount <= 0 || entryCount > 500000 || namesLen < 0 || namesLen > 32 << 20) { status = "corrupted"; return null; }
            // Each entry takes 16 bytes; the entry table comes right after the header and the name
            // block right after the table.
            var toc = new byte[entryCount * 16]; var names = new byte[namesLen];
            if (s.Read(toc, 0, toc.Length) != toc.Length || s.Read(names, 0, namesLen) != namesLen) { status = "csonka"; return null; }
            var list = new List<RpfEntry>(entryCount);
            for (int i = 0; i < entryCount; i++)
            {
                int o = i * 16;
                // The first two bytes of an entry are an offset into the name block; the name runs
                // to the next zero byte or the block's end, and an offset past the block gives an
                // empty name.
                int noff = BitConverter.ToUInt16(toc, o);
                int e = noff; while (e < names.Length && names[e] != 0) e++;
                string nm = noff < names.Length ? Encoding.ASCII.GetString(names, noff, e - noff) : "";
                uint w0 = BitConverter.ToUInt32(toc, o + 4);
                // Entries whose second word has this value are taken as directories, carrying no
                // size or offset.
                if (w0 == 0x7FFFFF00) { list.Add(new RpfEntry(nm, true, false, 0, 0, 0, 0)); continue; } // directory
                bool res = (w0 & RpfResourceFlag) != 0;
                // Bytes 2 to 4 form a 24-bit little-endian compressed size; zero means the data is
                // stored uncompressed.
                int compSize = toc[o + 2] | (toc[o + 3] << 8) | (toc[o + 4] << 16);
                // Bytes 5 to 7 give the start in 512-byte blocks, masked to 23 bits for resources;
                // e.g. bytes 10 00 00 hex are 16 blocks, i.e. offset 8192 bytes.
                long blockOffset = (toc[o + 5] | (toc[o + 6] << 8) | (toc[o + 7] << 16)) & (res ? 0x7FFFFF : 0xFFFFFF); // channel/flags up top, block count below
                // Resources reuse the compressed size as Size and have Enc 0; other entries read
                // Size from bytes 8 to 11 and Enc from bytes 12 to 15.
                list.Add(new RpfEntry(nm, false, res, blockOffset * 512L, compSize, res ? compSize : BitConverter.ToInt32(toc, o + 8), res ? 0 : BitConverter.ToUInt32(toc, o + 12)));
            }
            return list;
        }
        private static string ReadRpfText(Stream s, long basePos, RpfEntry e)
        {
            // Only plain, unencrypted entries of 1 byte to 16 MiB are read; anything else returns
            // null, which callers treat as unreadable.
            if (e.Resource || e.Enc != 0 || e.Size <= 0 || e.Size > 16 << 20) return null; // watched files are tiny
            // Reads the compressed bytes when present, otherwise Size raw bytes, starting at the
            // entry's offset from the archive's own start.
            int csz = e.CompSize > 0 ? e.CompSize : e.Size;
            var buf = new byte[csz]; s.Position = basePos + e.Offset;
            if (s.Read(buf, 0, csz) != csz) return null;
            if (e.CompSize == 0) return Encoding.UTF8.GetString(buf);
            // Compressed entries are treated as raw deflate data; any decompression error returns
            // null.
            try { using var ds = new DeflateStream(new MemoryStream(buf), CompressionMode.Decompress); using var ms = new MemoryStream(); ds.CopyTo(ms); return Encoding.UTF8.GetString(ms.ToArray()); } catch { return null; }
        }
        private void InspectRpf(string file, bool fivem)
        {
            try
            {
                // FileShare.ReadWrite lets the archive be read while another process has it open
                // for writing.
                using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                int veg = 0; var examples = new List<string>();
                // The vegetation count and examples gather across the outer archive and all nested
                // ones, so a report sums models over every level.
                InspectRpfAt(fs, 0, file, fivem, 0, ref veg, examples);
                // Fewer than three vegetation models are not reported; the examples list holds at
                // most five names.
                if (veg >= 3)
                {
                    var sev = fivem ? "medium" : "low";
                    AddGameFile(file, "vegetation models", $"{veg} bush/tree/plant models replaced, e.g.: {string.Join(", ", examples)}", sev);
                    Add(sev, "Modified game file", "Vegetation models replaced (possible no-bush)", $"{file}: contains {veg} bush/tree/plant models (e.g. {string.Join(", ", examples)}). Transparent or empty vegetation reveals hiding opponents.");
                }
            }
            catch { _notes.Add("The RPF archive cannot be read: " + file); }
        }
        // Checks the outer archive and the nested RPF files up to three levels deep (mods/weapons.rpf etc. are often packaged inside pack rpfs)
        // basePos is the archive's start position; resource and compressed entries are not opened further
        private void InspectRpfAt(Stream fs, long basePos, string label, bool fivem, int depth, ref int vegetation, List<string> vegExamples)
        {
            // Offsets in a nested archive are relative to its own start, so basePos moves to the
            // nested archive's position in the outer stream.
            var list = ReadRpfToc(fs, basePos, out var status);
            // Encrypted archives are counted and listed as info; every other failure returns
            // without a row or note.
            if (list == null) { if (status == "encrypted") { _rpfEncrypted++; AddGameFile(label, "RPF archive", "encrypted (stock or saved encrypted), contents cannot be checked", "info"); } return; }
            // Every table entry, directories included, adds to the checked-item count.
            _items += list.Count;
            foreach (var e in list)
            {
                if (e.IsDir) continue;
                var where = label + " » " + e.Name;
                // Watched files are read lazily through the lambda, so only weapon files are
                // decompressed.
                if (IsWatchedGameFile(e.Name)) { var ec = e; EvaluateGameFile(e.Name, where, () => ReadRpfText(fs, basePos, ec), fivem); }
                else if (IsVegetationModel(e.Name)) { vegetation++; if (vegExamples.Count < 5) vegExamples.Add(e.Name); }
                else
                {
                    // A blocklisted name is reported and not opened further; nested .rpf entries
                    // are entered only when uncompressed, not resources, and the depth is below 3,
                    // giving at most three nested levels below the outer archive.
                    var nameHit = FileNameHit(e.Name);
                    if (nameHit != null) { AddGameFile(where, "RPF-tartalom", "block-listed name: " + nameHit.Name, nameHit.Severity); Add(nameHit.Severity, "Modified game file", nameHit.Name, where); }
                    else if (depth < 3 && !e.Resource && e.CompSize == 0 && e.Name.EndsWith(".rpf", StringComparison.OrdinalIgnoreCase))
                        InspectRpfAt(fs, basePos + e.Offset, where, fivem, depth + 1, ref vegetation, vegExamples);
                }
            }
        }

        // DLLs and ASIs inside the game: treated as game modification. Reports by name/hash/signature.
        private void InventoryPlugin(string file, string place, bool flagUnknownDll, bool asiReported = false)
        {
            // Severity is chosen in order: blocklisted name, then allowed DLL list (info), then
            // any .asi (medium), then, when flagUnknownDll is set, an invalidly signed or unsigned
            // DLL not on the vanilla list (low).
            _items++;
            var name = Path.GetFileName(file);
            var isAsi = name.EndsWith(".asi", StringComparison.OrdinalIgnoreCase);
            long size = 0; DateTime modified = default;
            // If the file cannot be read, size stays 0 and the date stays default, and the row is
            // still written.
            Try(() => { var fi = new FileInfo(file); size = fi.Length; modified = fi.LastWriteTime; });
            string sig = "no signature"; bool valid = false;
            // Any exception from InspectSignature leaves the file treated as unsigned.
            Try(() => { var (v, pub) = InspectSignature(file); valid = v; sig = v && pub != null ? "signed: " + ShortPublisher(pub) : (pub != null ? "INVALID signature" : "no signature"); });
            CheckHash(file, "Game plugin (hash)", true);
            var sev = "info"; var nh = FileNameHit(name);
            if (nh != null) sev = nh.Severity;
            else if (_allowedDlls.Contains(name.ToLowerInvariant())) sev = "info";
            else if (isAsi) sev = "medium"; // general ASI is risky in FiveM
            else if (flagUnknownDll && !valid && !VanillaGtaDlls.Contains(name)) sev = "low"; // unknown unsigned DLL
            // Sizes are shown in whole KB by integer division, e.g. 1536 bytes show as 1 KB.
            AddGameFile(file, isAsi ? "ASI plugin" : "DLL", $"{place}; {size / 1024} KB; modified: {modified:yyyy-MM-dd HH:mm}; {sig}", sev);
            // ASIs are already reported by the ASI loader check: the plugin file check would report the same file twice, so this records it without a second finding
            if (sev != "info" && !asiReported)
                AddFile(sev, "Game plugin", isAsi ? "ASI plugin in the game folder" : "Unknown unsigned DLL in the game root folder", $"{file} ({place}, {size / 1024} KB, modified: {modified:yyyy-MM-dd HH:mm}, {sig})", file);
        }

        /// <summary>
        /// Walks the folder up to eight levels deep, skipping reparse points and paths that contain
        /// any FiveMSkipParts fragment (matched on the lowercased path).
        /// </summary>
        private void FiveMGameFiles(string root)
        {
            var opt = new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 8, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
            // The trailing backslash is removed so that the direct-children test below can compare
            // with Path.GetDirectoryName.
            var appPrefix = root.TrimEnd('\\');
            foreach (var file in Directory.EnumerateFiles(root, "*", opt))
            {
                var low = file.ToLowerInvariant();
                if (FiveMSkipParts.Any(low.Contains)) continue;
                var name = Path.GetFileName(file);
                var dir = Path.GetDirectoryName(file) ?? "";
                var inPlugins = low.Contains("\\fivem.app\\plugins\\");
                var inMods = low.Contains("\\fivem.app\\mods\\");

                // Any .asi file, and any DLL in the plugins folder, is listed; plugins-folder
                // files pass asiReported set, so they are listed without a separate finding.
                if (name.EndsWith(".asi", StringComparison.OrdinalIgnoreCase) || (inPlugins && name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))
                    InventoryPlugin(file, inPlugins ? "FiveM plugins folder" : "FiveM folder", false, inPlugins);
                else if (IsWatchedGameFile(name))
                    EvaluateGameFile(name, file, () => { try { return File.ReadAllText(file); } catch { return null; } }, true);
                else if (inMods && name.EndsWith(".rpf", StringComparison.OrdinalIgnoreCase))
                {
                    // The archive is listed as info before its contents are inspected, so it
                    // appears even when the inspection finds nothing.
                    AddGameFile(file, "RPF archive (FiveM mods)", "", "info");
                    InspectRpf(file, true);
                }
                else if (dir.Equals(appPrefix, StringComparison.OrdinalIgnoreCase) && name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) && FileNameHit(name) != null)
                    InventoryPlugin(file, "FiveM root folder", false);
            }
        }

        /// <summary>
        /// Three passes: plugins in the root folder only, plugins in four fixed subfolders up to
        /// three levels deep, then watched meta files anywhere up to six levels deep; .rpf files
        /// under mods are inspected last.
        /// </summary>
        private void GtaGameFiles(string gta)
        {
            var opt = new EnumerationOptions { IgnoreInaccessible = true };
            foreach (var file in Directory.EnumerateFiles(gta, "*", opt))
                if (file.EndsWith(".asi", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                    InventoryPlugin(file, "GTA V root folder", true, file.EndsWith(".asi", StringComparison.OrdinalIgnoreCase));
            // Root-folder and subfolder plugins are checked with flagUnknownDll set, unlike FiveM
            // files; .asi files pass asiReported so they are not reported twice.
            foreach (var d in new[] { "scripts", "plugins", "asi", @"mods\plugins" })
            {
                var dir = Path.Combine(gta, d);
                if (!Directory.Exists(dir)) continue;
                foreach (var file in Directory.EnumerateFiles(dir, "*", new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 3, IgnoreInaccessible = true }))
                    if (file.EndsWith(".asi", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                        InventoryPlugin(file, "GTA V " + d + " folder", true, file.EndsWith(".asi", StringComparison.OrdinalIgnoreCase));
            }
            // Reparse points are skipped here, but the mods .rpf walk below does not skip them.
            var opt2 = new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 6, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
            // Watched meta files anywhere in the game folder (weapon*.meta, peds.meta, visualsettings.dat)
            foreach (var file in Directory.EnumerateFiles(gta, "*", opt2))
            {
                var n = Path.GetFileName(file);
                if (IsWatchedGameFile(n)) EvaluateGameFile(n, file, () => { try { return File.ReadAllText(file); } catch { return null; } }, false);
            }
            // Archived weapon files (in mods.rpf and in pack archives)
            var mods = Path.Combine(gta, "mods");
            if (Directory.Exists(mods))
                foreach (var rpf in Directory.EnumerateFiles(mods, "*.rpf", new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 8, IgnoreInaccessible = true }))
                    InspectRpf(rpf, false);
        }

        private void GameFilesCheck()
        {
            // FiveM and GTA V folders
            var fivemDirs = FiveMAppDirs().ToList();
            // Each folder runs as its own stage, so every folder is given its own RunStage call.
            foreach (var root in fivemDirs) RunStage("FiveM folder (" + root + ")", () => FiveMGameFiles(root));
            foreach (var gta in _gtaDirs.ToList()) RunStage("GTA V folder (" + gta + ")", () => GtaGameFiles(gta));
            if (_rpfEncrypted > 0) _notes.Add($"{_rpfEncrypted} RPF archives are encrypted (stock or saved encrypted); their contents were not checked.");
            // Counts come from _gameFiles, so they stop growing once its 1500-row cap is reached.
            var pluginCount = _gameFiles.Count(x => x.Kind == "ASI plugin" || x.Kind == "DLL");
            _notes.Add($"Game folders: {fivemDirs.Count} FiveM and {_gtaDirs.Count} GTA V folders, {pluginCount} plugins, {_gameFiles.Count(x => x.Kind == "meta file")} meta files.");
        }

        // --- Supporting functions ---
        private static bool IsGenericId(string v)
        {
            // Null, empty or whitespace-only values count as generic, as do exact entries in
            // GenericIdValues.
            var t = (v ?? "").Trim();
            if (t.Length == 0 || GenericIdValues.Contains(t)) return true;
            // After dashes, spaces and colons are removed, four or more copies of one character
            // (case ignored) count as generic, e.g. "00-00-00-00" gives "00000000"; "ab" is too
            // short for this rule.
            var compact = t.Replace("-", "").Replace(" ", "").Replace(":", "");
            return compact.Length >= 4 && compact.All(c => char.ToUpperInvariant(c) == char.ToUpperInvariant(compact[0]));
        }
        /// <summary>
        /// Keeps letters and digits only and uppercases them, e.g. "ab-12 cd" becomes "AB12CD".
        /// </summary>
        private static string NormId(string v) => new string((v ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        /// <summary>
        /// Hashes the normalised form, so "ab-12" and "AB12" give the same result; the first 16 hex
        /// characters (8 bytes of the SHA-256 digest) are kept and lowercased.
        /// </summary>
        private static string IdHash(string v) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(NormId(v)))).Substring(0, 16).ToLowerInvariant();
    }
}
