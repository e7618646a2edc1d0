/*
 * Exception for running out of disk space; every constructor also shows a message box right away,
 * with the given message or a fixed default text.
 */
namespace PatchUtil
{
    using System;
    using System.Windows.Forms;

    public class InsufficialDiskSpaceException : Exception
    {
        public InsufficialDiskSpaceException()
        {
            MessageBox.Show("Insufficient disk space!");
        }

        public InsufficialDiskSpaceException(string message) : base(message)
        {
            MessageBox.Show(message);
        }

        public InsufficialDiskSpaceException(string message, Exception innerException) : base(message, innerException)
        {
            MessageBox.Show(message);
        }
    }
}
