/*
 * Encodes and decodes strings with a keyed 16-bit stream cipher whose key state absorbs each
 * plaintext character, and holds name/value entries decoded from MachReg2.dat in a lazily created
 * shared instance. The constructor derives the working key through GenerateIndexing before
 * decoding any file line. Crypt and Decrypt reset all cipher state and reload the key from _spw at
 * the start of each string, so every call starts from the same point and a WriteReg result can be
 * passed to ReadReg. Each encoded character becomes two letters holding its high and low nibble.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32.SafeHandles;

namespace DBUtil
{
    // The Reg class reads/writes binary-encoded registry entries (entry is a text string),
    // based upon the keyed-indexing into the DWORD array of Litv.aCle
    // (for backwards compatability with Reg Utility of SyraTix and its DLLs).
    public sealed class Reg
    {
        #region Class variables
        private static Reg                        _current;
        private readonly List<char>               _a;
        private int                               _x1A2, _si;
        private string                            _indexer;
        private readonly SecureString             _spw;
        private readonly Dictionary<string, string> _nameValues;
        private readonly int[]                    _x1A0, _cle;
        #endregion

        #region Public methods

        public Reg()
        {
            _x1A0 = new int[10];
            _cle  = new int[18];
            _spw  = new SecureString();
            _nameValues = new Dictionary<string, string>();

            try
            {
                _a = new List<char> {'k', 'e', 'y' };
                _a.AddRange(new List<char> { '-' });
                _indexer  = "INDEXER_";
                _indexer += "PLACE";
                GenerateIndexing();
                // Each line is decrypted and split on commas into name and value. Any exception
                // ends loading silently and keeps the entries read so far, such as a missing file
                // or a line without a comma.
                using (var sr = new StreamReader(Util.CommonApplicationPath + @"\MachReg2.dat"))
                {
                    while (!sr.EndOfStream)
                    {
                        var line = Decrypt(sr.ReadLine());
                        var parts = line.Split(',');
                        _nameValues[parts[0]] = parts[1];
                    }
                }
            }
            catch (Exception)
            {
                // ignored
            }
            _current = this;
        }

        /// <summary>
        /// First decrypts the assembled _indexer text, using the characters in _a as the key. It
        /// then replaces _spw with that result, which becomes the key for all later calls.
        /// </summary>
        private void GenerateIndexing()
        {
            _a.AddRange(new List<char> { 'p', 'h'});
            _a.ForEach(p => _spw.AppendChar(p));
            _indexer += "HOLDER";
            var i = Decrypt(_indexer);
            _spw.Clear();
            // Convert the 256-bit ANSI output from Decrypt into 512-bit Unicode SecureString
            i.ToCharArray().ToList().ForEach(p => _spw.AppendChar(p));
        }

        // Indexer for Reg entries
        public string this[string name]
        {
            // A missing name yields "" rather than throwing, and the setter changes only this
            // in-memory copy.
            get => !_nameValues.ContainsKey(name) ? "" : _nameValues[name];
            set => _nameValues[name] = value;
        }

        // Instantiate the singleton current Reg instance on demand
        public static Reg Current => _current ?? (_current = new Reg());

        // Refresh internal entry collection from MachReg.< file
        public static void Refresh()
        {
            _current = new Reg();
        }

        // Swap two registers
        private void Swap(ref int a, ref int b)
        {
            var c = a;
            a = b;
            b = c;
        }

        // Decrypt SyraTix Reg encoded strings
        private string Decrypt(string s)
        {
            int i;
            int count = 0;
            var result = "";

            _si = 0;
            _x1A2 = 0;
            for (i = 0; i < 17; i++) _cle[i] = 0;

            for (i = 0; i < _spw.Length; i++)
            {
                _cle[i + 1] = Index(_spw, i);
            }

            // Each pass consumes two letters, because subtracting 97 maps 'a'..'p' to 0..15. The
            // first letter is shifted up 4 bits and added to the second, so "ek" gives 4*16 + 10 =
            // 74 before unmasking. On an odd-length string the last letter is read as both halves.
            for (i = 0; i < s.Length; i++)
            {
                var ch = s[i];
                // if character in (a..p) then convert to 0..15
                if (ch - 97 >= 0)
                {
                    ch -= (char)97;
                    if (ch < 16)
                        ch <<= '\x0004'; // bit shift up 4
                }

                // Parse next character
                if (i < s.Length-1) i++;
                var ch1 = s[i];
                if (ch1 - 97 >= 0)
                {
                    ch1 -= (char) 97;
                    if (ch1 < 16)
                        count = ch + ch1;
                }

                // Code char and use next tc as random index
                var v = Assemble();

                // Work out 64 bit (8 bytes x 8 bits = 64 bits) random number 1...255, 1...255
                if (v > 65535)
                    v = v - 65536;

                // The high byte m and low byte n of the keystream word both XOR the byte, matching
                // k and m in Crypt.
                var m = (v >> '\b' & 255);
                var n = (v & 255);

                // Decrypt index number
                count = count ^ m ^ n;

                // The recovered plaintext is folded into the key, as in Crypt, so both sides
                // evolve the same state.
                for (var l = 1; l < 17; l++)
                    _cle[l] ^= count;

                result += Convert.ToChar(count);
            }

            return (result);
        }

        /// <summary>
        /// Copies the whole SecureString to unmanaged memory for each character read, and the
        /// buffer is zeroed and freed even if indexing throws.
        /// </summary>
        private char Index(SecureString spw, int i)
        {
            var v = IntPtr.Zero;
            try
            {
                v = Marshal.SecureStringToGlobalAllocUnicode(spw);
                // create a managed copy and index it
                return Marshal.PtrToStringUni(v)[i];
            }
            finally
            {
                 Marshal.ZeroFreeGlobalAllocUnicode(v);
            }
        }

        private int Assemble()
        {
            // Builds eight 16-bit words from consecutive _cle pairs. Each word is chained by XOR
            // to the previous word after Code has updated it, and the eight Code outputs are XORed
            // together.
            _x1A0[0] = (_cle[1] * 256 + _cle[2]) & 0xFFFF;
            var sum = Code(0);

            int i;
            for (i = 1; i < 8; i++)
            {
                _x1A0[i] = _x1A0[i - 1] ^ ((_cle[2 * i + 1] * 256) + _cle[2 * i + 2]);
                sum ^= Code(i);
            }

            return (sum);
        }

        /// <summary>
        /// Advances a 16-bit generator whose state is _si, _x1A2 and _x1A0[i]. Each call changes
        /// all three, so the output depends on every call since the last reset.
        /// </summary>
        private int Code(int i)
        {
            int v;
            var m = 20021;
            var a = (_x1A2 + i) & 0xFFFF;

            var c = _x1A0[i];
            var d = 346;

            Swap(ref c, ref _si);
            Swap(ref c, ref a);
            if (c != 0)
                c = ((c * m) & 0xFFFF);
            Swap(ref c, ref d);

            if (c != 0)
            {
                c = ((c * _si) & 0xFFFF);
                v = d + c;
                d = (v & 0xFFFF);
            }

            Swap(ref c, ref _si);
            c = ((c * m) & 0xFFFF);
            v = d + a;
            a = (v  & 0xFFFF);
            // After the +1, c can reach 65536, which is why callers fold results above 65535 back
            // into 16 bits.
            c = c +  1;

            _x1A2 = a;
            _x1A0[i] = c;
            v = c ^ a;

            return (v);
        }

        public string WriteReg(string entry)
        {
            return Crypt(entry);
        }

        public string ReadReg(string entry)
        {
            return Decrypt(entry);
        }

        private string Crypt(string entry)
        {
            var result = "";

            _si = 0;
            _x1A2 = 0;

            int i;
            for (i = 0; i < 17; i++) _cle[i] = 0;

            for (i = 0; i < _spw.Length; i++)
            {
                _cle[i+1] = Index(_spw, i);
            }

            foreach (var ch in entry)
            {
                int n = ch;

                var t = Assemble();
                if (t > 65535)
                {
                    t = t - 65536;
                }

                // This gives the high byte of t. For t = 0x1234 = 4660, (4660 - 52)/256 = 18 =
                // 0x12, while m = 52 = 0x34.
                var k = (int)((((double)t / 256) * 256 - t % 256) / 256);
                var m = (int)(t % 256);

                // Encrypt
                for (i = 1; i < 17; i++)
                {
                    _cle[i] ^= n;
                }

                n ^= k ^ m;

                // Bit shift index number
                var a = (n - n % 16) / 16;
                // The two letters stay within 'a'..'p' only while the masked value is below 256.
                var c = n % 16;

                result += Convert.ToChar(97 + a);
                result += Convert.ToChar(97 + c);

            }
            return (result);
        }
        #endregion
    }
}
