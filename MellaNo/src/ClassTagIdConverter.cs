using System;
using System.Numerics;
using System.Text;

namespace MellaNo
{
    public class ClassTagIdConverter
    {
        private Sgtin96BitFields sgtinParsed = new Sgtin96BitFields();

        public string GetSgtin96() // Представление полей тега sgtin-96 в битовом виде через точку
        {
            return sgtinParsed.GetSgtin96Dotted();
        }

        public string GetHex() // Представление тега в HEX типа 300512340000402000000006
        {
            string sDec = GetDec();
            BigInteger number = BigInteger.Parse(sDec, System.Globalization.NumberStyles.Integer);
            string sHex = number.ToString("X");
            return sHex;
        }

        public string GetDecSerial() // Возвращает десятичную часть серийного номера типа "0000401785"
        {
            UInt64 serial = Convert.ToUInt64(sgtinParsed.SerialNumber, 2);
            string result = AddZero(string.Format("{0:D2}", serial), 10);
            return result;
        }

        public string GetDec() // представление тега в десятичном формате
        {
            string decBinStr = string.Format("{0}{1}{2}{3}{4}{5}", 
                sgtinParsed.Header, 
                sgtinParsed.FilterValue,
                sgtinParsed.PartitionValue,
                sgtinParsed.CompanyPrefix,
                sgtinParsed.IndDigitItemRef,
                sgtinParsed.SerialNumber); 

            return BinToDec(decBinStr);
        }

        public string GetDecDotted() // представление тега в десятичном виде через точку
        {
            int[] partitionLength = TranslatePartition(Convert.ToInt32(BinToDec(sgtinParsed.PartitionValue)));
            
            string res = "";
            res += BinToDec(sgtinParsed.FilterValue); 
            res = res + "." + BinToDec(sgtinParsed.PartitionValue);
            res = res + "." + AddZero(BinToDec(sgtinParsed.CompanyPrefix), partitionLength[0]);
            res = res + "." + AddZero(BinToDec(sgtinParsed.IndDigitItemRef), partitionLength[1]);
            res = res + "." + AddZero(BinToDec(sgtinParsed.SerialNumber), 12);

            return res;
        }

        public string BinToDec(string value) // простой, значит простой - просто переводит битную строку в числовую
        {
            BigInteger result = 0;

            foreach (char base2Digit in value)
            {
                result = result << 1;
                result += base2Digit == '1' ? 1 : 0;
            }

            return result.ToString();
        }

        public void IncrementStored() // увеличивает серийник на 1
        {
            sgtinParsed.SerialNumber = sgtinParsed.IncrementSerial();
        }

        public void SetByHexCode(string hexTagCode)
        {
            convertHexToSgtin96(hexTagCode);
        }

        private string convertSgtin96ToHex(string hexTagCode)
        {
            return string.Empty;
        }

        public bool SetByHexCodeRes(string hexTagCode)
        {
            string result = convertHexToSgtin96(hexTagCode);
            char c = result.ToCharArray()[0];
            if (c == 'O') return true;
            return false;
        }

        /// <summary>
        /// Ковертер, переводящий EPC тег в SGTIN 96
        /// </summary>
        /// <param name="hexTagCode">HEX код тега</param>
        /// <returns>Декодированный SGTIN-96 номер тега</returns>
        private string convertHexToSgtin96(string hexTagCode)
        {
            string sHeaderBin = string.Empty;
            string strRes = "";

            foreach (char c in hexTagCode)
            {
                sHeaderBin += HexToBinary(c.ToString());
            }

            if (sHeaderBin.Length <= 59)
            {
                sgtinParsed.codeValid = false;
                strRes = "Несоответствующая длина EPC";
            }
            else
            {
                sHeaderBin = sHeaderBin.Insert(8, ".");
                sHeaderBin = sHeaderBin.Insert(12, ".");
                sHeaderBin = sHeaderBin.Insert(16, ".");

                string partitionValue = sHeaderBin.Substring(13, 3);

                int compPref_len = 0;
                int indDigit_len = 0;

                if (partitionValue == "000") { compPref_len = 40; indDigit_len = 4; }
                if (partitionValue == "001") { compPref_len = 37; indDigit_len = 7; }
                if (partitionValue == "010") { compPref_len = 34; indDigit_len = 10; }
                if (partitionValue == "011") { compPref_len = 30; indDigit_len = 14; }
                if (partitionValue == "100") { compPref_len = 27; indDigit_len = 17; }
                if (partitionValue == "101") { compPref_len = 24; indDigit_len = 20; }
                if (partitionValue == "110") { compPref_len = 20; indDigit_len = 24; }

                if (compPref_len != 0)
                {
                    sHeaderBin = sHeaderBin.Insert(17 + compPref_len, ".");
                    sHeaderBin = sHeaderBin.Insert(17 + compPref_len + 1 + indDigit_len, ".");
                }

                int i0 = 0;
                int i1 = 8;
                int i2 = 12;
                int i3 = 16;
                int i4 = 17;
                int i5 = 17 + compPref_len;
                int i6 = 17 + compPref_len + 1;
                int i7 = 17 + compPref_len + 1 + indDigit_len;

                sgtinParsed.Header = sHeaderBin.Substring(i0, i1 - i0);
                sgtinParsed.FilterValue = sHeaderBin.Substring(i1 + 1, i2 - (i1 + 1));
                sgtinParsed.PartitionValue = sHeaderBin.Substring(i2 + 1, i3 - (i2 + 1));
                sgtinParsed.CompanyPrefix = sHeaderBin.Substring(i4, i5 - i4);
                sgtinParsed.IndDigitItemRef = sHeaderBin.Substring(i6, i7 - i6);
                sgtinParsed.SerialNumber = sHeaderBin.Substring(i7 + 1);

                strRes = sgtinParsed.codeValid ? "OK " : "ER ";
                strRes += sgtinParsed.GetSgtin96Dotted();
            }

            return strRes;
        }

        public void SetByDec(string decSgtin)
        {
            string[] param = decSgtin.Split('.');
            sgtinParsed.Header = "30";
            sgtinParsed.FilterValue = param[0];
            sgtinParsed.PartitionValue = param[1];
            sgtinParsed.CompanyPrefix = param[2];
            sgtinParsed.IndDigitItemRef = param[3];
            sgtinParsed.SerialNumber = param[4];
        }

        public string SerialBinary()
        {
            UInt64 SN = UInt64.Parse(sgtinParsed.SerialNumber);
            BigInteger bigint = new BigInteger(SN);

            string result = AddZero(Sgtin96BitFields.ToBinaryString(bigint), 38);
            if(result.Length>38)
            {
                result = AddZero(result.TrimStart(new char[]{'0'}), 38);                
            }
            return result;
        }

        public int[] TranslatePartition(int partitionValue)
        {
            int[] result = new int[2];

            switch (partitionValue)
            {
                case (0): result[0] = 12; result[1] =  1; break;
                case (1): result[0] = 11; result[1] =  2; break;
                case (2): result[0] = 10; result[1] =  3; break;
                case (3): result[0] =  9; result[1] =  4; break;
                case (4): result[0] =  8; result[1] =  5; break;
                case (5): result[0] =  7; result[1] =  6; break;
                case (6): result[0] =  6; result[1] =  7; break;
            }

            return result;
        }

        public static string HexToBinary(string hexValue) // перевод числа в hex формате в битовую строку
        {
            ulong dec = ulong.Parse(hexValue, System.Globalization.NumberStyles.HexNumber);
            byte[] bytes = BitConverter.GetBytes(dec);
            string res = string.Empty;
            foreach (byte b in bytes)
            {
                res = Convert.ToString(b, 2);
                break;
            }

            res = AddZero(res, 4);

            return res;
        }

        public static string AddZero(string str, int maxNum)
        {
            string additionalZeros = string.Empty;
            
            for (int i = str.Length; i < maxNum; i++)
            {
                additionalZeros = "0" + additionalZeros;
            }
            str = additionalZeros + str;
            return str;
        }

        public static string BinaryStringToHexString(string binary)
        {
            StringBuilder result = new StringBuilder(binary.Length / 8 + 1);

            int mod8Len = binary.Length % 8;
            if (mod8Len != 0)
            {
                // pad to length multiple of 8
                binary = binary.PadLeft(((binary.Length / 8) + 1) * 8, '0');
            }

            for (int i = 0; i < binary.Length; i += 8)
            {
                string eightBits = binary.Substring(i, 8);
                result.AppendFormat("{0:X2}", Convert.ToByte(eightBits, 2));
            }

            return result.ToString();
        }

    }
}
