/*
 * Exception with a message and optional cause, thrown by TsaHandler.
 */
using System;

namespace ElneRia.PdfSignature
{
    public class TsaException : Exception
    {
        public TsaException(string message) : base(message) { }
        public TsaException(string message, Exception cause) : base(message, cause) { }
    }
}
