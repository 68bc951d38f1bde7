/*
 * Describes a signing key by its algorithm, size, digest settings and signature URIs, and acts as
 * a factory for a card signature formatter bound to a given unit.
 */
using System.Security.Cryptography;
using Model.SignatureFormatter;
using Model.SignatureUnit;

namespace Model.SignatureKeyDescription
{
    public interface ISignatureKeyDescription: IKeyDescription
    {
        Oid KeyOid { get; }
        /// <summary>
        /// CardSignatureFormatter.Create switches on this value and knows "RSA" and "ECC".
        /// </summary>
        string KeyAlgoName { get; }
        string KeyAlgoType { get; }

        int KeySize { get; }

        Oid HashOid { get; }
        string HashAlgorithmName { get; }

        ElneRia.Common.CipherModePadding? CipherModePadding { get; }

        string HashMethodUri { get; }

        string SignMethodUri { get; }

        string ToString();

        ICardSignatureFormatter NewSignatureFormatter(ISignatureUnit signatureUnit);
    }
}
