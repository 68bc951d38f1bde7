using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Content.Info
{
    #region IInfo
    /// <summary>
    /// Wrapper-Interface, welches ohne Typinformationen auskommt
    /// </summary>
    public interface IInfo
    {
        /// <summary>
        /// Title shown for this information block.
        /// </summary>
        string Title { get; }
        /// <summary>
        /// Gibt an, in welcher Reihenfolge die Informationen angezeigt werden sollen
        /// </summary>
        int Order { get; }

        /// <summary>
        /// Returns HTML for the given object. Callers should first check IsCompatibleWith.
        /// </summary>
        string GetInformation(object informationObject);
        bool IsCompatibleWith(object informationObject);
    }

    /// <summary>
    /// Interface, um Informationen zur Verfügung zu stellen, die HTML beinhalten
    /// </summary>
    public interface IInfo<T>: IInfo
    {
        string GetInformation(T informationObject);
        bool IsCompatibleWith(T informationObject);
    }

    /// <summary>
    /// Interface, um Informationen zur Verfügung zu stellen, die ein Bild beinhalten
    /// </summary>
    public interface IInfoWithImage : IInfo
    {
        IEnumerable<byte> Image { get; }

    }
    #endregion

    /// <summary>
    /// Abstrakte Klasse für einfache Info-Objecte, welche mittels eines Dictionaries Daten bereitstellen
    /// </summary>
    public abstract class TableInfo<T>: IInfo<T>
    {
        #region IInfo
        
        public abstract string Title { get; }
        public abstract int Order { get; }
        public string GetInformation(T informationObject)
        {
            string style = @"
table, tr, td { font-size:0.9em; border:0px; border-style:none; padding-left:0.7em; padding-right:0.7em; }";

            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat("<html><head><style>{0}</style></head><body>", style);
            stringBuilder.AppendLine("<table>");
            // Rows follow the dictionary's enumeration order, which is not guaranteed to be
            // insertion order.
            foreach (var pair in GetInformations(informationObject))
            {
                stringBuilder.AppendLine(string.Format("<tr><td>{0}</td> <td>{1}</td></tr>", pair.Key, pair.Value));
            }

            stringBuilder.AppendLine("</table>");
            stringBuilder.Append("</body></html>");
            return stringBuilder.ToString();
        }

        protected abstract Dictionary<string, string> GetInformations(T informationObject);
        #endregion

        public abstract bool IsCompatibleWith(T informationObject);

        #region IInfo

        public string GetInformation(object informationObject)
        {
            // Throws InvalidCastException for objects of the wrong type, and for null when T is a
            // value type.
            return GetInformation((T)informationObject);
        }

        public bool IsCompatibleWith(object informationObject)
        {
            // An object of another type is not compatible; null is still asked of the subclass.
            return (informationObject == null || informationObject is T) && IsCompatibleWith((T)informationObject);
        }
        #endregion
    }
}
