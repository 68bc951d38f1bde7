/*
 * Exposes the system's card readers as models through one shared instance. ModelNames lists every
 * reader. GetModel wraps a reader name in a new CardReaderModel on each call, without checking the
 * name against the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SmartCard;
using SmartCard.CardOS;
using SmartCard.CardOS.CardOS5x;
using SmartCard.Iso7816;
using Quatenix;

namespace Model
{
    public class SmartCardProvider : IModelProvider
    {

        private SmartCardProvider() { }

        private static SmartCardProvider instance = new SmartCardProvider();

        public static SmartCardProvider Instance { get { return instance; } }

        #region IModelProvider Member

        public IEnumerable<string> ModelNames
        {
            get
            {
                return CardReader.ReaderList;
            }
        }

        public string Title
        {
            get { return "Smartcards"; }
        }

        [System.CLSCompliant(false)]
        public IModel GetModel(string modelName)
        {
            IModel card = new CardReaderModel(modelName);
            return card;
        }

        [System.CLSCompliant(false)]
        public IModel DefaultModel
        {
            get
            {
                var readerswithcard = CardReader.ReaderListWithCard;
                // The first reader holding a card wins, even when readers without a card come
                // earlier in the full list. If none holds a card, the first reader of any kind is
                // used, and null is returned when there is no reader at all.
                if(readerswithcard.Any()) return GetModel(readerswithcard.First());

                var allreader = ModelNames;
                if (allreader.Any()) return GetModel(ModelNames.First());
                return null;
            }
        }

        #endregion
    }
}
