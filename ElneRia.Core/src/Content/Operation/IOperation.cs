namespace Content.Operation
{
    /// <summary>
    /// Wrapper-Interface, welches ohne Typinformationen auskommt.
    /// Controller rufen Invoke(...) auf, wenn die View nicht typisiert ist (wenn von der View ein object an den Controller
    /// gepiped wird).
    /// </summary>
    public interface IOperation
    {
        /// <summary>
        /// Gibt den Titel der Operation zurück
        /// </summary>
        string Title
        {
            get;
        }

        /// <summary>
        /// Gibt an, in welcher Reihenfolge die Inhalte angezeigt werden sollen
        /// </summary>
        int Order
        {
            get;
        }

        /// <summary>
        /// Untyped entry point; typed operations are expected to cast to T.
        /// </summary>
        void Invoke(object arg);
        /// <summary>
        /// Should be checked before Invoke for untyped arguments.
        /// </summary>
        bool IsCompatibleWith(object arg);
    }

    public interface IOperation<T> : IOperation
    {
        void Invoke(T arg);
        bool IsCompatibleWith(T arg); 
    }
}
