/*
 * Offers a password change for a signature unit, but only once the unit is out of transport
 * protection. The object overloads cast to ISignatureUnit and forward to the typed ones, so a
 * non-null argument of another type throws InvalidCastException.
 */
using Quatenix.Log;
using System;

namespace Content.Operation
{
    public class ChangePassword : IOperation<Model.SignatureUnit.ISignatureUnit>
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
            arg.ChangePassword();
        }

        public bool IsCompatibleWith(Model.SignatureUnit.ISignatureUnit arg)
        {
            try
            {
                if (arg is Model.SignatureUnit.IHasTransportPin)
                {
                    // Returns false while the unit still reports transport protection.
                    return !(((Model.SignatureUnit.IHasTransportPin)arg).IsTransportProtected());
                }
            }
            catch (Exception e)
            {
                Logger.Instance.DebugFormat("Encountered Exception while determining TransportProtection: {0}", e.Message);
            }
            // Reached for units without a transport PIN, or when the check threw. In both cases
            // only null is incompatible, so a failing check still offers the change.
            return arg != null;
        }

        public string Title
        {
            get { return "Change the signature password"; }
        }

        public int Order
        {
            get
            {
                return 6;
            }
        }
    }
}
