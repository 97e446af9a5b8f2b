using System;
using System.Linq;
using System.Numerics;
using System.Text;

namespace MellaNo
{
    class Sgtin96BitFields
    {
        public bool codeValid;

        public Sgtin96BitFields()
        {
            this.codeValid = true;
        }

        private string hidden_Header;
        public string Header
        {
            get { return hidden_Header; }
            set
            {
                hidden_Header = value;
                if (hidden_Header.Length != 8 || hidden_Header != "00110000") { this.codeValid = false; }
            }
        }

        private string hidden_FilterValue;
        public string FilterValue
        {
            get { return hidden_FilterValue; }
            set
            {
                hidden_FilterValue = value;
                if (hidden_FilterValue.Length != 3) { this.codeValid = false; }
            }
        }

        private string hidden_PartitionValue;
        public string PartitionValue
        {
            get { return hidden_PartitionValue; }
            set
            {
                hidden_PartitionValue = value;
                if (hidden_PartitionValue.Length != 3) { this.codeValid = false; }
            }
        }

        private string hidden_CompanyPrefix;
        public string CompanyPrefix
        {
            get { return hidden_CompanyPrefix; }
            set
            {
                hidden_CompanyPrefix = value;
                if (hidden_CompanyPrefix.Length != GetCompanyPrefixBitLen()) { this.codeValid = false; }
            }
        }

        private string hidden_IndDigitItemRef;
        public string IndDigitItemRef
        {
            get { return hidden_IndDigitItemRef; }
            set
            {
                hidden_IndDigitItemRef = value;
                if (hidden_IndDigitItemRef.Length != GetIndDigitItemRefBitLen()) { this.codeValid = false; }
            }
        }

        private string hidden_SerialNumber;
        public string SerialNumber
        {
            get { return hidden_SerialNumber; }
            set
            {
                hidden_SerialNumber = value;
                if (hidden_SerialNumber.Length != 38) { this.codeValid = false; }
            }
        }

        private int GetCompanyPrefixBitLen()
        {
            int result = 0;

            if (hidden_PartitionValue == "000") { result = 40; }
            else if (hidden_PartitionValue == "001") { result = 37; }
            else if (hidden_PartitionValue == "010") { result = 34; }
            else if (hidden_PartitionValue == "011") { result = 30; }
            else if (hidden_PartitionValue == "100") { result = 27; }
            else if (hidden_PartitionValue == "101") { result = 24; }
            else if (hidden_PartitionValue == "110") { result = 20; }

            return result;
        }

        private int GetIndDigitItemRefBitLen()
        {
            return 44 - GetCompanyPrefixBitLen();
        }

        public string GetSgtin96Dotted()
        {
            return string.Format("{0}.{1}.{2}.{3}.{4}.{5}",
                hidden_Header, 
                hidden_FilterValue, 
                hidden_PartitionValue, 
                hidden_CompanyPrefix, 
                hidden_IndDigitItemRef,             
                hidden_SerialNumber);
        }

        public   string IncrementSerial()
        {
            string strDec = BinToDec(hidden_SerialNumber);
            Int64 d = Convert.ToInt64(strDec);
            d++;
            BigInteger bigint = new BigInteger(d);

            string newBin = ToBinaryString(bigint);

            newBin = ClassTagIdConverter.AddZero(newBin, 38);

            return newBin;
        }

        public string BinToDec(string value)
        {
            BigInteger result = 0;

            foreach (char base2Digit in value)
            {
                result = result << 1;
                result += base2Digit == '1' ? 1 : 0;
            }

            return result.ToString();
        }

        public static string ToBinaryString(BigInteger bigint)
        {
            byte[] bytes = bigint.ToByteArray();
            int index = bytes.Length - 1;

            StringBuilder base2 = new StringBuilder(bytes.Length * 8);

            string topByte = Convert.ToString(bytes[index], 2);

            // для положительного числа старший бит должен быть нулевым
            if (topByte[0] != '0' && bigint.Sign == 1)
            {
                base2.Append('0');
            }

            base2.Append(topByte);

            for (index--; index >= 0; index--)
            {
                base2.Append(Convert.ToString(bytes[index], 2).PadLeft(8, '0'));
            }

            return base2.ToString();
        }

    }
}
