using System;
using System.Data;
using System.IO;
using System.Linq;
using MellaNo;
using Xunit;

public class MellaNoTests
{
	// MellaNo reads its data files relative to its working folder; the build copies them beside the tests.
	static string Shipped(string file)
	{
		return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
	}

	static DataRow Chip(string series, string numbers)
	{
		DataRow row = new ChipClass().dtChipDictionary.NewRow();
		row["MASK"] = "0 3";
		row["MASK0"] = "4 7";
		row["SERIES_RANGE"] = series;
		row["SERIES_NUMBER"] = numbers;
		return row;
	}

	[Fact]
	public void EveryChipOfTheDictionaryTurnsItsTidInTheSampleFieldInto38Bits()
	{
		// Read as ChipClass.LoadDT reads it, and cut as EPCbyTIDChip cuts it.
		DataSet dataSet = new DataSet();
		dataSet.ReadXml(Shipped("DatasetFormat/TagChipDictionary.xml"));
		DataTable chips = dataSet.Tables["CHIP"];
		ChipClass chipClass = new ChipClass();
		string[] tids = File.ReadAllLines(Shipped("nurfield.txt")).Where(l => l.StartsWith("tag ")).Select(l => l.Split(' ')[2]).ToArray();
		foreach (DataRow chip in chips.Rows) {
			string tid = tids.Single(t => t.StartsWith(Convert.ToString(chip["START_TID"])));
			Assert.Equal(Convert.ToInt32(chip["LENGTH"]), tid.Length * 4);
			string binary = chipClass.TIDtoBinary(tid);
			string header = Convert.ToBoolean(chip["USE_HEADER"]) ? Convert.ToString(chip["HEADER"]) : "";
			Assert.Equal(38, (header + chipClass.TIDbyRule(binary, chipClass.CheckSeries(binary, chip))).Length);
		}
		Assert.Equal(tids.Length, chips.Rows.Count);
		Assert.Contains(chips.Rows.Cast<DataRow>(), c => Convert.ToBoolean(c["USE_HEADER"]));
		DataRow ucode = chips.Select("TAG_CHIP = 'UCODE 8'")[0];
		Assert.Equal(Convert.ToString(ucode["MASK0"]), chipClass.CheckSeries(chipClass.TIDtoBinary(tids[2]), ucode));
	}

	[Fact]
	public void TidRulesCutBitsAndRejectNonHex()
	{
		ChipClass chipClass = new ChipClass();
		Assert.Equal("0011111000101010", chipClass.TIDtoBinary("3E2a"));
		Assert.Equal("false", chipClass.TIDtoBinary("E2G0"));
		Assert.Equal("10101111", chipClass.TIDbyRule("1010000011110000", "0 3;8 11;"));
	}

	[Fact]
	public void CheckSeriesPicksMask0ForAListedSeriesAndElseMask()
	{
		ChipClass chipClass = new ChipClass();
		Assert.Equal("4 7", chipClass.CheckSeries("00000100", Chip("5 6", "1 2")));
		Assert.Equal("0 3", chipClass.CheckSeries("00000010", Chip("5 6", "2")));
		Assert.Equal("0 3", chipClass.CheckSeries("00000100", Chip("", "2")));
		Assert.Equal("0 3", chipClass.CheckSeries("00000100", Chip("5 60", "2")));
	}

	[Theory]
	[InlineData("1.3.460123456.0789.5", "00000000000000000000000000000000000101")]
	public void SerialBinaryGivesThe38BitSerial(string sgtin, string serial)
	{
		ClassTagIdConverter converter = new ClassTagIdConverter();
		converter.SetByDec(sgtin);
		Assert.Equal(serial, converter.SerialBinary());
	}

	[Theory]
	[InlineData("unify_self_signs")]
	[InlineData("unify_common_signs")]
	public void ResultTemplatesHoldTheTablesThatSavingFills(string name)
	{
		DataSet ds = new DataSet();
		ds.ReadXml(Shipped("DatasetFormat/" + name + ".xml"), XmlReadMode.InferSchema);
		string[][] tables = {
			new[] { name, "sender_gln", "unify_date" },
			new[] { "by_gtin", "sign_gtin", "by_gtin_Id", "unifies_Id" },
			new[] { "union", "gs1_sgtin", "TID", "EPC", "by_gtin_Id" },
		};
		foreach (string[] table in tables)
			foreach (string column in table.Skip(1))
				Assert.True(ds.Tables[table[0]].Columns.Contains(column), table[0] + "." + column);
		Assert.Equal(1, ds.Tables[name].Rows.Count);
	}
}
