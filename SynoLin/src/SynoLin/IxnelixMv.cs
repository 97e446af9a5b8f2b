/*
 * IIxnelixMv over the reader maker's NurApi. The settings come from settings.xml in the folder of
 * the path given to the constructor, through ZenvaTo.IxnelixSettings. Every call leaves its
 * IXNELIX_ERRORS value for GetError, and with LogEnabled appends it to IxnelixMv.log beside the
 * settings. Tag data goes in and out as upper-case hex, a tag at a time as "EPC:DATA;".
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using NurApiDotNet;
using ZenvaTo;

namespace SynoLin
{
	public class IxnelixMv : IIxnelixMv
	{
		private static readonly int[] LinkFrequencies = { 160000, 256000, 320000 };

		private readonly IxnelixSettings settings = new IxnelixSettings();
		private readonly string settingsFolder;
		private NurApi hNur;
		private IXNELIX_ERRORS lastError = IXNELIX_ERRORS.BKS_NO_ERROR;

		public IxnelixMv(string path)
		{
			settingsFolder = path == "" ? "" : Path.GetDirectoryName(path);
			settings.LoadSetting(settingsFolder);
		}

		private bool Done(string call, IXNELIX_ERRORS error)
		{
			lastError = error;
			if (settings.LogEnabled)
				File.AppendAllText(Path.Combine(settingsFolder, "IxnelixMv.log"),
					DateTime.Now.ToString("s") + " " + call + " " + (int)error + Environment.NewLine);
			return error == IXNELIX_ERRORS.BKS_NO_ERROR;
		}

		private bool Connected()
		{
			return hNur != null && hNur.IsConnected();
		}

		private static string ToHex(byte[] bytes)
		{
			return BitConverter.ToString(bytes).Replace("-", "");
		}

		private static byte[] FromHex(string hex)
		{
			byte[] bytes = new byte[hex.Length / 2];
			for (int i = 0; i < bytes.Length; i++)
				bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
			return bytes;
		}

		private int TxLevelOf(int dBm)
		{
			NurApi.DeviceCapabilites caps = hNur.GetDeviceCaps();
			return (caps.maxTxdBm - dBm) / caps.txAttnStep;
		}

		public bool OpenReader(int repeats)
		{
			if (Connected())
				return Done("OpenReader", IXNELIX_ERRORS.BKS_ALREADY_CONNECTED);
			try {
				hNur = new NurApi();
			} catch (Exception) {
				return Done("OpenReader", IXNELIX_ERRORS.BKS_ERROR_CONNECT_LIBRARY);
			}
			for (int i = 0; i < repeats && !hNur.IsConnected(); i++) {
				hNur.SetUsbAutoConnect(true);
				for (int waited = 0; waited < settings.OpenReaderTimeOut && !hNur.IsConnected(); waited += 50)
					Thread.Sleep(50);
			}
			if (!hNur.IsConnected())
				return Done("OpenReader", IXNELIX_ERRORS.BKS_ERROR_CONNECT_READER);
			try {
				// Frequency and TagInListSec have no place in this reader's module setup.
				NurApi.ModuleSetup setup = new NurApi.ModuleSetup();
				setup.regionId = settings.Region;
				setup.linkFreq = LinkFrequencies[settings.LinkFreq];
				setup.rxDecoding = settings.RxDecoding;
				setup.txModulation = settings.TxModulation;
				setup.inventoryQ = settings.Q;
				setup.inventoryRounds = settings.Rounds;
				setup.inventorySession = settings.Session;
				setup.inventoryTarget = settings.Target;
				setup.rxSensitivity = settings.Sensitivity;
				setup.inventoryTriggerTimeout = settings.Time;
				setup.txLevel = TxLevelOf(settings.ReadTxLevelDb);
				hNur.SetModuleSetup(NurApi.SETUP_ALL, ref setup);
			} catch (Exception) {
				hNur.Disconnect();
				return Done("OpenReader", IXNELIX_ERRORS.BKS_ERROR_CONNECT_READER);
			}
			return Done("OpenReader", IXNELIX_ERRORS.BKS_NO_ERROR);
		}

		public bool CloseReader()
		{
			if (!Connected())
				return Done("CloseReader", IXNELIX_ERRORS.BKS_ALREADY_CLOSED);
			hNur.Disconnect();
			return Done("CloseReader", IXNELIX_ERRORS.BKS_NO_ERROR);
		}

		public bool CheckConnect()
		{
			try {
				if (Connected()) {
					hNur.Ping();
					return Done("CheckConnect", IXNELIX_ERRORS.BKS_NO_ERROR);
				}
			} catch (NurApiException) {
			}
			return Done("CheckConnect", IXNELIX_ERRORS.BKS_READER_NOT_CONNECTED);
		}

		public bool ReaderVersion(ref string version)
		{
			try {
				version = hNur.GetReaderInfo().GetVersionString();
				return Done("ReaderVersion", IXNELIX_ERRORS.BKS_NO_ERROR);
			} catch (Exception) {
				return Done("ReaderVersion", IXNELIX_ERRORS.BKS_ERROR_READER_VERSION);
			}
		}

		public int GetPower()
		{
			if (!Connected()) {
				Done("GetPower", IXNELIX_ERRORS.BKS_READER_NOT_CONNECTED);
				return 0;
			}
			NurApi.DeviceCapabilites caps = hNur.GetDeviceCaps();
			Done("GetPower", IXNELIX_ERRORS.BKS_NO_ERROR);
			return caps.maxTxdBm - hNur.TxLevel * caps.txAttnStep;
		}

		public bool SetPower(int power)
		{
			if (!Connected())
				return Done("SetPower", IXNELIX_ERRORS.BKS_READER_NOT_CONNECTED);
			NurApi.DeviceCapabilites caps = hNur.GetDeviceCaps();
			if (power > caps.maxTxdBm || power < caps.maxTxdBm - (caps.txSteps - 1) * caps.txAttnStep)
				return Done("SetPower", IXNELIX_ERRORS.BKS_BAD_POWER_VALUE);
			hNur.TxLevel = TxLevelOf(power);
			return Done("SetPower", IXNELIX_ERRORS.BKS_NO_ERROR);
		}

		public byte GetError()
		{
			return (byte)lastError;
		}

		private TagStorage Inventory()
		{
			hNur.ClearTags();
			hNur.SimpleInventory();
			return hNur.FetchTags();
		}

		public string ReadTagMemory(short mem_bank, short start, short length)
		{
			if (!Connected()) {
				Done("ReadTagMemory", IXNELIX_ERRORS.BKS_READER_NOT_CONNECTED);
				return "";
			}
			StringBuilder result = new StringBuilder();
			try {
				foreach (Tag tag in Inventory()) {
					string data = "";
					try {
						data = ToHex(hNur.ReadTagByEPC(0, false, tag.epc, (byte)mem_bank, (uint)start, length * 2));
					} catch (NurApiException) {
					}
					result.Append(ToHex(tag.epc) + ":" + data + ";");
				}
			} catch (Exception) {
				Done("ReadTagMemory", IXNELIX_ERRORS.BKS_READER_ERROR_READING_TAGS);
				return "";
			}
			Done("ReadTagMemory", IXNELIX_ERRORS.BKS_NO_ERROR);
			return result.ToString();
		}

		public bool WriteTag(string target_epc, string data, short mem_bank, short start)
		{
			if (!Connected())
				return Done("WriteTag", IXNELIX_ERRORS.BKS_READER_NOT_CONNECTED);
			bool written = false;
			try {
				byte[] epc = FromHex(target_epc);
				byte[] bytes = FromHex(data);
				int readLevel = hNur.TxLevel;
				hNur.TxLevel = TxLevelOf(settings.WriteTxLevelDb);
				int attempt = 0;
				do {
					try {
						hNur.WriteTagByEPC(0, false, epc, (byte)mem_bank, (uint)start, bytes);
						written = true;
					} catch (NurApiException) {
					}
				} while (!written && ++attempt < settings.WriteAttemptsCount);
				hNur.TxLevel = readLevel;
				if (written && settings.NeedBeeper)
					hNur.Beep();
				if (written && settings.NeedLed)
					LightLed();
			} catch (Exception) {
				return Done("WriteTag", IXNELIX_ERRORS.BKS_READER_ERROR_WRITING_TAG);
			}
			return Done("WriteTag", written ? IXNELIX_ERRORS.BKS_NO_ERROR : IXNELIX_ERRORS.BKS_READER_ERROR_WRITING_TAG);
		}

		// The LED hangs on the reader's first GPIO output.
		private void LightLed()
		{
			for (int i = 0; i < hNur.GetReaderInfo().numGpio; i++) {
				if (hNur.GetGPIOStatus(i).type == NurApi.GPIO_TYPE_OUTPUT) {
					hNur.SetGPIOStatus(i, true);
					return;
				}
			}
		}

		// An empty EPC means the one tag in the field; false when there is none or several.
		private bool OneTag(ref string epc)
		{
			if (epc != "")
				return true;
			try {
				TagStorage tags = Inventory();
				if (tags.Count != 1)
					return false;
				epc = ToHex(tags[0].epc);
				return true;
			} catch (Exception) {
				return false;
			}
		}

		public bool WriteAnyTag(string data, short mem_bank, short start)
		{
			string epc = "";
			if (!Connected())
				return Done("WriteAnyTag", IXNELIX_ERRORS.BKS_READER_NOT_CONNECTED);
			if (!OneTag(ref epc))
				return Done("WriteAnyTag", IXNELIX_ERRORS.BKS_READER_ERROR_WRITING_TAG);
			return WriteTag(epc, data, mem_bank, start);
		}

		public bool LockTag(string epc, short mem_bank)
		{
			uint[] masks = { NurApi.LOCK_ACCESSPWD | NurApi.LOCK_KILLPWD, NurApi.LOCK_EPCMEM, NurApi.LOCK_TIDMEM, NurApi.LOCK_USERMEM };
			if (!Connected())
				return Done("LockTag", IXNELIX_ERRORS.BKS_READER_NOT_CONNECTED);
			try {
				hNur.SetLockByEPC(0, FromHex(epc), masks[mem_bank], NurApi.LOCK_PERMALOCK);
			} catch (Exception) {
				return Done("LockTag", IXNELIX_ERRORS.BKS_READER_ERROR_WRITING_TAG);
			}
			return Done("LockTag", IXNELIX_ERRORS.BKS_NO_ERROR);
		}

		public bool ReadTags(ref string tags, int attempts)
		{
			if (!Connected())
				return Done("ReadTags", IXNELIX_ERRORS.BKS_READER_NOT_CONNECTED);
			try {
				TagStorage found = new TagStorage();
				for (int i = 0; i < attempts && found.Count == 0; i++)
					found = Inventory();
				if (found.Count == 0)
					return Done("ReadTags", IXNELIX_ERRORS.BKS_READER_ERROR_READING_TAGS);
				StringBuilder result = new StringBuilder();
				foreach (Tag tag in found) {
					result.Append(ToHex(tag.epc));
					if (settings.ReadTagsWithSign) {
						byte[] sign = hNur.ReadTagByEPC(0, false, tag.epc, NurApi.BANK_USER, 0, 2);
						result.Append(":" + (sign[0] << 8 | sign[1]));
					}
					result.Append(";");
				}
				tags = result.ToString();
			} catch (Exception) {
				return Done("ReadTags", IXNELIX_ERRORS.BKS_READER_ERROR_READING_TAGS);
			}
			return Done("ReadTags", IXNELIX_ERRORS.BKS_NO_ERROR);
		}

		public bool SignTag(ref string epc, int sign)
		{
			if (!Connected())
				return Done("SignTag", IXNELIX_ERRORS.BKS_READER_NOT_CONNECTED);
			if (!OneTag(ref epc))
				return Done("SignTag", IXNELIX_ERRORS.BKS_READER_ERROR_WRITING_TAG);
			return WriteTag(epc, ((ushort)sign).ToString("X4"), NurApi.BANK_USER, 0);
		}

		public bool ClearSign(ref string epc)
		{
			return SignTag(ref epc, 0);
		}

		public bool CheckTag(ref string epc, ref string data)
		{
			if (!Connected())
				return Done("CheckTag", IXNELIX_ERRORS.BKS_READER_NOT_CONNECTED);
			try {
				if (!OneTag(ref epc))
					return Done("CheckTag", IXNELIX_ERRORS.BKS_READER_ERROR_READING_TAGS);
				data = ToHex(hNur.ReadTagByEPC(0, false, FromHex(epc), NurApi.BANK_TID, 0, 12));
			} catch (Exception) {
				return Done("CheckTag", IXNELIX_ERRORS.BKS_READER_ERROR_READING_TAGS);
			}
			return Done("CheckTag", IXNELIX_ERRORS.BKS_NO_ERROR);
		}

		public bool SetGPO(short GPO_num, bool state)
		{
			if (!Connected())
				return Done("SetGPO", IXNELIX_ERRORS.BKS_READER_NOT_CONNECTED);
			try {
				hNur.SetGPIOStatus(GPO_num, state);
			} catch (Exception) {
				return Done("SetGPO", IXNELIX_ERRORS.BKS_ERROR_GETTING_READER_INFO);
			}
			return Done("SetGPO", IXNELIX_ERRORS.BKS_NO_ERROR);
		}

		public string GetGPI()
		{
			StringBuilder inputs = new StringBuilder();
			if (!Connected()) {
				Done("GetGPI", IXNELIX_ERRORS.BKS_READER_NOT_CONNECTED);
				return "";
			}
			try {
				for (int i = 0; i < hNur.GetReaderInfo().numGpio; i++) {
					NurApi.GpioStatus status = hNur.GetGPIOStatus(i);
					if (status.type == NurApi.GPIO_TYPE_INPUT)
						inputs.Append(status.state ? '1' : '0');
				}
			} catch (Exception) {
				Done("GetGPI", IXNELIX_ERRORS.BKS_ERROR_GETTING_READER_INFO);
				return "";
			}
			Done("GetGPI", IXNELIX_ERRORS.BKS_NO_ERROR);
			return inputs.ToString();
		}
	}
}
