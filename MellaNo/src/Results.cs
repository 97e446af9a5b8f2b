/*
 * Containers pairing a GTIN with per-tag SGTIN, EPC and TID strings.
 */
namespace MellaNo
{
    public class Result
    {
        public string GTIN;
        public count[] CNTS = new count[1];
    }

    public class count
    {
        public string SGTIN;
        public string EPC;
        public string TID;
    }
}
