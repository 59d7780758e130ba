/*
 * Holds a byte array in the public field m_aData, which every member reads and replaces, and
 * converts it to and from hexadecimal text. Constructors that take arrays copy them, while Data
 * and the Add methods hand out the live array. Hex text is parsed by ToByteField via
 * HexDigitToValue and produced by ToHexString as uppercase pairs, each followed by a space. Other
 * members pad, slice, append, trim, test and set single bits, and compare contents.
 */
using System;

namespace BRABENIA
{
    public class MemBlock
    {
        //Resizable byte array with a HEX-String property

        #region ctors

        public MemBlock(byte[] p_aData)
        {
            // Copies the input, so later changes to p_aData do not reach the block; a null
            // argument throws.
            m_aData = new byte[p_aData.Length];
            Array.Copy(p_aData, m_aData, p_aData.Length);
        }

        public MemBlock() { m_aData = new byte[0]; }
        public MemBlock(int p_nLen) { m_aData = new byte[p_nLen]; }

        /// <summary>
        /// Copies p_nLen bytes starting at p_nStart; Array.Copy throws when that range runs past
        /// the end of the source.
        /// </summary>
        public MemBlock(byte[] p_aData, int p_nStart, int p_nLen)
        {
            m_aData = new byte[p_nLen];
            Array.Copy(p_aData, p_nStart, m_aData, 0, p_nLen);
        }

        /// <summary>
        /// An odd-length hex string leaves m_aData null, because ToByteField returns null for it.
        /// </summary>
        public MemBlock(string p_sHexString) { m_aData = ToByteField(p_sHexString); }

        /// <summary>
        /// Returns the parsed byte count, or 0 when the text had an odd number of digits; in that
        /// case m_aData is left null.
        /// </summary>
        public int Set(string p_sHexString)
        {
            m_aData = ToByteField(p_sHexString);
            if (m_aData == null)
            {
                return 0;
            }
            return m_aData.Length;
        }
        #endregion

        #region public properties
        public int Length
        {
            get
            {
                return m_aData.Length;
            }
            set
            {
                // Array.Resize keeps the leading bytes, truncating when shrinking and filling new
                // positions with zero when growing.
                Array.Resize(ref m_aData, value);
            }
        }

        public byte[] Data
        {
            get
            {
                // Returns the stored array itself, not a copy, so writes through it change the
                // block; the setter adopts the given array the same way.
                return m_aData;
            }
            set
            {
                m_aData = value;
            }
        }



        #endregion

        #region Data Modifiers

        /// <summary>
        /// Returns the number of bytes added: length 3 padded to 8 appends five copies of
        /// p_nByteToPad and returns 5. A target below the current length returns 0 and changes
        /// nothing.
        /// </summary>
        public int PadToLen(int p_nNewLen, byte p_nByteToPad)
        {
            if (p_nNewLen < m_aData.Length)
            {
                return 0;
            }
            int nLen = m_aData.Length;
            Array.Resize(ref m_aData, p_nNewLen);
            for (int i = nLen; i < p_nNewLen; i++)
            {
                this.m_aData[i] = p_nByteToPad;
            }
            return p_nNewLen - nLen;
        }

        /// <summary>
        /// Works like the other overload, but the new bytes come from GetRandom.
        /// </summary>
        public int PadToLen(int p_nNewLen)
        {
            if (p_nNewLen < m_aData.Length)
            {
                return 0;
            }
            int nLen = m_aData.Length;
            int nDiff = p_nNewLen - nLen;
            Array.Resize(ref m_aData, p_nNewLen);
            Array.Copy(GetRandom((uint)nDiff), 0, m_aData, nLen, nDiff);
            return nDiff;
        }

        /// <summary>
        /// Returns a new block holding a copy of the range, so changes to it do not affect this
        /// one.
        /// </summary>
        public MemBlock Mid(int p_nStart, int p_nLen)
        {
            MemBlock ret = new MemBlock(p_nLen);
            Array.Copy(m_aData, p_nStart, ret.m_aData, 0, p_nLen);
            return ret;
        }

        public MemBlock Mid(int p_nStart)
        {
            return Mid(p_nStart, Length - p_nStart);
        }

        /// <summary>
        /// Each Add overload appends at the end and returns the live internal array.
        /// </summary>
        public byte[] Add(byte p_nByteToAdd)
        {
            int nLen = m_aData.Length + 1;
            Array.Resize(ref m_aData, nLen);
            m_aData[m_aData.Length - 1] = p_nByteToAdd;
            return m_aData;
        }

        public byte[] Add(byte[] p_aBytesToAdd)
        {
            int nLen = m_aData.Length + p_aBytesToAdd.Length;
            Array.Resize(ref m_aData, nLen);
            Array.Copy(p_aBytesToAdd, 0, m_aData, (m_aData.Length - p_aBytesToAdd.Length), p_aBytesToAdd.Length);
            return m_aData;
        }

        public byte[] Add(MemBlock p_cMemBlockToAdd)
        {
            int nLen = m_aData.Length + p_cMemBlockToAdd.m_aData.Length;
            Array.Resize(ref m_aData, nLen);
            Array.Copy(p_cMemBlockToAdd.m_aData, 0, m_aData, (m_aData.Length - p_cMemBlockToAdd.m_aData.Length), p_cMemBlockToAdd.m_aData.Length);

            return m_aData;
        }

        public byte[] Add(string p_aDataToAdd)
        {
            // The text is parsed as hex first; an odd-length string yields a block whose array is
            // null, so the append throws a NullReferenceException.
            return Add(new MemBlock(p_aDataToAdd));
        }

        /// <summary>
        /// The getter gives uppercase pairs each followed by a space, so {0x0A, 0xFF} gives "0A FF
        /// ". The setter parses through Set, which accepts text with or without spaces.
        /// </summary>
        public string String
        {
            get
            {
                return GetAsString();
            }
            set
            {
                this.Set(value);
            }
        }

        public string StringNoSeperators
        {
            get
            {
                // Removing the spaces turns "0A FF " into "0AFF".
                return GetAsString().Replace(" ", "");
            }
            set
            {
                this.Set(value);
            }
        }

        public string GetAsString()
        {
            if (this.m_aData == null)
            {
                return "";
            }
            return ToHexString(m_aData);
        }

        /// <summary>
        /// Drops p_nCount bytes from the end and keeps the first ones, so five bytes with a count
        /// of 2 keep bytes 0 to 2 and return 3. A count larger than the length returns 0 and leaves
        /// the data unchanged.
        /// </summary>
        public int RemoveBytes(int p_nCount)
        {
            if (this.m_aData == null)
            {
                return 0;
            }
            if (m_aData.Length < p_nCount)
            {
                return 0;
            }

            byte[] newHash = new byte[m_aData.Length - p_nCount];
            Array.Copy(m_aData, newHash, m_aData.Length - p_nCount);

            this.m_aData = newHash;
            return m_aData.Length;
        }

        /// <summary>
        /// Counts bits from the most significant bit of each byte. Index 9 selects byte 1, shifts
        /// it left by 1 and tests 128, which is that byte's 0x40 bit; the result is 1 or 0.
        /// </summary>
        public byte GetBit(int p_nBitIdx)
        {
            int nByteIdx = (p_nBitIdx / 8);
            int nBitPos = p_nBitIdx % 8;
            byte nBit = (byte)(m_aData[nByteIdx] << nBitPos);
            byte bRetVal = 0;
            if ((nBit & 128) > 0)
            {
                bRetVal = 1;
            }
            else
            {
                bRetVal = 0;
            }
            return bRetVal;
        }

        /// <summary>
        /// The mask is 1 &lt;&lt; (index % 8), counted from the least significant bit, so index 9
        /// sets or clears 0x02 in byte 1.
        /// </summary>
        public void SetBit(int p_nBitIdx, bool value)
        {
            int nByteIdx = (p_nBitIdx / 8);
            int nBitPos = p_nBitIdx % 8;
            if (value)
            {
                byte nBit = (byte)(1 << nBitPos);
                this.m_aData[nByteIdx] |= nBit;
            }
            else
            {
                byte nBit = (byte)(255 ^ (1 << nBitPos));
                this.m_aData[nByteIdx] &= nBit;
            }
        }

        public static bool operator !=(MemBlock obj1, MemBlock obj2)
        {
            return !(obj1 == obj2);
        }

        /// <summary>
        /// Equal references, including both null, give true and a single null gives false;
        /// otherwise the contents are compared with Compare.
        /// </summary>
        public static bool operator ==(MemBlock obj1, MemBlock obj2)
        {
            if (ReferenceEquals(obj1, obj2)) return true;

            if (ReferenceEquals(obj1, null) || ReferenceEquals(obj2, null)) return false;

            return obj1.Compare(obj2);
        }

        /// <summary>
        /// Equals and GetHashCode use object's reference-based versions, so two distinct blocks
        /// with the same bytes are == but not Equals.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is MemBlock))
            {
                return false;
            }

            return base.Equals(obj);
        }

        public bool Equals(MemBlock obj)
        {
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        #endregion

        #region HelperFunctions
        /// <summary>
        /// Only '0' to '9' and uppercase 'A' to 'F' are recognized; every other character,
        /// lowercase letters included, maps to 0.
        /// </summary>
        public static byte HexDigitToValue(char p_cHexDigit)
        {
            byte nRetVal = 0;
            switch (p_cHexDigit)
            {
                case '0':
                    nRetVal = 0x00;
                    break;
                case '1':
                    nRetVal = 0x01;
                    break;
                case '2':
                    nRetVal = 0x02;
                    break;
                case '3':
                    nRetVal = 0x03;
                    break;
                case '4':
                    nRetVal = 0x04;
                    break;
                case '5':
                    nRetVal = 0x05;
                    break;
                case '6':
                    nRetVal = 0x06;
                    break;
                case '7':
                    nRetVal = 0x07;
                    break;
                case '8':
                    nRetVal = 0x08;
                    break;
                case '9':
                    nRetVal = 0x09;
                    break;
                case 'A':
                    nRetVal = 0x0a;
                    break;
                case 'B':
                    nRetVal = 0x0b;
                    break;
                case 'C':
                    nRetVal = 0x0c;
                    break;
                case 'D':
                    nRetVal = 0x0d;
                    break;
                case 'E':
                    nRetVal = 0x0e;
                    break;
                case 'F':
                    nRetVal = 0x0f;
                    break;
            }
            return nRetVal;
        }

        public static byte[] ToByteField(string p_sHexString)
        {
            // Spaces are removed and letters uppercased before the length check, so "1a 2B"
            // becomes "1A2B" and yields {0x1A, 0x2B}. An odd digit count returns null, and non-hex
            // characters count as 0.
            p_sHexString = p_sHexString.Replace(" ", "");
            p_sHexString = p_sHexString.ToUpper();
            if (p_sHexString.Length % 2 > 0)
            {
                return null;
            }

            byte[] aRetVal = new byte[p_sHexString.Length / 2];
            for (int i = 0; i < p_sHexString.Length; i += 2)
            {
                byte n1 = HexDigitToValue(p_sHexString[i]);
                byte n2 = HexDigitToValue(p_sHexString[i + 1]);
                aRetVal[i / 2] = (byte)((n1 << 4) + n2);
            }
            return aRetVal;
        }

        /// <summary>
        /// Gives lowercase digits with no trailing space. A value below 0x10 gets a "0" inserted
        /// before its last digit, so 5 with the prefix gives "0x05".
        /// </summary>
        public static string ToHexString(byte val, bool addHexPrefix = false)
        {
            string ret = "";

            if (addHexPrefix)
                ret += "0x";

            ret += val.ToString("x");

            if (val < 0x10)
            {
                ret = ret.Insert(ret.Length - 1, "0");
            }

            return ret;
        }

        /// <summary>
        /// A null array gives an empty string.
        /// </summary>
        public static string ToHexString(byte[] p_aBinField)
        {
            string sRetVal = "";
            if (p_aBinField != null)
            {
                for (int i = 0; i < p_aBinField.Length; i++)
                {
                    string sVal = p_aBinField[i].ToString("x");
                    if (sVal.Length == 1)
                    {
                        sVal = "0" + sVal;
                    }
                    sRetVal = sRetVal + sVal + " ";
                }
                sRetVal = sRetVal.ToUpper();
            }
            return sRetVal;
        }

        public static string ShortToHex(ushort p_nValue)
        {
            // Puts the high byte first, so 0x1234 gives "12 34 ".
            return ToHexString(new byte[] { (byte)((p_nValue & 0xFF00) >> 8), (byte)(p_nValue & 0x00FF) });
        }

        public static byte[] GetRandom(uint p_nLen)
        {
            byte[] aRandom = new byte[p_nLen];

            // RandomNumberGenerator.Fill is the cryptographically strong generator; a length of 0
            // gives an empty array.
            System.Security.Cryptography.RandomNumberGenerator.Fill(aRandom);

            return aRandom;
        }
        #endregion

        public int RemoveLeadingZeroBytes()
        {
            return RemoveLeadingBytes(0x00);
        }
        /// <summary>
        /// Counts the leading bytes equal to p_nVal and copies the rest into a new array, so {0, 0,
        /// 5, 6} becomes {5, 6} and returns 2. When every byte matches, the array is kept as it is
        /// and 0 is returned.
        /// </summary>
        public int RemoveLeadingBytes(byte p_nVal)
        {
            int idx = 0;
            for (idx = 0; idx < Length; idx++)
            {
                if (m_aData[idx] != p_nVal)
                {
                    break;
                }
            }
            int newSize = Length - idx;
            if (idx < Length && idx != 0)
            {
                byte[] tmp = m_aData;
                m_aData = new byte[newSize];
                Array.Copy(tmp, idx, m_aData, 0, newSize);
            }
            return newSize;
        }

        public bool Compare(MemBlock objToCompare)
        {
            // Lengths must match before the bytes are compared one by one; the first difference
            // returns false.
            if (Length != objToCompare.Length)
            {
                return false;
            }
            for (int i = 0; i < m_aData.Length; i++)
            {
                if (m_aData[i] != objToCompare.Data[i])
                {
                    return false;
                }
            }
            return true;
        }

        public string GetValueAsString()
        {
            // Decodes the bytes as ASCII; with ASCIIEncoding's default fallback, bytes above 0x7F
            // come out as '?'.
            System.Text.ASCIIEncoding enc = new System.Text.ASCIIEncoding();
            return enc.GetString(Data);
        }

        /// <summary>
        /// This is the storage for every member; it can be null after Set or the string constructor
        /// receive odd-length text.
        /// </summary>
        public byte[] m_aData;
    }
}
