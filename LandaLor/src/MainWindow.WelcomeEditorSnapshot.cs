/*
 * Declares, nested inside the main window, an immutable record that holds the welcome-screen
 * editor's whole state as one value, which can be kept, compared or copied as a unit.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Threading;
using WinPoint = System.Windows.Point;
namespace LandaLor
{
    public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// As a positional record, its generated constructor and deconstruction follow this exact
        /// parameter order. If two parameters of the same type are swapped, calls that pass
        /// arguments by position still compile but put values into the wrong properties, for
        /// example TitleX and TitleY. Named arguments avoid this. Equality compares every member by
        /// value, so two snapshots that differ only in LockOpacity are unequal. A with expression
        /// copies a snapshot and changes only the properties it names. Because it is sealed and
        /// private, no type can derive from it and no code outside MainWindow can use it.
        /// </summary>
        private sealed record WelcomeEditorSnapshot(
            string Reason,
            string EventKind,
            string WelcomeThemeKey,
            string Title,
            string Subtitle,
            string Bride,
            string Amp,
            string Groom,
            string DateText,
            string Cta,
            int TitleX,
            int TitleY,
            int SubX,
            int SubY,
            int BrideX,
            int BrideY,
            int AmpX,
            int AmpY,
            int GroomX,
            int GroomY,
            int DateX,
            int DateY,
            int CtaX,
            int CtaY,
            int TitleSize,
            int SubSize,
            int BrideSize,
            int AmpSize,
            int GroomSize,
            int DateSize,
            int CtaSize,
            string TitleFont,
            string SubFont,
            string BrideFont,
            string AmpFont,
            string GroomFont,
            string DateFont,
            string CtaFont,
            string TitleWeight,
            string SubWeight,
            string BrideWeight,
            string AmpWeight,
            string GroomWeight,
            string DateWeight,
            string CtaWeight,
            bool TitleItalic,
            bool SubItalic,
            bool BrideItalic,
            bool AmpItalic,
            bool GroomItalic,
            bool DateItalic,
            bool CtaItalic,
            bool TitleUnderline,
            bool SubUnderline,
            bool BrideUnderline,
            bool AmpUnderline,
            bool GroomUnderline,
            bool DateUnderline,
            bool CtaUnderline,
            string TitleColor,
            string SubColor,
            string BrideColor,
            string AmpColor,
            string GroomColor,
            string DateColor,
            string CtaColor,
            bool ShowTitle,
            bool ShowSub,
            bool ShowBride,
            bool ShowAmp,
            bool ShowGroom,
            bool ShowDate,
            bool ShowCta,
            bool ShowAlbum,
            string AlbumCorner,
            int AlbumW,
            int AlbumH,
            int AlbumX,
            int AlbumY,
            int AlbumRot,
            string LockCorner,
            int LockSize,
            int LockX,
            int LockY,
            int LockRot,
            int LockOpacity);
    }
}
