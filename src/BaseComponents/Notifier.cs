/*
 * Abstract base for runtime notifiers: it holds a name, source, type and the Log instance passed
 * in, and each subclass implements Notify to act on a ResultGeneral.
 */
using System;
using ElneBex;
using ZennoTo.Interop;

namespace ZennoTo.BaseComponents
{
    public abstract class Notifier
    {
        #region プロパティ
        public string Name { get; set; }
        public NotifierSource Source { get; set; }
        public NotifierType Type { get; set; }
        #endregion


        public Log Log;

        public Notifier(ref Log log)
        {
            this.Log = log;
        }

        public Notifier(string name, NotifierSource source, NotifierType type, ref Log log)
        {
            this.Name = name;
            this.Source = source;
            this.Type = type;

            this.Log = log;

            // Only this constructor writes the instantiation line; the Log-only constructor leaves
            // Name, Source and Type at their defaults.
            Log.Write(Log.ERROR, string.Format("{0} (Notifier Object) : Notifier is instantiated.", this.Name), "Notifier::Notifier");
        }

        public abstract void Notify(ResultGeneral result);
    }
}
