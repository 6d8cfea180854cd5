/*
 * Holds one named block of file data to send, with an MD5 hex checksum computed whenever the body
 * is assigned. It also builds a JSON header from the name, the declared length and the checksum.
 */
using Common.Util;
using System.Security.Cryptography;

namespace Common.Backup
{
    public class FileBlockToSend
    {
        public string Name = string.Empty;

        byte[] body;
        public byte[] Body
        {
            get
            {
                return body;
            }
            set
            {
                body = value;

                if (body != null)
                {
                    // Recomputed on every assignment; assigning null leaves the previous checksum
                    // in place.
                    this.Checksum = Common.Util.Functions.HexStr(MD5.Create().ComputeHash(body, 0, body.Length));
                }
            }
        }
        /// <summary>
        /// Set by callers, independently of Body.
        /// </summary>
        public int Length;

        public int FullLength
        {
            get
            {
                if (this.Body == null)
                {
                    return 0;
                }
                // Counts header characters, not encoded bytes; a 100-byte body with a 60-character
                // header gives 160.
                return this.Body.Length + this.ToJSONString().Length;
            }
        }
        public string Checksum { get; private set; }

        public string ToJSONString()
        {
            return "{" + string.Format("\"name\":\"{0}\", \"size\": {1}, \"checksum\":\"{2}\"", this.Name, this.Length, this.Checksum) + "}";
        }

    }
}
