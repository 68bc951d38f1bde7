/*
 * Describes an RSA signing key by its length in bits, shown as the algorithm name and the size
 * joined by a dash.
 */
namespace Model.SignatureUnit
{
    public class RsaKeyDescription : IKeyDescription
    {
        public RsaKeyDescription(int keyLength)
        {
            this.keyLength = keyLength;
        }

        private int keyLength;

        public string AlgorithmName
        {
            get
            {
                return "RSA";
            }
        }

        public string SizeDescription
        {
            get
            {
                // A key length of 2048 gives "2048 bit", so ToString yields "RSA - 2048 bit".
                return string.Format("{0} bit", this.keyLength);
            }
        }

        public override string ToString()
        {
            return string.Format("{0} - {1}", this.AlgorithmName, this.SizeDescription);
        }
    }
}
