/*
 * Drives a Windows Forms setup wizard and runs the install itself on a BackgroundWorker. The
 * wizard shows one full-window panel at a time: terms, data folder, options, progress, then either
 * a completed screen or a failed screen. The shared logo picture box moves from panel to panel as
 * each screen opens. When the UI is turned off for the current OEM, the constructor builds no
 * controls and starts the worker at once. The worker leaves its outcome in the instance field
 * `result`. The completion handler reads that code and shows the matching screen, launches the
 * installed application, or exits the process with the code.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using BrilaLix.renviNo.Locale;
using BrilaLix.renviNo.InstallerUtils;
using HTTP = BrilaLix.renviNo.Common.HTTP;
using BrilaLix.renviNo.Common;
using BrilaLix.renviNo.PreInstallChecker;
using CodeTitans.JSon;
using Strings = BrilaLix.renviNo.Locale.Strings;


namespace BrilaLix.renviNo.Installer
{
    /// <summary>
    /// The constructor must get an InstallerProperties object, and the worker reads and writes that
    /// same object throughout. The static fields (check flags, scale, form reference, mutex) live
    /// for the whole process. The static exit helpers use them, so they work even when the form was
    /// never built.
    /// </summary>
    public class InstallerUi : Form
    {
        #region member variables

        #region native functions

        /// <summary>
        /// Loads a cursor file through user32 and returns the native handle that ActuallyLoadCursor
        /// wraps.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern nint LoadCursorFromFile(string fileName);
        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int which);

        /// <summary>
        /// Bit 16, which is 65536 in decimal. It is ORed into the absolute value of an error code
        /// to record that rollback failed, while the sign of the code is kept.
        /// UpdateInstallationFailureTextIfNeeded tests for this bit when it picks the failure
        /// message.
        /// </summary>
        private const int MARK_ROLLBACK_FAILURE = 0x10000;

        /// <summary>
        /// Index values passed to GetDeviceCaps. InitializeComponents reads the horizontal logical
        /// DPI and compares the logical and physical screen heights to correct that DPI for
        /// scaling.
        /// </summary>
        public enum DeviceCap
        {
            LOGPIXELSX = 88,   /* Logical pixels/inch in X                 */
            LOGPIXELSY = 90,   /* Logical pixels/inch in Y                 */
            VERTRES = 10,   /* Number of pixels in the vertical      */
            DESKTOPVERTRES = 117,  /* device height in pixels               */
        }

        [DllImport("gdi32.dll", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int GetDeviceCaps(nint hDC, int nIndex);

        private const int SM_CXSCREEN = 0;
        private const int SM_CYSCREEN = 1;

        [DllImport("user32")]
        public static extern bool AnimateWindow(nint hwnd, int dwTime, int dwFlags);

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        public static extern int SendMessage(nint hWnd, int Msg, nint wParam, nint lParam);

        /// <summary>
        /// Holds six pointer-sized fields: 24 bytes in a 32-bit process, 48 in a 64-bit one.
        /// Marshal.SizeOf of this struct is passed as the buffer length, so the field count and
        /// order decide whether the native query accepts the buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ParentProcessUtilities
        {
            // These members must match PROCESS_BASIC_INFORMATION
            internal nint Reserved1;
            internal nint PebBaseAddress;
            internal nint Reserved2_0;
            internal nint Reserved2_1;
            internal nint UniqueProcessId;
            /// <summary>
            /// The parent's process id, which GetParentProcess casts to int and looks up.
            /// </summary>
            internal nint InheritedFromUniqueProcessId;
        }

        /// <summary>
        /// Called with information class 0 (basic process information). A return value of zero is
        /// NTSTATUS success, and GetParentProcess treats anything else as failure.
        /// </summary>
        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(nint processHandle, int processInformationClass,
            ref ParentProcessUtilities processInformation, int processInformationLength, out int returnLength);

        #endregion

        /// <summary>
        /// Folder the user picked for data, set by default to the common application data folder.
        /// ShowMarketChecksScreen checks write permission on it. SetDataDirectory resets it, and
        /// ShowDirectorySelectionScreen replaces it with the registry data directory when the
        /// product is already installed.
        /// </summary>
        private string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        /* Locale currently selected */
        private static string sLocale = CultureInfo.CurrentCulture.Name;

        /* Localized strings */
        private static Dictionary<string, string> sLocalizedString = null;

        /* Mutex to prevent multiple copies of the installer running */
        public static System.Threading.Mutex sInstallerLock;

        /* Flags to track open checkbox*/
        private static bool sChkAppStoreStatus = true;
        /// <summary>
        /// This flag and the one above mirror whether the option check images show checked. They
        /// start true because every option picture box is created with the checked image.
        /// </summary>
        private static bool sChkAppCommStatus = true;

        /// <summary>
        /// Read by ExitInstaller to decide between launching the product and plain exit.
        /// ShowInstallationFailedScreen forces it to false so that Finish on the failure screen
        /// only exits.
        /// </summary>
        private static bool sChkLaunchBrilalix = true;

        /* static font name object */
        private static FontFamily sFontName;

        /* Windows form elements form the setup UI */
        private SynchronizationContext mFormContext;
        /// <summary>
        /// Only one of these panels is visible at a time. All six are the same size as the client
        /// area and sit at the origin, so each screen covers the whole form.
        /// </summary>
        private Panel mEulaPanel,
                        mInstallDirPanel,
                        mMarketPanel,
                        mInstallPanel,
                        mInstallCompletedPanel,
                        mInstallFailedPanel;
        private Label mLblWelcome,
                        mTermsLbl,
                        mLblSelectLocation,
                        mLblPermissionDenied,
                        mLblMarketDesc,
                        mLblAppStoreAccess,
                        mLblAppComm,
                        mLblInstalling,
                        mLblInstallProgress,
                        mLblInstalled,
                        mLblLaunchBrilalix,
                        mInstallFailedTitle,
                        mInstallFailedMessage;
        private LinkLabel mLinkLbl;
        private Button mBtnTermsNext,
                        mBtnExit,
                        mBtnBrowseNext,
                        mBtnBrowse,
                        mBtnInstall,
                        mBtnGoBack;
        private TextBox mTextBoxSelectedLocation;
        private PictureBox mPbChkAppStoreAccess,
                            mPbChkAppComm,
                            mPbMainImage,
                            mPbMainImageInstalled,
                            mPbChkLaunchBrilalix,
                            mPbLogo,
                            mInstallFailedPicture;
        private ProgressBar mProgressBar;

        /// <summary>
        /// Install settings shared between the UI and the worker. The UI writes the data folders
        /// and option choices here before the worker reads them.
        /// </summary>
        private InstallerProperties installerProperties;

        public static string sSetupFilePath;

        /// <summary>
        /// Outcome of the install, written on the worker thread and read in
        /// BWInstallProductRunWorkerCompleted after the worker ends. Zero means success and -1
        /// means pre-install checks failed. Any other value is an error code, possibly marked with
        /// MARK_ROLLBACK_FAILURE.
        /// </summary>
        private int result;

        public delegate void MessageAction();

        public static object sSingleAction = new object();

        /*set background worker for installation*/
        private BackgroundWorker bwInstallProduct;

        /// <summary>
        /// Window class style bit that removes the close button. DisableCloseButton ORs it into the
        /// class style and EnableCloseButton writes the style back without it.
        /// </summary>
        private const int CP_NOCLOSE_BUTTON = 0x200;
        /// <summary>
        /// Index that makes SetClassLong replace the window class style.
        /// </summary>
        private const int GCL_STYLE = -26;
        private const int AW_HOR_POSITIVE = 0x00000001;
        private const int AW_HOR_NEGATIVE = 0x00000002;
        private const int AW_VER_POSITIVE = 0x00000004;
        private const int AW_CENTER = 0x00000010;
        private const int AW_HIDE = 0x00010000;
        private const int AW_ACTIVATE = 0x00020000;
        private const int AW_SLIDE = 0x00040000;
        private const int AW_BLEND = 0x00080000;
        private const int campaignNameLength = 32;

        /// <summary>
        /// Stays at 96 and the multiplier at 1.0 unless InitializeComponents runs, so without the
        /// UI every scaled size equals its nominal value.
        /// </summary>
        public static int sDpi = 96;
        /// <summary>
        /// Ratio of the corrected DPI to 96. InitializeComponents can lower it further so the form
        /// fits the screen height, and every RearrangePixel call multiplies by it.
        /// </summary>
        public static float sScaleMultiplier = 1.0f;
        public static string sProgramData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        /// <summary>
        /// The setup folder and its Images subfolder, both under the common application data
        /// folder, computed once at type load.
        /// </summary>
        public static string sSetupDir = Path.Combine(sProgramData, "BrilaLixSetup");
        public static string sImageDir = Path.Combine(sSetupDir, "Images");

        /// <summary>
        /// Set only in InitializeComponents, so it stays null when no UI is shown. The static exit
        /// helpers check it before hiding the form.
        /// </summary>
        public static InstallerUi sThisForm = null;

        /// <summary>
        /// Wraps the native handle from LoadCursorFromFile in a WinForms Cursor. The file name is
        /// relative, so it resolves against the process's current directory.
        /// </summary>
        public static Cursor ActuallyLoadCursor(string path)
        {
            return new Cursor(LoadCursorFromFile(path));
        }
       
        /// <summary>
        /// Looks up the parent of the running process by passing its own handle to the overload
        /// below. It returns null when the query fails or the parent is gone.
        /// </summary>
        public static Process GetParentProcess()
        {
            return GetParentProcess(Process.GetCurrentProcess().Handle);
        }

        /// <summary>
        /// Asks ntdll for basic process information about the given handle and reads the parent
        /// process id from the filled struct.
        /// </summary>
        public static Process GetParentProcess(IntPtr handle)
        {
            ParentProcessUtilities pbi = new ParentProcessUtilities();
            int returnLength;
            int status = NtQueryInformationProcess(handle, 0, ref pbi,
                Marshal.SizeOf(pbi), out returnLength);
            // Any nonzero NTSTATUS means the struct was not filled, so no parent id is available.
            if (status != 0)
            {
                return null;
            }

            // Process.GetProcessById throws ArgumentException when no process with that id is
            // running, for example after the parent has exited. That case is mapped to null.
            try
            {
                return Process.GetProcessById((int)pbi.InheritedFromUniqueProcessId);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Scales a nominal size for 96 DPI and truncates it toward zero. With a multiplier of
        /// 1.25, 61 gives 76.25, which becomes 76.
        /// </summary>
        public static int RearrangePixel(int pixels)
        {
            return (int)(sScaleMultiplier * pixels);
        }

        #endregion

        #region constructors
        /// <summary>
        /// The worker must be created before either branch, because without the UI RunWorkerAsync
        /// is called right away. In that mode no controls exist, and the worker's progress and
        /// completion handlers guard on the same OEM flag so they don't touch them.
        /// </summary>
        public InstallerUi(InstallerProperties installerProperties)
        {
            Logger.Info("oem name : " + Oem.Instance.OEM);
            InitializeBackgroundWorker();
            this.installerProperties = installerProperties;
            // With the UI, nothing installs until the user clicks Install on the options screen,
            // which starts the worker through StartInstallation.
            if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
            {
                Logger.Info("Showing UI");
                InitializeComponents();   /* Initialize the official controls */
                Show();                   /* Show the main window */
            }
            else
            {
                Logger.Info("Not showing UI, starting installation");
                bwInstallProduct.RunWorkerAsync();
            }
        }

        #endregion

        #region main window

        /// <summary>
        /// Builds every panel and control in one pass, with all sizes in nominal 96-DPI pixels
        /// passed through RearrangePixel. It must run before any screen-switching method, because
        /// those only toggle visibility and reparent controls created here. Image, font and cursor
        /// files are opened by relative name, so they must sit in the current directory.
        /// </summary>
        private void InitializeComponents()
        {
            // Takes a device context for the whole screen (null window handle) to read its device
            // caps. The context is released and the Graphics object disposed right after the three
            // reads.
            Graphics graphics = Graphics.FromHwnd(IntPtr.Zero);
            IntPtr desktop = graphics.GetHdc();
            sDpi = GetDeviceCaps(desktop, (int)DeviceCap.LOGPIXELSX);
            int LogicalScreenHeight = GetDeviceCaps(desktop, (int)DeviceCap.VERTRES);
            int PhysicalScreenHeight = GetDeviceCaps(desktop, (int)DeviceCap.DESKTOPVERTRES);
            graphics.ReleaseHdc(desktop);
            graphics.Dispose();
            // Logical height divided by physical height gives the correction for display scaling.
            // At 144 DPI with a logical height of 720 and a physical height of 1080, the factor is
            // 0.667, so sDpi becomes 96 and the multiplier 1.0.
            float ScreenScalingFactor = (float)LogicalScreenHeight / PhysicalScreenHeight;
            sDpi = (int)(sDpi * ScreenScalingFactor);
            sScaleMultiplier = (float)sDpi / 96.0f;
            Logger.Info("sDpi: {0}", sDpi);
            // Locale files are located from the application base directory, unlike the images and
            // fonts, which use the current directory.
            string localePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProgramData\\Locales");
            sLocalizedString = Strings.InitLocalization(localePath);
            try
            {
                // If the bundled font cannot be loaded, sFontName stays null and SetFont falls
                // back to each control's existing font name.
                PrivateFontCollection fonts = new PrivateFontCollection();
                fonts.AddFontFile("Lato.ttf");
                sFontName = fonts.Families[0];
            }
            catch (Exception ex)
            {
                Logger.Info("got exception in loading custom font ex:{0}", ex.ToString());
            }
            // Publishes this form to the static exit helpers and records the UI thread's
            // synchronization context.
            sThisForm = this;
            mFormContext = SynchronizationContext.Current;
            ShowIcon = false;
            // Any close of the window ends up in ClosingForm, which exits the process with -2.
            FormClosing += new FormClosingEventHandler(ClosingForm);
            // A failure to load the icon is ignored, so the form keeps its default icon.
            try
            {
                Icon = Common.Utils.GetApplicationIcon();
            }
            catch (Exception)
            {

            }

            string prg = "Installing BrilaLix...";
            // The localized "Progress" text is stripped from the fixed English title only when the
            // loaded table has a Progress key, compared without regard to case. Otherwise the
            // title is used as written.
            if (Strings.sLocalizedString.Keys.Contains("Progress", StringComparer.InvariantCultureIgnoreCase))
            {
                Name = prg.Replace(Strings.GetLocalizedString("Progress"), "");
                Text = prg.Replace(Strings.GetLocalizedString("Progress"), "");
            }
            else
            {
                Name = prg;
                Text = prg;
            }

            int formWidth = 800;
            int formHeight = 600;

            // If the scaled 600-pixel height plus a 150-pixel margin doesn't fit, the multiplier
            // is recomputed so the form is exactly the screen height minus 150. With a 900-pixel
            // screen and a multiplier of 1.5: 900 < 900 + 150, so the multiplier becomes 750 / 600
            // = 1.25 and the form is 1000 by 750.
            int screenHeight = Utils.GetSystemHeight();
            if (screenHeight < RearrangePixel(formHeight) + 150)
            {
                int modifiedFormHeight = screenHeight - 150;
                sScaleMultiplier = modifiedFormHeight / (formHeight * 1.0f);
            }
            // From here on, formWidth and formHeight hold real pixels, so later code uses them
            // directly without scaling them again.
            formWidth = RearrangePixel(formWidth);
            formHeight = RearrangePixel(formHeight);
            Logger.Info("formWidth: {0}, formHeight: {1}", formWidth, formHeight);
            
            MaximizeBox = false;
            MinimizeBox = true;
            ClientSize = new Size(formWidth, formHeight);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            FormBorderStyle = FormBorderStyle.FixedSingle;

            #region eula panel and controls

            // The terms screen is the only panel left visible at start, since each of the other
            // panels sets Visible to false.
            mEulaPanel = new Panel();
            mEulaPanel.Location = new Point(0, 0);
            mEulaPanel.Size = new Size(formWidth, formHeight);
            mEulaPanel.BackColor = Color.White;

            mPbLogo = new PictureBox();
            // This logo control is created once. It begins on the terms panel and is moved to
            // whichever panel is shown next, because a control can have only one parent.
            mPbLogo.BackgroundImage = Image.FromFile("logo.png");
            mPbLogo.BackgroundImageLayout = ImageLayout.Stretch;
            mPbLogo.Size = new Size(RearrangePixel(61), RearrangePixel(54));
            // Centered horizontally, with its vertical center at a nominal 164 pixels.
            mPbLogo.Location = new Point(formWidth / 2 - mPbLogo.Width / 2, RearrangePixel(164) - mPbLogo.Height / 2);
            
            mLblWelcome = new Label();
            mLblWelcome.Text = Strings.GetLocalizedString("WelcomeToBrilaLix");
            mLblWelcome.ForeColor = Color.FromArgb(80, 80, 94);
            mLblWelcome.AutoSize = false;
            mLblWelcome.Left = 0;
            mLblWelcome.Width = formWidth;
            mLblWelcome.Height  = RearrangePixel(60);
            mLblWelcome.Top = mPbLogo.Bottom + RearrangePixel(30); 
            mLblWelcome.TextAlign = ContentAlignment.MiddleCenter;
            mLblWelcome.Dock = DockStyle.None;
            SetFont(mLblWelcome, 44);

            mTermsLbl = new Label();
            mTermsLbl.Text = Strings.GetLocalizedString("ContinueStatement");
            SetFont(mTermsLbl, 18);
            mTermsLbl.AutoSize = false;
            mTermsLbl.TextAlign = ContentAlignment.MiddleCenter;
            mTermsLbl.Dock = DockStyle.None;
            mTermsLbl.Left = 0;
            mTermsLbl.Width = formWidth;
            mTermsLbl.Height = RearrangePixel(30);
            mTermsLbl.Top = mLblWelcome.Bottom + RearrangePixel(15);

            mBtnTermsNext = new Button();
            mBtnTermsNext.Size = new Size(RearrangePixel(137), RearrangePixel(38));
            // The same vertical position is reused by the Next button on the folder screen and the
            // Install button, so the main button sits in one spot across screens.
            mBtnTermsNext.Location= new Point(formWidth/2 - mBtnTermsNext.Width/2, mTermsLbl.Bottom + RearrangePixel(70));
            mBtnTermsNext.Text = "&" + Strings.GetLocalizedString("Next");
            mBtnTermsNext.UseVisualStyleBackColor = true;
            SetFont(mBtnTermsNext, 18);
            mBtnTermsNext.ForeColor = Color.White;
            mBtnTermsNext.Click += new EventHandler(ShowDirectorySelectionScreen);
            mBtnTermsNext.AutoSize = false;
            mBtnTermsNext.BackgroundImage = Image.FromFile("button.png");
            mBtnTermsNext.BackgroundImageLayout = ImageLayout.Stretch;
            mBtnTermsNext.FlatStyle = FlatStyle.Flat;
            mBtnTermsNext.FlatAppearance.BorderSize = 0;
            mBtnTermsNext.MouseEnter += new EventHandler(TermsNextBtnMouseEnter);
            mBtnTermsNext.MouseLeave += new EventHandler(TermsNextBtnMouseLeave);
            // The custom cursor applies while the pointer is over this button. The mouse-leave
            // handlers put the form's own cursor back to the default.
            mBtnTermsNext.Cursor = ActuallyLoadCursor("Cursor.cur");

            mLinkLbl = new LinkLabel();
            mLinkLbl.Text = "Terms of Use/Privacy Policy";
            mLinkLbl.DisabledLinkColor = Color.Red;
            mLinkLbl.VisitedLinkColor = Color.Blue;
            mLinkLbl.LinkBehavior = LinkBehavior.HoverUnderline;
            mLinkLbl.LinkColor = Color.FromArgb(156, 157, 169);
            mLinkLbl.ForeColor = Color.Blue;
            mLinkLbl.LinkClicked += new LinkLabelLinkClickedEventHandler(HandleLinkClick);
            // The whole link text is one link, and its LinkData carries the address that
            // HandleLinkClick opens.
            mLinkLbl.Links.Add(0,
            mLinkLbl.Text.Length, "http://terms.legal.example");
            SetFont(mLinkLbl, 18);
            mLinkLbl.AutoSize = false;
            mLinkLbl.TextAlign = ContentAlignment.MiddleLeft;
            mLinkLbl.Dock = DockStyle.None;
            mLinkLbl.Width = formWidth;
            // This Size assignment replaces the Width set a few lines above.
            mLinkLbl.Size = new Size(formWidth - RearrangePixel(20), RearrangePixel(30));
            mLinkLbl.Location = new Point(RearrangePixel(10), formHeight - RearrangePixel(35));
            mEulaPanel.Controls.Add(mPbLogo);
            mEulaPanel.Controls.Add(mLblWelcome);
            mEulaPanel.Controls.Add(mTermsLbl);
            mEulaPanel.Controls.Add(mBtnTermsNext);
            mEulaPanel.Controls.Add(mLinkLbl);
            #endregion

            #region install directory panel and controls

            // Folder selection screen, opened from the terms screen only when the product is not
            // already installed.
            mInstallDirPanel = new Panel();
            mInstallDirPanel.Location = new Point(0, 0);
            mInstallDirPanel.Size = new Size(formWidth, formHeight);
            mInstallDirPanel.BackColor = Color.White;
            mInstallDirPanel.Visible = false;

            mLblSelectLocation = new Label();
            mLblSelectLocation.Text = Strings.GetLocalizedString("DataFolderLocation");
            mLblSelectLocation.ForeColor = Color.FromArgb(80, 80, 94);
            mLblSelectLocation.AutoSize = false;
            mLblSelectLocation.Left = RearrangePixel(70);
            mLblSelectLocation.Width = formWidth - RearrangePixel(70);
            mLblSelectLocation.Height = RearrangePixel(40);
            mLblSelectLocation.Top = mPbLogo.Bottom + RearrangePixel(50);
            mLblSelectLocation.Dock = DockStyle.None;
            SetFont(mLblSelectLocation,22);
             
            mTextBoxSelectedLocation = new TextBox();
            mTextBoxSelectedLocation.Location = new Point(mLblSelectLocation.Left, mLblSelectLocation.Bottom + RearrangePixel(5));  
            // Starts by showing the common application data folder, matching the default of
            // commonAppData. Because the box is read-only, the Browse dialog is the only way to
            // change it.
            mTextBoxSelectedLocation.Text = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            SetFont(mTextBoxSelectedLocation, 18);
            mTextBoxSelectedLocation.ForeColor = Color.FromArgb(138, 160, 174);
            mTextBoxSelectedLocation.Size = new Size(this.Width - RearrangePixel(145), RearrangePixel(80));
            mTextBoxSelectedLocation.AutoSize = true;
            // The denial label stays hidden until ShowMarketChecksScreen finds the chosen folder
            // is not writable. SetDataDirectory and ShowDirectorySelectionScreen hide it again.
            mTextBoxSelectedLocation.ReadOnly = true;
            
            mLblPermissionDenied = new Label();
            mLblPermissionDenied.Text = Strings.GetLocalizedString("PermissionDenied");
            mLblPermissionDenied.ForeColor = Color.Red;
            mLblPermissionDenied.AutoSize = false;
            mLblPermissionDenied.Width = formWidth;
            mLblPermissionDenied.Height = RearrangePixel(40);
            mLblPermissionDenied.Dock = DockStyle.None;
            SetFont(mLblPermissionDenied, 18);
            mLblPermissionDenied.TextAlign = ContentAlignment.MiddleCenter;
            mLblPermissionDenied.Visible = false;
            
            mBtnBrowse = new Button();
            mBtnBrowse.Size = new Size(RearrangePixel(100), RearrangePixel(40));
            // Right-aligned with the text box and placed just under it.
            mBtnBrowse.Location = new Point(mTextBoxSelectedLocation.Right - mBtnBrowse.Width, mTextBoxSelectedLocation.Bottom + RearrangePixel(2));
            mBtnBrowse.Text = "&" + Strings.GetLocalizedString("Browse");
            mBtnBrowse.UseVisualStyleBackColor = true;
            SetFont(mBtnBrowse, 18);
            mBtnBrowse.ForeColor = Color.FromArgb(132, 210, 228);
            mBtnBrowse.Click += new EventHandler(SetDataDirectory);
            mBtnBrowse.AutoSize = false;
            mBtnBrowse.BackColor = Color.White;
            mBtnBrowse.FlatStyle = FlatStyle.Flat;
            mBtnBrowse.TextAlign = ContentAlignment.MiddleRight;
            mBtnBrowse.FlatAppearance.BorderSize = 0;
            mBtnBrowse.FlatAppearance.MouseOverBackColor = Color.Transparent;
            mBtnBrowse.MouseEnter += new EventHandler(BrowseBtnMouseEnter);
            mBtnBrowse.MouseLeave += new EventHandler(BrowseBtnMouseLeave);
            mBtnBrowse.Cursor = ActuallyLoadCursor("Cursor.cur");

            
            mBtnBrowseNext = new Button();
            mBtnBrowseNext.Size = new Size(RearrangePixel(137), RearrangePixel(38));
            mBtnBrowseNext.Location = new Point(formWidth / 2 - mBtnBrowseNext.Width / 2, mTermsLbl.Bottom + RearrangePixel(70));
            mBtnBrowseNext.Text = "&" + Strings.GetLocalizedString("Next");
            mBtnBrowseNext.UseVisualStyleBackColor = true;
            SetFont(mBtnBrowseNext, 18);
            mBtnBrowseNext.ForeColor = Color.White;
            mBtnBrowseNext.Click += new EventHandler(ShowMarketChecksScreen);
            mBtnBrowseNext.AutoSize = false;
            mBtnBrowseNext.BackgroundImage = Image.FromFile("button.png");
            mBtnBrowseNext.BackgroundImageLayout = ImageLayout.Stretch;
            mBtnBrowseNext.FlatStyle = FlatStyle.Flat;
            mBtnBrowseNext.FlatAppearance.BorderSize = 0;
            mBtnBrowseNext.MouseEnter += new EventHandler(BrowseNextBtnMouseEnter);
            mBtnBrowseNext.MouseLeave += new EventHandler(BrowseNextBtnMouseLeave);
            mBtnBrowseNext.Cursor = ActuallyLoadCursor("Cursor.cur");

            // Placed under the Next button, which is why this location is set only after that
            // button has been positioned.
            mLblPermissionDenied.Location = new Point(0, mBtnBrowseNext.Bottom + RearrangePixel(2));
            mInstallDirPanel.Controls.Add(mLblSelectLocation);
            mInstallDirPanel.Controls.Add(mTextBoxSelectedLocation);
            mInstallDirPanel.Controls.Add(mBtnBrowse);
            mInstallDirPanel.Controls.Add(mBtnBrowseNext);
            mInstallDirPanel.Controls.Add(mLblPermissionDenied);
            #endregion

            #region market panel and controls

            mMarketPanel = new Panel();
            mMarketPanel.Location = new Point(0, 0);
            mMarketPanel.Size = new Size(formWidth, formHeight);
            mMarketPanel.BackColor = Color.White;
            mMarketPanel.Visible = false;

            // The back button on the options screen reuses the handler of the terms Next button.
            // It starts hidden, and ShowMarketChecksScreen shows it only for fresh installs.
            mBtnGoBack = new Button();
            mBtnGoBack.Size = new Size(RearrangePixel(35), RearrangePixel(20));
            mBtnGoBack.Location = new Point(RearrangePixel(10), RearrangePixel(10));
            mBtnGoBack.UseVisualStyleBackColor = true;
            mBtnGoBack.Click += new EventHandler(ShowDirectorySelectionScreen);
            mBtnGoBack.AutoSize = false;
            mBtnGoBack.BackgroundImage = Image.FromFile("goback.png");
            mBtnGoBack.BackgroundImageLayout = ImageLayout.Stretch;
            mBtnGoBack.FlatStyle = FlatStyle.Flat;
            mBtnGoBack.FlatAppearance.BorderSize = 0;
            mBtnGoBack.MouseEnter += new EventHandler(GoBackBtnMouseEnter);
            mBtnGoBack.MouseLeave += new EventHandler(GoBackBtnMouseLeave);
            mBtnGoBack.Cursor = ActuallyLoadCursor("Cursor.cur");
            mBtnGoBack.Visible = false;
            
            mLblMarketDesc = new Label();
            mLblMarketDesc.Text = Strings.GetLocalizedString("RunsBest");
            mLblMarketDesc.AutoSize = false;
            SetFont(mLblMarketDesc, 22);
            mLblMarketDesc.ForeColor = Color.FromArgb(80, 80, 94);
            mLblMarketDesc.AutoSize = false;
            mLblMarketDesc.Left = 0;
            mLblMarketDesc.Width = formWidth;
            mLblMarketDesc.Height = RearrangePixel(100);
            mLblMarketDesc.Top = mPbLogo.Bottom + RearrangePixel(12);
            mLblMarketDesc.TextAlign = ContentAlignment.MiddleCenter;
            mLblMarketDesc.Dock = DockStyle.None;
            

            // A picture box acts as the checkbox here. Clicking it flips the static flag and the
            // image, and also writes the matching InstallerProperties option.
            mPbChkAppStoreAccess = new PictureBox();
            mPbChkAppStoreAccess.BackgroundImage = Image.FromFile("checked.png");
            mPbChkAppStoreAccess.BackgroundImageLayout = ImageLayout.Stretch;
            mPbChkAppStoreAccess.Size = new Size(RearrangePixel(26), RearrangePixel(20));
            // Placed 150 scaled pixels left of center, just below the description. The second
            // option box lines up under it.
            mPbChkAppStoreAccess.Location = new Point(formWidth /2 - RearrangePixel(150), mLblMarketDesc.Bottom + RearrangePixel(1));
            mPbChkAppStoreAccess.Click += new EventHandler(AppStoreAccessChkClicked);

            mLblAppStoreAccess = new Label();
            mLblAppStoreAccess.Text = Strings.GetLocalizedString("AppStore");
            mLblAppStoreAccess.AutoSize = false;
            SetFont(mLblAppStoreAccess, 22);
            mLblAppStoreAccess.ForeColor = Color.FromArgb(80, 80, 94);
            mLblAppStoreAccess.AutoSize = true;
            mLblAppStoreAccess.Left = mPbChkAppStoreAccess.Right + RearrangePixel(5);
            mLblAppStoreAccess.Top = mPbChkAppStoreAccess.Top - RearrangePixel(2);
            mLblAppStoreAccess.Width = formWidth - mLblAppStoreAccess.Left;
            mLblAppStoreAccess.Height = RearrangePixel(30);
            mLblAppStoreAccess.TextAlign = ContentAlignment.MiddleCenter;
            
            mPbChkAppComm = new PictureBox();
            mPbChkAppComm.BackgroundImage = Image.FromFile("checked.png");
            mPbChkAppComm.BackgroundImageLayout = ImageLayout.Stretch;
            mPbChkAppComm.Size = new Size(RearrangePixel(26), RearrangePixel(20));
            mPbChkAppComm.Location = new Point(mPbChkAppStoreAccess.Left, mPbChkAppStoreAccess.Bottom + RearrangePixel(10));
            mPbChkAppComm.Click +=new EventHandler(AppCommChkClicked);
            mLblAppComm = new Label();
            mLblAppComm.Text = Strings.GetLocalizedString("AppNotify");
            mLblAppComm.AutoSize = false;
            SetFont(mLblAppComm, 22);
            mLblAppComm.ForeColor = Color.FromArgb(80, 80, 94);
            mLblAppComm.AutoSize = true;
            mLblAppComm.Left = mPbChkAppComm.Right + RearrangePixel(5);
            mLblAppComm.Top = mPbChkAppComm.Top - RearrangePixel(2);
            mLblAppComm.Width = formWidth - mLblAppComm.Left;
            mLblAppComm.Height = RearrangePixel(30);
            mLblAppComm.TextAlign = ContentAlignment.MiddleCenter;
            
            // Clicking Install hands control to StartInstallation, which switches to the progress
            // screen and starts the worker.
            mBtnInstall = new Button();
            mBtnInstall.Size = new Size(RearrangePixel(137), RearrangePixel(38));
            mBtnInstall.Location = new Point(formWidth / 2 - mBtnInstall.Width / 2, mTermsLbl.Bottom + RearrangePixel(70));
            mBtnInstall.Text = "&" + Strings.GetLocalizedString("Install");
            mBtnInstall.UseVisualStyleBackColor = true;
            SetFont(mBtnInstall, 18);
            mBtnInstall.ForeColor = Color.White;
            mBtnInstall.Click += new EventHandler(StartInstallation);
            mBtnInstall.AutoSize = false;
            mBtnInstall.BackgroundImage = Image.FromFile("button.png");
            mBtnInstall.BackgroundImageLayout = ImageLayout.Stretch;
            mBtnInstall.FlatStyle = FlatStyle.Flat;
            mBtnInstall.FlatAppearance.BorderSize = 0;
            mBtnInstall.MouseEnter += new EventHandler(InstallBtnMouseEnter);
            mBtnInstall.MouseLeave += new EventHandler(InstallBtnMouseLeave);
            mBtnInstall.Cursor = ActuallyLoadCursor("Cursor.cur");

            mMarketPanel.Controls.Add(mLblMarketDesc);
            mMarketPanel.Controls.Add(mLblAppStoreAccess);
            mMarketPanel.Controls.Add(mPbChkAppStoreAccess);
            mMarketPanel.Controls.Add(mPbChkAppComm);
            mMarketPanel.Controls.Add(mLblAppComm);
            mMarketPanel.Controls.Add(mBtnInstall);
            mMarketPanel.Controls.Add(mBtnGoBack);
            #endregion
            #region install panel and controls
            
            mInstallPanel = new Panel();
            mInstallPanel.Location = new Point(0, 0);
            mInstallPanel.Size = new Size(formWidth, formHeight);
            mInstallPanel.BackColor = Color.White;
            mInstallPanel.Visible = false;
            
            mLblInstalling = new Label();
            mLblInstalling.Text = Strings.GetLocalizedString("INSTALLINGBRILALIX");
            mLblInstalling.ForeColor = Color.FromArgb(80, 80, 94);
            mLblInstalling.AutoSize = false;
            mLblInstalling.Left = 0;
            mLblInstalling.Width = formWidth;
            mLblInstalling.Height = RearrangePixel(70);
            mLblInstalling.Top = mPbLogo.Bottom + RearrangePixel(10);
            mLblInstalling.TextAlign = ContentAlignment.MiddleCenter;
            mLblInstalling.Dock = DockStyle.None;
            SetFont(mLblInstalling, 40);

            mPbMainImage = new PictureBox();
            mPbMainImage.BackgroundImage = Image.FromFile("mainImage.png");
            mPbMainImage.BackgroundImageLayout = ImageLayout.Stretch;
            mPbMainImage.Size = new Size(RearrangePixel(324), RearrangePixel(182));
            mPbMainImage.Location = new Point(formWidth / 2 - mPbMainImage.Width / 2, mLblInstalling.Bottom + RearrangePixel(20));   

            #region progress bar

            // The bar runs from 0 to 100 and receives the percentages the worker reports through
            // BWInstallProductProgressChanged.
            mProgressBar = new ProgressBar();
            mProgressBar.Value = 0;
            mProgressBar.Minimum = 0;
            mProgressBar.Maximum = 100;
            mProgressBar.Width = formWidth - RearrangePixel(60);
            mProgressBar.Height = RearrangePixel(20);
            mProgressBar.Visible = true;
            mProgressBar.Enabled = false;
            mProgressBar.Location = new Point((formWidth - mProgressBar.Width) / 2, formHeight - RearrangePixel(60));
            
            mLblInstallProgress = new Label();
            mLblInstallProgress.Location = new Point(mProgressBar.Left, mProgressBar.Top - RearrangePixel(30));
            // Initial caption, replaced on each progress report by the localized text for the
            // stage name the worker sends.
            mLblInstallProgress.Text = Strings.GetLocalizedString("BrilaLixDownMan");
            mLblInstallProgress.AutoSize = true;
            mLblInstallProgress.Visible = true;
            SetFont(mLblInstallProgress, 14);
            
            #endregion

            mInstallPanel.Controls.Add(mLblInstalling);
            mInstallPanel.Controls.Add(mPbMainImage);
            
            mInstallPanel.Controls.Add(mLblInstallProgress);
            mInstallPanel.Controls.Add(mProgressBar);
            #endregion

            #region install completed panel and controls

            mInstallCompletedPanel = new Panel();
            mInstallCompletedPanel.Location = new Point(0, 0);
            mInstallCompletedPanel.Size = new Size(formWidth, formHeight);
            mInstallCompletedPanel.BackColor = Color.White;
            mInstallCompletedPanel.Visible = false;
            #endregion

            #region install failed panel and controls
            
            mInstallFailedPanel = new Panel();
            mInstallFailedPanel.Location = new Point(0, 0);
            mInstallFailedPanel.Size = new Size(formWidth, formHeight);
            mInstallFailedPanel.BackColor = Color.White;
            mInstallFailedPanel.Visible = false;

            mInstallFailedPicture = new PictureBox();
            // The failure screen uses the system error icon rather than an image file.
            mInstallFailedPicture.BackgroundImage = SystemIcons.Error.ToBitmap();
            mInstallFailedPicture.BackgroundImageLayout = ImageLayout.Stretch;
            mInstallFailedPicture.Size = new Size(RearrangePixel(61), RearrangePixel(54));
            mInstallFailedPicture.Location = new Point(mInstallFailedPanel.Width / 2 - mInstallFailedPicture.Width / 2, mInstallFailedPanel.Height / 2 - RearrangePixel(130));

            mInstallFailedTitle = new Label();
            mInstallFailedTitle.Text = Strings.GetLocalizedString("InstallFailed");
            mInstallFailedTitle.ForeColor = Color.FromArgb(80, 80, 94);
            mInstallFailedTitle.AutoSize = false;
            mInstallFailedTitle.Left = 0;
            mInstallFailedTitle.Width = formWidth;
            mInstallFailedTitle.Height = RearrangePixel(55);
            mInstallFailedTitle.Top = mInstallFailedPicture.Bottom + RearrangePixel(10);
            mInstallFailedTitle.TextAlign = ContentAlignment.MiddleCenter;
            mInstallFailedTitle.Dock = DockStyle.None;
            SetFont(mInstallFailedTitle, 40);
            
            mInstallFailedMessage = new Label();
            // Localized texts carry literal backslash-n sequences, which are turned into real line
            // breaks before the log file path is appended. UpdateInstallationFailureTextIfNeeded
            // may later replace this text, and it always appends the error code.
            mInstallFailedMessage.Text = Strings.GetLocalizedString("INSTALL_FAILED_MESSAGE").Replace("\\n", "\n") + " " + installerProperties.LogFilePath;
            SetFont(mInstallFailedMessage, 14);
            mInstallFailedMessage.ForeColor = Color.FromArgb(80, 80, 94);
            mInstallFailedMessage.AutoSize = false;
            mInstallFailedMessage.Left = 0;
            mInstallFailedMessage.Top = mInstallFailedTitle.Bottom;
            mInstallFailedMessage.Width = formWidth;
            mInstallFailedMessage.Height = RearrangePixel(120);
            mInstallFailedMessage.Dock = DockStyle.None;
            mInstallFailedMessage.TextAlign = ContentAlignment.MiddleCenter;

            #endregion
            #region things to show for installed products

            // The completed panel gets its title, image, launch checkbox and Finish button here.
            // The logo and the progress-screen image are moved in later by
            // ShowInstallationCompletedScreen.
            mLblInstalled = new Label();
            mLblInstalled.Text = Strings.GetLocalizedString("InstallCompleted");
            mLblInstalled.ForeColor = Color.FromArgb(80, 80, 94);
            mLblInstalled.AutoSize = false;
            mLblInstalled.Left = 0;
            mLblInstalled.Width = formWidth;
            mLblInstalled.Height = RearrangePixel(70);
            mLblInstalled.Top = mPbLogo.Bottom + RearrangePixel(10);
            mLblInstalled.TextAlign = ContentAlignment.MiddleCenter;
            mLblInstalled.Dock = DockStyle.None;
            SetFont(mLblInstalled, 40);

            mPbMainImageInstalled = new PictureBox();
            mPbMainImageInstalled.BackgroundImage = Image.FromFile("mainImage.png");
            mPbMainImageInstalled.BackgroundImageLayout = ImageLayout.Stretch;
            mPbMainImageInstalled.Size = new Size(RearrangePixel(324), RearrangePixel(182));
            mPbMainImageInstalled.Location = new Point(formWidth / 2 - mPbMainImage.Width / 2, mLblInstalled.Bottom + RearrangePixel(20)); 
            
            mPbChkLaunchBrilalix = new PictureBox();
            mPbChkLaunchBrilalix.BackgroundImage = Image.FromFile("checked.png");
            mPbChkLaunchBrilalix.BackgroundImageLayout = ImageLayout.Stretch;
            mPbChkLaunchBrilalix.Size = new Size(RearrangePixel(26), RearrangePixel(20));
            // The launch option box starts checked, matching the initial value of its flag. Its
            // caption is placed on the same row.
            mPbChkLaunchBrilalix.Location = new Point(RearrangePixel(50), formHeight - RearrangePixel(70));
            mPbChkLaunchBrilalix.Click +=new EventHandler(LaunchBrilalixChkClicked);
            
            mLblLaunchBrilalix = new Label();
            mLblLaunchBrilalix.Location = new Point(mPbChkLaunchBrilalix.Right + RearrangePixel(5), formHeight - RearrangePixel(70));
            mLblLaunchBrilalix.Text = Strings.GetLocalizedString("StartBrilaLix");
            mLblLaunchBrilalix.AutoSize = true;
            mLblLaunchBrilalix.Visible = true;
            SetFont(mLblLaunchBrilalix, 15);

            // This one Finish button starts on the completed panel. ShowInstallationFailedScreen
            // moves it to the failure panel, and there it exits with the error code.
            mBtnExit = new Button();
            mBtnExit.Size = new Size(RearrangePixel(137), RearrangePixel(38));
            mBtnExit.Location = new Point(formWidth - mBtnExit.Width - RearrangePixel(50), formHeight - RearrangePixel(80));
            mBtnExit.Text = "&" + Strings.GetLocalizedString("Finish");
            mBtnExit.UseVisualStyleBackColor = true;
            SetFont(mBtnExit, 16);
            mBtnExit.ForeColor = Color.White;
            mBtnExit.Click += new EventHandler(ExitInstaller);
            mBtnExit.AutoSize = false;
            mBtnExit.BackgroundImage = Image.FromFile("button.png");
            mBtnExit.BackgroundImageLayout = ImageLayout.Stretch;
            mBtnExit.FlatStyle = FlatStyle.Flat;
            mBtnExit.FlatAppearance.BorderSize = 0;
            mBtnExit.MouseEnter += new EventHandler(ExitBtnMouseEnter);
            mBtnExit.MouseLeave += new EventHandler(ExitBtnMouseLeave);
            mBtnExit.Cursor = ActuallyLoadCursor("Cursor.cur");
            #endregion
            #region add variables to their containers

            mInstallCompletedPanel.Controls.Add(mLblInstalled);
            mInstallCompletedPanel.Controls.Add(mPbMainImageInstalled);
            mInstallCompletedPanel.Controls.Add(mPbChkLaunchBrilalix);
            mInstallCompletedPanel.Controls.Add(mLblLaunchBrilalix);
            mInstallCompletedPanel.Controls.Add(mBtnExit);
            #endregion

            #region add panels to form
            
            // All panels share one location. In WinForms the first control added is on top, but
            // only one panel is visible at a time, so the order doesn't show.
            Controls.Add(mEulaPanel);
            Controls.Add(mInstallDirPanel);
            Controls.Add(mMarketPanel);
            Controls.Add(mInstallPanel);
            Controls.Add(mInstallCompletedPanel);
            Controls.Add(mInstallFailedPanel);
            #endregion
        }
        #endregion
        #region methods

        /// <summary>
        /// Each mouse-enter and mouse-leave pair swaps a button between its hover and normal look,
        /// loading the image from disk each time. Leave also resets the form's cursor.
        /// </summary>
        void TermsNextBtnMouseEnter(object sender, EventArgs e)
        {
            mBtnTermsNext.BackgroundImage = Image.FromFile("buttonHover.png");
            mBtnTermsNext.ForeColor = Color.FromArgb(132, 210, 228);
        }
        void TermsNextBtnMouseLeave(object sender, EventArgs e)
        {
            mBtnTermsNext.BackgroundImage = Image.FromFile("button.png");
            Cursor = Cursors.Default;
            mBtnTermsNext.ForeColor = Color.White;
        }
        void BrowseNextBtnMouseEnter(object sender, EventArgs e)
        {
            mBtnBrowseNext.BackgroundImage = Image.FromFile("buttonHover.png");
            mBtnBrowseNext.ForeColor = Color.FromArgb(132, 210, 228);
        }
        void BrowseNextBtnMouseLeave(object sender, EventArgs e)
        {
            mBtnBrowseNext.BackgroundImage = Image.FromFile("button.png");
            Cursor = Cursors.Default;
            mBtnBrowseNext.ForeColor = Color.White;
        }
        void ExitBtnMouseEnter(object sender, EventArgs e)
        {
            mBtnExit.BackgroundImage = Image.FromFile("buttonHover.png");
            mBtnExit.ForeColor = Color.FromArgb(132, 210, 228);
        }
        void ExitBtnMouseLeave(object sender, EventArgs e)
        {
            mBtnExit.BackgroundImage = Image.FromFile("button.png");
            Cursor = Cursors.Default;
            mBtnExit.ForeColor = Color.White;
        }
        void InstallBtnMouseEnter(object sender, EventArgs e)
        {
            mBtnInstall.BackgroundImage = Image.FromFile("buttonHover.png");
            mBtnInstall.ForeColor = Color.FromArgb(132, 210, 228);
        }
        void InstallBtnMouseLeave(object sender, EventArgs e)
        {
            mBtnInstall.BackgroundImage = Image.FromFile("button.png");
            Cursor = Cursors.Default;
            mBtnInstall.ForeColor = Color.White;
        }
        /// <summary>
        /// Flips the app store option. The flag, the InstallerProperties field and the image change
        /// together, so they stay in step. The property is written only on a click, so an untouched
        /// box keeps whatever value the properties held.
        /// </summary>
        void AppStoreAccessChkClicked(object sender, EventArgs e)
        {
            if(sChkAppStoreStatus) {
                sChkAppStoreStatus = false;
                installerProperties.AppStoreAccess = false;
                mPbChkAppStoreAccess.BackgroundImage = Image.FromFile("unchecked.png");    
            }
            else {
                sChkAppStoreStatus = true;
                installerProperties.AppStoreAccess = true;
                mPbChkAppStoreAccess.BackgroundImage = Image.FromFile("checked.png");    

            }
        }
        /// <summary>
        /// Only the static flag and the image change here. ExitInstaller reads the flag when Finish
        /// is pressed.
        /// </summary>
        void LaunchBrilalixChkClicked(object sender, EventArgs e)
        {
            if(sChkLaunchBrilalix) {
                sChkLaunchBrilalix = false;
                mPbChkLaunchBrilalix.BackgroundImage = Image.FromFile("unchecked.png");    
            }
            else {
                sChkLaunchBrilalix = true;
                mPbChkLaunchBrilalix.BackgroundImage = Image.FromFile("checked.png");    

            }
        }
        /// <summary>
        /// Sets a pixel-unit font scaled through RearrangePixel. Size 18 with a multiplier of 1.25
        /// gives 22 pixels.
        /// </summary>
        void SetFont(Control control, int pixelSize)
        {
            try
            {
                control.Font = new System.Drawing.Font(sFontName,
                                                           RearrangePixel(pixelSize),
                                                           FontStyle.Regular,
                                                           GraphicsUnit.Pixel,
                                                           ((byte)(0)));
            }
            catch
            {
                // Runs when building from the custom family throws, such as when loading the font
                // failed. It keeps the control's current font name and uses the same scaled size.
                control.Font = new System.Drawing.Font(control.Font.Name,
                                                           RearrangePixel(pixelSize),
                                                           FontStyle.Regular,
                                                           GraphicsUnit.Pixel,
                                                           ((byte)(0)));
            }
        }
        /// <summary>
        /// Same toggle as the app store option, applied to the communication option field.
        /// </summary>
        void AppCommChkClicked(object sender, EventArgs e)
        {
            if(sChkAppCommStatus) {
                sChkAppCommStatus = false;
                installerProperties.AppComm = false;
                mPbChkAppComm.BackgroundImage = Image.FromFile("unchecked.png");    
            }
            else {
                sChkAppCommStatus = true;
                installerProperties.AppComm = true;
                mPbChkAppComm.BackgroundImage = Image.FromFile("checked.png");    

            }
        	
        }
         

        /// <summary>
        /// Browse is a flat text button, so hovering only changes its text color.
        /// </summary>
        void BrowseBtnMouseEnter(object sender, EventArgs e)
        {
            mBtnBrowse.ForeColor = Color.FromArgb(102, 183, 216);
        }

        void BrowseBtnMouseLeave(object sender, EventArgs e)
        {
            Cursor = Cursors.Default;
            mBtnBrowse.ForeColor = Color.FromArgb(132, 210, 228);
        }
        /// <summary>
        /// Exits the whole process with code -2 when the window is closed. During installation the
        /// close button is removed, which blocks this route until the worker has finished.
        /// </summary>
        private void ClosingForm(Object o, FormClosingEventArgs e)
        {
            /* When X button is clicked, close Installer. */
            SleepAndExit(-2);
        }

        /// <summary>
        /// Opens whatever LinkData the clicked link carries by passing it to Process.Start. For a
        /// web address, Process.Start hands it to the shell's default handler.
        /// </summary>
        private void HandleLinkClick(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Logger.Info("HandleLinkClick");
            string URLPath = e.Link.LinkData as string;
            System.Diagnostics.Process.Start(URLPath);
        }

        /// <summary>
        /// The data and game manager directories are always rebuilt from the chosen parent folder
        /// and fixed subfolder names. Cancelling the dialog drops any earlier choice and goes back
        /// to the common application data folder.
        /// </summary>
        private void SetDataDirectory(Object sender, EventArgs e)
        {
            Logger.Info("SetDataDirectory");
            FolderBrowserDialog sd = new FolderBrowserDialog();
            sd.ShowNewFolderButton = true;
            sd.Description = "Select the Directory where you want to store data. (Minimum 1 GB)";
            sd.RootFolder = System.Environment.SpecialFolder.MyComputer;
            DialogResult result = sd.ShowDialog();
            // Only an OK result takes the selected path. Any other dialog result falls through to
            // the default.
            if (result.Equals(DialogResult.OK))
            {
                commonAppData = sd.SelectedPath;
                installerProperties.DataDir = Path.Combine(commonAppData, "Brilalix");
                installerProperties.GameManagerDir = Path.Combine(commonAppData, "BrilalixGameManager");
            }
            else
            {
                commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                installerProperties.DataDir = Path.Combine(commonAppData, "Brilalix");
                installerProperties.GameManagerDir = Path.Combine(commonAppData, "BrilalixGameManager");
            }
            mTextBoxSelectedLocation.Text = commonAppData;
            // Hidden so that a new choice can be checked again by the Next button.
            mLblPermissionDenied.Visible = false;
        }

        /// <summary>
        /// Starts the launcher executable from the install directory and ends the installer with
        /// code 0. Environment.Exit does not return, so nothing after the launch runs in this
        /// method.
        /// </summary>
        private void LaunchBrilaLix()
        {
            Logger.Info("Launching BrilaLix");
            string startLauncher = Path.Combine(installerProperties.InstallDir, "HD-StartLauncher.exe");
            Logger.Info("start launcher path is {0}", startLauncher);
            Process.Start(startLauncher);
            Environment.Exit(0);
        }
        /// <summary>
        /// Finish handler for both end screens. On the completed screen, result is 0. On the
        /// failure screen, the launch flag has been forced off, so control takes the else branch
        /// and exits with the failure code.
        /// </summary>
        private void ExitInstaller(Object sender, EventArgs e)
        {
            if(sChkLaunchBrilalix)
            {
                // For these OEMs the installer starts nothing itself. It exits with code 2 and
                // leaves the launch to whatever reads that exit code.
                if(Oem.Instance.IsOemWithGameManagerData)
                {
                    result = 2;
                    Logger.Info("Exiting with exit code {0}, so that brilalix is launched as non admin",result);
                    SleepAndExit(result);
                    return;
                }
                LaunchBrilaLix();
            }
            else
            {
                Logger.Info("Not starting brilalix");
                SleepAndExit(result);
            }
        }

        /// <summary>
        /// Reached from the terms Next button and from the back button on the options screen. An
        /// existing install skips folder selection: commonAppData then comes from the registry and
        /// the back button stays hidden.
        /// </summary>
        private void ShowDirectorySelectionScreen(Object sender, EventArgs e)
        {
            Logger.Info("ShowDirectorySelectionScreen");
            mEulaPanel.Visible = false;
            mEulaPanel.Controls.Remove(mPbLogo);
            mLblPermissionDenied.Visible = false;
            // Either branch adds the logo to its target panel, which also takes it off any panel
            // that held it before.
            if (Utils.IsBrilaLixInstalled())
            {
                commonAppData = RegistryManager.Instance.DataDir;
                mMarketPanel.Controls.Add(mPbLogo);
                mMarketPanel.Visible = true;
                mBtnGoBack.Visible = false;
            }
            else
            {
                mInstallDirPanel.Controls.Add(mPbLogo);
                mInstallDirPanel.Visible = true;
            }
        }

        /// <summary>
        /// Moves on only when commonAppData can be written. Otherwise it shows the red denial label
        /// and stays on the folder screen.
        /// </summary>
        private void ShowMarketChecksScreen(Object sender, EventArgs e)
        {
            Logger.Info("ShowMarketChecksScreen");
            if (!Utils.CheckWritePermissionForFolder(commonAppData))
            {
                mLblPermissionDenied.Visible = true;
                return;
            }
            mInstallDirPanel.Visible = false;
            mInstallDirPanel.Controls.Remove(mPbLogo);
            mMarketPanel.Controls.Add(mPbLogo);
            mMarketPanel.Visible = true;
            // The back button is offered only for fresh installs, because upgrades never passed
            // through the folder screen.
            if (!Utils.IsBrilaLixInstalled())
            {
                mBtnGoBack.Visible = true;
            }
        }

        /// <summary>
        /// Switches from the options screen to the progress screen and carries the logo along.
        /// </summary>
        private void ShowInstallationScreen()
        {
            mMarketPanel.Visible = false;
            mMarketPanel.Controls.Remove(mPbLogo);
            mInstallPanel.Controls.Add(mPbLogo);
            mInstallPanel.Visible = true;
        }

        /// <summary>
        /// Hides the progress screen and moves its main image and the logo onto the completed
        /// panel.
        /// </summary>
        private void ShowInstallationCompletedScreen()
        {
            mInstallPanel.Visible = false;
            mInstallPanel.Controls.Remove(mPbMainImage);
            mInstallPanel.Controls.Remove(mPbLogo);

            mInstallCompletedPanel.Controls.Add(mPbMainImage);
            mInstallCompletedPanel.Controls.Add(mPbLogo);
            mInstallCompletedPanel.Visible = true;
        }

        /// <summary>
        /// Runs on the UI thread after the options are chosen. The earlier panels are also
        /// disabled, so their buttons cannot start a second run while the worker is busy.
        /// </summary>
        private void StartInstallation(Object sender, EventArgs e)
        {
            Logger.Info("Starting installation...");
            ShowInstallationScreen();
            mInstallDirPanel.Visible = false;
            mInstallDirPanel.Enabled = false;
            mMarketPanel.Visible = false;
            mMarketPanel.Enabled = false;
            mProgressBar.Visible = true;
            mProgressBar.Enabled = true;
            mLblInstallProgress.Visible = true;
            mLblInstallProgress.Enabled = true;
            mEulaPanel.Visible = false;
            mEulaPanel.Enabled = false;
            // The close button is removed before the worker starts, so a close during the install
            // cannot trigger ClosingForm's exit. BWInstallProductRunWorkerCompleted restores it.
            DisableCloseButton();
            bwInstallProduct.RunWorkerAsync();
        }

        /// <summary>
        /// Writes the form's class style back with the no-close bit added, which removes the close
        /// button from the title bar.
        /// </summary>
        private void DisableCloseButton()
        {
            Logger.Info("DisableCloseButton Start");
            HandleRef hwnd = new HandleRef(null, Handle);
            // CreateParams is rebuilt on each read, so it supplies the form's base class style to
            // which the bit is added.
            CreateParams cb = this.CreateParams;
            cb.ClassStyle |= CP_NOCLOSE_BUTTON;
            IntPtr dw = new System.IntPtr(cb.ClassStyle);
            SetClassLong(hwnd, GCL_STYLE, dw);
        }

        /// <summary>
        /// Writes the base class style without the no-close bit, which undoes DisableCloseButton.
        /// </summary>
        private void EnableCloseButton()
        {
            Logger.Info("EnableCloseButton Start");
            HandleRef hwnd = new HandleRef(null, Handle);
            CreateParams cb = this.CreateParams;
            IntPtr dw = new System.IntPtr(cb.ClassStyle);
            SetClassLong(hwnd, GCL_STYLE, dw);
        }

        /// <summary>
        /// Calls the 32-bit SetClassLong entry point, truncating the new style to 32 bits, and
        /// returns the previous value wrapped as a pointer.
        /// </summary>
        private IntPtr SetClassLong(HandleRef hWnd, int nIndex, IntPtr dwNewLong)
        {
            return new IntPtr(SetClassLongPtr32(hWnd, nIndex, (uint)dwNewLong.ToInt32()));
        }

        [DllImport("user32.dll", EntryPoint = "SetClassLong")]
        public static extern uint SetClassLongPtr32(HandleRef hWnd, int nIndex, uint dwNewLong);

        #region backgroundworker functions
        /// <summary>
        /// Wires the worker's three events. Progress reporting must be enabled here, or the
        /// ReportProgress calls in BWInstallProductDoWork would throw.
        /// </summary>
        private void InitializeBackgroundWorker()
        {
            /*initialize background worker for installation*/
            bwInstallProduct = new System.ComponentModel.BackgroundWorker();
            bwInstallProduct.DoWork +=
                new DoWorkEventHandler(BWInstallProductDoWork);
            bwInstallProduct.RunWorkerCompleted +=
                new RunWorkerCompletedEventHandler(BWInstallProductRunWorkerCompleted);
            bwInstallProduct.ProgressChanged +=
                new ProgressChangedEventHandler(BWInstallProductProgressChanged);
            bwInstallProduct.WorkerReportsProgress = true;
        }

        /// <summary>
        /// Runs on the thread that started the worker. The stage name sent as user state is used as
        /// a localization key, and the percentage goes to the bar. For example, (5,
        /// "PRE_INSTALL_CHECKS") sets the bar to 5 and shows that key's localized text.
        /// </summary>
        private void BWInstallProductProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if(Oem.Instance.IsShowUIDuringInstallationUninstallation)
            {
                Logger.Info("Updating progress with data {0} and {1}", e.ProgressPercentage, e.UserState.ToString());
                mLblInstallProgress.Text = Strings.GetLocalizedString(e.UserState.ToString());
                mProgressBar.Value = e.ProgressPercentage;
            }
        }

        /// <summary>
        /// Copies the current log file into the log directory named in the registry, overwriting
        /// any earlier copy. A failure is only logged and never changes the install result.
        /// </summary>
        private void CopyLogFileToLogDir()
        {
            Logger.Info("CopyLogFileToLogDir start");
            try
            {
                string installerLogsPath = Path.Combine(RegistryManager.Instance.LogDir, "installer.log");
                File.Copy(installerProperties.LogFilePath, installerLogsPath, true);
            }
            catch(Exception ex)
            {
                Logger.Error("Got exception when copying isntaller logs in log dir ex :{0}", ex.ToString());
            }
            Logger.Info("CopyLogFileToLogDir end");
        }

        /// <summary>
        /// Runs after BWInstallProductDoWork finishes and turns result into the next step. Zero
        /// finishes setup and shows the completed screen or exits with 0. -1 exits quietly after
        /// failed pre-install checks. Any other code shows the failure screen or exits with that
        /// code.
        /// </summary>
        private void BWInstallProductRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

            if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
            {
                // Restores the close button that StartInstallation removed. Without the UI the
                // button was never removed, so nothing is restored.
                EnableCloseButton();
            }
            if (e.Error != null)
            {
                //the worker stopped on an exception, nothing was rolled back
                Logger.Error("Installation failed with exception: {0}", e.Error.ToString());
                // An exception means no rollback was run. The code is forced negative and gets the
                // rollback bit. A result of 0 becomes -65536 and -30 becomes -65566, so neither
                // can read as success or as -1.
                result = -(Math.Abs(result) | MARK_ROLLBACK_FAILURE);
            }
            if (result == 0)
            {
                // Success steps run in order: copy the log, fetch the welcome page for OEMs with
                // game manager data, then write the version flag.
                CopyLogFileToLogDir();
                if(Oem.Instance.IsOemWithGameManagerData)
                {
                    SetWelcomePage();
                }
                SetGenerateIDKey();
                Logger.Info("Installation successfully completed");
                if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
                {
                    ShowInstallationCompletedScreen();
                }
                else
                {
                    // Without the UI there is no Finish button, so the launch decision comes from
                    // InstallerProperties and the process exits here with 0.
                    if (installerProperties.IsLaunchAppPlayerOnInstallation)
                    {
                        InstallerUtils.InstallerUtils.LaunchBrilalix();
                    }
                    Logger.Info("Exiting installer with return code {0}", result);
                    Environment.Exit(result);
                }
            }
            else if (result == -1)
            {
                // The worker has already reported this failure and, with the UI, shown its message
                // box, so the process just exits with -1.
                Logger.Info("pre install checks failed");
                Environment.Exit(result);
            }
            else
            {
                Logger.Error("Installation returned with error {0}", result);

                if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
                {
                    // Shows the failure panel and leaves the process running until the user
                    // presses Finish.
                    ShowInstallationFailedScreen(result);
                }
                else
                {
                    Environment.Exit(result); // Return appropriate install error code.
                }
            }
        }

        /// <summary>
        /// Releases the single-instance mutex and hides and disables the form without ending the
        /// process. Each step is skipped when its static field is null.
        /// </summary>
        public static void HideInstallerForm()
        {
            Logger.Info("HideInstallationForm start");
            if (sInstallerLock != null)
            {
                sInstallerLock.Close();
                sInstallerLock = null;
            }
            if (sThisForm != null)
            {
                sThisForm.Visible = false;
                sThisForm.Enabled = false;
            }
        }

        /// <summary>
        /// Writes 1 or 0 to the registry UpdatedVersion value, depending on the GenerateID setting.
        /// </summary>
        private void SetGenerateIDKey()
        {
            if (installerProperties.GenerateID)
            {
                RegistryManager.Instance.UpdatedVersion = 1;
            }
            else
            {
                RegistryManager.Instance.UpdatedVersion = 0;
            }
        }
        
        /// <summary>
        /// Asks the channels service for this installer's settings and stores a welcome page
        /// address in the registry. Any error in the request, the parsing or a missing key is
        /// caught and logged, so the install result never changes.
        /// </summary>
        private void SetWelcomePage()
        {        
            try
            {
                // The installer executable name is passed as the tag query value.
                string url = string.Format("{0}/api/installerconfig?tag={1}", Common.Strings.ChannelsUrl, installerProperties.InstallerExeName);
                string response = HTTP.Client.Get(url, null, false);
                Logger.Info("Response string from cloud : " + response);

                JSonReader jsonReader = new JSonReader();
                IJSonObject jsonObject = jsonReader.ReadAsJSonObject(response);
                // Only a "success" field equal to "true", compared without regard to case, leads
                // to storing the URL.
                string success = jsonObject["success"].StringValue.Trim();

                if (string.Compare(success, "true", true) == 0)
                {
                    string welcomePageURL = jsonObject["url"].StringValue.Trim();
                    string currentCulture = Thread.CurrentThread.CurrentCulture.Name;
                    // Appends the current thread culture as a lang parameter. With culture fr-FR,
                    // a URL X becomes X?lang=fr-FR.
                    welcomePageURL = string.Format("{0}?lang={1}", welcomePageURL, currentCulture);
                    RegistryManager.Instance.WelcomePageUrl = welcomePageURL;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("An error occured. Err " + ex.ToString());
            }
        }

        /// <summary>
        /// For upgrades, replaces the generic failure title and message with upgrade wording and
        /// picks the message from the rollback bit. In every case it appends the error code.
        /// </summary>
        private void UpdateInstallationFailureTextIfNeeded(int result)
        {
            //if upgrade failed and data partition is not modified. we need to change label to upgradefailed
            if(installerProperties.IsUpgradeScenario)
            {
                Logger.Info("Showing Upgrade failed message");
                mInstallFailedTitle.Text = Strings.GetLocalizedString("UPGRADE_FAILED");

                // Absolute value 65541 has bit 65536 set, so this is false and the rollback
                // failure message is used. A plain -5 gives true.
                bool isRollBackSuccess = (Math.Abs(result) & MARK_ROLLBACK_FAILURE) == 0;
                Logger.Info("isRollBackSuccess value: {0}", isRollBackSuccess);
                if (isRollBackSuccess)
                {
                    mInstallFailedMessage.Text = Strings.GetLocalizedString("UPGRADE_FAILED_MESSAGE").Replace("\\n", "\n") + " " + installerProperties.LogFilePath;
                }
                else
                {
                    mInstallFailedMessage.Text = Strings.GetLocalizedString("ROLLBACK_FAILED_MESSAGE").Replace("\\n", "\n") + " " + installerProperties.LogFilePath;
                }
            }
            // Appended even for fresh installs, so the generic message also shows the code, for
            // example "Error Code:-65541".
            mInstallFailedMessage.Text += "\nError Code:" + result;
        }

        /// <summary>
        /// Moves the shared Finish button onto the failure panel. It also clears the launch flag,
        /// so ExitInstaller takes its exit branch and ends the process with the error code.
        /// </summary>
        private void ShowInstallationFailedScreen(int result)
        {
            UpdateInstallationFailureTextIfNeeded(result);
            mInstallPanel.Visible = false;
            mInstallCompletedPanel.Visible = false;
            // The Finish button is removed from the completed panel before it is added to the
            // failure panel.
            mInstallCompletedPanel.Controls.Remove(mBtnExit);
            sChkLaunchBrilalix = false;

            mInstallFailedPanel.Controls.Add(mInstallFailedTitle);
            mInstallFailedPanel.Controls.Add(mInstallFailedMessage);
            mInstallFailedPanel.Controls.Add(mInstallFailedPicture);
            mInstallFailedPanel.Controls.Add(mBtnExit);
            mInstallFailedPanel.Visible = true;
        }

        /// <summary>
        /// Runs on the worker thread and leaves its outcome in result. The order is: pre-install
        /// checks, a check for services marked for deletion, an upgrade backup, an optional
        /// uninstall in recover mode, deployment, rollback when anything failed, and finally a
        /// stats report.
        /// </summary>
        private void BWInstallProductDoWork(object sender, DoWorkEventArgs e)
        {
            /* Send install started for all installations */
            if (Common.Oem.Instance.IsSendInstallationStats)
            {
                string installerType = InstallerUtils.InstallerUtils.GetInstallType(installerProperties);
                InstallationalStats.SendInstallEventAsync(installerType, InstallStatus.STARTED.ToString(), installerProperties);
            }
            /* Run Pre install checks first */
            bwInstallProduct.ReportProgress(5, InstallerStages.PRE_INSTALL_CHECKS.ToString());
            // Checks the install and data directories already set in InstallerProperties. In the
            // UI flow, SetDataDirectory fills in the data directories.
            PreInstallChecks preInstallChecks = new PreInstallChecks(installerProperties, installerProperties.InstallDir, installerProperties.DataDir);
            string failedPrintString = "";
            // The checks fill failedPrintString with the reason for failure. That text is logged
            // and, when the UI is shown, displayed in a message box.
            int preInstallCheckResults = preInstallChecks.PerformPreInstallChecks(ref failedPrintString);
            Logger.Info("the preinstallcheck results are {0}", preInstallCheckResults);
            installerProperties.PreInstallCheckResults = preInstallCheckResults;
            if (preInstallCheckResults != 0)
            {
                Logger.Info("PreInstall Checks Failed, Reason = {0}", failedPrintString);
                InstallationalStats.ReportFailure(-1, installerProperties);
                if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
                {
                    MessageBox.Show(failedPrintString, "BrilaLix PreInstall Check Failed",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                // -1 is the only code BWInstallProductRunWorkerCompleted treats as a pre-check
                // failure, and it exits without the failure screen. Returning here skips rollback
                // because nothing was changed yet.
                result = -1;
                return;
            }

            // A nonzero value ends the worker before any change is made. That code, not -30, stays
            // in result and reaches the completion handler; the -30 passed to ReportFailure is
            // separate from it.
            result = BrilalixServices.CheckForBrilaLixServicesMarkForDeletion();
            if (result != 0)
            {
                InstallationalStats.ReportFailure(-30, installerProperties);
                return;
            }
            /* Send system info to stats service */
            if (Common.Oem.Instance.IsSendInstallationStats)
            {
                InstallerUtils.InstallerUtils.PrepareAndSendSystemInfoStats(installerProperties);
            }
            if (installerProperties.IsUpgradeScenario)
            {
                Logger.Info("This is upgrade scenario, We will First try to back up data");
                // Backup paths are the originals with a trailing backslash trimmed and ".old"
                // appended. C:\Apps\Engine\ becomes C:\Apps\Engine.old.
                installerProperties.BackupInstallDir = string.Format("{0}.old", installerProperties.InstallDir.TrimEnd('\\'));
                installerProperties.BackupDataDir = string.Format("{0}.old", installerProperties.DataDir.TrimEnd('\\'));
                if(Common.Oem.Instance.IsOemWithGameManagerData && !string.IsNullOrEmpty(installerProperties.PrevVersionGameManagerDir))
                {
                    installerProperties.BackupGameManagerDir = string.Format("{0}.old", installerProperties.PrevVersionGameManagerDir.TrimEnd('\\'));
                }
                // The backup result replaces result. A nonzero backup result skips deployment and
                // goes straight to rollback.
                CreateBackup createBackup = new CreateBackup(bwInstallProduct, installerProperties);
                result = createBackup.CreateProductBackUp();
            }
            // In recover mode the previous version is uninstalled, but result is not changed, so
            // deployment still depends only on the backup result.
            if (installerProperties.IsRecoverMode)
            {
                Logger.Info("Start of recoverMode");
                InstallerUtils.InstallerUtils.UninstallPreviousVersion();
                Logger.Info("The result of recovermode uninstallation is {0}", result);
            }
            // Progress is reported again before deployment, and DeployProduct receives the same
            // worker so it can report its own stages.
            if (result == 0)
            {
                bwInstallProduct.ReportProgress(5, InstallerStages.PRE_INSTALL_CHECKS.ToString());
                DeployProduct deployProduct = new DeployProduct(bwInstallProduct, installerProperties);
                result = deployProduct.StartDeployment();
            }
            else
            {
                Logger.Error("Create Back up for upgrade result is {0}, rolling back changes if any", result);
            }
            // Every nonzero result from the backup or from deployment goes through rollback: an
            // upgrade rollback for upgrades, a fresh-install rollback otherwise.
            if (result != 0)
            {
                // The rollback is given the same worker and properties as the steps it undoes.
                RollBack rollBack = new RollBack(bwInstallProduct, installerProperties);
                //start performing rollback
                if (installerProperties.IsUpgradeScenario)
                {
                    if (rollBack.RollBackUpgrade())
                    {
                        Logger.Info("rollback upgrade is successful");
                    }
                    else
                    {
                        //if rollback fails here, means we have a potential corruption, 
                        //here we will still do rollback fresh install again to clean up things, 
                        //but if user is able to start the engine with downgraded version. we should provide this option.
                        //In this case UI will say "Upgrade failed, please contact support"
                        //Along with exit code
                        Logger.Info("rollback upgrade failed, marking the result in exit code");
                        Logger.Info("take backup of data and do roll back fresh install");
                        // Before the fresh-install rollback clears things away, user data in the
                        // data directory is preserved. The second preserve step runs only if the
                        // first succeeds.
                        InstallerUtils.BSData bsData = new InstallerUtils.BSData();
                        if (bsData.PreserveAndroidUserData(installerProperties.DataDir))
                        {
                            Logger.Info("data back up is successful");
                            bsData.PreserveGadgerUserData(installerProperties.DataDir);
                        }
                        Logger.Info("running rollback fresh install also, to clean up the system");
                        // Its own return value is ignored here, because this path already marks
                        // the code as a rollback failure.
                        rollBack.RollBackFreshInstall();
                        // Sets the rollback bit and keeps the sign. -5 becomes -(5 | 65536) =
                        // -65541 and 3 becomes 65539. Result cannot be 0 here, so the sign factor
                        // is always well defined.
                        result = ((Math.Abs(result) | MARK_ROLLBACK_FAILURE) * (result < 0 ? -1 : 1));
                        Logger.Info("the new rollback result is {0}", result);
                    }
                }
                else
                {
                    // On a fresh install, the same marking happens only when RollBackFreshInstall
                    // reports failure. A successful rollback leaves the original error code
                    // unchanged.
                    if (!rollBack.RollBackFreshInstall())
                    {
                        Logger.Info("rollback fresh failed, marking the result in exit code");
                        result = ((Math.Abs(result) | MARK_ROLLBACK_FAILURE) * (result < 0 ? -1 : 1));
                        Logger.Info("the new rollback result is {0}", result);
                    }
                    else
                    {
                        Logger.Info("rollback fresh is  successful");
                    }
                }
            }
            // On success, two completion events are sent: one for the computed install type and
            // one for the TI_INSTALL type. Any failure reports the final, possibly marked code.
            if (result == 0)
            {
                if (Common.Oem.Instance.IsSendInstallationStats)
                {
                    string installerType = InstallerUtils.InstallerUtils.GetInstallType(installerProperties);
                    Logger.Info("Sending install complete stats for installer type {0}", installerType);
                    InstallationalStats.SendInstallEvent(installerType, InstallStatus.COMPLETED.ToString(),
                    installerProperties);
                    Logger.Info("Sending ti -install complete stats");
                    InstallationalStats.SendInstallEvent(InstallType.TI_INSTALL.ToString(), InstallStatus.COMPLETED.ToString(),
                    installerProperties);
                }
            }
            else
            {
                // For backup or deployment failures, ReportFailure receives the code after any
                // rollback marking.
                Logger.Info("reporting installation Failure");
                InstallationalStats.ReportFailure(result, installerProperties);
            }
        }

        /// <summary>
        /// releases the installer lock, hides the form
        /// and exits this process
        /// </summary>
        public static void SleepAndExit(int errorCode)
        {
            // Also called by ClosingForm with -2 and by ExitInstaller with the final result.
            // Without the UI, sThisForm is null and only the mutex is released.
            Logger.Info("In SleepAndExit with " + errorCode);
            // Closing the mutex releases this process's handle before exit.
            if (sInstallerLock != null)
            {
                sInstallerLock.Close();
                sInstallerLock = null;
            }
            if (sThisForm != null)
            {
                sThisForm.Visible = false;
                sThisForm.Enabled = false;
            }
            // Environment.Exit ends the process with this code and does not return to the caller.
            Environment.Exit(errorCode);
        }
        /// <summary>
        /// The back button is an image button, so its hover pair changes only the text color and
        /// resets the form cursor on leave.
        /// </summary>
        void GoBackBtnMouseEnter(object sender, EventArgs e)
        {
            mBtnGoBack.ForeColor = Color.FromArgb(132, 210, 228);
        }
        void GoBackBtnMouseLeave(object sender, EventArgs e)
        {
            Cursor = Cursors.Default;
            mBtnGoBack.ForeColor = Color.White;
        }
        #endregion
        #endregion
    }
}
