// Stand-in for Qyoto's QtCore namespace (the Qt binding for Mono): the members the Qt view calls,
// done with Windows Forms.
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace QtCore
{
    public static class Qt
    {
        [Flags]
        public enum AlignmentFlag
        {
            AlignLeft = 0x1, AlignRight = 0x2, AlignHCenter = 0x4,
            AlignTop = 0x20, AlignBottom = 0x40, AlignVCenter = 0x80
        }

        public enum WindowModality { NonModal, WindowModal, ApplicationModal }

        [Flags]
        public enum WindowType
        {
            Widget = 0x0, Window = 0x1, Dialog = 0x3,
            FramelessWindowHint = 0x800, WindowStaysOnTopHint = 0x40000
        }

        public enum AspectRatioMode { IgnoreAspectRatio, KeepAspectRatio, KeepAspectRatioByExpanding }

        public enum TextFormat { PlainText, RichText, AutoText }
    }

    /// <summary>
    /// Marks a method that a signal may be connected to.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class Q_SLOT : Attribute
    {
    }

    public class QSize
    {
        public int Width { get; private set; }
        public int Height { get; private set; }

        public QSize(int width, int height)
        {
            Width = width;
            Height = height;
        }
    }

    public class QByteArray
    {
        internal readonly byte[] Data;

        public QByteArray(byte[] data)
        {
            Data = data;
        }
    }

    public class QEventArgs<T> : EventArgs
    {
        public T Event { get; private set; }

        public QEventArgs(T e)
        {
            Event = e;
        }
    }

    public static class QEventLoop
    {
        public enum ProcessEventsFlag { AllEvents = 0 }
    }

    /// <summary>
    /// Signals and slots: a signal string such as "clicked()" names a Windows Forms event of the
    /// sender, a slot string the receiver's [Q_SLOT] method.
    /// </summary>
    public class QObject
    {
        public static string SIGNAL(string signal)
        {
            return "2" + signal;
        }

        public static string SLOT(string slot)
        {
            return "1" + slot;
        }

        public static bool Connect(QObject sender, string signal, QObject receiver, string slot)
        {
            string name = slot.Substring(1, slot.IndexOf('(') - 1);
            var method = receiver.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .First(m => m.Name == name && m.GetCustomAttributes(typeof(Q_SLOT), true).Any());
            sender.ConnectSignal(signal.Substring(1), arguments => method.Invoke(receiver, arguments.Take(method.GetParameters().Length).ToArray()));
            return true;
        }

        /// <summary>
        /// Hooks the named signal of this object to the slot; each widget knows its own signals.
        /// </summary>
        protected virtual void ConnectSignal(string signal, Action<object[]> slot)
        {
            throw new NotSupportedException(GetType().Name + " has no signal " + signal);
        }
    }

    /// <summary>
    /// The application: the thread that makes it is the GUI thread, on which every widget call
    /// from another thread runs.
    /// </summary>
    public class QCoreApplication : QObject
    {
        private static Control marshal;

        public QCoreApplication(string[] args)
        {
            if (marshal == null)
            {
                marshal = new Control();
                marshal.CreateControl();
                var handle = marshal.Handle;
            }
        }

        public static void ProcessEvents(QEventLoop.ProcessEventsFlag flags)
        {
            Invoke(Application.DoEvents);
        }

        public static void Invoke(Action action)
        {
            Invoke<object>(() => { action(); return null; });
        }

        public static T Invoke<T>(Func<T> function)
        {
            if (marshal != null && marshal.InvokeRequired)
                return (T)marshal.Invoke(function);
            return function();
        }
    }
}
