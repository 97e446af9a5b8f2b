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
			string[,] columns = new string[12, 3]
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
			for (int index = 0; index < columns.Length / 3; ++index)
				table.Columns.Add(this.InitColumn(columns[index, 0], columns[index, 1], columns[index, 2]));
			return table;
		}
		private DataColumn InitColumn(string columnName, string caption, string dataType)
		{
			return new DataColumn() { ColumnName = columnName, Caption = caption, DataType = Type.GetType(dataType) };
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
			string epc = "";
			// The TID needs at least 8 characters, and this call sits outside the try below.
			string startTid = sTIDHEX.Substring(0, 8);
			// Single quotes are doubled so the key can sit inside the quoted DataTable filter
			// expression.
			DataRow[] chips = this.dtChipDictionary.Select("START_TID = '" + startTid.Replace("'", "''") + "'");
			if (chips.Length == 0)
				return "";
			if (chips.Length > 1)
				MessageBox.Show("В словаре присутствует более 1 описания метки.\nПроверьте словарь. Выбрано первое в списке описание.");
			// The header bits are prepended only when USE_HEADER is true; otherwise the result is
			// built from rule bits alone.
			string header = !Convert.ToBoolean(chips[0]["USE_HEADER"]) ? "" : Convert.ToString(chips[0]["HEADER"]);
			// A non-hex character makes this "false", so the rule's substrings fail inside the try
			// and the method returns "".
			string binaryTid = this.TIDtoBinary(sTIDHEX);
			try {
				string rule = this.CheckSeries(binaryTid, chips[0]);
				string serialBits = header + this.TIDbyRule(binaryTid, rule);
				// Any other bit count gives "", so a 2-bit header needs exactly 36 bits from the
				// rule.
				if (serialBits.Length != 38) {
					epc = "";
				} else {
					epc = Convert.ToInt64(serialBits, 2).ToString();
				}
			} catch (Exception) {
				return "";
			}
			return epc;
		}
		public string TIDtoBinary(string hex)
		{
			string binary = "";
			char[] digits = hex.ToCharArray();
			string bits = "";
			for (int index = 0; index < digits.Length; ++index) {
				// Each hex digit yields exactly 4 bits, for example "3" gives "11", padded to
				// "0011", so "E2" becomes "11100010".
				bits = AddZero(this.HexToBinaryValue(digits[index].ToString()), 4);
				if (bits == "false")
					return "false";
				binary += bits;
			}
			return binary;
		}
		public string HexToBinaryValue(string sHexString)
		{
			try {
				return Convert.ToString(Convert.ToInt64(sHexString, 16), 2);
			} catch (Exception) {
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
			string result = "";
			// The rule is ";"-separated "start end" pairs of inclusive bit indexes; "0 3;8 11" on
			// "1010000011110000" gives "1010" + "1111".
			string[] ranges = sRule.Split(';');
			for (int index = 0; index < ranges.Length; ++index) {
				// Empty segments, such as after a trailing ";", are skipped.
				if (ranges[index].Length != 0) {
					string[] bounds = ranges[index].Split(' ');
					result += sBinaryTID.Substring(Convert.ToInt32(bounds[0]), Convert.ToInt32(bounds[1]) - Convert.ToInt32(bounds[0]) + 1);
				}
			}
			return result;
		}
		/// <summary>
		/// SERIES_RANGE lists space-separated bit positions whose bits form a binary number. With
		/// range "5 6" picking bits "1" and "0", the value is 2, and SERIES_NUMBER "2 3" then
		/// selects MASK0.
		/// </summary>
		public string CheckSeries(string binTID, DataRow dtChipInfo)
		{
			try {
				string seriesBits = "";
				string seriesRange = Convert.ToString(dtChipInfo["SERIES_RANGE"]);
				// Without both series fields, the plain MASK is the rule.
				if (seriesRange == "" || Convert.ToString(dtChipInfo["SERIES_NUMBER"]) == "")
					return Convert.ToString(dtChipInfo["MASK"]);
				string[] positions = seriesRange.Split(' ');
				for (int index = 0; index < positions.Length; ++index) {
					if (positions[index] != "")
						seriesBits += binTID.Substring(Convert.ToInt32(positions[index]), 1);
				}
				string[] seriesNumbers = Convert.ToString(dtChipInfo["SERIES_NUMBER"]).Split(' ');
				for (int index = 0; index < seriesNumbers.Length; ++index) {
					if (seriesNumbers[index] != "" && Convert.ToInt32(seriesBits, 2) == Convert.ToInt32(seriesNumbers[index]))
						return Convert.ToString(dtChipInfo["MASK0"]);
				}
				return Convert.ToString(dtChipInfo["MASK"]);
			} catch (Exception) {
				// Any parse or index error falls back to MASK instead of failing the lookup.
				return Convert.ToString(dtChipInfo["MASK"]);
			}
		}
	}
}
