/*
 * Declares the MainWindow partial class's internal references to WPF elements, grouped by shared
 * name prefixes. The using list imports both System.Drawing and WPF namespaces, which define
 * several types with the same names. The aliases make the bare name Color mean
 * System.Drawing.Color, and Image, Point and Ellipse mean their WPF types. Wpf- and
 * Drawing-prefixed aliases name the other clashing brushes and colours. None of the fields has an
 * initializer, so each one is null until it is assigned, and reading one before that throws
 * NullReferenceException. Because the fields are internal, any type in the same assembly can reach
 * them, not only this window.
 */
using System.ComponentModel;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Windows.Storage.Streams;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using System.Text.Json;
using System.Printing;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Runtime.CompilerServices;
using LandaLor.Views;
using System.Windows.Shapes;
using Microsoft.Win32;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Drawing.Text;
using System.ComponentModel.Design;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfLinearGradientBrush = System.Windows.Media.LinearGradientBrush;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using DrawingColor = System.Drawing.Color;
using DrawingBrushes = System.Drawing.Brushes;
using Color = System.Drawing.Color;
using Ellipse = System.Windows.Shapes.Ellipse;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;

namespace LandaLor
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        internal ListBox SidebarEventsList;
        internal Button BtnUpdateNotification;
        /// <summary>
        /// This Path is written fully qualified because System.IO, also imported, has its own Path
        /// type. The bare name would not compile here.
        /// </summary>
        internal System.Windows.Shapes.Path BtnUpdateNotificationPath;
        internal TextBlock BtnUpdateNotificationText;

        /// <summary>
        /// Dashboard containers, from the root StackPanel down to single cards. The KPI grid is a
        /// UniformGrid, which gives every child an equal-sized cell whatever that child's content
        /// size.
        /// </summary>
        internal StackPanel DashboardRootStack;
        internal Grid DashboardHeroTopGrid;
        internal Border DashboardHeroCtaWrap;
        internal System.Windows.Controls.Primitives.UniformGrid DashboardKpiGrid;
        internal Grid DashboardCommandDeckGrid;
        internal Border DashboardCommandLeftCard;
        internal Border DashboardCommandRightCard;
        internal Grid DashboardInsightsGrid;
        internal Border DashboardActivityCard;
        internal Border DashboardChartCard;

        internal Button SaveTemplateChangesBtn;
        internal Button SaveAsNewTemplateBtn;
        internal TextBlock DetailedTabsTitleText;
        internal TabControl EventAdminTabs;

        /// <summary>
        /// Welcome-editor references: one Border per editable item, two snap-guide Borders and an
        /// overlay Canvas. They also cover a gizmo made of four corner Grid-and-dot pairs, plus
        /// rotate and move groups that each have a stem, a knob and a circle.
        /// </summary>
        internal Slider SldWelcomeTextFontSize;
        internal Grid WelcomeEditorGrid;
        internal MediaElement WelcomeEditorVideo;
        internal Border WelcomeSnapGuideV;
        internal Border WelcomeSnapGuideH;
        internal Canvas WelcomeSnapOverlayCanvas;
        internal Border WelcomeEditorTitleItem;
        internal Border WelcomeEditorSubtitleItem;
        internal Border WelcomeEditorBrideItem;
        internal Border WelcomeEditorAmpItem;
        internal Border WelcomeEditorGroomItem;
        internal Border WelcomeEditorDateItem;
        internal Border WelcomeEditorCtaItem;
        internal Border WelcomeEditorAlbumItem;
        internal Border WelcomeEditorLockItem;
        internal Canvas WelcomeGizmoCanvas;
        internal Grid WelcomeGizmoBox;
        internal Border WelcomeGizmoBodyDrag;
        internal Grid WelcomeCornerTL;
        internal Border WelcomeCornerDotTL;
        internal Grid WelcomeCornerTR;
        internal Border WelcomeCornerDotTR;
        internal Grid WelcomeCornerBL;
        internal Border WelcomeCornerDotBL;
        internal Grid WelcomeCornerBR;
        internal Border WelcomeCornerDotBR;
        internal StackPanel WelcomeGizmoHandlesHost;
        internal Grid WelcomeGizmoRotateGroup;
        internal Border WelcomeGizmoRotateStem;
        internal Grid WelcomeGizmoRotateKnob;
        internal Border WelcomeGizmoRotateCircle;
        internal Grid WelcomeGizmoMoveGroup;
        internal Border WelcomeGizmoMoveStem;
        internal Grid WelcomeGizmoMoveKnob;
        internal Border WelcomeGizmoMoveCircle;
        internal System.Windows.Shapes.Path WelcomeGizmoMoveIcon;
        internal Border WelcomeGizmoHudPill;
        internal TextBlock TxtWelcomeGizmoHud;
        internal Button BtnWelcomeHandMode;
        internal Button BtnWelcomeSnapToggle;
        internal Button BtnWelcomePrecisionToggle;

        /// <summary>
        /// Live-view elements share a single Grid host, with a Canvas for overlays and separate
        /// Borders for the close button, the recording badge and the thumbnails.
        /// </summary>
        internal Grid LiveViewPreviewGrid;
        internal Border LiveViewClosePreviewButton;
        internal Border LiveViewRecBadge;
        internal Canvas LiveViewOverlayCanvas;
        internal Border LiveViewThumbnailsBox;

        /// <summary>
        /// WPF always clamps Slider.Value between that slider's Minimum and Maximum. Code that
        /// reads any of these sliders can therefore rely on that range, whatever value was set.
        /// </summary>
        internal Slider SldBeautySmooth;
        internal Slider SldBeautyBrighten;
        internal Slider SldBeautyBlemish;
        internal Slider SldAdminFilterIntensity;
        internal Image BeautyAfterImage;
        internal Canvas BeautySplitCanvas;
        internal Border BeautySplitDividerLine;
        internal Border BeautySplitHandle;
        internal Slider SldEditFilterIntensity;
        internal Slider SldEditFilterBrightness;
        internal Slider SldEditFilterContrast;
        internal Slider SldEditFilterTemperature;

        internal Canvas SharingEditorCanvas;
        internal Canvas SharingMoveHandleLayer;
        /// <summary>
        /// This Rectangle is fully qualified because System.Drawing, also imported, defines a
        /// Rectangle struct with the same name.
        /// </summary>
        internal System.Windows.Shapes.Rectangle SharingMoveStem;
        internal Grid SharingMoveHandle;
        internal Canvas SharingSnapGuideCanvas;

        internal TextBox LibrarySearchBox;

        /// <summary>
        /// Print-side references: two printer-select buttons and six adjustment sliders. They also
        /// include a toast made of a Border holding an icon TextBlock and a message TextBlock.
        /// </summary>
        internal Button BtnSelectPrinter1;
        internal Button BtnSelectPrinter2;
        internal Slider SldPrintTint;
        internal Slider SldPrintTemp;
        internal Slider SldPrintBright;
        internal Slider SldPrintContrast;
        internal Slider SldPrintSat;
        internal Slider SldPrintGamma;
        internal Border PrintToastBorder;
        internal TextBlock PrintToastIcon;
        internal TextBlock PrintToastText;

        /// <summary>
        /// PasswordBox.Password is not a dependency property, so it cannot be data-bound. Code that
        /// needs the PIN has to read it through this reference.
        /// </summary>
        internal PasswordBox EventInfoPinPasswordBox;
        internal DatePicker EventInfoDatePicker;
        internal Border EventInfoBookingOptions;

        /// <summary>
        /// Typed as the PhotoLayoutEditorView control from LandaLor.Views rather than a base
        /// element type. Its own members can be called without a cast.
        /// </summary>
        internal PhotoLayoutEditorView PhotoLayoutEditorScreen;

        /// <summary>
        /// References for the guest-facing flow. Two of them are MediaElements, whose playback is
        /// controlled through these references.
        /// </summary>
        internal MediaElement WelcomeVideo;
        internal Grid CarouselStageGrid;
        internal ListBox CarouselLayoutList;
        internal Grid BoothLiveGrid;
        internal Button BoothRecordLiveButton;
        internal MediaElement CloudCountdownVideo;
        internal Grid CaptureSlotOverlayGrid;
        internal Border SelfSessionCountdownBadge;
        internal Border ManualCaptureCue;
        internal Border WhiteFlashBorder;
        /// <summary>
        /// ScrollViewers whose scroll offsets can be read or set through ScrollToHorizontalOffset
        /// and ScrollToVerticalOffset on these references.
        /// </summary>
        internal ScrollViewer SelectionPhotosScroll;
        internal ScrollViewer FilterCarouselScrollViewer;
        internal Border LightboxZoomBorder;
    }
}
