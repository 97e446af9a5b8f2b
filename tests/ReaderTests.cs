using System;
using System.IO;
using SynoLin;
using Xunit;
using ZenvaTo;

// The reader stand-in finds its field through a process-wide variable.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ReaderTests
{
	const string Epc1 = "000000000000000000000001", Tid1 = "E280116020007A1B2C3D4E5F";
	const string Epc2 = "000000000000000000000002", Tid2 = "E2003412013A5B6C";
	const string Sgtin = "3074C3A4B800C5400001E240";

	readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
	string fieldFile;

	IxnelixMv Reader(string settings, params string[] field)
	{
		Directory.CreateDirectory(dir);
		File.WriteAllText(Path.Combine(dir, "settings.xml"), "<Settings><OpenReaderTimeOut>20</OpenReaderTimeOut><WriteAttemptsCount>2</WriteAttemptsCount>" + settings + "</Settings>");
		// Each field file is a field of its own: the stand-in keeps tag memory by file.
		fieldFile = Path.Combine(dir, Guid.NewGuid() + ".txt");
		File.WriteAllLines(fieldFile, field);
		Environment.SetEnvironmentVariable("NURAPI_FIELD", fieldFile);
		return new IxnelixMv(Path.Combine(dir, "a.ocx"));
	}

	static IxnelixMv Open(IxnelixMv reader)
	{
		Assert.True(reader.OpenReader(1));
		return reader;
	}

	static void AssertError(IXNELIX_ERRORS expected, IxnelixMv reader)
	{
		Assert.Equal((byte)expected, reader.GetError());
	}

	[Fact]
	public void OpenAndCloseApplySettingsAndLogEachCall()
	{
		IxnelixMv reader = Reader("<ReadTxLevelDb>20</ReadTxLevelDb><LogEnabled>1</LogEnabled>", "tag " + Epc1 + " " + Tid1);
		Assert.True(reader.OpenReader(1));
		AssertError(IXNELIX_ERRORS.BKS_NO_ERROR, reader);
		Assert.Equal(20, reader.GetPower());
		Assert.True(reader.CheckConnect());
		Assert.False(reader.OpenReader(1));
		AssertError(IXNELIX_ERRORS.BKS_ALREADY_CONNECTED, reader);
		Assert.True(reader.CloseReader());
		Assert.False(reader.CheckConnect());
		Assert.False(reader.CloseReader());
		AssertError(IXNELIX_ERRORS.BKS_ALREADY_CLOSED, reader);
		Assert.Contains("CloseReader " + (int)IXNELIX_ERRORS.BKS_ALREADY_CLOSED, File.ReadAllText(Path.Combine(dir, "IxnelixMv.log")));
	}

	[Fact]
	public void WithoutAReaderNothingConnects()
	{
		IxnelixMv reader = Reader("", "tag " + Epc1 + " " + Tid1);
		File.Delete(fieldFile);
		Assert.False(reader.OpenReader(2));
		AssertError(IXNELIX_ERRORS.BKS_ERROR_CONNECT_READER, reader);
		Assert.Equal(0, reader.GetPower());
		Assert.Equal("", reader.ReadTagMemory(2, 0, 6));
		AssertError(IXNELIX_ERRORS.BKS_READER_NOT_CONNECTED, reader);
	}

	[Fact]
	public void AnUnpluggedReaderNoLongerAnswers()
	{
		IxnelixMv reader = Open(Reader("", "tag " + Epc1 + " " + Tid1));
		File.Delete(fieldFile);
		Assert.False(reader.CheckConnect());
		Assert.Equal(0, reader.GetPower());
	}

	[Fact]
	public void VersionAndPowerWithinTheReadersRange()
	{
		IxnelixMv reader = Open(Reader("", "version 5.11-A"));
		string version = "";
		Assert.True(reader.ReaderVersion(ref version));
		Assert.Equal("5.11-A", version);
		Assert.True(reader.SetPower(25));
		Assert.Equal(25, reader.GetPower());
		Assert.False(reader.SetPower(28));
		AssertError(IXNELIX_ERRORS.BKS_BAD_POWER_VALUE, reader);
		Assert.False(reader.SetPower(7));
		Assert.Equal(25, reader.GetPower());
	}

	[Fact]
	public void InventoryListsEveryTagWithOrWithoutTheSign()
	{
		string tags = "";
		Assert.True(Open(Reader("", "tag " + Epc1 + " " + Tid1, "tag " + Epc2 + " " + Tid2)).ReadTags(ref tags, 2));
		Assert.Equal(Epc1 + ";" + Epc2 + ";", tags);
		Assert.True(Open(Reader("<ReadTagsWithSign>1</ReadTagsWithSign>", "tag " + Epc1 + " " + Tid1 + " 002A0000")).ReadTags(ref tags, 2));
		Assert.Equal(Epc1 + ":42;", tags);
	}

	[Fact]
	public void AnEmptyFieldGivesNoTags()
	{
		IxnelixMv reader = Open(Reader(""));
		string tags = "";
		Assert.False(reader.ReadTags(ref tags, 3));
		AssertError(IXNELIX_ERRORS.BKS_READER_ERROR_READING_TAGS, reader);
		Assert.Equal("", reader.ReadTagMemory(2, 0, 6));
	}

	[Fact]
	public void ReadTagMemoryGivesEachTagsWordsAndAnEmptyReadWhereTheyEnd()
	{
		IxnelixMv reader = Open(Reader("", "tag " + Epc1 + " " + Tid1, "tag " + Epc2 + " " + Tid2));
		Assert.Equal(Epc1 + ":" + Tid1 + ";" + Epc2 + ":;", reader.ReadTagMemory(2, 0, 6));
		Assert.Equal(Epc1 + ":" + Tid1.Substring(0, 16) + ";" + Epc2 + ":" + Tid2 + ";", reader.ReadTagMemory(2, 0, 4));
		Assert.Equal(Epc1 + ":2000;" + Epc2 + ":013A;", reader.ReadTagMemory(2, 2, 1));
	}

	[Fact]
	public void WrittenEpcIsWhatTheNextReaderOnTheFieldReports()
	{
		IxnelixMv reader = Open(Reader("<NeedBeeper>1</NeedBeeper><NeedLed>1</NeedLed>", "outputs 1", "tag " + Epc1 + " " + Tid1));
		Assert.True(reader.WriteTag(Epc1, Sgtin, 1, 2));
		AssertError(IXNELIX_ERRORS.BKS_NO_ERROR, reader);
		Assert.Equal(18, reader.GetPower());
		Assert.True(reader.CloseReader());
		IxnelixMv again = Open(new IxnelixMv(""));
		Assert.Equal(Sgtin + ":" + Tid1 + ";", again.ReadTagMemory(2, 0, 6));
		Assert.False(again.WriteTag(Epc1, Sgtin, 1, 2));
		AssertError(IXNELIX_ERRORS.BKS_READER_ERROR_WRITING_TAG, again);
		Assert.False(again.WriteTag(Sgtin, "false", 1, 2));
	}

	[Fact]
	public void WriteAnyTagNeedsExactlyOneTag()
	{
		IxnelixMv reader = Open(Reader("", "tag " + Epc1 + " " + Tid1, "tag " + Epc2 + " " + Tid2));
		Assert.False(reader.WriteAnyTag(Sgtin, 1, 2));
		AssertError(IXNELIX_ERRORS.BKS_READER_ERROR_WRITING_TAG, reader);
		Assert.True(Open(Reader("", "tag " + Epc1 + " " + Tid1)).WriteAnyTag(Sgtin, 1, 2));
	}

	[Fact]
	public void ALockedBankRefusesWrites()
	{
		IxnelixMv reader = Open(Reader("", "tag " + Epc1 + " " + Tid1 + " 0000"));
		Assert.True(reader.LockTag(Epc1, 1));
		Assert.False(reader.WriteTag(Epc1, Sgtin, 1, 2));
		AssertError(IXNELIX_ERRORS.BKS_READER_ERROR_WRITING_TAG, reader);
		Assert.True(reader.WriteTag(Epc1, "0001", 3, 0));
		Assert.False(reader.LockTag(Epc2, 1));
	}

	[Fact]
	public void SignClearAndCheckTheOneTagInTheField()
	{
		IxnelixMv reader = Open(Reader("<ReadTagsWithSign>1</ReadTagsWithSign>", "tag " + Epc1 + " " + Tid1 + " 0000"));
		string epc = "", tags = "", data = "";
		Assert.True(reader.SignTag(ref epc, 7));
		Assert.Equal(Epc1, epc);
		Assert.True(reader.ReadTags(ref tags, 1));
		Assert.Equal(Epc1 + ":7;", tags);
		Assert.True(reader.ClearSign(ref epc));
		Assert.True(reader.ReadTags(ref tags, 1));
		Assert.Equal(Epc1 + ":0;", tags);
		epc = "";
		Assert.True(reader.CheckTag(ref epc, ref data));
		Assert.Equal(Tid1, data);
	}

	[Fact]
	public void GpioInputsAndOutputs()
	{
		IxnelixMv reader = Open(Reader("", "inputs 011", "outputs 2"));
		Assert.Equal("011", reader.GetGPI());
		Assert.True(reader.SetGPO(3, true));
		Assert.False(reader.SetGPO(0, true));
		AssertError(IXNELIX_ERRORS.BKS_ERROR_GETTING_READER_INFO, reader);
	}

	[Theory]
	[InlineData("<Frequency>16</Frequency><Time>3</Time>", 15, 1000)]
	[InlineData("<Frequency>x</Frequency><Time>8</Time>", 15, 500)]
	[InlineData("<Frequency>1</Frequency><Time>0</Time>", 1, 250)]
	public void LoadSettingKeepsFrequencyAndTimeInRange(string xml, int frequency, int time)
	{
		Directory.CreateDirectory(dir);
		File.WriteAllText(Path.Combine(dir, "settings.xml"), "<Settings>" + xml + "</Settings>");
		IxnelixSettings settings = new IxnelixSettings();
		Assert.True(settings.LoadSetting(dir));
		Assert.Equal(frequency, settings.Frequency);
		Assert.Equal(time, settings.Time);
	}
}
