/*
 * Declares a numbered set of error codes and the member contract for a reader wrapper; the file
 * holds no logic, so behaviour depends entirely on the implementing class.
 */
using System.Xml.XPath;
using System.Net.NetworkInformation;
using NurApiDotNet;
namespace SynoLin
{
	/// <summary>
	/// Codes run consecutively from 0 with no gaps, so each value can double as an array index.
	/// </summary>
	enum IXNELIX_ERRORS : int
	{
		BKS_NO_ERROR = 0,
		BKS_ALREADY_CONNECTED = 1,
		BKS_ERROR_CONNECT_LIBRARY = 2,
		BKS_ERROR_CONNECT_READER = 3,
		BKS_READER_NOT_CONNECTED = 4,
		BKS_READER_ERROR_READING_TAGS = 5,
		BKS_READER_ERROR_WRITING_TAG = 6,
		BKS_ERROR_GETTING_READER_INFO = 7,
		BKS_ALREADY_CLOSED = 8,
		BKS_ERROR_READER_VERSION = 9,
		BKS_BAD_LICENSE = 10,
		BKS_ERROR_START_INVENTORY = 11,
		BKS_BAD_POWER_VALUE = 12,
		/// <summary>
		/// Not an error itself: its value 13 equals the number of codes above it (0 through 12).
		/// </summary>
		BKS_LAST_ERROR_IDX = 13
	};


	/// <summary>
	/// Most members return bool; GetPower, GetError, ReadTagMemory and GetGPI return values
	/// directly, and ref string parameters let an implementation replace the caller's string.
	/// </summary>
	public interface IIxnelixMv
	{
		bool OpenReader(int repeats);
		bool CloseReader();
		bool ReadTags(ref string tags, int attempts);
		bool SignTag(ref string epc, int sign);
		bool ClearSign(ref string epc);
		bool CheckTag(ref string epc, ref string data);
		bool ReaderVersion(ref string version); // Возвращает версию прошивки
		bool SetPower(int power);
		int GetPower(); // Получает мощность
		byte GetError();
		string ReadTagMemory(short mem_bank, short start, short length);
		bool WriteTag(string target_epc, string data, short mem_bank, short start);
		bool WriteAnyTag(string data, short mem_bank, short start);
		bool LockTag(string epc, short mem_bank);
		bool CheckConnect();
		bool SetGPO(short GPO_num, bool state);
		string GetGPI();
	};
}
