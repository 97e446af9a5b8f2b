/*
 * Turns a hex TID into a decimal EPC string using a dictionary of chip descriptions. The
 * constructor builds an empty table with the expected columns, and LoadDT replaces it with the
 * CHIP table read from XML. EPCbyTIDChip finds the row whose START_TID matches the TID's first 8
 * hex digits and expands the TID to a bit string. CheckSeries then picks MASK or MASK0 as the
 * rule, and TIDbyRule cuts bit ranges by that rule. The optional header plus those bits must total
 * 38 bits, which are then read as one binary number.
 */
using System;
using System.Data;
using System.Windows;

namespace MellaNo {
	internal class ChipClass {
		public DataTable dtChipDictionary;
		public ChipClass()
		{
			dtChipDictionary = InitDictionary("CHIP");
		}
		private DataTable InitDictionary(string NameTable)
		{
			DataTable table = new DataTable(NameTable);
			string[,] strArray = new string[12, 3]
			{
			  {
				"ID",
				"id",
				"System.String"
			  },
			  {
				"COMPANY",
				"company",
				"System.String"
			  },
			  {
				"HEADER",
				"header",
				"System.String"
			  },
			  {
				"TAG_CHIP",
				"tag_chip",
				"System.String"
			  },
			  {
				"START_TID",
				"start_tid",
				"System.String"
			  },
			  {
				"LENGTH",
				"length",
				"System.String"
			  },
			  {
				"USE_HEADER",
				"use_header",
				"System.Boolean"
			  },
			  {
				"RULE",
				"rule",
				"System.String"
			  },
			  {
				"MASK",
				"mask",
				"System.String"
			  },
			  {
				"SERIES_RANGE",
				"series_range",
				"System.String"
			  },
			  {
				"SERIES_NUMBER",
				"series_number",
				"System.String"
			  },
			  {
				"MASK0",
				"mask0",
				"System.String"
			  }
			};
			// Length counts all 36 cells of the 2-D array, so dividing by 3 gives the 12 rows.
			for (int index = 0; index < strArray.Length / 3; ++index)
				table.Columns.Add(this.InitColumn(strArray[index, 0], strArray[index, 1], strArray[index, 2]));
			return table;
		}
		private DataColumn InitColumn(string CN, string C, string DT)
		{
			return new DataColumn() { ColumnName = CN, Caption = C, DataType = Type.GetType(DT) };
		}
		public void LoadDT(string sFileName)
		{
			try {
				DataSet dataSet = new DataSet();
				dataSet.ReadXml(sFileName);
				// A file with no CHIP element gives an empty table, as a read failure does.
				this.dtChipDictionary = dataSet.Tables["CHIP"] ?? InitDictionary("Dictionary");
			} catch (Exception ex) {
				// On any read failure the lookup table becomes an empty table with the same
				// columns, so later EPCbyTIDChip calls match no row and return "".
				this.dtChipDictionary = InitDictionary("Dictionary");
				MessageBox.Show("Словарь типов не был сформирован.\n" + ex.Message);
			}
		}
		public string EPCbyTIDChip(string sTIDHEX)
		{
			string str1 = "";
			// The TID needs at least 8 characters, and this call sits outside the try below.
			string str2 = sTIDHEX.Substring(0, 8);
			// Single quotes are doubled so the key can sit inside the quoted DataTable filter
			// expression.
			DataRow[] dataRowArray = this.dtChipDictionary.Select("START_TID = '" + str2.Replace("'", "''") + "'");
			if (dataRowArray.Length == 0)
				return "";
			if (dataRowArray.Length > 1)
				MessageBox.Show("В словаре присутствует более 1 описания метки.\nПроверьте словарь. Выбрано первое в списке описание.");
			// The header bits are prepended only when USE_HEADER is true; otherwise the result is
			// built from rule bits alone.
			string str3 = !Convert.ToBoolean((object)dataRowArray[0]["USE_HEADER"]) ? "" : Convert.ToString((object)dataRowArray[0]["HEADER"]);
			// A non-hex character makes this "false", so the rule's substrings fail inside the try
			// and the method returns "".
			string hex = this.TIDtoBinary(sTIDHEX);
			try {
				string str4 = this.CheckSeries(hex, dataRowArray[0]);
				string str5 = str3 + this.TIDbyRule(hex, str4);
				// Any other bit count gives "", so a 2-bit header needs exactly 36 bits from the
				// rule.
				if (str5.Length != 38) {
					str1 = "";
				} else {
					str1 = Convert.ToInt64(str5, 2).ToString();
				}
			} catch (Exception ex) {
				return "";
			}
			return str1;
		}
		public string TIDtoBinary(string hex)
		{
			string str1 = "";
			char[] chArray = hex.ToCharArray();
			string str2 = "";
			for (int index = 0; index < chArray.Length; ++index) {
				// Each hex digit yields exactly 4 bits, for example "3" gives "11", padded to
				// "0011", so "E2" becomes "11100010".
				str2 = AddZero(this.HexToBinaryValue(chArray[index].ToString()), 4);
				if (str2 == "false")
					return "false";
				str1 += str2;
			}
			return str1;
		}
		public string HexToBinaryValue(string sHexString)
		{
			try {
				return Convert.ToString(Convert.ToInt64(sHexString, 16), 2);
			} catch (Exception ex) {
				return "false";
			}
		}
		public static string AddZero(string str, int maxNum)
		{
			// Pads on the left only, so AddZero("101", 4) gives "0101" and longer strings come
			// back unchanged.
			return new string('0', str.Length <= maxNum ? (maxNum - str.Length) : 0) + str;
		}
		public string TIDbyRule(string sBinaryTID, string sRule)
		{
			string index1 = sBinaryTID;
			string str = "";
			string str1 = sRule;
			char[] chArray1 = str1.ToCharArray();
			char[] chArray2 = sBinaryTID.ToCharArray();
			// The rule is ";"-separated "start end" pairs of inclusive bit indexes; "0 3;8 11" on
			// "1010000011110000" gives "1010" + "1111".
			string[] strArray = str1.Split(';');
			for (int index2 = 0; index2 < strArray.Length; ++index2) {
				// Empty segments, such as after a trailing ";", are skipped.
				if (strArray[index2].Length != 0) {
					string[] separator = strArray[index2].Split(' ');
					str += index1.Substring(Convert.ToInt32(separator[0]), Convert.ToInt32(separator[1]) - Convert.ToInt32(separator[0]) + 1);
				}
			}
			return str;
		}
		/// <summary>
		/// SERIES_RANGE lists space-separated bit positions whose bits form a binary number. With
		/// range "5 6" picking bits "1" and "0", the value is 2, and SERIES_NUMBER "2 3" then
		/// selects MASK0.
		/// </summary>
		public string CheckSeries(string binTID, DataRow dtChipInfo)
		{
			try {
				string str1 = "";
				string str2 = Convert.ToString((object)dtChipInfo["SERIES_RANGE"]);
				// Without both series fields, the plain MASK is the rule.
				if (str2 == "" || Convert.ToString((object)dtChipInfo["SERIES_NUMBER"]) == "")
					return Convert.ToString((object)dtChipInfo["MASK"]);
				string[] strArray1 = str2.Split(' ');
				for (int index = 0; index < strArray1.Length; ++index) {
					if (strArray1[index] != "")
						str1 += binTID.Substring(Convert.ToInt32(strArray1[index]), 1);
				}
				string[] strArray2 = Convert.ToString((object)dtChipInfo["SERIES_NUMBER"]).Split(' ');
				for (int index = 0; index < strArray2.Length; ++index) {
					if (strArray2[index] != "" && Convert.ToInt32(str1, 2) == Convert.ToInt32(strArray2[index]))
						return Convert.ToString((object)dtChipInfo["MASK0"]);
				}
				return Convert.ToString((object)dtChipInfo["MASK"]);
			} catch (Exception ex) {
				// Any parse or index error falls back to MASK instead of failing the lookup.
				return Convert.ToString((object)dtChipInfo["MASK"]);
			}
		}
	}
}
