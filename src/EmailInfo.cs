namespace SolraTor
{
    /// <summary>
    /// Holds per-message flags and text as plain mutable state, and no setter checks or changes
    /// another property, so Signed, Encrypted and Decrypted can hold any combination.
    /// </summary>
    public class EmailInfo
    {
        private bool _signed;
        private bool _encrypted;
        private bool _decrypted;
        /// <summary>
        /// Stays null until DecryptedText is assigned, whatever value Decrypted has.
        /// </summary>
        private string _decryryptedText;
        public bool Signed
        {
            get { return _signed; }
            set { _signed = value; }
        }
        public bool Encrypted
        {
            get { return _encrypted; }
            set { _encrypted = value; }
        }
        public bool Decrypted
        {
            get { return _decrypted; }
            set { _decrypted = value; }
        }
        public string DecryptedText
        {
            get { return _decryryptedText; }
            set { _decryryptedText = value; }
        }
    }
}
