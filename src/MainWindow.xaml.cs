/*
 * Loads a native HID library at window startup, binds three of its exports to delegates and opens
 * the device matching the vendor, product, usage and usage-page constants. If that succeeds, it
 * sends one 64-byte report whose first byte is 0x44 and the rest zero. Incoming data is meant to
 * reach InterruptTransfer_Read_CBFunc, a managed callback that InterruptInCBFuncThread registers
 * with the library along with the packet length.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.InteropServices;

namespace GladiusII_Fix_Tools
{
    /// <summary>
    /// MainWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MainWindow : Window
    {
        /* HID Set */
        public const int VID = 0x0B05;
        public const int PID = 0x1845;
        public const int BOOTLOADER_PID = 0x1850;
        public const int USAGE = 1;
        public const int USAGEPAGE = 0xFF01;
        /// <summary>
        /// PACKET_LENGTH sizes both the written buffer and the read length given to
        /// SetInterruptTransferReadEvent, so both directions use the same report size.
        /// </summary>
        public const int PACKET_LENGTH = 64;

        /// <summary>
        /// These imports resolve the native functions by export name at run time instead of through
        /// static DllImport entries.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr LoadLibrary(string dllToLoad);
        [DllImport("kernel32.dll")]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);
        [DllImport("kernel32.dll")]
        public static extern bool FreeLibrary(IntPtr hModule);

        private delegate bool GetHidHandleDelegate(int iVid, int iPid, int iUsage, int iUsagePage);
        private GetHidHandleDelegate m_GetHidHandle;

        private delegate bool InterruptTransferDelegate_Write(byte[] byteOut, int nLength);
        private InterruptTransferDelegate_Write m_InterruptTransfer_Write;

        private delegate bool InterruptTransferDelegate_Read(byte[] byteIn, int nLength);

        private delegate void InterruptTransferDelegate_Read_CBfunc(IntPtr pByteIn, int nLength);
        /// <summary>
        /// Keeping the callback delegate in a field keeps it reachable, so it is not
        /// garbage-collected while native code still holds its function pointer.
        /// </summary>
        private InterruptTransferDelegate_Read_CBfunc m_InterruptTransfer_Read_CBfunc;

        /// <summary>
        /// The callback is marshaled as a raw function pointer, so native code calls
        /// InterruptTransfer_Read_CBFunc with a pointer to the received bytes and their count.
        /// </summary>
        private delegate bool SetInterruptTransferReadEventDelegate(int nLength, [MarshalAs(UnmanagedType.FunctionPtr)] InterruptTransferDelegate_Read_CBfunc CallBackFun);
        private SetInterruptTransferReadEventDelegate m_SetInterruptTransferReadEvent;

        private IntPtr m_handle = IntPtr.Zero;
        private String m_strDllPath = string.Empty;


        //======================================
        public MainWindow()
        {
            InitializeComponent();

            // InterruptTransfer.dll load 
            m_handle = LoadLibrary("InterruptTransfer.dll");
            // Each export name passed to GetProcAddress must match the name the DLL exports,
            // including case.
            IntPtr pGetHidHandle = GetProcAddress(m_handle, "GetHidHandle");
            m_GetHidHandle = (GetHidHandleDelegate)Marshal.GetDelegateForFunctionPointer(
                pGetHidHandle, typeof(GetHidHandleDelegate));

            IntPtr pInterruptTransfer_Write = GetProcAddress(m_handle, "InterruptTransfer_Write");
            m_InterruptTransfer_Write = (InterruptTransferDelegate_Write)Marshal.GetDelegateForFunctionPointer(
                pInterruptTransfer_Write, typeof(InterruptTransferDelegate_Write));

            IntPtr pSetInterruptTransferReadEvent = GetProcAddress(m_handle, "SetInterruptTransferReadEvent");
            m_SetInterruptTransferReadEvent = (SetInterruptTransferReadEventDelegate)Marshal.GetDelegateForFunctionPointer(
                pSetInterruptTransferReadEvent, typeof(SetInterruptTransferReadEventDelegate));

            //cb func
            m_InterruptTransfer_Read_CBfunc = new InterruptTransferDelegate_Read_CBfunc(InterruptTransfer_Read_CBFunc);

            // The write below goes to whatever device GetHidHandle opened, so it depends on this
            // call; when it fails, the user is told and nothing is written.
            if (!GetHandle(VID, PID, USAGE, USAGEPAGE))
            {
                MessageBox.Show(string.Format("HID device VID 0x{0:X4}, PID 0x{1:X4} could not be opened; nothing was written.", VID, PID));
                return;
            }
            

            //write
            byte[] byteWrite = new byte[PACKET_LENGTH];
            // Only byte 0 is set; the other 63 bytes stay zero because new byte arrays are
            // zero-initialized.
            byteWrite[0] = 0x44;
            m_InterruptTransfer_Write.Invoke(byteWrite, PACKET_LENGTH);
        }

        //hid device handle
        public bool GetHandle(int iVid, int iPid, int iUsage, int iUsagePage)
        {
            // Passes the native result straight through: true means the library opened the device.
            return m_GetHidHandle(iVid, iPid, iUsage, iUsagePage);
        }

        //read
        private void InterruptInCBFuncThread()
        {
            m_SetInterruptTransferReadEvent(PACKET_LENGTH, m_InterruptTransfer_Read_CBfunc); // 인터럽트 인 데이터 callback 함수 설정	
        }

        /// <summary>
        /// pByteIn points to unmanaged memory, so the nLength bytes must be copied out, for example
        /// with Marshal.Copy, before they can be used as a managed array.
        /// </summary>
        private void InterruptTransfer_Read_CBFunc(IntPtr pByteIn, int nLength)
        {
        }

    }
}
