/*
 * Operation that unblocks a signature unit's password with its PUK. The unit must implement
 * IHasPUK and, if it also has a transport PIN, must already be activated.
 */
using Quatenix.Log;
using System;

namespace Content.Operation
{
    public class UnblockPassword : IOperation<Model.SignatureUnit.ISignatureUnit>
    {
        public void Invoke(object arg)
        {
            Invoke((Model.SignatureUnit.ISignatureUnit)arg);
        }

        public bool IsCompatibleWith(object arg)
        {
            return IsCompatibleWith((Model.SignatureUnit.ISignatureUnit)arg);
        }

        public void Invoke(Model.SignatureUnit.ISignatureUnit arg)
        {
            // This is a direct cast, so a unit without IHasPUK throws InvalidCastException;
            // IsCompatibleWith returns false for such units.
            Model.SignatureUnit.IHasPUK card = (Model.SignatureUnit.IHasPUK) arg;
            card.UnblockPassword();
        }

        public bool IsCompatibleWith(Model.SignatureUnit.ISignatureUnit arg)
        {
            if (arg is Model.SignatureUnit.IHasPUK)
            {
                try
                {
                    if (arg is Model.SignatureUnit.IHasTransportPin)
                    {
                        return !(((Model.SignatureUnit.IHasTransportPin)arg).IsTransportProtected());
                    }
                }
                catch (Exception e)
                {
                    // If the transport check throws, the exception is logged and the PUK-capable
                    // unit is treated as compatible.
                    Logger.Instance.DebugFormat("Encountered Exception while determining TransportProtection: {0}", e.Message);
                }
                return arg != null;
            }
            else
            {
                return false;
            }
        }


        public string Title
        {
            get { return "Unblock the signature password"; }
        }

        public int Order
        {
	        get 
	        {
                return 7;
	        }
        }
    }
}
