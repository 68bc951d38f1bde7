namespace Model.SignatureUnit
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using Quatenix;
    using Quatenix.Log;
    using ElneRia.Common;
    using Model.SignatureKeyDescription;
    using Mono.Security;
    using SmartCard;
    using SmartCard.Iso7816;

    /// <summary>
    /// Provides a common base for signature applications and their corresponding signature units.
    /// </summary>
    public abstract class SmartCardSignatureApplicationUnit : ISignatureUnit
    {
        /// <summary>
        /// PIN ID
        /// </summary>
        private byte pinId;

        /// <summary>
        /// Minimum PIN length (bytes).
        /// </summary>
        private int minPinLength;

        /// <summary>
        /// Maximum PIN length (bytes).
        /// </summary>
        private int maxPinLength;

        /// <summary>
        /// Padding character used when sending APDU credentials.
        /// </summary>
        protected byte? pinPaddingCharacter;

        private IEnumerable<byte> signatureDf;

        private IEnumerable<byte> certificateEf;

        private string cardReaderName;

        private X509Certificate2 userCertificate;

        private ISignatureKeyDescription signKey;

        protected Iso7816Card card;


        /// <summary>
        /// Gets or sets the card's DF file with certificates
        /// </summary>
        protected IEnumerable<byte> CertificateDf { get; set; }

        /// <summary>
        /// Gets or sets the card's EF files with Prirero certificates
        /// </summary>
        protected IEnumerable<byte[]> GTCertEfIds { get; set; }

        /// <summary>
        /// Initializes the signature application unit
        /// </summary>
        /// <param name="readerName">The card's reader name</param>
        /// <param name="signatureApplicationDf">The signature application's DF file identifier</param>
        /// <param name="certificateFileId">The certificate's EF file identifier</param>
        /// <param name="pinId">The ID of the PIN within the card</param>
        /// <param name="minPinLength">The minimum length of the PIN (bytes)</param>
        /// <param name="maxPinLength">The maximum length of the PIN (bytes)</param>
        /// <param name="pinPaddingCharacter">The character used to pad the PIN when sent as APDU message.</param>
        public SmartCardSignatureApplicationUnit(string readerName, IEnumerable<byte> signatureApplicationDf, IEnumerable<byte> certificateFileId, byte pinId, int minPinLength, int maxPinLength, byte? pinPaddingCharacter)
        {
            // This must be assigned before CertificateDf is defaulted from it below.
            this.signatureDf = signatureApplicationDf;
            this.pinId = pinId;
            // The range must be positive with min <= max. 6..12 passes, while 0..12 or 13..12
            // throws.
            if (maxPinLength <= 0) {
                throw new ArgumentException("Maximum pin length must be positive.", "maxPinLength");
            }
            if (minPinLength <= 0) {
                throw new ArgumentException("Minimum pin length must be positive.", "minPinLength");
            }
            if (minPinLength > maxPinLength) {
                throw new ArgumentException("Minimum pin length must not be larger than the maximum pin length.", "minPinLength");
            }
            this.minPinLength = minPinLength;
            this.maxPinLength = maxPinLength;
            this.pinPaddingCharacter = pinPaddingCharacter;
            this.certificateEf = certificateFileId;

            this.cardReaderName = readerName;
            // CertificateDf defaults to the signature DF. Subclasses may replace it after this
            // constructor returns.
            this.CertificateDf = signatureDf;
        }

        /// <summary>
        /// Gets the card currently managed by this unit.
        /// This substitutes access to the underlying SmartCardProxy model's card.
        /// </summary>
        protected Iso7816Card Card
        {
            get
            {
                // Every access opens a new connection that the caller must dispose.
                return SmartCardFactory.CreateSmartcard(this.cardReaderName, false);
            }
        }

        /// <summary>
        /// Signs the given hash using this signature unit.
        /// </summary>
        public IEnumerable<byte> SignHash(HashAlgorithm hash, CipherModePadding? cm)
        {
            // HashAlgorithm.Hash throws if no hash has been computed on the instance yet.
            return SignHash(hash.Hash, hash, cm);
        }

        /// <summary>
        /// Signs the given hash using this signature unit.
        /// </summary>
        public IEnumerable<byte> SignHash(IEnumerable<byte> hash, HashAlgorithm hashAlgorithm, CipherModePadding? cipherModePadding)
        {
            try {
                var prefixedHash = new List<byte>();
                // With no padding the bare hash is sent. PKCS1 is the only padding accepted and
                // any other value throws.
                if (cipherModePadding.HasValue) {
                    if (cipherModePadding == CipherModePadding.PKCS1) {
                        foreach (Type t in Iso7816Card.HashSignaturePrefix.Keys) {
                            // The prefix is picked by the runtime type of hashAlgorithm. A hash
                            // whose type has no entry gets no prefix.
                            if (t.IsInstanceOfType(hashAlgorithm) || hashAlgorithm.GetType().IsSubclassOf(t)) {
                                prefixedHash.AddRange(Iso7816Card.HashSignaturePrefix[t]);
                            }
                        }
                    }
                    else {
                        throw new NotSupportedException("I can only handle PKCS#1 padding at the moment.");
                    }
                }

                // The hash always follows the prefix, giving prefix bytes + hash bytes.
                prefixedHash.AddRange(hash.ToArray());

                using (Iso7816Card card = this.Card) {
                    // Verify PIN
                    if (!this.VerifyPin()) {
                        throw new PinVerificationFailureException();
                    }

                    // Set correct signature algorithm
                    card.SetCorrectSE(cipherModePadding);

                    // Sign the hash
                    byte[] signedHash = card.ComputeSignature(prefixedHash.ToArray());

                    Logger.Instance.DebugFormat("sig : {0}", signedHash.Vector2HexstringSimple());

                    return signedHash;
                }
            }
            catch (PinVerificationFailureException) {
                // Back-propagate the exception
                throw;
            }
            catch (Exception e) {
                Logger.Instance.DebugFormat("Exception while creating signature: {0}", e);
                UI.ShowMessage("An unexpected error occured during the signature process.");
                // Null means no signature. The user has already been shown a message.
                return null;
            }
        }

        /// <summary>
        /// Sets the PIN of the user.
        /// </summary>
        protected bool SetPin(byte pinId, string pinName, int pinLengthMin, int pinLengthMax)
        {
            try {
                Logger.Instance.DebugFormat("Changing the {0}.", pinName);

                using (Iso7816Card card = this.Card) {
                    if (card == null) {
                        throw new InvalidOperationException("Cannot find a proper smartcard.");
                    }

                    // This message should really be given by the card in response to the respective operations (TMs)
                    ModifyMessages pinMsg = new ModifyMessages(pinName);
                    /* Sets a PIN on the card. If the card was not activated (NEW), this is the first change
                     * operation and will be the user PIN.
                     * If the card was activated with its Transport PIN before, the first modification operation
                     * (or the verifification operation with an empty PIN) will set the user PIN. */
                    return SmartCard.UserInterface.PinPad.ModifyPin.ChangePin(card, pinId, pinLengthMin, pinLengthMax, this.pinPaddingCharacter, false /* Allow zero old length PIN */, UI, pinMsg);
                }
            }
            catch (Exception e) {
                Logger.Instance.DebugFormat("Exception while setting the PIN {0}: {1}", pinName, e);
                UI.ShowMessage("An unexpected error occured while setting the PIN.");

                return false;
            }
        }

        /// <summary>
        /// Changes the current user password.
        /// </summary>
        public void ChangePassword()
        {
            try {
                Logger.Instance.Debug("Changing the PIN.");

                using (Iso7816Card card = this.Card) {
                    if (card == null) {
                        throw new InvalidOperationException("Cannot find a proper smartcard.");
                    }

                    // Select the signature application
                    try {
                        // If selection fails, the user is told and no PIN prompt is shown.
                        card.SelectFile(this.signatureDf);
                    }
                    catch (Exception e) {
                        Logger.Instance.DebugFormat("Exception while selecting the signature application: {0}", e);
                        UI.ShowMessage("Signature application not found.");
                        return;
                    }

                    Logger.Instance.Debug("Signature DF selected.");

                    // This message should really be given by the card in response to the respective operations (TMs)
                    ModifyMessages pinMsg = new ModifyMessages();
                    // Sets a PIN on the card. If the card was not activated (NEW), this is the first change
                    // operation and will be the user PIN.
                    // If the card was activated with its Transport PIN before, the first modification operation
                    // (or the verifification operation with an empty PIN) will set the user PIN.
                    SmartCard.UserInterface.PinPad.ModifyPin.ChangePin(card, this.pinId, this.minPinLength, this.maxPinLength, this.pinPaddingCharacter, true, UI, pinMsg);
                }
            }
            catch (Exception e) {
                Logger.Instance.DebugFormat("Exception while changing the password: {0}", e);
                UI.ShowMessage("An unexpected error occured while changing the PIN.");
            }
        }

        /// <summary>
        /// Gets the certificate on the card.
        /// Might cache the certificate for future use.
        /// </summary>
        public X509Certificate2 UserCertificate
        {
            get
            {
                // Only a successful read is cached. After a failure the field stays null, so the
                // next access reads the card again.
                if (this.userCertificate == null) {
                    // This assigns the card field, so this.card below is this same connection.
                    using (card = Card) {
                        byte[] lastMFPath = null;
                        try {
                            // Save previous file path
                            lastMFPath = card.SendAPDU(new Apdu(0x00, 0xca, 0x01, 0x87, 0x02, null), "Get path of CDF");

                            // Select the CDF
                            card.SelectMF();
                            card.SelectFile(this.CertificateDf);
                            card.SelectFileInCurrentDirectory(this.certificateEf);

                            byte[] cert = this.card.ReadBinary();

                            // Some cards (e.g. D-Trust) append invalid data at the end of the contents.
                            Tuple<byte, IEnumerable<byte>> firstEntry = TlvParser.ParseTLVEntry(cert);
                            // Only the first TLV entry is kept and re-encoded with its tag and
                            // value, so trailing bytes are dropped.
                            cert = (new ASN1(firstEntry.Item1, firstEntry.Item2.ToArray()).GetBytes());

                            // Retrieve the user certificate
                            this.userCertificate = new X509Certificate2(cert);
                            // signKey is set only together with a successfully read certificate.
                            // KeyInfo and GetSignKey stay null until then.
                            signKey = ASignatureKeyDescription.GetSignatureKey(userCertificate);
                        }
                        catch (Exception e) {
                            Logger.Instance.DebugFormat("Error reading the certificate: {0}", e);
                            this.userCertificate = null;
                        }
                        finally {
                            // Restore previous file path
                            try {
                                // If the saved path could not be read, the MF is selected instead.
                                // Restore errors are ignored.
                                if (lastMFPath == null) {
                                    card.SelectMF();
                                }
                                else {
                                    card.SelectFile(lastMFPath);
                                }
                            }
                            catch {
                            }
                        }
                    }
                }
                else {
                    Logger.Instance.Debug("Accessing the cached user certificate.");
                }

                return this.userCertificate;
            }
        }

        /// <summary>
        /// Retrieves a certificate chain consisting of the user certificate and the Prirero CA certificate.
        /// The latter resides on the smartcard and doesn't need to be added manually.
        /// </summary>
        /// <returns>The user certificate followed by the CA certificates read from the card.</returns>
        public virtual List<X509Certificate2> GetCertificateChain()
        {
            // The first entry is null when the user certificate cannot be read.
            var result = new List<X509Certificate2>();

            // User
            result.Add(this.UserCertificate);

            using (Iso7816Card card = this.Card) {
                byte[] lastMFPath = null;
                try {
                    // Save the previous file path
                    lastMFPath = card.SendAPDU(new Apdu(0x00, 0xca, 0x01, 0x87, 0x02, null), "Get path of CDF");

                    // Retrieve the prirero certifificates
                    foreach (byte[] certificateFileId in this.GTCertEfIds) {
                        try {
                            // Select the CDF
                            card.SelectMF();
                            card.SelectFile(this.CertificateDf);
                            card.SelectFileInCurrentDirectory(certificateFileId);

                            byte[] cert = card.ReadBinary();

                            // Some cards (e.g. D-Trust) append invalid data at the end of the contents.
                            Tuple<byte, IEnumerable<byte>> firstEntry = TlvParser.ParseTLVEntry(cert);
                            cert = (new ASN1(firstEntry.Item1, firstEntry.Item2.ToArray()).GetBytes());

                            // Retrieve the CA certificate
                            result.Add(new X509Certificate2(cert));
                        }
                        catch (Exception e) {
                            Logger.Instance.DebugFormat("Error while reading certs {0}", e.Message);
                        }
                    }
                }
                catch (Exception e) {
                    Logger.Instance.DebugFormat("Error reading the certificates: {0}", e);
                }
                finally {
                    // Restore the previous file path
                    try {
                        if (lastMFPath == null) {
                            card.SelectMF();
                        }
                        else {
                            card.SelectFile(lastMFPath);
                        }
                    }
                    catch {
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Gets or sets a value indicating whether to cache the password.
        /// </summary>
        public bool CachePassword
        {
            get
            {
                // Both accessors always throw.
                throw new NotSupportedException();
            }

            set
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Gets or sets the UI.
        /// </summary>
        public SmartCard.UserInterface.PinPad.IPinEntryUI UI { get; set; }

        public virtual IKeyDescription KeyInfo
        {
            get
            {
                // Null until UserCertificate has been read successfully.
                return signKey;
            }
        }

        public ISignatureKeyDescription GetSignKey()
        {
            return signKey;
        }

        /// <summary>
        /// Verifies the PIN of the user.
        /// </summary>
        private bool VerifyPin()
        {
            // All failures return false, including a missing card and a missing application, so
            // SignHash maps every failure to one exception.
            try {
                using (Iso7816Card card = this.Card) {
                    if (card == null) {
                        throw new InvalidOperationException("Cannot find a proper smartcard.");
                    }

                    // Select the signature application
                    try {
                        card.SelectFile(this.signatureDf);
                    }
                    catch (Exception e) {
                        Logger.Instance.DebugFormat("Exception while selecting the signature application: {0}", e);
                        UI.ShowMessage("Signature application not found.");
                        return false;
                    }

                    // Verify the PIN
                    VerifyMessages verifyMsg = new VerifyMessages("Please enter the signature PIN.", "PIN verified.", "Pin verification failed", "PIN verification cancelled.", "A timeout occured.");
                    // Uses the PIN key reference and length range given to the constructor.
                    PinVerificationResult pinVerification = SmartCard.UserInterface.PinPad.VerifyPin.PinVerification(card, this.pinId, this.minPinLength, this.maxPinLength, this.pinPaddingCharacter, UI, verifyMsg);

                    if (!pinVerification) {
                        string msg = "The PIN you entered was not valid";
                        // The error type is appended to the message for every failure except a
                        // blocked PIN.
                        if (pinVerification.Error != PinVerificationResult.ErrorType.Blocked) {
                            msg += string.Format("({0})", pinVerification.Error);
                        }
                        UI.ShowMessage(msg);
                        return false;
                    }

                    Logger.Instance.Debug("Current PIN successfully validated.");
                    return true;
                }
            }
            catch (Exception e) {
                Logger.Instance.DebugFormat("Exception while verifying pin: {0}", e);
                UI.ShowMessage("An unexpected error occured while verifying the PIN.");
                return false;
            }
        }
    }
}
