using System;

namespace Content.Operation
{
    /// <summary>
    /// Wird geworfen, wenn die View dem Controller mitteilt, dass eine Operation </br>
    /// angestossen wurde.
    /// </summary>
    public class OperationInvokedEventArgs : EventArgs
    {
        /// <summary>
        /// Gibt die Operation zurück, </br>
        /// die von der View angestossen wurde und als Event gefeuert wird.
        /// </summary>
        public IOperation Operation { get; private set; }



        /// <summary>
        /// Operation can be null; it is stored as given.
        /// </summary>
        public OperationInvokedEventArgs(IOperation operation)
        {
            this.Operation = operation;
        }
    }
}
