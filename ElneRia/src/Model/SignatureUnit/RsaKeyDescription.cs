/*
 * Describes an RSA signing key for display by its bit length. A length of 2048 makes ToString
 * return "RSA - 2048 bit".
 */
namespace Model.SignatureUnit
{
    public class RsaKeyDescription : IKeyDescription
    {
        private int keyLength;

        public RsaKeyDescription(int keyLength)
        {
            this.keyLength = keyLength;
        }

        #region IKeyDescription Member

        public string AlgorithmName
        {
            get { return "RSA"; }
        }

        public string SizeDescription
        {
            // The length is shown as passed in, without checks, so 0 gives "0 bit".
            get { return string.Format("{0} bit", keyLength); }
        }

        #endregion

        public override string ToString()
        {
            return string.Format("{0} - {1}", AlgorithmName, SizeDescription);
        }
    }
}
