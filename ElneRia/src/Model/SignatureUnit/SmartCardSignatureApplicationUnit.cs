/*
 * Provides shared signing, PIN handling and certificate reading for a signature application on an
 * ISO 7816 card. It is configured with DF and EF IDs, a PIN reference, a length range and a
 * padding byte. No card object is kept between calls: the Card property asks the factory for a new
 * one by reader name, and each operation disposes it. SignHash builds the data, runs VerifyPin,
 * sets the security environment and asks the card for the signature. Certificate reads save the
 * current path with a GET DATA command, select the certificate files starting from the master
 * file, and restore that path afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SmartCard.Iso7816;
using SmartCard.UserInterface.PinPad;
using SmartCard;
using Quatenix;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Quatenix.Log;
using SmartCard.Apdus.Commands;
using SmartCard.Transactions;
using Model.SignatureKeyDescription;
using ElneRia.Common;
using Tlv = Quatenix.TlvParser;
using Mono.Security;
namespace Model.SignatureUnit
{
    [CLSCompliant(false)]
    public abstract class SmartCardSignatureApplicationUnit : ISignatureUnit
    {
        /// <summary>
        /// DF holding the certificates. It defaults to the signature DF, and subclasses can replace
        /// it.
        /// </summary>
        protected IEnumerable<byte> CertificateDf { get; set; }
        /// <summary>
        /// EFs read by GetCertificateChain after the user certificate. The constructor does not set
        /// this; subclasses assign it.
        /// </summary>
        protected IEnumerable<byte[]> GTCertEfIds { get; set; }
        private IEnumerable<byte> signatureDf;
        private IEnumerable<byte> certificateEf;
        private byte pinId;
        private int minPinLength;
        private int maxPinLength;
        protected byte? pinPaddingCharacter;
        private string cardReaderName;
        /// <summary>
        /// Cache for UserCertificate. It stays null after a failed read, so the next access tries
        /// again.
        /// </summary>
        private X509Certificate2 userCertificate = null;
        /// <summary>
        /// Set only together with a successful certificate read, so KeyInfo and GetSignKey return
        /// null until then.
        /// </summary>
        private ISignatureKeyDescription signKey;
        /// <summary>
        /// Assigned by UserCertificate's using statement; the other members work on their own local
        /// card objects.
        /// </summary>
        protected Iso7816Card card;

        /// <summary>
        /// Checks the PIN length range before storing it: both bounds must be positive and min must
        /// not exceed max. So 6 and 12 pass, while 0 and 12, or 8 and 6, throw ArgumentException.
        /// </summary>
        public SmartCardSignatureApplicationUnit(string readerName, IEnumerable<byte> signatureApplicationDf, IEnumerable<byte> certificateFileId, byte pinId, int minPinLength, int maxPinLength, byte? pinPaddingCharacter)
        {
            this.signatureDf = signatureApplicationDf;
            this.pinId = pinId;
            if (!(maxPinLength > 0)) throw new ArgumentException("Maximum pin length must be positive.", "maxPinLength");
            if (!(minPinLength > 0)) throw new ArgumentException("Minimum pin length must be positive.", "minPinLength");
            if (minPinLength > maxPinLength) throw new ArgumentException("Minimum pin length must not be larger than the maximum pin length.", "minPinLength");
            this.minPinLength = minPinLength;
            this.maxPinLength = maxPinLength;
            this.pinPaddingCharacter = pinPaddingCharacter;
            this.certificateEf = certificateFileId;
            this.cardReaderName = readerName;
            // Certificates are looked up in the signature DF unless a subclass sets CertificateDf
            // afterwards.
            this.CertificateDf = signatureDf;
        }

        /// <summary>
        /// Creates a new card object for the stored reader name on every read. Callers wrap it in
        /// using, so each operation owns and releases its own instance.
        /// </summary>
        protected Iso7816Card Card
        {
            get { return SmartCardFactory.CreateSmartcard(cardReaderName, false); }
        }

        #region ISignatureUnit Member

        /// <summary>
        /// Signs the finished hash value held by the algorithm object.
        /// </summary>
        public IEnumerable<byte> SignHash(HashAlgorithm hash, CipherModePadding? cm)
        {
            return SignHash(hash.Hash, hash, cm);
        }

        /// <summary>
        /// Builds the input for the card's signature command. With PKCS1 padding, the prefix stored
        /// for the hash algorithm's type comes first. With no padding, the hash is sent as is. For
        /// a 32-byte hash, the list holds the prefix followed by those 32 bytes.
        /// </summary>
        public IEnumerable<byte> SignHash(IEnumerable<byte> hash, HashAlgorithm hashAlgorithm, CipherModePadding? cipherModePadding)
        {
            try
            {
                var list = new List<byte>();
                // Any padding other than PKCS1 throws NotImplementedException, which the general
                // catch below turns into a message and a null result.
                if (cipherModePadding != null)
                {
                    if (cipherModePadding == CipherModePadding.PKCS1)
                    {
                        //Add padding manually as CardOS does not support this
                        foreach (var type in Iso7816Card.HashSignaturePrefix.Keys)
                        {
                            // Tests the algorithm object against each key type, and appends every
                            // matching prefix.
                            if (type.IsInstanceOfType(hashAlgorithm) || hashAlgorithm.GetType().IsSubclassOf(type))
                                list.AddRange(Iso7816Card.HashSignaturePrefix[type]);//Add padding at the beginning
                        }
                    }
                    else throw new NotImplementedException("I can only handle PKCS#1 padding at the moment.");

                }

                list.AddRange(hash.ToArray());
                using (var card = Card)
                {
                    // VerifyPin opens and disposes its own card object before SetCorrectSE and
                    // ComputeSignature run on this one. A failed check throws
                    // PinVerificationFailureException, which the first catch passes on to the
                    // caller.
                    if(!VerifyPin()) throw new PinVerificationFailureException();
                    card.SetCorrectSE(cipherModePadding);
                    var sig = card.ComputeSignature(list.ToArray());
                    Logger.Instance.DebugFormat("sig : {0}", sig.Vector2HexstringSimple());
                    return sig;
                }
            }catch(PinVerificationFailureException)
            {
                throw;
            }
            catch (Exception e)
            {
                // All other failures, including card errors, are logged and shown, and the caller
                // receives null instead of a signature.
                Logger.Instance.DebugFormat("Exception while creating signature: {0}", e.ToString());
                UI.ShowMessage("An unexpected error occured during the signature process.");
                return null;
            }
        }

        /// <summary>
        /// Lets the user set the secret given by pinId through the PinPad modify helper, with
        /// pinName used in the prompts. It returns the helper's result, or false when anything
        /// throws; this is what makes UseTransportPin prompt again. No DF is selected here.
        /// </summary>
        protected bool SetPin(byte pinId, String pinName, int pinLengthMin, int pinLengthMax)
        {
            try
            {
                Logger.Instance.DebugFormat("Changing the {0}.", pinName);
                using (var card = Card)
                {
                    if (card == null) throw new InvalidOperationException("Cannot find a proper smartcard.");

                    var customMessages = new ModifyMessages(pinName);

                    return ModifyPin.ChangePin(card, pinId, pinLengthMin, pinLengthMax, pinPaddingCharacter,false, UI, customMessages);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.DebugFormat("Exception while setting the PIN {0}: {1}", pinName, e.ToString());
                UI.ShowMessage("An unexpected error occured while setting the PIN.");
                return false;
            }
        }

        /// <summary>
        /// Changes the signature PIN after selecting the signature DF. A failed selection or any
        /// exception only produces a log entry and a UI message, and the caller receives no result.
        /// </summary>
        public void ChangePassword()
        {
            try
            {
                Logger.Instance.Debug("Changing the PIN.");
                using (var card = Card)
                {
                    if (card == null) throw new InvalidOperationException("Cannot find a proper smartcard.");

                    try
                    {
                        card.SelectFile(signatureDf);
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.DebugFormat("Exception while selecting the signature application: {0}", e.ToString());
                        UI.ShowMessage("Signature application not found.");
                        return;
                    }
                    Logger.Instance.Debug("Signature DF selected.");

                    ModifyMessages customMessages = new ModifyMessages();

                    ModifyPin.ChangePin(card, pinId, minPinLength, maxPinLength, pinPaddingCharacter, true, UI, customMessages);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.DebugFormat("Exception while changing the password: {0}", e.ToString());
                UI.ShowMessage("An unexpected error occured while changing the PIN.");

            }
        }

        
        /// <summary>
        /// Reads the user certificate on first access and caches it: select the master file, then
        /// CertificateDf, then the certificate EF inside it, and read the whole file.
        /// </summary>
        public X509Certificate2 UserCertificate
        {
            get
            {
                if (userCertificate == null)
                {
                    using (card = Card)
                    {
                        byte[] fmForDecompta = null;
                        try
                        {
                            // Saves the current path first so the finally block can restore it.
                            fmForDecompta =
                                 card.SendAPDU(new SmartCard.Apdu(
                                     cla: 0x00,
                                     ins: 0xCA,
                                     p1: 0x01,
                                     p2: 0x87,
                                     le: 2),//FM
                                     "Get path of CDF",false,false);
                            card.SelectMF();
                            card.SelectFile(CertificateDf);
                            card.SelectFileInCurrentDirectory(certificateEf);
                            byte[] certBytes = card.ReadBinary(false);
                            // The file content is parsed as a TLV entry and re-encoded from its
                            // tag and value, so only that one encoded entry reaches
                            // X509Certificate2.
                            var r = Tlv.ParseTLVEntry(certBytes);
                            certBytes = new ASN1(r.Item1, r.Item2.ToArray()).GetBytes();

                            userCertificate = new X509Certificate2(certBytes);
                            // Derives the key description from the certificate; this is the only
                            // place signKey is assigned.
                            signKey = ASignatureKeyDescription.GetSignatureKey(userCertificate);
                        }
                        catch (Exception e)
                        {
                            Logger.Instance.DebugFormat("Error reading the certificate: {0}", e.ToString());
                            // Resetting to null makes the next access retry the read.
                            userCertificate = null;
                        }
                        finally
                        {
                            try
                            {
                                if (fmForDecompta == null)
                                    card.SelectMF();
                                else
                                    card.SelectFile(fmForDecompta);
                            }
                            catch { }//Maybe card was removed or other exception
                        }
                    }
                }
                else Logger.Instance.Debug("Accessing the cached user certificate.");

                return userCertificate;
            }
        }

        /// <summary>
        /// Returns the user certificate followed by each certificate from GTCertEfIds that could be
        /// read, in list order. An EF that fails is logged and skipped. So with the four CardOS 5.x
        /// IDs and only 0x6301 and 0x6302 readable, the chain has three entries. The user
        /// certificate is added as UserCertificate returns it, which may be null.
        /// </summary>
        public virtual List<X509Certificate2> GetCertificateChain()
        {
            List<X509Certificate2> chain = new List<X509Certificate2>();
            chain.Add(this.UserCertificate);
            using(var card = Card)
            {
                byte[] fmForDecompta = null;
                try
                {
                    fmForDecompta =
                         card.SendAPDU(new SmartCard.Apdu(
                             cla: 0x00,
                             ins: 0xCA,
                             p1: 0x01,
                             p2: 0x87,
                             le: 2),//FM
                             "Get path of CDF",false,false);

                    foreach (var certEf in GTCertEfIds)
                    {
                        try
                        {
                            // Each pass starts again from the master file, so the selection for
                            // the next EF does not depend on how the previous one ended.
                            card.SelectMF();
                            card.SelectFile(CertificateDf);
                            card.SelectFileInCurrentDirectory(certEf);
                            var certBytes = card.ReadBinary(false);
                            var r = Tlv.ParseTLVEntry(certBytes);
                            certBytes = new ASN1(r.Item1, r.Item2.ToArray()).GetBytes();
                            chain.Add(new X509Certificate2(certBytes));
                        }
                        catch (Exception e)
                        {
                            Logger.Instance.DebugFormat("Error while reading certs {0}", e.Message);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Instance.DebugFormat("Error reading the certificates: {0}", e.ToString());
                }
                finally
                {
                    try
                    {
                        if (fmForDecompta == null)
                            card.SelectMF();
                        else
                            card.SelectFile(fmForDecompta);
                    }
                    catch { }//Maybe card was removed or other exception
                }
            }
            return chain;
        }

        public bool CachePassword
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public SmartCard.UserInterface.PinPad.IPinEntryUI UI { get; set; }

        public virtual IKeyDescription KeyInfo
        {
            get { return signKey; }
        }

        public ISignatureKeyDescription GetSignKey()
        {
            return signKey;
        }
        #endregion

        #region private methods

        /// <summary>
        /// Selects the signature DF and asks for the signature PIN through the PinPad helper, with
        /// the configured reference, length range and padding byte. Returns true only on successful
        /// verification. A missing DF, a failed or cancelled entry, or any exception each show a UI
        /// message and return false.
        /// </summary>
        private bool VerifyPin()
        {
            try
            {
                using (var card = Card)
                {
                    if (card == null) throw new InvalidOperationException("Cannot find a proper smartcard.");

                    try
                    {
                        card.SelectFile(signatureDf);
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.DebugFormat("Exception while selecting the signature application: {0}", e.ToString());
                        UI.ShowMessage("Signature application not found.");
                        return false;
                    }

                    var customMessages = new VerifyMessages(
                        "Please enter the signature PIN.",
                        "PIN verified.",
                        "Pin verification failed",
                        "PIN verification cancelled.",
                        "A timeout occured.");

                    PinVerificationResult result = SmartCard.UserInterface.PinPad.VerifyPin.PinVerification(
                        card,
                        pinId,
                        minPinLength,
                        maxPinLength,
                        pinPaddingCharacter,
                        UI,
                        customMessages);

                    if (!result)
                    {
                        string msg = "The PIN you entered was not valid";
                        // Cancellation shows the plain message; other errors append their type in
                        // parentheses.
                        if (result.Error != PinVerificationResult.ErrorType.Cancelled)
                            msg += String.Format("({0})", result.Error);
                        UI.ShowMessage(msg);
                        return false;
                    }

                    Logger.Instance.Debug("Current PIN successfully validated.");
                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.DebugFormat("Exception while verifying pin: {0}", e.ToString());
                UI.ShowMessage("An unexpected error occured while verifying the PIN.");
                return false;
            }
        }

        #endregion
    }
}
