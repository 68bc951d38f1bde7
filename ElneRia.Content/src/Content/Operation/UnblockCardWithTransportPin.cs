/*
 * Operation that activates a signature unit through its Transport PIN. It is offered only while
 * the unit implements IHasTransportPin and still reports transport protection, which is the
 * opposite of the condition ChangePassword and UnblockPassword use.
 */
using Quatenix.Log;
using System;

namespace Content.Operation
{
    public class UnblockCardWithTransportPin : IOperation<Model.SignatureUnit.ISignatureUnit>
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
            Model.SignatureUnit.IHasTransportPin card = arg as Model.SignatureUnit.IHasTransportPin;
            // Units without a transport PIN are rejected with InvalidOperationException before
            // UseTransportPin can be reached.
            if (!(arg is Model.SignatureUnit.IHasTransportPin))
            {
                throw new InvalidOperationException("The signature unit does not have a Transport PIN.");
            }
            card.UseTransportPin();
        }

        public bool IsCompatibleWith(Model.SignatureUnit.ISignatureUnit arg)
        {
            try
            {
                if (arg is Model.SignatureUnit.IHasTransportPin)
                {
                    return ((Model.SignatureUnit.IHasTransportPin)arg).IsTransportProtected();
                }
                // A unit without a transport PIN is never compatible, however the card would
                // answer.
                return false;
            }
            catch (Exception e)
            {
                // Any failure while asking the card counts as incompatible, so the operation is
                // hidden rather than offered on a unit that cannot be read.
                Logger.Instance.DebugFormat("Exception while determinig compatibility: {0}", e);
                return false;
            }
        }


        public string Title
        {
            get { return "Unblock card with Transport-PIN."; }
        }

        public int Order
        {
            get
            {
                return 5;
            }
        }
    }
}
