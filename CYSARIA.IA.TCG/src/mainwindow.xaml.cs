/*
 * Drives the main window of the Opal drive tool. It lists physical disks, shows their identity and
 * Opal support, and turns button clicks into calls on an OpalProtocol object for the chosen drive.
 * Selecting a disk rebuilds the InitProtocol, OpalProtocol and opalBase trio and recomputes
 * TcgSupported. SetDefaultView then enables or greys every control from TcgSupported,
 * IsSystemDrive and the device type. Every drive command wraps its OpalProtocol calls between
 * opalBase.init(symbolicName) and opalBase.CloseHandle(), and most commands first ask for a
 * password and a confirmation. PBA loading runs on a worker task while a second thread polls
 * upload progress into the progress bar.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using CYSARIA.IA.COM;
using CYSARIA.IA.COM.Data;
using CYSARIA.IA.COM.Interfaces;
using CYSARIA.IA.TCG.LogicCore;
using CYSARIA.IA.TCG.LogicCore.View;
using CYSARIA.IA.TCG.ViewModel;

namespace CYSARIA.IA.TCG
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        MainViewModel model;
        /// <summary>
        /// Device enumerator created once on load; its DeviceInitialize supplies the disk list that
        /// the combo box mirrors index for index.
        /// </summary>
        DtaDevOS dev;
        /// <summary>
        /// Rebuilt on each disk selection from that disk's DiskInformation; initOpalBase on it
        /// creates the object this window uses as opalBase.
        /// </summary>
        InitProtocol initProtocol;
        /// <summary>
        /// Handle owner for the selected drive; each command opens it with init(symbolicName)
        /// before talking to the drive and closes it afterwards.
        /// </summary>
        IOpalBase opalBase;
        /// <summary>
        /// Command layer for the selected drive, wrapping initProtocol; its null check, together
        /// with opalBase and symbolicName, guards every drive handler.
        /// </summary>
        OpalProtocol execute;
        /// <summary>
        /// Device path of the form \\.\PhysicalDriveN, where N is the selected disk's
        /// PhyDriveIndex; for example, index 2 gives \\.\PhysicalDrive2.
        /// </summary>
        string symbolicName = "";
        /// <summary>
        /// Kept in the same order as the ddlDiskList items, so a combo index is used directly as an
        /// index into this list.
        /// </summary>
        List<DiskInformation> diskInfos;
        /// <summary>
        /// Bus type of the selected disk; "USB" enables the USB unlock button and the PBA limits
        /// for certain USB devices.
        /// </summary>
        string deviceType = "";
        /// <summary>
        /// Reused by the handlers for the password they are about to send: the SID box text in
        /// setup, otherwise the txtAdminPassword text. UploadPbaImage reads it from the worker
        /// task.
        /// </summary>
        string initialpassword = "CYSARIA";
        string sidpassword = "";
        string admin1password = "";
        /// <summary>
        /// Set to 1 when the shown model name contains the marker tested in SetDefaultValue,
        /// otherwise 0. A 0 forces TcgSupported off, so all Opal controls stay disabled.
        /// </summary>
        int isCysariaProduction = 0;
        /// <summary>
        /// Switch read by SetDefaultView to enable controls. It is reset to false before each disk
        /// is evaluated, set true only when the drive reports an Opal SSC, and cleared again when
        /// the model check fails.
        /// </summary>
        bool TcgSupported = false;
        /// <summary>
        /// When true, SetDefaultView disables everything except the password setup buttons and
        /// fixes the setup type to Set Admin Password.
        /// </summary>
        bool IsSystemDrive = false;
        /// <summary>
        /// Holds the Content text of the last checked locking radio button. btnSetRange_Click
        /// matches it against "Unlock", "ReadOnly" and "Lock", so the XAML Content strings must
        /// match that switch.
        /// </summary>
        string lockingStatus = "";
        /// <summary>
        /// Copied from the image textbox before the upload starts, then read by UploadPbaImage on
        /// the worker task.
        /// </summary>
        string pbaImagePath = "";
        int phyDriveIndex = 0;
        /// <summary>
        /// Upper-cased PnP device ID of the selected disk, searched for fixed substrings to switch
        /// off PBA controls on some USB devices.
        /// </summary>
        string PnpDevId = "";
        /// <summary>
        /// Result of the background upload: 0 for success, otherwise the first nonzero code from
        /// loadPBA, setMBREnable or setMBRDone. It is written on the worker task and read after the
        /// await.
        /// </summary>
        int pbaUploadStatus = 0;
        /// <summary>
        /// Blue background for enabled buttons, built once per window from a hex colour string.
        /// </summary>
        private System.Windows.Media.SolidColorBrush NORMAL_BRUSH = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFrom("#00AEEF");
        /// <summary>
        /// Grey background for disabled buttons, paired with IsEnabled = false throughout
        /// SetDefaultView.
        /// </summary>
        private System.Windows.Media.SolidColorBrush DISABLE_BRUSH = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFrom("#999999");

        /// <summary>
        /// Last upload percentage read by the polling thread, truncated to an int.
        /// </summary>
        int uploadPercent = 0;  // Progress bar using
        /// <summary>
        /// Stop flag for the polling thread in doProgress: false while the upload runs, set true
        /// once the upload task has finished.
        /// </summary>
        bool complete = false;

        public MainWindow()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Runs once after the window is shown; the device enumerator must exist before
        /// InitDefaultView queries it.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            dev = new DtaDevOS();
            InitDefaultView();
        }

        /// <summary>
        /// Initial Default  view
        /// </summary>
        private void InitDefaultView()
        {
            // Clearing the combo raises SelectionChanged with index -1, which the handler ignores.
            ddlDiskList.Items.Clear();
            // A null or empty result falls to the else branch, where SetDefaultView sees an empty
            // combo and blanks the identity fields.
            diskInfos = dev.DeviceInitialize();
            if (diskInfos != null && diskInfos.Count > 0)
            {
                foreach (DiskInformation item in diskInfos)
                {
                    ddlDiskList.Items.Add(item.DiskName);
                }
                if (ddlDiskList.Items.Count > 0)
                {
                    // Setting the index raises DdlDiskList_SelectionChanged, which loads the first
                    // disk's details through SetDefaultValue.
                    ddlDiskList.SelectedIndex = 0;
                }
                if(ddlDiskList.Items.Count.Equals(0))
                {
                    SetDefaultView();
                    MessageBox.Show("Only CYSARIA Product Supported !!");
                    return;
                }
            }
            else
            {
                SetDefaultView();
            }
        }
        /// <summary>
        /// Show default value of each class
        /// </summary>
        /// <param name="selectedIndex"></param>
        private void SetDefaultValue(int selectedIndex)
        {
            // Loads disk selectedIndex into the window. It rebuilds the protocol objects, fills
            // the identity fields, probes MSID and properties when the drive reports an Opal SSC,
            // and ends with SetDefaultView. Callers set TcgSupported to false first, because this
            // method only sets it true or clears it on the model check.
            string OPALVer = "";
            symbolicName = string.Format(@"\\.\PhysicalDrive{0}", diskInfos[selectedIndex].PhyDriveIndex);
            txtMsid.Text = "";
            txtLba.Text = diskInfos[selectedIndex].TotalLba.ToString();           
            PnpDevId = diskInfos[selectedIndex].PNPDeviceID.ToUpper();
            deviceType = diskInfos[selectedIndex]._DeviceType;
            // The object initializer attaches the disk info before OpalProtocol captures the
            // InitProtocol. initOpalBase then creates the handle object that is copied into
            // opalBase below.
            initProtocol = new InitProtocol {info = diskInfos[selectedIndex]};
            execute = new OpalProtocol(initProtocol);
            initProtocol.initOpalBase(symbolicName, deviceType);
            // Each identity field prefers the Opal identify value and falls back to the other
            // property when that value is blank after trimming; for example, a modelNum of "   "
            // shows Model instead.
            txtModelName.Text = String.IsNullOrEmpty(diskInfos[selectedIndex].diskinfo.modelNum.Trim()) ? diskInfos[selectedIndex].Model : diskInfos[selectedIndex].diskinfo.modelNum;
            txtSerialNumber.Text = String.IsNullOrEmpty(diskInfos[selectedIndex].diskinfo.serialNum.Trim()) ? diskInfos[selectedIndex].SMARTSerialNumber : diskInfos[selectedIndex].diskinfo.serialNum;
            txtFirmVersion.Text = String.IsNullOrEmpty(diskInfos[selectedIndex].diskinfo.firmwareRev.Trim()) ? diskInfos[selectedIndex].FwVersion : diskInfos[selectedIndex].diskinfo.firmwareRev;
            // The check runs on the displayed model text, so a fallback Model string counts too.
            isCysariaProduction = (txtModelName.Text.Trim().Contains("CYSARIA") == true) ? 1 : 0;

            if (diskInfos[selectedIndex].diskinfo.ANY_OPAL_SSC)
            {
                TcgSupported = true;
                // The flags are tested in a fixed order, so OPAL1L wins over the others and OPAL10
                // wins over OPAL20. A drive with only OPAL20 shows "2.0", and one with none of the
                // three shows an empty version.
                OPALVer = diskInfos[selectedIndex].diskinfo.OPAL1L ? "L" : (diskInfos[selectedIndex].diskinfo.OPAL10 ? "1.0" : (diskInfos[selectedIndex].diskinfo.OPAL20 ? "2.0" : ""));
                opalBase = initProtocol.opalBase;
                // Reset to zero before the probes. btnPbaLoad_Click refuses to load an image while
                // either value is still zero after getMSID and getProperties.
                execute.tperMaxPacket = 0;
                execute.tperMaxToken = 0;
                // Both probes open and close the handle themselves and catch their own exceptions,
                // so a failed probe leaves an empty MSID instead of stopping the selection.
                txtMsid.Text = getMSID();
                getProperties();
            }

			IsSystemDrive = diskInfos[selectedIndex].IsSystemDrive;
			// For example, a supported Opal 2.0 system drive shows "TCG Opal 2.0 is supported
			// (System Drive)", and an unsupported drive shows "TCG Opal is not supported".
			txtTcg.Text = "TCG Opal " + (TcgSupported ? OPALVer + " is" : "is not") + " supported" + (IsSystemDrive ? " (System Drive)" : "");

			// This runs after the label is written, so a drive can be labelled as supported while
			// all its Opal controls stay disabled.
			if(isCysariaProduction.Equals(0))
            {
                TcgSupported = false;
            }
            SetDefaultView();
        }

        /// <summary>
        /// Sets every control's enabled state and button brush from IsSystemDrive, TcgSupported,
        /// deviceType and PnpDevId, and clears transient inputs. It is called after every change to
        /// these fields.
        /// </summary>
        private void SetDefaultView()
        {
            // The identity fields are blanked only when there is no disk; otherwise they keep what
            // SetDefaultValue wrote.
            if (ddlDiskList.Items.Count == 0)
            {
                txtModelName.Text = "";
                txtSerialNumber.Text = "";
                txtFirmVersion.Text = "";
                txtMsid.Text = "";
                txtLba.Text = "";
                txtTcg.Text = "";
            }

            //  Detail Info
            txtTcgInfo.Text = "";

            //  PBA
            txtPsidPassword.Password = "";
            txtRangeStart.Text = "";
            txtRangeLength.Text = "";
            // The password boxes start disabled here; ddlInitialSetupType_SelectionChanged enables
            // them for the SID and Admin setup types.
            txtSidPwd.IsEnabled = false;
            txtNewSidPwd.IsEnabled = false;

            // System drives keep only the password setup open, and only when TcgSupported is true;
            // every range, PBA, revert, info and query control is disabled.
            if (IsSystemDrive)
            {
                txtModelName.IsEnabled = false;
                txtSerialNumber.IsEnabled = false;
                txtFirmVersion.IsEnabled = false;
                txtMsid.IsEnabled = false;
                txtLba.IsEnabled = false;
                txtTcg.IsEnabled = false;

                /// Initial Setup
                btnShowPwd.IsEnabled = false;
                ddlInitialSetupType.IsEnabled = false;
                btnInitialSetup.IsEnabled = false;

                /// LockingRange
                ddlLockingRange.IsEnabled = false;
                txtRangeStart.IsEnabled = false;
                txtRangeLength.IsEnabled = false;
                btnSetRange.IsEnabled = false;
                btnRangeEnable.IsEnabled = false;
                btnRangeDisable.IsEnabled = false;

                ////  PBA
                txtPbaImage.IsEnabled = false;
                btnBrowsePba.IsEnabled = false;
                btnPbaLoad.IsEnabled = false;
                btnPbaUnload.IsEnabled = false;

                txtPsidPassword.IsEnabled = false;
                btnShowPsid.IsEnabled = false;
                ddlRevertType.IsEnabled = false;
                btnRevert.IsEnabled = false;
                btnLKInfo.IsEnabled = false;
                btnQuery.IsEnabled = false;
                btnUsbUnlock.IsEnabled = false;

                btnSetRange.Background = DISABLE_BRUSH;
                btnRangeEnable.Background = DISABLE_BRUSH;
                btnRangeDisable.Background = DISABLE_BRUSH;

                btnBrowsePba.Background = DISABLE_BRUSH;
                btnPbaLoad.Background = DISABLE_BRUSH;
                btnPbaUnload.Background = DISABLE_BRUSH;

                btnShowPsid.Background = DISABLE_BRUSH;
                btnRevert.Background = DISABLE_BRUSH;
                btnLKInfo.Background = DISABLE_BRUSH;
                btnQuery.Background = DISABLE_BRUSH;
                btnUsbUnlock.Background = DISABLE_BRUSH;

                // These two are re-enabled after the blanket disable above, so their final state
                // depends only on TcgSupported.
                btnShowPwd.IsEnabled = TcgSupported;
                btnInitialSetup.IsEnabled = TcgSupported;

                if (TcgSupported)
                {
                    btnShowPwd.Background = NORMAL_BRUSH;
                    btnInitialSetup.Background = NORMAL_BRUSH;
                }
                else
                {
                    btnShowPwd.Background = DISABLE_BRUSH;
                    btnInitialSetup.Background = DISABLE_BRUSH;
                }

                // Index 2 is Set Admin Password, and the type combo is disabled, so on a system
                // drive only the Admin1 password change can be run. WPF raises SelectionChanged
                // only when the index actually changes, so it is cleared first and the handler
                // enables the password boxes again even when the index was already 2.
                if (ddlInitialSetupType.Items.Count > 0)
                {
                    ddlInitialSetupType.SelectedIndex = -1;
                    ddlInitialSetupType.SelectedIndex = 2;
                }
            }
            else
            {
                // Off system drives, every Opal control simply mirrors TcgSupported.
                txtModelName.IsEnabled = TcgSupported;
                txtSerialNumber.IsEnabled = TcgSupported;
                txtFirmVersion.IsEnabled = TcgSupported;
                txtMsid.IsEnabled = TcgSupported;
                txtLba.IsEnabled = TcgSupported;
                txtTcg.IsEnabled = TcgSupported;

                /// Initial Setup
                ddlInitialSetupType.IsEnabled = TcgSupported;
                btnInitialSetup.IsEnabled = TcgSupported;

                /// LockingRange
                ddlLockingRange.IsEnabled = TcgSupported;
                txtRangeStart.IsEnabled = TcgSupported;
                txtRangeLength.IsEnabled = TcgSupported;

                btnSetRange.IsEnabled = TcgSupported;
                btnRangeEnable.IsEnabled = TcgSupported;
                btnRangeDisable.IsEnabled = TcgSupported;

                /////  PBA
                txtPbaImage.IsEnabled = TcgSupported;
                btnBrowsePba.IsEnabled = TcgSupported;
                btnPbaLoad.IsEnabled = TcgSupported;
                btnPbaUnload.IsEnabled = TcgSupported;

                txtPsidPassword.IsEnabled = TcgSupported;
                btnShowPsid.IsEnabled = TcgSupported;
                ddlRevertType.IsEnabled = TcgSupported;
                btnRevert.IsEnabled = TcgSupported;
                btnLKInfo.IsEnabled = TcgSupported;
                btnQuery.IsEnabled = TcgSupported;
                btnUsbUnlock.IsEnabled = TcgSupported;

                if (TcgSupported)
                {
                    btnShowPwd.Background = NORMAL_BRUSH;
                    btnInitialSetup.Background = NORMAL_BRUSH;

                    btnSetRange.Background = NORMAL_BRUSH;
                    btnRangeEnable.Background = NORMAL_BRUSH;
                    btnRangeDisable.Background = NORMAL_BRUSH;

                    btnBrowsePba.Background = NORMAL_BRUSH;
                    btnPbaLoad.Background = NORMAL_BRUSH;
                    btnPbaUnload.Background = NORMAL_BRUSH;

                    btnShowPsid.Background = NORMAL_BRUSH;
                    btnRevert.Background = NORMAL_BRUSH;
                    btnLKInfo.Background = NORMAL_BRUSH;
                    btnQuery.Background = NORMAL_BRUSH;
                    btnUsbUnlock.Background = NORMAL_BRUSH;
                }
                else
                {
                    btnShowPwd.Background = DISABLE_BRUSH;
                    btnInitialSetup.Background = DISABLE_BRUSH;

                    btnSetRange.Background = DISABLE_BRUSH;
                    btnRangeEnable.Background = DISABLE_BRUSH;
                    btnRangeDisable.Background = DISABLE_BRUSH;

                    btnBrowsePba.Background = DISABLE_BRUSH;
                    btnPbaLoad.Background = DISABLE_BRUSH;
                    btnPbaUnload.Background = DISABLE_BRUSH;

                    btnShowPsid.Background = DISABLE_BRUSH;
                    btnRevert.Background = DISABLE_BRUSH;
                    btnLKInfo.Background = DISABLE_BRUSH;
                    btnQuery.Background = DISABLE_BRUSH;
                    btnUsbUnlock.Background = DISABLE_BRUSH;
                }

                if (ddlInitialSetupType.Items.Count > 0)
                {
                    // Index 0 is Initial Setup, which the type handler fills with a fixed password
                    // pair and locks.
                    ddlInitialSetupType.SelectedIndex = 0;
                }
            }
            // This check runs after both branches and can only disable. The PBA controls are
            // switched off for PnP IDs containing any listed substring, whatever TcgSupported
            // says.
            if (deviceType.Equals("USB"))
            {
                if (PnpDevId.ToUpper().Contains("NVME") || PnpDevId.ToUpper().Contains("PROD_EC700G") || PnpDevId.ToUpper().Contains("PROD_SE760") || PnpDevId.ToUpper().Contains("REALTEK") || PnpDevId.ToUpper().Contains("JM583"))
                {
                    txtPbaImage.IsEnabled = false;
                    btnBrowsePba.Background = DISABLE_BRUSH;
                    btnBrowsePba.IsEnabled = false;
                    btnPbaLoad.IsEnabled = false;
                    btnPbaLoad.Background = DISABLE_BRUSH;
                    btnPbaUnload.IsEnabled = false;
                    btnPbaUnload.Background = DISABLE_BRUSH;
                }
            }
            // USB unlock is offered only for USB devices; on other buses it stays disabled even
            // when the drive supports Opal. The first USB comparison above is case-sensitive,
            // while this one upper-cases deviceType.
            if (!IsSystemDrive && TcgSupported)
            {
                if (deviceType.ToUpper().Equals("USB"))
                {
                    btnUsbUnlock.Background = NORMAL_BRUSH;
                    btnUsbUnlock.IsEnabled = true;
                }
                else
                {
                    btnUsbUnlock.Background = DISABLE_BRUSH;
                    btnUsbUnlock.IsEnabled = false;
                }
            }
        }

        private void Properties(DiskInformation info)
        {
            // Evaluates a disk another way: it starts from an empty OpalDiskInfo and lets
            // initProtocol.isAnySSC decide support, instead of reading flags already stored on the
            // disk.
            string OPALVer = "";
            // Get OPAL Information
            try
            {
                if (info != null)
                {
                    phyDriveIndex = info.PhyDriveIndex;
                    symbolicName = string.Format(@"\\.\PhysicalDrive{0}", phyDriveIndex);

                    initProtocol = new InitProtocol
                    {
                        info = info
                    };
                    initProtocol.info.diskinfo = new OpalDiskInfo();
                    execute = new OpalProtocol(initProtocol);
                    opalBase = initProtocol.opalBase;
                    execute.tperMaxPacket = 0;
                    execute.tperMaxToken = 0;
                    if (initProtocol.isAnySSC())
                    {
                        TcgSupported = true;
                        // The version string uses the same flag order as SetDefaultValue: 1L
                        // first, then 1.0, then 2.0.
                        OPALVer = initProtocol.info.diskinfo.OPAL1L ? "L" : (initProtocol.info.diskinfo.OPAL10 ? "1.0" : (initProtocol.info.diskinfo.OPAL20 ? "2.0" : ""));
                        txtMsid.Text = getMSID();
                        getProperties();
                    }
                }

                txtTcg.Text = "TCG Opal " + (TcgSupported ? OPALVer + " is" : "is not") + " supported";
                // Here a system drive clears TcgSupported after the label is written, so
                // SetDefaultView takes the system-drive branch with the setup buttons off.
                TcgSupported = (info.IsSystemDrive) ? false : TcgSupported;

                SetDefaultView();
            }
            catch (Exception e)
            {
                // Errors go only to the console, and the controls keep their earlier state.
                Console.WriteLine("Error Message :" + e.Message);
            }
        }

        private void DdlDiskList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            int SelectIndex = ddlDiskList.SelectedIndex;
            // -1 arrives while InitDefaultView clears the combo, and is ignored.
            if (SelectIndex < 0)
            {
                return;
            }

            // Reset before SetDefaultValue, which only turns support on. The progress panel left
            // from an earlier PBA load is hidden for the new disk.
            TcgSupported = false;
            loadPercentage.Visibility = System.Windows.Visibility.Hidden;

            SetDefaultValue(SelectIndex);
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            InitDefaultView();
        }

        /// <summary>
        /// Get Device OPAL Information
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void btnQuery_Click(object sender, RoutedEventArgs e)
        {
            if (execute == null || opalBase == null || String.IsNullOrEmpty(symbolicName))
            {
                return;
            }

            try
            {
                int selectIndex = ddlDiskList.SelectedIndex;
                if (selectIndex < 0)
                {
                    return;
                }
                // The selected disk is re-evaluated from scratch, rebuilding execute and opalBase,
                // before the query text is fetched.
                TcgSupported = false;
                SetDefaultValue(selectIndex);

                // InfoQuery's text replaces the info pane, which is then scrolled back to the top.
                txtTcgInfo.Text = initProtocol.InfoQuery();
                scrollInfo.ScrollToTop();
            }
            catch (Exception ex)
            {
                await Msg.Info("Error Message : " + ex.Message, false);
            }
        }

        private string getMSID()
        {
            // Returns the drive's MSID, or an empty string when no disk is loaded or the read
            // throws. The catch comes before CloseHandle, so the handle is closed in both cases.
            string msidPassword = "";
            if (execute == null || opalBase == null || String.IsNullOrEmpty(symbolicName))
            {
                return "";
            }

            opalBase.init(symbolicName);
            try
            {
                msidPassword = execute.getMsidPassword();
            }
            catch (Exception e)
            {
                Console.WriteLine("Error Message : " + e.Message);
            }
            opalBase.CloseHandle();
            return msidPassword;
        }

        private int getProperties()
        {
            // Runs the properties exchange on an open handle and returns its code. 1 means no disk
            // is loaded, and a thrown exception yields 0 after logging; SetDefaultValue ignores
            // the value.
            int lret = 0;
            if (execute == null || opalBase == null || String.IsNullOrEmpty(symbolicName))
            {
                return 1;
            }
            opalBase.init(symbolicName);
            try
            {
                lret = execute.properties();
            }
            catch (Exception e)
            {
                Console.WriteLine("Error Message : " + e.Message);
            }
            opalBase.CloseHandle();
            return lret;
        }

        /// <summary>
        /// Show SID Password ( TextBlock : input  ;  PasswordBox :  hide )
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnShowPwd_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Pressing Show copies both passwords into the overlay text blocks and shows them in
            // place of the password boxes; the Up handler swaps them back on release.
            txtSidPwdPeek.Text = txtSidPwd.Password;
            txtNewSidPwdPeek.Text = txtNewSidPwd.Password;

            txtSidPwdPeek.Visibility = System.Windows.Visibility.Visible;
            txtSidPwd.Visibility = System.Windows.Visibility.Hidden;

            txtNewSidPwdPeek.Visibility = System.Windows.Visibility.Visible;
            txtNewSidPwd.Visibility = System.Windows.Visibility.Hidden;
        }

        /// <summary>
        /// Hide SID Password ( TextBlock : input  ;  PasswordBox :  hide )
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnShowPwd_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The copy is refreshed on release as well, so the hidden overlays hold the last typed
            // values.
            txtSidPwdPeek.Text = txtSidPwd.Password;
            txtNewSidPwdPeek.Text = txtNewSidPwd.Password;

            txtSidPwdPeek.Visibility = System.Windows.Visibility.Hidden;
            txtSidPwd.Visibility = System.Windows.Visibility.Visible;

            txtNewSidPwdPeek.Visibility = System.Windows.Visibility.Hidden;
            txtNewSidPwd.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Initial Setup Type Changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ddlInitialSetupType_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (ddlInitialSetupType.SelectedIndex < 0)
            {
                return;
            }
            // Index 0 (Initial Setup) fills both boxes with the same fixed value and locks them,
            // so btnInitialSetup_Click sends that value. Indexes 1 and 2 clear the boxes for
            // typing.
            if (ddlInitialSetupType.SelectedIndex == 0)
            {
                // Initial Setup
                txtSidPwd.Password = "CYSARIA";
                txtNewSidPwd.Password = "CYSARIA";

                txtSidPwd.IsEnabled = false;
                txtNewSidPwd.IsEnabled = false;
                btnShowPwd.IsEnabled = false;
            }
            else if (ddlInitialSetupType.SelectedIndex == 1 || ddlInitialSetupType.SelectedIndex == 2)
            {
                // SID  || Admin Setup 
                txtSidPwd.Password = "";
                txtNewSidPwd.Password = "";

                // Typing is allowed only when the drive supports Opal; otherwise both boxes stay
                // disabled and empty.
                if (TcgSupported)
                {
                    txtSidPwd.IsEnabled = true;
                    txtNewSidPwd.IsEnabled = true;
                    btnShowPwd.IsEnabled = true;
                }
                else
                {
                    txtSidPwd.IsEnabled = false;
                    txtNewSidPwd.IsEnabled = false;
                    btnShowPwd.IsEnabled = false;
                }
            }
        }

        private async void btnInitialSetup_Click(object sender, RoutedEventArgs e)
        {
            //  Inititial Setup ( take ownership )
            if (ddlInitialSetupType.SelectedIndex < 0)
            {
                return;
            }
            if (execute == null || opalBase == null || String.IsNullOrEmpty(symbolicName))
            {
                return;
            }

            // The combo index is compared with InitialSetupType values, with index 0 treated as
            // InitialSetup. The items must therefore stay in the order Initial Setup, Set SID
            // Password, Set Admin Password.
            int setupType = ddlInitialSetupType.SelectedIndex;

            // actionName names the password in the validation messages: "SID" for type 1, "Admin"
            // for type 2, and empty for Initial Setup.
            string actionName = setupType == (int)InitialSetupType.SetSIDPassword ? "SID" : (setupType == (int)InitialSetupType.SetAdminPassword ? "Admin" : "");
            // Initial Setup skips validation because its boxes hold the fixed value. Lengths are
            // checked after trimming and at most 16 characters pass, so a 17-character password is
            // rejected.
            if (!setupType.Equals((int)InitialSetupType.InitialSetup))
            {
                if (String.IsNullOrEmpty(txtSidPwd.Password))
                {
                    await Msg.Info(actionName + " Password is empty.", false);
                    return;
                }
                if (txtSidPwd.Password.Trim().Length > 16)
                {
                    await Msg.Info(actionName + " Password length must less than 16.", false);
                    return;
                }
                if (string.IsNullOrEmpty(txtNewSidPwd.Password))
                {
                    await Msg.Info("NEW " + actionName + " Password is empty.", false);
                    return;
                }
                if (txtNewSidPwd.Password.Trim().Length > 16)
                {
                    await Msg.Info(actionName + " Password length must less than 16.", false);
                    return;
                }
            }

            // Each type gets its own warning, and nothing is sent to the drive unless the user
            // confirms.
            switch (setupType)
            {
                case (int)InitialSetupType.InitialSetup:
                    actionName = "Caution! Selected disk start to initialize.";
                    break;
                case (int)InitialSetupType.SetSIDPassword:
                    actionName = "Caution! Please backup your system before using this feature, forgot or lost your password, data cannot be recovered";
                    break;
                case (int)InitialSetupType.SetAdminPassword:
                    actionName = "Caution! Please backup your system before using this feature, forgot or lost your password, data cannot be recovered";
                    break;
            }
            if (!await Msg.Question(actionName, false))
            {
                return;
            }

            try
            {
                actionName = "";
                int lret = 0;
                opalBase.init(symbolicName);
                switch (setupType)
                {
                    case (int)InitialSetupType.InitialSetup:      // Inititial Setup ( take ownership by CYSARIA )
                        actionName = "Initial Setup";
                        initialpassword = txtSidPwd.Password.Trim();
                        // initialSetup receives the SID box text, which for this type is the fixed
                        // value set by the type handler.
                        lret = execute.initialSetup(initialpassword);
                        break;
                    case (int)InitialSetupType.SetSIDPassword:    //  Enable SID New Password
                        initialpassword = txtSidPwd.Password.Trim();
                        sidpassword = txtNewSidPwd.Password.Trim();
                        actionName = "Set SID Password";
                        // The current SID password authenticates and the new one replaces it; the
                        // two flags are passed as true.
                        lret = execute.setSIDPassword(initialpassword, sidpassword, true, true);
                        break;
                    case (int)InitialSetupType.SetAdminPassword:   // Enable Admin1 Password and set MBR done
                        initialpassword = txtSidPwd.Password.Trim();

                        admin1password = txtNewSidPwd.Password.Trim();
                        actionName = "Set Admin Password";
                        // Admin1's password is set under the current password. Then MBRDone is set
                        // using the new Admin1 password, only if the first call returned 0.
                        lret = execute.setPassword(initialpassword, "Admin1", admin1password);
                        if (lret == 0)
                        {
                            lret = execute.setMBRDone(true, admin1password);
                        }
                        break;
                }

                // Any nonzero code, whatever its value, is reported as NOT_AUTHORIZED.
                if (lret.Equals(0))
                {
                    actionName += " has completed successfully.";
                }
                else
                {
                    actionName += " has failed, status code NOT_AUTHORIZED";
                }
                opalBase.CloseHandle();
            }
            catch (Exception ex)
            {
                // An exception replaces the action text with its message, which is then shown
                // below.
                actionName = "Error Message : " + ex.Message;
                opalBase.CloseHandle();
            }
            await Msg.Info(actionName, false);
        }

        /// <summary>
        /// Show revert password ( hide/show )
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnShowPsid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Same peek pattern as the SID boxes: the password is copied into the overlay block,
            // which is shown while the button is held.
            txtPsidPasswordPeek.Text = txtPsidPassword.Password;
            txtPsidPassword.Visibility = System.Windows.Visibility.Hidden;
            txtPsidPasswordPeek.Visibility = System.Windows.Visibility.Visible;
        }

        private void btnShowPsid_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            txtPsidPasswordPeek.Text = txtPsidPassword.Password;
            txtPsidPassword.Visibility = System.Windows.Visibility.Visible;
            txtPsidPasswordPeek.Visibility = System.Windows.Visibility.Hidden;
        }

        private void ddlRevertType_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (ddlRevertType.SelectedIndex < 0)
            {
                return;
            }
            // The index maps to PSID, SID or, for any other index, Admin1. The tooltip names the
            // expected password, and the box is cleared so a password typed for one type is not
            // sent for another.
            int getIndex = ddlRevertType.SelectedIndex;
            string actionName = getIndex.Equals((int)RevertType.ByPSID) ? "PSID" : (getIndex.Equals((int)RevertType.BySID) ? "SID" : "Admin1");
            txtPsidPassword.ToolTip = "Please set " + actionName + " password";
            txtPsidPassword.Password = "";
        }

        private async void btnRevert_Click(object sender, RoutedEventArgs e)
        {
            if (ddlRevertType.SelectedIndex < 0)
            {
                return;
            }
            if (execute == null || opalBase == null || String.IsNullOrEmpty(symbolicName))
            {
                return;
            }
            int getIndex = ddlRevertType.SelectedIndex;
            string actionName = getIndex.Equals((int)RevertType.ByPSID) ? "PSID" : (getIndex.Equals((int)RevertType.BySID) ? "SID" : "Admin1");
            if (String.IsNullOrEmpty(txtPsidPassword.Password))
            {
                await Msg.Info("Please enter " + actionName + " password and try again.", false);
                return;
            }
            // Each revert type shows its own warning, and nothing is sent without confirmation.
            switch (getIndex)
            {

                case (int)RevertType.ByPSID:
                    actionName = "Caution! All data will be erased. ";
                    break;
                case (int)RevertType.BySID:
                    actionName = "Remove OPAL setting (Caution!! All data might be erase if lockingrange is enable) ";
                    break;
                case (int)RevertType.ByAdmin1:
                    actionName = "Lockingrange will be disable and revert.";
                    break;
            }
            if (!await Msg.Question(actionName, false))
            {
                return;
            }

            int lastRC = 0;
            int sp_type = 0, keepGlobalRangeKey = 0;
            uint options = 0;
            string getpwd = "";
            try
            {
                opalBase.init(symbolicName);
                switch (getIndex)
                {
                    case (int)RevertType.ByPSID:    //  PSID Revert ,    revertType = 1
                        getpwd = txtPsidPassword.Password.Trim();
                        sp_type = 1;
                        keepGlobalRangeKey = 0;
                        // sp_type selects the authority for revertTPer: 1 for PSID and 0 for SID.
                        // keepGlobalRangeKey is 0 in both cases.
                        lastRC = execute.revertTPer(getpwd, sp_type, keepGlobalRangeKey);
                        break;
                    case (int)RevertType.BySID:     //  SID Revert ,   revertType = 0
                        getpwd = txtPsidPassword.Password.Trim();
                        sp_type = 0;
                        keepGlobalRangeKey = 0;
                        lastRC = execute.revertTPer(getpwd, sp_type, keepGlobalRangeKey);
                        break;
                    case (int)RevertType.ByAdmin1:   // Disable Locking Range and revert admin ( caution )
                        getpwd = txtPsidPassword.Password.Trim();
                        // Three steps run in order, each only if the previous one returned 0:
                        // disable locking range 0, turn MBR enable off, then revert the Locking SP
                        // with options 1. lastRC keeps the first nonzero code.
                        lastRC = execute.disableLockingRange(0, 0, getpwd);
                        if (lastRC == 0)
                        {
                            lastRC = execute.setMBREnable(false, getpwd);
                        }
                        if (lastRC == 0)
                        {
                            options = 1;
                            lastRC = execute.revertLockingSP(getpwd, options);
                        }
                        break;
                }
                // The result name is chosen again from the index, because actionName currently
                // holds the warning text.
                actionName = (getIndex == (int)RevertType.ByPSID) ? "PSID Revert " : (getIndex == (int)RevertType.BySID) ? "Revert TPer " : "Revert No Erase ";
                if (lastRC == 0)
                {
                    actionName += "has completed successfully.";
                }
                else
                {
                    // For example, a call returning 1 gives "... NOT_AUTHORIZED. ( 1)".
                    actionName += "has failed, status code NOT_AUTHORIZED. ( " + lastRC.ToString() + ")";
                }
                // The password box is cleared whether the revert succeeded or failed.
                txtPsidPassword.Password = "";
                opalBase.CloseHandle();
            }
            catch (Exception ex)
            {
                actionName = "Error Message : " + ex.Message;
                opalBase.CloseHandle();
            }
            await Msg.Info(actionName, false);

            // Only a successful SID revert triggers a diskpart rescan, so Windows re-reads the
            // drive's volumes.
            if ((getIndex == (int)RevertType.BySID) && (lastRC == 0))   // SID  =  1
            {
                MountDevice();
            }
        }

        private void UnlockRange_Checked(object sender, RoutedEventArgs e)
        {
            // Each radio handler clears lockingStatus and then stores its own Content text. The
            // three share the LockingStatus group, so the last checked one is what
            // btnSetRange_Click sees.
            lockingStatus = "";
            if (rbUnlock.IsChecked == true)
            {
                lockingStatus = rbUnlock.Content.ToString();
            }
        }

        /// <summary>
        /// Read Only radio checked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ReadOnlyRange_Checked(object sender, RoutedEventArgs e)
        {
            lockingStatus = "";
            if (rbReadOnly.IsChecked == true)
            {
                lockingStatus = rbReadOnly.Content.ToString();
            }
        }

        /// <summary>
        /// Read/Write radio checked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LockRange_Checked(object sender, RoutedEventArgs e)
        {
            lockingStatus = "";
            if (rbLock.IsChecked == true)
            {
                lockingStatus = rbLock.Content.ToString();
            }
        }

        /// <summary>
        /// TCG Infomation
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void btnLKInfo_Click(object sender, RoutedEventArgs e)
        {
            if (execute == null || opalBase == null || String.IsNullOrEmpty(symbolicName))
            {
                return;
            }
            if (!await AlertInfo.EnterPassword())
            {
                return;
            }
            string actionName = "";
            try
            {
                // get all LockingRange Information, not only one
                int RangeSum = -1;
                // After the prompt, the password is read from the collapsed txtAdminPassword
                // block. An empty value ends the handler without any message.
                initialpassword = txtAdminPassword.Text.Trim();
                if (String.IsNullOrEmpty(initialpassword))
                {
                    return;
                }

                // The text buffer is cleared first, so the pane shows only the ranges from this
                // call.
                execute.printLockingRange = "";
                opalBase.init(symbolicName);
                if (execute.listLockingRanges(initialpassword, RangeSum) == 0)
                {
                    txtTcgInfo.Text = execute.printLockingRange;
                    scrollInfo.ScrollToTop();
                }
                else
                {
                    actionName = "List Locking Range has failed, status code NOT_AUTHORIZED.";
                }
                opalBase.CloseHandle();
            }
            catch (Exception ex)
            {
                actionName = "Error Message :" + ex.Message;
                opalBase.CloseHandle();
            }
            // A message appears only on failure or exception; on success the ranges are shown
            // instead.
            if (!actionName.Trim().Equals(""))
            {
                await Msg.Info(actionName, false);
            }
        }

        /// <summary>
        /// Enable LockingRange
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void btnRangeEnable_Click(object sender, RoutedEventArgs e)
        {
            if (!await AlertInfo.EnterPassword())
            {
                return;
            }
            // Both prompts run before the disk guards, so cancelling either one ends the handler
            // before any drive state is checked.
            if (!await Msg.Question("Selected Lockingrange will be enabled; do you make sure to do it?", false))
            {
                return;
            }
            if (execute == null || opalBase == null || String.IsNullOrEmpty(symbolicName))
            {
                return;
            }

            if (ddlLockingRange.SelectedIndex < 0)
            {
                return;
            }
            // The combo index is used as the range number: 0 is the global range and 1 to 8 are
            // the numbered ranges.
            int lockSelectIndex = ddlLockingRange.SelectedIndex;
            string actionName = "";
            try
            {

                initialpassword = txtAdminPassword.Text.Trim();
                if (String.IsNullOrEmpty(initialpassword))
                {
                    return;
                }

                opalBase.init(symbolicName);
                // Enable LockingRange
                if (execute.enableLockingRange(lockSelectIndex, initialpassword) == 0)
                {
                    actionName = "Enable Locking Range has completed successfully.";
                }
                else
                {
                    actionName = "Enable Locking Range has failed, status code NOT_AUTHORIZED.";
                }
                opalBase.CloseHandle();
            }
            catch (Exception ex)
            {
                actionName = "Error Message : " + ex.Message;
                opalBase.CloseHandle();
            }
            if (!actionName.Trim().Equals(""))
            {
                await Msg.Info(actionName, false);
            }
        }

        /// <summary>
        /// Disable LockingRange
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void btnRangeDisable_Click(object sender, RoutedEventArgs e)
        {
            if (!await AlertInfo.EnterPassword())
            {
                return;
            }
            if (!await Msg.Question("Selected Lockingrange will be disabled; do you make sure to do it?", false))
            {
                return;
            }
            if (execute == null || opalBase == null || String.IsNullOrEmpty(symbolicName))
            {
                return;
            }

            if (ddlLockingRange.SelectedIndex < 0)
            {
                return;
            }
            int lockSelectIndex = ddlLockingRange.SelectedIndex;
            string actionName = "";
            try
            {
                initialpassword = txtAdminPassword.Text.Trim();
                if (String.IsNullOrEmpty(initialpassword))
                {
                    return;
                }

                opalBase.init(symbolicName);

                // Disable LockingRange
                int LBAaction = 0;  //   0 = disable specific lbarr
                // Same index-to-range mapping as Enable; a nonzero result is reported as
                // NOT_AUTHORIZED.
                if (execute.disableLockingRange(lockSelectIndex, LBAaction, initialpassword) == 0)
                {
                    actionName = "Disable Locking Range has completed successfully.";
                }
                else
                {
                    actionName = "Disable Locking Range has failed, status code NOT_AUTHORIZED";
                }
                opalBase.CloseHandle();
            }
            catch (Exception ex)
            {
                actionName = "Error Message :" + ex.Message;
                opalBase.CloseHandle();
            }
            if (!actionName.Trim().Equals(""))
            {
                await Msg.Info(actionName, false);
            }
        }

        private async void btnUsbUnlock_Click(object sender, RoutedEventArgs e)
        {
            if (!await AlertInfo.EnterPassword())
            {
                return;
            }
            if (!await Msg.Question("This action will remove pre-boot image and unlock locking device. Do you make sure to do it?", false))
            {
                return;
            }

            if (execute == null || opalBase == null || String.IsNullOrEmpty(symbolicName))
            {
                return;
            }

            string actionName = "";
            try
            {
                int LBAaction = 0;
                initialpassword = txtAdminPassword.Text.Trim();
                if (String.IsNullOrEmpty(initialpassword))
                {
                    return;
                }

                opalBase.init(symbolicName);
                // Range 0 is set to state 1, the code btnSetRange_Click uses for Unlock. MBR
                // enable is then turned off, but only if the first step returned 0.
                LBAaction = execute.setLockingRange(0, 1, initialpassword);
                if (LBAaction == 0)
                {
                    LBAaction = execute.setMBREnable(false, initialpassword);
                }
                if (LBAaction == 0)
                {
                    actionName = "USB Unlocked has completed sucessfully.";
                    // The rescan runs while the drive handle is still open, before CloseHandle.
                    MountDevice();
                }
                else
                {
                    actionName = "USB unlocked has FAILED.";
                }
                opalBase.CloseHandle();
            }
            catch (Exception ex)
            {
                actionName = "Error Message : " + ex.Message;
                opalBase.CloseHandle();
            }
            await Msg.Info(actionName, false);
        }

        public bool MountDevice()
        {
            // Asks diskpart to rescan disks so Windows picks up newly unlocked volumes. It returns
            // false only when starting or talking to the process throws, not when diskpart reports
            // an error, and the callers here ignore the result.
            try
            {
                // Start the child process.
                Process p = new Process();
                // Redirect the output stream of the child process.
                p.StartInfo.FileName = "diskpart.exe";
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                // Commands go in through stdin, "rescan" then "exit", so diskpart ends by itself
                // without a window.
                p.StartInfo.RedirectStandardInput = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.Start();
                // Read the output stream first and then wait.
                p.StandardInput.WriteLine("rescan");
                p.StandardInput.WriteLine("exit");
                // Draining stdout before WaitForExit keeps a full output pipe from blocking
                // diskpart while this thread waits for it.
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                p.Dispose();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private int validateLbaRange()
        {
            // Checks the range start and length boxes against the disk's total LBA. It returns 0
            // when both are valid, 10 or 11 for a non-numeric or out-of-range start, and 20 or 21
            // for the same faults in the length; btnSetRange_Click reads values under 20 as start
            // errors.
            int lret = 0;
            Int64 Startvalue, Lengthvalue, status;
            Int64 totalLBASize = 0;
            Int64 availLBASize = 0;

            // The total comes from the identity field written by SetDefaultValue.
            totalLBASize = Int64.Parse(txtLba.Text.Trim());
            try
            {
                if (Int64.TryParse(txtRangeStart.Text, out status))
                {
                    Startvalue = Int64.Parse(txtRangeStart.Text.Trim());
                    // availLBASize is the space left after the start; for example, a total of 1000
                    // and a start of 200 leave 800.
                    availLBASize = totalLBASize - Startvalue;
                    // The start must lie between 0 and total minus 1. An out-of-range start sets
                    // 11 but does not return, so a bad length afterwards replaces it with 21.
                    if ((Startvalue < 0) || (Startvalue >= totalLBASize))
                    {
                        lret = 11;
                    }
                }
                else
                {
                    // A non-numeric start returns at once, so the length is not checked.
                    return 10;
                }

                if (Int64.TryParse(txtRangeLength.Text, out status))
                {
                    Lengthvalue = Int64.Parse(txtRangeLength.Text.Trim());
                    // The length must be positive and fit in the space left: with 800 left, 800
                    // passes (the range ends at the last sector) and 801 gives 21.
                    if ((Lengthvalue <= 0) || (Lengthvalue > availLBASize))
                    {
                        lret = 21;
                    }
                }
                else
                {
                    return 20;
                }

                return lret;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error Message : " + ex.Message);
            }
            return lret;
        }

        private async void btnSetRange_Click(object sender, RoutedEventArgs e)
        {
            if (execute == null || opalBase == null || String.IsNullOrEmpty(symbolicName))
            {
                return;
            }
            if (ddlLockingRange.SelectedIndex < 0)
            {
                return;
            }
            string actionName = "";
            // Set Locking Range by index & status ( Unlock , Read only , Lock ,...)
            // Get LockingRange type :   ture: Start-Length (range start and length mode) ,  false : Range Enable/ReadOnly  ( LR1 = 1 , LR2 = Read only 2 )
            bool _lockingRangeType = false;
            int range = ddlLockingRange.SelectedIndex;
            // Defaults to 1 (Unlock) when no radio button has been checked, because the switch
            // below leaves it unchanged for an empty lockingStatus.
            int lockstatus = 1;
            // Text in either box selects range mode, and both values are then validated; an empty
            // box fails TryParse and gives 10 or 20.
            if (!String.IsNullOrEmpty(txtRangeStart.Text) || !String.IsNullOrEmpty(txtRangeLength.Text))
            {
                int val = validateLbaRange();
                if (val != 0)
                {
                    actionName = (val < 20) ? "Start value error." : "Length value error.";
                    actionName += "\rPlease check LBA Range Value.";
                    await Msg.Info(actionName, false);
                    return;
                }
                _lockingRangeType = true;
                // Range mode is refused for the global range, but only after the values have
                // passed validation.
                if (range.Equals(0))
                {
                    await Msg.Info("Global locking range cannot be changed.", false);
                    return;
                }
            }
            switch (lockingStatus)
            {
                case "Unlock":
                    lockstatus = 1;  // Unlock status
                    break;
                case "ReadOnly":
                    lockstatus = 2;  // ReadOnly Status
                    break;
                case "Lock":
                    lockstatus = 3;  // Lock Status
                    break;
            }

            actionName = "";
            if (!await AlertInfo.EnterPassword())
            {
                return;
            }
            if (_lockingRangeType)
            {
                actionName = "LBA range will be set from " + txtRangeStart.Text.Trim() + " and length "
                                           + txtRangeLength.Text.Trim() + ", do you make sure to do it? ";
            }
            else
            {
                // For example, Lock on Range 3 asks "Lock Select 3 Locking Range, do you make sure
                // to do it?".
                actionName = lockingStatus + " Select " + range.ToString() + " Locking Range, do you make sure to do it? ";
            }

            if (!await Msg.Question(actionName, false))
            {
                return;
            }

            try
            {
                actionName = "";
                int LBAaction = 0;

                initialpassword = txtAdminPassword.Text.Trim();
                if (String.IsNullOrEmpty(initialpassword))
                {
                    return;
                }

                opalBase.init(symbolicName);
                if (_lockingRangeType)
                {
                    // The boxes were already validated as Int64, so these parses succeed for the
                    // same text.
                    Int64 StartRange = Int64.Parse(txtRangeStart.Text);
                    Int64 LengthSize = Int64.Parse(txtRangeLength.Text);
                    // Range mode sets only the start and length; state mode sets the lock state of
                    // the chosen range.
                    LBAaction = execute.setupLockingRange(range, StartRange, LengthSize, initialpassword);
                }
                else
                {
                    LBAaction = execute.setLockingRange(range, lockstatus, initialpassword);
                }
                if (LBAaction == 0)
                {
                    if (_lockingRangeType)
                    {
                        actionName = "Setup Locking Range ( LR : " + range.ToString()
                                                 + ",  Start = " + txtRangeStart.Text + ",  Length = " + txtRangeLength.Text + " ) has completed sucessfully.";
                    }
                    else
                    {
                        actionName = "Set Locking Range ( LR : " + range.ToString() + ", " + lockingStatus + " ) has completed sucessfully.";
                    }
                    // The inputs are cleared only on success, so a failed attempt keeps them for a
                    // retry.
                    txtRangeStart.Text = "";
                    txtRangeLength.Text = "";
                }
                else
                {
                    // Return code 7 gets its own message; every other nonzero code is shown as
                    // NOT_AUTHORIZED.
                    if (LBAaction == 7)
                    {
                        actionName = "Set Locking Range has failed, status code NO_SESSIONS_AVAILABLE";
                    }
                    else
                    {
                        actionName = "Set Locking Range has failed, status code NOT_AUTHORIZED";
                    }
                }
                opalBase.CloseHandle();
            }
            catch (Exception ex)
            {
                actionName = "Error Message :" + ex.Message;
                opalBase.CloseHandle();
            }
            if (!actionName.Trim().Equals(""))
            {
                await Msg.Info(actionName, false);
            }
        }

        /// <summary>
        /// Browse for the PBA Image
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnBrowsePba_Click(object sender, RoutedEventArgs e)
        {
            // Search PBA Image file
            string selectedFile = "";
            // Only .img files are listed, and cancelling leaves selectedFile empty, which clears
            // any earlier choice.
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "Cursor Files|*.img";
            if (dlg.ShowDialog() == true)
            {
                selectedFile = dlg.FileName.Trim();
            }
            txtPbaImage.Text = selectedFile;
            txtPbaImage.ToolTip = selectedFile;
        }

        async private void btnPbaLoad_Click(object sender, RoutedEventArgs e)
        {
            if (execute == null || opalBase == null || String.IsNullOrEmpty(symbolicName))
            {
                return;
            }
            if (String.IsNullOrEmpty(txtPbaImage.Text.Trim()))
            {
                await Msg.Info("Please select a PBA Image file first.", false);
                return;
            }
            // SetDefaultValue resets both values to zero, so a zero here means the properties
            // exchange left them unset, and loading is refused before any prompt.
            if (execute.tperMaxPacket.Equals(0) || execute.tperMaxToken.Equals(0))
            {
                await Msg.Info("Load PBA has failed, status code NOT_AUTHORIZED. ( tperMaxPacket is null)", false);
                return;
            }
            if (!await AlertInfo.EnterPassword())
            {
                return;
            }
            if (!await Msg.Question("It will upload & enable PBA image on selected disk, do you want do it?", false))
            {
                return;
            }

            // Init OpalBase symbolicname
            //    Upload PBA & set Lock & set Mbr enable
            string actionName = "";
            pbaUploadStatus = 0;
            try
            {
                // Locks the window and shows the progress bar before the long upload starts.
                LoadPbaUIControl(1);
                txtTcgInfo.Text = "Loading .......";

                initialpassword = txtAdminPassword.Text.Trim();
                if (String.IsNullOrEmpty(initialpassword))
                {
                    LoadPbaUIControl(0);
                    return;
                }
                pbaImagePath = txtPbaImage.Text.Trim();
                if (String.IsNullOrEmpty(pbaImagePath))
                {
                    LoadPbaUIControl(0);
                    return;
                }
                // complete must be false before doProgress starts, or the polling thread would
                // exit at once.
                complete = false;
                doProgress();

                // The upload runs on a thread-pool task so the UI thread stays free to serve the
                // polling thread's Dispatcher.Invoke calls. UploadPbaImage reports its result
                // through pbaUploadStatus.
                await System.Threading.Tasks.Task.Run(() => { UploadPbaImage(); });
                // Setting complete stops the polling loop after its current pass.
                complete = true;

                LoadPbaUIControl(0);
                if (pbaUploadStatus.Equals(0))
                {
                    actionName = "Load PBA has completed sucessfully.";
                }
                else
                {
                    actionName = "Load PBA has failed, status code NOT_AUTHORIZED";
                }

                txtPbaImage.Text = "";
            }
            catch (Exception ex)
            {
                actionName = "Error Message : " + ex.Message;
            }
            await Msg.Info(actionName, false);

            // A successful load is followed by a power-cycle reminder. Msg.Error is not awaited,
            // so the handler ends while the reminder is still shown.
            if (pbaUploadStatus.Equals(0))
            {
                actionName = "Caution! Device has to power off/on to activate TCG feature.";
                Msg.Error(actionName, false);
            }
        }

        private void doProgress()
        {
            try
            {
                // A dedicated thread loops until complete becomes true, copying
                // execute.uploadPercentage into the bar through a synchronous Dispatcher.Invoke on
                // each pass. Values of 0 and 1 are not shown, and a value such as 42.7 is cast to
                // 42.
                Thread t = new Thread(new ThreadStart(delegate ()
                {
                    while (!complete)
                    {

                        this.Dispatcher.Invoke(() =>
                        {
                            //Do UI related code here
                            uploadPercent = (int)execute.uploadPercentage;
                            if (uploadPercent > 1)
                            {
                                fileProgressBar.Value = uploadPercent;
                                txtTcgInfo.Text = "PBA image loading completed: " + uploadPercent.ToString() + "%";
                            }
                        });
                    }
                }));
                t.Start();
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception : " + e.Message);
            }

        }

        public void UploadPbaImage()
        {
            // Runs on the worker task. It opens the handle, writes the image with loadPBA, then
            // sets MBR enable and MBR done to true, each step only after a 0 from the previous
            // one, storing the first nonzero code in pbaUploadStatus. An exception counts as
            // failure 1, as loadPBA's own exceptions do.
            pbaUploadStatus = 0;
            try
            {
                opalBase.init(symbolicName);
                pbaUploadStatus = execute.loadPBA(initialpassword, pbaImagePath);
                if (pbaUploadStatus == 0)
                {
                    pbaUploadStatus = execute.setMBREnable(true, initialpassword);
                }
                if (pbaUploadStatus == 0)
                {
                    pbaUploadStatus = execute.setMBRDone(true, initialpassword);
                }
                opalBase.CloseHandle();
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception Message :" + e.Message);
                pbaUploadStatus = 1;
                opalBase.CloseHandle();
            }
        }

        private async void btnPbaUnload_Click(object sender, RoutedEventArgs e)
        {
            if (!await AlertInfo.EnterPassword())
            {
                return;
            }
            if (!await Msg.Question("It will disable PBA image on selected disk, do you make sure to do it? ", false))
            {
                return;
            }

            // Init OpalBase symbolicname
            // disable MBR
            if (execute == null || opalBase == null || String.IsNullOrEmpty(symbolicName))
            {
                return;
            }
            string actionName = "";
            // Range 0 is the global range; the result of its disable call is ignored, and only the
            // MBR enable result decides the message.
            int range = 0;
            try
            {
                initialpassword = txtAdminPassword.Text.Trim();
                if (String.IsNullOrEmpty(initialpassword))
                {
                    return;
                }
                opalBase.init(symbolicName);
                int status = 0;
                execute.disableLockingRange(range, status, initialpassword);
                if (execute.setMBREnable(false, initialpassword) == 0)
                {
                    actionName = "Disable PBA has completed sucessfully.";
                }
                else
                {
                    actionName = "Disable PBA image has failed, status code NOT_AUTHORIZED";
                }
                opalBase.CloseHandle();
            }
            catch (Exception ex)
            {
                actionName = "Error Message : " + ex.Message;
                opalBase.CloseHandle();
            }
            await Msg.Info(actionName, false);
        }

        /// <summary>
        /// lock work period when processing PBA loading ( tcgsupported , btnshowpwd , btninitialsetup , btninitialsetupenabled  )
        /// </summary>
        /// <param name="lockUI"></param>
        private void LoadPbaUIControl(int lockUI)
        {
            if (lockUI.Equals(1))   //  disable button, show progressbar
            {
                // Turning TcgSupported off and calling SetDefaultView greys every drive control.
                // The disk list and Refresh are locked too, so the selected drive cannot change
                // during the upload.
                uploadPercent = 0;
                fileProgressBar.Value = 0;
                loadPercentage.Visibility = System.Windows.Visibility.Visible;
                
                TcgSupported = false;
                SetDefaultView();
                ddlDiskList.IsEnabled = false;
                btnRefresh.IsEnabled = false;
            }
            else  // unlock button, show service
            {
                // The load button is enabled only while TcgSupported is true, so turning it back
                // on restores the state from before the upload.
                TcgSupported = true;
                SetDefaultView();
                ddlInitialSetupType.SelectedIndex = 0;  // default = InitialSetup
                ddlDiskList.IsEnabled = true;
                btnRefresh.IsEnabled = true;
            }
        }
    }
}
