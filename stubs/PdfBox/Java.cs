// Stand-in for the Java class library as IKVM offers it to PDFBox's callers: the java.io,
// java.util and java.lang members that the PDF signing part calls, done with .NET.
using System.IO;

namespace java.io
{
    public class File
    {
        internal readonly string Path;

        public File(string path)
        {
            Path = path;
        }

        public bool exists()
        {
            return global::System.IO.File.Exists(Path);
        }

        /// <summary>
        /// Always true in this stub, even when there was no file, since .NET's File.Delete ignores
        /// a missing file; Java's delete returns false when nothing was deleted.
        /// </summary>
        public bool delete()
        {
            global::System.IO.File.Delete(Path);
            return true;
        }

        public bool createNewFile()
        {
            if (exists())
                return false;
            global::System.IO.File.Create(Path).Dispose();
            return true;
        }
    }

    public abstract class OutputStream
    {
        public abstract void write(byte[] b);

        public abstract void close();
    }

    public class FileOutputStream : OutputStream
    {
        private readonly Stream stream;

        public FileOutputStream(File file)
        {
            stream = new FileStream(file.Path, FileMode.Create, FileAccess.Write);
        }

        public override void write(byte[] b)
        {
            stream.Write(b, 0, b.Length);
        }

        public override void close()
        {
            stream.Dispose();
        }
    }

    /// <summary>
    /// Bytes to read; read gives -1 at the end.
    /// </summary>
    public class InputStream
    {
        private readonly Stream stream;

        internal InputStream(Stream stream)
        {
            this.stream = stream;
        }

        /// <summary>
        /// Gives -1 also when len is 0, unlike Java, which returns 0 then.
        /// </summary>
        public int read(byte[] b, int off, int len)
        {
            int read = stream.Read(b, off, len);
            return read == 0 ? -1 : read;
        }
    }
}

namespace java.util
{
    public class Date
    {
        internal readonly global::System.DateTime Time;

        /// <summary>
        /// Milliseconds since 1970-01-01 UTC.
        /// </summary>
        public Date(long milliseconds)
        {
            Time = new global::System.DateTime(1970, 1, 1, 0, 0, 0, global::System.DateTimeKind.Utc).AddMilliseconds(milliseconds);
        }
    }

    public class Calendar
    {
        internal global::System.DateTime Time { get; private set; }

        public static Calendar getInstance()
        {
            return new Calendar { Time = global::System.DateTime.UtcNow };
        }

        public void setTime(Date date)
        {
            Time = date.Time;
        }
    }
}

namespace java.lang
{
    public static class System
    {
        public static long currentTimeMillis()
        {
            return global::System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }
}
