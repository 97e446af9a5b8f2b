/*
 * Stand-in for the reader maker's NurApiDotNet library and for the reader itself: no registry
 * serves the library, and the reader is a device. It holds only the members that SynoLin.IxnelixMv
 * calls, and simulates one reader and the tags in its field. The field is a text file, named by the
 * environment variable NURAPI_FIELD, else nurfield.txt beside this assembly; one entry a line:
 *   version 5.11-A       the reader's firmware version
 *   inputs 0110          the states of its GPIO inputs, first input first
 *   outputs 2            how many GPIO outputs follow the inputs
 *   tag EPC TID USER     one tag in the field, its memory banks in hex
 * Tag memory lives for the rest of the process, so a new NurApi on the same field sees earlier
 * writes. Without the field file there is no reader to connect to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NurApiDotNet
{
	public class NurApiException : Exception
	{
		public int error;

		public NurApiException(int error, string message) : base(message)
		{
			this.error = error;
		}
	}

	public class Tag
	{
		public byte[] epc;
	}

	public class TagStorage : List<Tag>
	{
	}

	public class NurApi
	{
		public const byte BANK_PASSWD = 0, BANK_EPC = 1, BANK_TID = 2, BANK_USER = 3;
		public const uint LOCK_USERMEM = 1, LOCK_TIDMEM = 2, LOCK_EPCMEM = 4, LOCK_ACCESSPWD = 8, LOCK_KILLPWD = 16;
		public const uint LOCK_OPEN = 0, LOCK_PERMAWRITE = 1, LOCK_SECURED = 2, LOCK_PERMALOCK = 3;
		public const int GPIO_TYPE_OUTPUT = 0, GPIO_TYPE_INPUT = 1;
		public const int SETUP_ALL = 0x7FFFFFFF;

		private const int ERROR_INVALID_PARAMETER = 5, ERROR_NOT_CONNECTED = 10, ERROR_NO_TAG = 32;
		private const int ERROR_G2_TAG_MEM_OVERRUN = 65, ERROR_G2_TAG_MEM_LOCKED = 66;

		public struct ReaderInfo
		{
			public int numGpio;
			internal string version;

			public string GetVersionString()
			{
				return version;
			}
		}

		public struct DeviceCapabilites
		{
			public int maxTxdBm;
			public int txAttnStep;
			public int txSteps;
		}

		public struct ModuleSetup
		{
			public int linkFreq, rxDecoding, txLevel, txModulation, regionId;
			public int inventoryQ, inventorySession, inventoryRounds, inventoryTarget;
			public int rxSensitivity, inventoryTriggerTimeout;
		}

		public struct InventoryResponse
		{
			public int numTagsFound;
			public int numTagsMem;
		}

		public struct GpioStatus
		{
			public int type;
			public bool state;
		}

		private class SimTag
		{
			public byte[][] banks = new byte[4][];
			public bool[] locked = new bool[4];

			public byte[] Epc()
			{
				int words = banks[BANK_EPC][2] >> 3;
				return banks[BANK_EPC].Skip(4).Take(words * 2).ToArray();
			}
		}

		private class Field
		{
			public string version = "";
			public List<bool> gpio = new List<bool>();
			public int inputs;
			public List<SimTag> tags = new List<SimTag>();
		}

		private static readonly Dictionary<string, Field> fields = new Dictionary<string, Field>();

		private readonly string fieldFile;
		private Field field;
		private int txLevel;
		private readonly List<SimTag> found = new List<SimTag>();

		public NurApi()
		{
			fieldFile = Path.GetFullPath(Environment.GetEnvironmentVariable("NURAPI_FIELD")
				?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nurfield.txt"));
		}

		public void SetUsbAutoConnect(bool autoConnect)
		{
			if (!autoConnect || !File.Exists(fieldFile))
				return;
			lock (fields) {
				if (!fields.TryGetValue(fieldFile, out field))
					fields[fieldFile] = field = LoadField(fieldFile);
			}
		}

		private static Field LoadField(string file)
		{
			Field loaded = new Field();
			foreach (string line in File.ReadAllLines(file)) {
				string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				if (words.Length < 2)
					continue;
				switch (words[0]) {
					case "version":
						loaded.version = words[1];
						break;
					case "inputs":
						loaded.gpio.InsertRange(0, words[1].Select(c => c == '1'));
						loaded.inputs = words[1].Length;
						break;
					case "outputs":
						loaded.gpio.AddRange(new bool[int.Parse(words[1])]);
						break;
					case "tag":
						byte[] epc = FromHex(words[1]);
						SimTag tag = new SimTag();
						tag.banks[BANK_PASSWD] = new byte[8];
						tag.banks[BANK_EPC] = new byte[] { 0, 0, (byte)(epc.Length / 2 << 3), 0 }.Concat(epc).ToArray();
						tag.banks[BANK_TID] = FromHex(words[2]);
						tag.banks[BANK_USER] = words.Length > 3 ? FromHex(words[3]) : new byte[0];
						loaded.tags.Add(tag);
						break;
				}
			}
			return loaded;
		}

		private static byte[] FromHex(string hex)
		{
			byte[] bytes = new byte[hex.Length / 2];
			for (int i = 0; i < bytes.Length; i++)
				bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
			return bytes;
		}

		public bool IsConnected()
		{
			return field != null && File.Exists(fieldFile);
		}

		public void Disconnect()
		{
			field = null;
		}

		private void CheckConnected()
		{
			if (!IsConnected())
				throw new NurApiException(ERROR_NOT_CONNECTED, "Reader not connected");
		}

		public string Ping()
		{
			CheckConnected();
			return "OK";
		}

		public ReaderInfo GetReaderInfo()
		{
			CheckConnected();
			return new ReaderInfo { numGpio = field.gpio.Count, version = field.version };
		}

		public DeviceCapabilites GetDeviceCaps()
		{
			CheckConnected();
			return new DeviceCapabilites { maxTxdBm = 27, txAttnStep = 1, txSteps = 20 };
		}

		public int TxLevel
		{
			get {
				CheckConnected();
				return txLevel;
			}
			set {
				CheckConnected();
				if (value < 0 || value >= GetDeviceCaps().txSteps)
					throw new NurApiException(ERROR_INVALID_PARAMETER, "Invalid TX level");
				txLevel = value;
			}
		}

		public void SetModuleSetup(int setupFlags, ref ModuleSetup newSetup)
		{
			TxLevel = newSetup.txLevel;
		}

		public void ClearTags()
		{
			found.Clear();
		}

		public InventoryResponse SimpleInventory()
		{
			CheckConnected();
			found.AddRange(field.tags.Except(found));
			return new InventoryResponse { numTagsFound = field.tags.Count, numTagsMem = found.Count };
		}

		public TagStorage FetchTags()
		{
			TagStorage storage = new TagStorage();
			storage.AddRange(found.Select(t => new Tag { epc = t.Epc() }));
			return storage;
		}

		private SimTag Singulate(byte[] epc)
		{
			CheckConnected();
			SimTag tag = field.tags.FirstOrDefault(t => t.Epc().SequenceEqual(epc));
			if (tag == null)
				throw new NurApiException(ERROR_NO_TAG, "No tag found");
			return tag;
		}

		private static void CheckRange(byte[] bank, uint wordAddress, int byteCount)
		{
			if (bank == null || wordAddress * 2 + byteCount > bank.Length)
				throw new NurApiException(ERROR_G2_TAG_MEM_OVERRUN, "Tag memory overrun");
		}

		public byte[] ReadTagByEPC(uint passwd, bool secured, byte[] epc, byte rdBank, uint rdAddress, int rdByteCount)
		{
			SimTag tag = Singulate(epc);
			CheckRange(tag.banks[rdBank], rdAddress, rdByteCount);
			return tag.banks[rdBank].Skip((int)rdAddress * 2).Take(rdByteCount).ToArray();
		}

		public void WriteTagByEPC(uint passwd, bool secured, byte[] epc, byte wrBank, uint wrAddress, byte[] wrBuffer)
		{
			SimTag tag = Singulate(epc);
			if (tag.locked[wrBank])
				throw new NurApiException(ERROR_G2_TAG_MEM_LOCKED, "Tag memory locked");
			CheckRange(tag.banks[wrBank], wrAddress, wrBuffer.Length);
			Array.Copy(wrBuffer, 0, tag.banks[wrBank], wrAddress * 2, wrBuffer.Length);
		}

		public void SetLockByEPC(uint passwd, byte[] epc, uint memoryMask, uint action)
		{
			SimTag tag = Singulate(epc);
			uint[] masks = { LOCK_ACCESSPWD | LOCK_KILLPWD, LOCK_EPCMEM, LOCK_TIDMEM, LOCK_USERMEM };
			for (int bank = 0; bank < masks.Length; bank++) {
				if ((memoryMask & masks[bank]) != 0)
					tag.locked[bank] = action == LOCK_SECURED || action == LOCK_PERMALOCK;
			}
		}

		public void Beep()
		{
			CheckConnected();
		}

		public GpioStatus GetGPIOStatus(int gpio)
		{
			CheckConnected();
			if (gpio < 0 || gpio >= field.gpio.Count)
				throw new NurApiException(ERROR_INVALID_PARAMETER, "Invalid GPIO");
			return new GpioStatus { type = gpio < field.inputs ? GPIO_TYPE_INPUT : GPIO_TYPE_OUTPUT, state = field.gpio[gpio] };
		}

		public void SetGPIOStatus(int gpio, bool state)
		{
			if (GetGPIOStatus(gpio).type != GPIO_TYPE_OUTPUT)
				throw new NurApiException(ERROR_INVALID_PARAMETER, "GPIO is not an output");
			field.gpio[gpio] = state;
		}
	}
}
