/*
 * Immutable records carry each live preview frame from raw bytes to bitmap, keeping its ticket.
 */
using System.Windows.Media.Imaging;

namespace LandaLor
{
    public partial class MainWindow
    {
        /// <summary>
        /// Record equality compares Bytes by array reference, not by content.
        /// </summary>
        private sealed record PendingLiveFrame(byte[] Bytes, long Ticket, object Sender);

        private sealed record DecodedLiveFrame(BitmapImage Bitmap, long Ticket);
    }
}
