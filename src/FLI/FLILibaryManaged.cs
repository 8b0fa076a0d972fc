/*
 * Wraps the native camera, filter wheel and focuser library through P/Invoke and builds a small
 * managed device layer on top of it. FLILibary holds the native enums, structs and imports, plus
 * helpers that turn zero-terminated byte buffers into strings. FLIDevice finds the library on disk
 * when it is constructed, lists the USB devices of one type, and opens one by its index in that
 * list, reading its revisions, model and serial number. FLICFW adds a filter count and a position
 * to an open device, and DeviceListRecord stores each listed entry with its domain and type split
 * apart. Construction must come before Open, and Open must come before any call that uses hDevice.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Collections;
using System.IO;
using System.Windows.Forms;

namespace FLI
{
    /// <summary>
    /// Base class of every other class here, so that derived classes can call the imports and
    /// helpers without qualifying them.
    /// </summary>
    [ComVisible(false)]
    public class FLILibary
    {

        /// <summary>
        /// Device-type bits. Open and GetDeviceNames OR one of these with a domain to form the
        /// flags the native calls take; for example, USB (2) | FILTERWHEEL (0x200) gives 0x202.
        /// </summary>
        public enum FLIDeviceTypes : int
        {
            CAMERA = 0x100,
            FILTERWHEEL = 0x200,
            FOCUSER = 0x300
        }
        /// <summary>
        /// The domain sits in the low four bits of those combined flags, which is why
        /// DeviceListRecord masks it with 0xF.
        /// </summary>
        public enum FLIDeviceDomain : int
        {
            None  = 0,
            Parallel = 1,
            USB = 2
        }

        /// <summary>
        /// Filled in by FLIGetDeviceStatus. The uint base lets 0xffffffff and the values with the
        /// high bit set be held without overflow.
        /// </summary>
        public enum FLICameraStatus : uint
        {
            FLI_CAMERA_STATUS_UNKNOWN = 0xffffffff,// the camera status is unknown
            FLI_CAMERA_STATUS_IDLE = 0x00000000,// the interface is idle
            FLI_CAMERA_STATUS_WAITING_FOR_TRIGGER = 0x00000001,// waiting for external trigger
            FLI_CAMERA_STATUS_EXPOSING = 0x00000002,// the exposure is active
            FLI_CAMERA_STATUS_READING_CCD = 0x00000003,// the CCD array is being read out
            FLI_CAMERA_DATA_READY = 0x80000000, // mask that may be AND'ed with the READING_CCD status to determine if an image is available
            aborted = 0x80000001, // added to indicate that something went wrong
            badcommand = 0x80000002
        }
        /// <summary>
        /// Rectangle given by its upper-left and lower-right points, in the same layout as the
        /// four-coordinate area calls.
        /// </summary>
        public struct  area_t {
            public FLILibary.point_t ul;
            public FLILibary.point_t lr;
        };
        public enum flibgflush_t : int {
            FLI_BGFLUSH_STOP = 0,
            FLI_BGFLUSH_START = 1,
        }
        public enum flibitdepth_t : int {
            FLI_MODE_8BIT = 0,
            FLI_MODE_16BIT = 1,
        }
        public enum fliframe_t : int {
            FLI_FRAME_TYPE_NORMAL = 0,
            FLI_FRAME_TYPE_DARK = 1,
            FLI_FRAME_TYPE_FLOOD = 2,
            FLI_FRAME_TYPE_RBI_FLUSH = 3,
        }
        public enum flishutter_t : int {
            FLI_SHUTTER_CLOSE =                0x000,
            FLI_SHUTTER_OPEN =                 0x001,
            FLI_SHUTTER_EXTERNAL_TRIGGER =     0x002,
            FLI_SHUTTER_EXTERNAL_TRIGGER_LOW = 0x003,
            FLI_SHUTTER_EXTERNAL_TRIGGER_HIGH =0x004
        }


        public struct point_t{
            public  int x;
            public int y;
        }

        /// <summary>
        /// This is the DllImport target, and also the file name the FLIDevice constructor searches
        /// for. The loader resolves it through the directory handed to SetDllDirectory.
        /// </summary>
        public const string FLIDLL = @"libfli.dll";
        /// <summary>
        /// These are the same numbers as FLIDeviceDomain and FLIDeviceTypes, for callers that build
        /// flags from plain ints.
        /// </summary>
        public const int FLIDOMAIN_NONE = 0;
        public const int FLIDOMAIN_PARALLEL_PORT = 1;
        public const int FLIDOMAIN_USB = 2;
        public const int FLIDEVICE_CAMERA = 0x100;
        public const int FLIDEVICE_FILTERWHEEL = 0x200;
        public const int FLIDEVICE_FOCUSER = 0x300;

        #region DLL Calls
        /// <summary>
        /// Every import returns the library's status code. The code in this document treats zero as
        /// success and any other value as failure. Each C long in the signatures is declared as
        /// int, which matches because a C long is 32 bits on Windows.
        /// </summary>
        [DllImport(FLIDLL)]
        public static extern int FLICancelExposure(
         /* flidev_t      */  int       DeviceHandle);


        [DllImport(FLIDLL)]
        public static extern int FLIClose(
      /* flidev_t      */  int DeviceHandle);

        [DllImport(FLIDLL)]
        public static extern int FLIConfigureIOPort(
        /* flidev_t      */ int DeviceHandle,
                /* long          */ int ioportset);

        [DllImport(FLIDLL)]
        public static extern int FLIControlBackgroundFlush(
        /* flidev_t      */ int DeviceHandle,
             /* flibgflush_t  */ flibgflush_t bgflush);


        [DllImport(FLIDLL)]
        public static extern int FLIControlShutter(
        /* flidev_t      */  int DeviceHandle,
            /* flishutter_t  */ flishutter_t shutter);



        [DllImport(FLIDLL)]
        public static extern int FLICreateList(
              /* flidomain_t   */   int Domain);



        [DllImport(FLIDLL)]
        public static extern int FLIDeleteList();


        [DllImport(FLIDLL)]
        public static extern int FLIExposeFrame(
           /* flidev_t      */  int DeviceHandle);




        [DllImport(FLIDLL)]
        public static extern int FLIFlushRow(
        /* flidev_t      */  int DeviceHandle,
        /* long          */  int  rows,
        /* long          */  int  repeat);



        /// <summary>
        /// mode_string is a caller-owned buffer and Len is its size. The result is zero-terminated,
        /// so ConvertString can decode it.
        /// </summary>
        [DllImport(FLIDLL)]
        public static extern int FLIGetCameraModeString(
        /* flidev_t      */  int DeviceHandle,
        /* long          */  int  mode_index,
        /* char         */ byte[] mode_string,
        /* size_t        */  int Len);


        [DllImport(FLIDLL)]
        public static extern int FLIGetCameraMode(
      /* flidev_t      */  int DeviceHandle,
         /* long*         */  ref int  mode_index);



        /// <summary>
        /// The long* status is read straight into the 4-byte FLICameraStatus, so
        /// FLI_CAMERA_DATA_READY can be tested with a bitwise AND on the returned value.
        /// </summary>
        [DllImport(FLIDLL)]
        public static extern int FLIGetDeviceStatus(
       /* flidev_t      */  int DeviceHandle,
               /* long*         */ ref FLICameraStatus IntCamStatus );



        [DllImport(FLIDLL)]
        public static extern int FLIGetCoolerPower(
           /* flidev_t      */ int DeviceHandle,
             /* double*       */ ref double Power);


        [DllImport(FLIDLL)]
        public static extern int FLIGetFWRevision(
        /* flidev_t      */ int DeviceHandle,
         /* long*         */ ref int FWRevision);


        [DllImport(FLIDLL)]
        public static extern int FLIGetHWRevision(
    /* flidev_t      */ int DeviceHandle,
    /* long*         */ ref int HWRevision);

        [DllImport(FLIDLL)]
        public static extern int FLIGetArrayArea(
     /* flidev_t      */ int DeviceHandle,
     /* long*         */ ref int ul_x,
     /* long*         */ ref int ul_y,
     /* long*         */ref int lr_x,
     /* long*         */ref int lr_y);

        /// <summary>
        /// Version is a caller-owned buffer bounded by len. GetLibVersion passes BUFF_SIZE for
        /// both.
        /// </summary>
        [DllImport(FLIDLL)]
        public static extern int FLIGetLibVersion(
     /* char*         */   byte[] Version,
          /* size_t        */ int len);


        [DllImport(FLIDLL)]
        public static extern int FLIGetModel(
       /* flidev_t      */  int DeviceHandle,
     /* char*         */  byte[] Model,
          /* size_t        */  int len);



        [DllImport(FLIDLL)]
        public static extern int FLIGetPixelSize(
         /* flidev_t      */  int DeviceHandle,
       /* double*       */  ref double pixel_x,
      /* double*       */  ref double pixel_y);

        [DllImport(FLIDLL)]
        public static extern int FLIGetVisibleArea(
        /* flidev_t      */ int DeviceHandle,
       /* long*         */ ref int ul_x,
       /* long*         */ ref int ul_y,
       /* long*         */ ref int lr_x,
       /* long*         */ ref int lr_y);




        /// <summary>
        /// The char*** lists are passed as raw pointers, so a caller has to read the name array
        /// itself, for example with ConvertString(IntPtr).
        /// </summary>
        [DllImport(FLIDLL)]
        public static extern int FLIList(
         /* flidomain_t   */   int domain,
           /* char***       */ IntPtr names);

        /// <summary>
        /// Walks the list built by FLICreateList. Each call writes the entry's combined
        /// domain-and-type flags into Domain, and its file name and display name into the two
        /// buffers, each bounded by its length. FLIListNext continues from the same position.
        /// </summary>
        [DllImport(FLIDLL)]
        public static extern int FLIListFirst(
     /* flidomain_t * */    ref FLIDeviceDomain Domain,
    /* char*         */ byte[] FilenameBuffer,
         /* size_t        */ int fLen,
       /* char*         */  byte[] NameBuffer,
         /* size_t        */   int nLen);

        [DllImport(FLIDLL)]
        public static extern int FLIListNext(
        /* flidomain_t * */ ref FLIDeviceDomain Domain,
               /* char*         */ byte[] FilenameBuffer,
        /* size_t        */ int  fLen,
             /* char*         */ byte[] NameBuffer,
         /* size_t        */ int nLen);

        [DllImport(FLIDLL)]
        public static extern int FLIFreeList(
     /* char***       */ IntPtr names);



        /// <summary>
        /// The file name is marshalled as a zero-terminated ANSI string, which is the DllImport
        /// default. Despite its name, domain receives the combined domain-and-type flags, as Open
        /// passes them.
        /// </summary>
        [DllImport(FLIDLL)]
        public static extern int FLIOpen(
       /* flidev_t*     */ ref int DeviceHandle,
      /* char*         */ string DeviceFileName,
         /* flidomain_t   */ int domain);


        [DllImport(FLIDLL)]
        public static extern int FLIGetExposureStatus(
       /* flidev_t      */ int DeviceHandle,
       /* long*         */ ref int timeleft);



        [DllImport(FLIDLL)]
        public static extern int FLISetExposureTime(
        /* flidev_t      */ int DeviceHandle,
       /* long          */ int exptime);


        [DllImport(FLIDLL)]
        public static extern int FLIGetTemperature(
            /* flidev_t      */ int DeviceHandle,
       /* double*       */ ref double temperature);


        /// <summary>
        /// row must point to unmanaged memory that stays valid for the duration of the call. width
        /// is passed through unchanged.
        /// </summary>
        [DllImport(FLIDLL)]
        public static extern int FLIGrabRow(
      /* flidev_t      */ int DeviceHandle,
     /* void*         */ IntPtr row,
      /* size_t        */ int width);


        /// <summary>
        /// buff and bytesgrabbed are raw pointers. The caller supplies the frame buffer with its
        /// size in bytes, and a place for the library to write the count.
        /// </summary>
        [DllImport(FLIDLL)]
        public static extern int FLIGrabFrame(
         /* flidev_t      */ int DeviceHandle,
  /* void*         */ IntPtr buff,
  /* size_t        */ int buffsize,
   /* size_t*       */ IntPtr bytesgrabbed);

        [DllImport(FLIDLL)]
        public static extern int FLISetTDI(
    /* flidev_t      */ int DeviceHandle,
    /* long          */ int tdi_rate,
    /* long          */ int flags);


        [DllImport(FLIDLL)]
        public static extern int FLILockDevice(
           /* flidev_t      */ int DeviceHandle);




        [DllImport(FLIDLL)]
        public static extern int FLIReadIOPort(
       /* flidev_t      */ int DeviceHandle,
       /* long*         */ ref int ioportset);


        [DllImport(FLIDLL)]
        public static extern int FLISetBitDepth(
       /* flidev_t      */ int DeviceHandle,
      /* flibitdepth_t */ flibitdepth_t bitdepth);


        [DllImport(FLIDLL)]
        public static extern int FLISetCameraMode(
        /* flidev_t      */ int DeviceHandle,
       /* long          */ int mode_index);

        [DllImport(FLIDLL)]
        public static extern int FLISetHBin(
      /* flidev_t      */ int   DeviceHandle,
      /* long          */ int hbin);


        [DllImport(FLIDLL)]
        public static extern int FLISetFrameType(
      /* flidev_t      */ int DeviceHandle,
    /* fliframe_t    */ fliframe_t frametype);

        [DllImport(FLIDLL)]
        public static extern int FLISetImageArea(
        /* flidev_t      */ int DeviceHandle,
           /* long          */ int ul_x,
    /* long          */ int ul_y,
    /* long          */ int lr_x,
    /* long          */ int lr_y);


        [DllImport(FLIDLL)]
        public static extern int FLISetNFlushes(
      /* flidev_t      */ int DeviceHandle,
     /* long          */ int nflushes);


        [DllImport(FLIDLL)]
        public static extern int FLISetTemperature(
            /* flidev_t      */ int DeviceHandle,
         /* double        */ double temperature);



        [DllImport(FLIDLL)]
        public static extern int FLISetVBin(
     /* flidev_t      */ int DeviceHandle,
      /* long          */ int vbin);

        [DllImport(FLIDLL)]
        public static extern int FLIUnlockDevice(
         /* flidev_t      */ int DeviceHandle);


        [DllImport(FLIDLL)]
        public static extern int FLIWriteIOPort(
        /* flidev_t      */ int DeviceHandle,
        /* long          */ int ioportset);
        #endregion


        #region FilterWheel DLL Calls
        /// <summary>
        /// Filter index as used by FLICFW.Position, which checks it against the range 0 to
        /// FilterCount - 1 before calling.
        /// </summary>
        [DllImport(FLIDLL)]
         public static extern int FLISetFilterPos(
                          /* flidev_t      */ int DeviceHandle,
                          /* long          */ int FilterIndex);

        [DllImport(FLIDLL)]
        public static extern int FLIGetFilterCount(
                   /* flidev_t      */ int DeviceHandle,
         /* long*         */ ref int FilterCount);


        [DllImport(FLIDLL)]
        public static extern int FLIGetFilterPos(
                    /* flidev_t      */ int DeviceHandle,
           /* long*         */ ref int FilterIndex);


        #endregion


        #region FOCUSER DLL CALLS
        [DllImport(FLIDLL)]
        public static extern int FLIGetFocuserExtent(
           /* flidev_t      */ int DeviceHandle,
           /* long*         */ ref int FocuserExtent);


        [DllImport(FLIDLL)]
        public static extern int FLIReadTemperature(
                 /* flidev_t      */ int DeviceHandle,
                    /* long          */ int channel,
                /* double*       */ ref double temperature);


        [DllImport(FLIDLL)]
        public static extern int FLIGetSerialString(
                  /* flidev_t      */ int DeviceHandle,
                    /* char*         */ byte[] serial,
                    /* size_t        */ int len);

        [DllImport(FLIDLL)]
        public static extern int FLIGetStepperPosition(
                    /* flidev_t      */ int DeviceHandle,
                    /* long*         */  ref int position);


        [DllImport(FLIDLL)]
        public static extern int FLIHomeFocuser(
         /* flidev_t      */ int DeviceHandle);
         #endregion

        /// <summary>
        /// FLICFW.GetStepsRemaining calls this on a filter wheel handle.
        /// </summary>
        [DllImport(FLIDLL)]
        public static extern int FLIGetStepsRemaining(
                     /* flidev_t      */ int DeviceHandle,
            /* int*          */ ref int steps);


        [DllImport(FLIDLL)]
         public static extern int FLIStepMotor(
                         /* flidev_t      */ int DeviceHandle,
           /* int           */ int Steps);



        [DllImport(FLIDLL)]
         public static extern int FLIStepMotorAsync(
                         /* flidev_t      */ int DeviceHandle,
             /* int           */ int Steps);

        /// <summary>
        /// Decodes up to the first zero byte, or the whole buffer when there is none. For example,
        /// {0x41, 0x42, 0, 0x43} gives "AB", and an empty array gives "". Non-ASCII bytes come out
        /// as '?'.
        /// </summary>
        public static string ConvertString(byte[] buffer)
        {
            int i;
            i = Array.IndexOf(buffer, System.Convert.ToByte(0));
            if (i > -1)
            {
                return System.Text.Encoding.ASCII.GetString(buffer, 0, i);
            }
            else
            {
                return System.Text.Encoding.ASCII.GetString(buffer);
            }
        }
        /// <summary>
        /// Reads bytes from ptr until it reaches a zero. Because offset is incremented past the
        /// terminator, a pointer to "ab\0" ends with offset 3. Those bytes, terminator included,
        /// are copied and passed to the byte[] overload, which stops at the zero. The pointer must
        /// reference a zero-terminated string, or the read runs on.
        /// </summary>
        public static string ConvertString(IntPtr ptr)
        {
           
            int offset = 0;
            System.Byte b;

            do
            {
                b = Marshal.ReadByte(ptr, offset++);
            }
            while (b != 0);
            byte[] buf = new byte[offset];
            Marshal.Copy(ptr, buf, 0, offset);
            return ConvertString(buf);
        }
        /// <summary>
        /// Builds a zero-terminated ASCII copy of s. The buffer is one byte longer than s, and that
        /// last byte stays 0, so "abc" becomes {a, b, c, 0}. A null s throws.
        /// </summary>
        public static byte[] Strz(string s)
        {
            byte[] b1 = new byte[s.Length + 1];
            byte[] b2;
            b2 = System.Text.Encoding.ASCII.GetBytes(s);
            System.Array.Copy(b2, b1, b2.Length);
            return b1;
        }
    }

    /// <summary>
    /// Owns one native device handle at a time. The device list is fixed when the object is
    /// constructed, and Open selects an entry by its index in that list.
    /// </summary>
    [ComVisible(false)]
    public class FLIDevice : FLILibary
    {
        /// <summary>
        /// Size of the buffers used for the library version, model and serial strings. It is also
        /// passed as their length to the native calls.
        /// </summary>
        public const int BUFF_SIZE = 1024;
        /// <summary>
        /// Set true once GetLibVersion succeeds or the constructor has built the device list. Open
        /// refuses to proceed while it is false.
        /// </summary>
        private bool dll_loaded;
        private bool IsOpen_;
        private int DeviceIndex_;
        /// <summary>
        /// Written by FLIOpen through ref. Close does not reset it, so hDevice keeps the last
        /// handle after the device is closed.
        /// </summary>
        private int hDevice_;
        private int FWrevision_;
        private int HWRevision_;
        private String DeviceModel_;
        private String libdir;
        private String serialnum;
        /// <summary>
        /// Built once in the constructor from the USB devices of the requested type. It stays null
        /// if the library could not be loaded.
        /// </summary>
        private DeviceListRecord[] DeviceTable_;

        /// <summary>
        /// Adds libdir to the DLL search path of the process, so that the first import call loads
        /// libfli.dll from there. It has to succeed before any import is called.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]

        [return: MarshalAs(UnmanagedType.Bool)]

        static extern bool SetDllDirectory(string lpPathName);

        /// <summary>
        /// Stays "unknown" if no search path yields a loadable library.
        /// </summary>
        private string SoftwareVersion_ = "unknown";
        /// <summary>
        /// Tries each folder in turn. The first folder whose tree contains the library, and for
        /// which SetDllDirectory succeeds, sets libdir, the library version and the device table
        /// for the given type. If no folder works, libdir is null and a warning box is shown.
        /// </summary>
        public  FLIDevice( FLIDeviceTypes Device)
        {
            
            // Search order is the common program files folder first, then the vendor's folder
            // under program files.
            String[] paths = { Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles) + "\\ASCOM",
                         Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Finger Lakes Instrumentation"};
            
            foreach (var p in paths)
            {
                try
                {
                    // Searches all subfolders, and the first match is used. A missing or
                    // unreadable folder, or a library that does not load, throws; the catch clears
                    // libdir and the next path is tried.
                    String[] tmp = Directory.GetFiles(p, FLIDLL, SearchOption.AllDirectories);
                    if (tmp.Length > 0)
                    {
                        libdir = Path.GetDirectoryName(tmp[0]);
                        // The version call that follows is the first import to run, so this call
                        // must come first for the DLL to load from libdir.
                        if (SetDllDirectory(libdir))
                        {
                            SoftwareVersion_ = GetLibVersion();
                            DeviceTable_ = GetDeviceNames(FLIDeviceDomain.USB, Device);
                            dll_loaded = true;

                            break;
                        }
                        else
                        {
                            libdir = null;
                        }

                    }
                }
                catch
                {
                    libdir = null;
                }
            }

            // libdir is null only when every path failed, so this one check covers every failure
            // path.
            if (libdir == null)
            {
                MessageBox.Show("Library not found libfli.dll", "Can not execute FLI's SDK", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                dll_loaded = false;
            }

        }

        /// <summary>
        /// Does nothing unless the device is open. This lets Open call it unconditionally.
        /// </summary>
        public void Close()
        {
            if (IsOpen)
            {
                FLIClose(hDevice);
                IsOpen_ = false;
            }
        }
        /// <summary>
        /// On success it returns the library's version string and marks the DLL as loaded. If the
        /// import throws, for example because the DLL cannot be loaded, the result is "Library not
        /// found Err: " followed by the exception message. The exception does not propagate.
        /// </summary>
        private String GetLibVersion()
        {
    
            String returnval = "Library not found";
            try
            {
                byte[] tmp = new byte[BUFF_SIZE];
                // The buffer is pinned and freed in the finally block, so the handle is released
                // even when the native call throws.
                GCHandle gc = GCHandle.Alloc(tmp, GCHandleType.Pinned);
                try
                {
                    if (0 == FLIGetLibVersion(tmp, BUFF_SIZE))
                    {
                        returnval = ConvertString(tmp);
                        dll_loaded = true;
                    }
                }
                finally
                {
                    gc.Free();
                }
            }
            catch(Exception ex )
            {
                returnval += " Err: " + ex.Message;
            }
            return returnval;
        }

        /// <summary>
        /// On success, sets the handle, the revisions, the model and the serial number. An index
        /// outside the device table, a missing library or a failed FLIOpen leaves IsOpen false
        /// without throwing.
        /// </summary>
        public void Open(int DeviceIndex)
        {
            DeviceIndex_ = DeviceIndex;
            // A device that is still open is closed first, so its handle is not lost.
            Close();
            IsOpen_ = false;
            if (!dll_loaded | DeviceTable_ == null)
            {
                return;
            }

            if (DeviceIndex > -1 & DeviceIndex < DeviceTable_.Length)
            {
                DeviceListRecord dev = DeviceTable_[DeviceIndex];
               // The flags are rebuilt from the stored domain and type. A USB filter wheel gives 2
               // | 0x200 = 0x202.
               int ret = FLIOpen(ref hDevice_, dev.Filename, (int)dev.Domain | (int)dev.DeviceType);
                IsOpen_ = ret == 0;
                if (IsOpen)
                {
                    GCHandle gc;
                    // A failing revision call does not stop the open. The field keeps whatever
                    // value the call leaves in it.
                    gc = GCHandle.Alloc(HWRevision_, GCHandleType.Normal);
                    ret = FLIGetHWRevision(hDevice, ref  HWRevision_);
                    gc.Free();

                    gc = GCHandle.Alloc(FWrevision_, GCHandleType.Normal);
                    ret = FLIGetFWRevision(hDevice, ref FWrevision_);
                    gc.Free();

                    // One buffer serves both strings. The model is converted before the serial
                    // call overwrites the buffer. When a call fails, the matching field keeps its
                    // previous value.
                    byte[] str = new byte[BUFF_SIZE];
                    gc = GCHandle.Alloc(str,GCHandleType.Normal);
                    ret = FLIGetModel(hDevice,str,BUFF_SIZE);
                    if (ret == 0)
                    {
                        DeviceModel_ = ConvertString(str);
                    }
                    ret = FLIGetSerialString(hDevice, str, BUFF_SIZE);
                    if (ret == 0)
                    {
                        serialnum = ConvertString(str);
                    }
                    gc.Free();
                    str = null;
                }
            }
        }
        /// <summary>
        /// Returns an array that is empty, never null, when nothing matches. A DLL that cannot be
        /// loaded makes the first import throw out of this method, and the constructor catches
        /// that.
        /// </summary>
        public static  DeviceListRecord[] GetDeviceNames(FLIDeviceDomain Domain,  FLIDeviceTypes Devicetype)
        {
            ArrayList alist = new ArrayList();
            

            ArrayList FilenameList = new ArrayList();
            ArrayList Namelist = new ArrayList();
            FLIDeviceDomain domain;
            int flags;
            // The requested domain and type are combined into the single value the list calls use.
            // The loop condition compares each entry's returned domain against this value.
            flags = (int)Domain | (int)Devicetype;
            int ret = 0;
            domain = FLIDeviceDomain.None;
            // Builds the library's internal list that FLIListFirst and FLIListNext walk and
            // FLIDeleteList releases. Its return code is overwritten without being checked.
            ret = FLICreateList(flags);
            byte[] filename = new byte[256];
            byte[] name = new byte[64];
            GCHandle gch1 = GCHandle.Alloc(domain, GCHandleType.Normal);
            GCHandle gch2 = GCHandle.Alloc(filename, GCHandleType.Pinned);
            GCHandle gch3 = GCHandle.Alloc(name, GCHandleType.Pinned);
            ret = FLIListFirst(ref domain, filename, filename.Length, name, name.Length);
            // The walk ends on the first non-zero return, which marks the end of the list, or on
            // the first entry whose flags differ from the requested ones.
            while (ret == 0 &&  (int)domain == flags)
            {
                alist.Add(domain);
                FilenameList.Add(ConvertString(filename));
                Namelist.Add(ConvertString(name));
                
                ret = FLIListNext(ref domain, filename, filename.Length, name, name.Length);
            }

            gch1.Free();
            gch2.Free();
            gch3.Free();
            FLIDeleteList();
            DeviceListRecord[] DT = new DeviceListRecord[alist.Count];
            for (int i = 0; i <= DT.Length - 1; i++)
            {
                // The stored flags are passed as both the domain and the type, and
                // DeviceListRecord's masks split them apart. For example, 0x202 becomes type 0x200
                // and domain 2.
                DT[i] = new DeviceListRecord((FLIDeviceDomain)alist[i], (FLIDeviceTypes)alist[i], (String)FilenameList[i], (String)Namelist[i]);
            }
            alist = null;
            FilenameList = null;
            Namelist = null;
            return DT;
        }
        /// <summary>
        /// Zero before any successful Open, and unchanged by Close.
        /// </summary>
        public int hDevice
        {
            get
            {
                return this.hDevice_;
            }
        }
        /// <summary>
        /// Zero when the library was not loaded and the table is null.
        /// </summary>
        public int DeviceCount
        {
            get
            {
                   if (DeviceTable_ == null)
                {
                    return 0;
                }
                else
                {
                    return DeviceTable_.Length;
                }
            }
        }
        public int DeviceIndex
        {
            get
            {
                return this.DeviceIndex_;
            }
        }
        public String DeviceModel
        {
            get
            {
                return this.DeviceModel_;
            }
        }
        public bool DLL_loaded
        {
            get
            {
                return this.dll_loaded ;
            }
        }
        /// <summary>
        /// Can be null when the library was not found, unlike DeviceCount, which returns 0 in that
        /// case.
        /// </summary>
        public DeviceListRecord[] Devices
        {
            get
            {
                return DeviceTable_;
            }

        }
        public int FWRevision
        {
            get
            {
                return this.FWrevision_;
            }
        }
        public int HWRevision
        {
            get
            {
                return this.HWRevision_;
            }
        }
        public bool IsOpen
        {
            get
            {
                return this.IsOpen_;
            }
        }
        public String LibDir
        {
            get
            {
                return libdir;
            }
        }
                
        public String SerialNumber
        {
            get
            {
                return serialnum;
            }
        }
        public string SoftwareVersion
        {
            get
            {
                return SoftwareVersion_;
            }

        }

    }


    #region CFW


    /// <summary>
    /// Filter wheel built on FLIDevice. The constructor lists only filter-wheel devices, and Open
    /// additionally reads the number of filters.
    /// </summary>
    public   class FLICFW : FLIDevice
    {
        int FilterCount_;
        public  FLICFW()
            : base(FLIDeviceTypes.FILTERWHEEL)
            {

            }
        /// <summary>
        /// Hides FLIDevice.Open rather than overriding it. A call through an FLIDevice reference
        /// runs the base version, and FilterCount is not read.
        /// </summary>
        new public void Open(int DeviceIndex)
        {
            base.Open (DeviceIndex);
            if (IsOpen)
            {
                GCHandle gc;
                gc = GCHandle.Alloc(FilterCount_, GCHandleType.Normal);
                int ret = FLIGetFilterCount(hDevice, ref FilterCount_);
                gc.Free();
                // The device stays open when this throws, but FilterCount_ keeps its old value.
                if (ret != 0)
                {
                    throw new Exception("Error calling FLIGetFilterCount " + ret.ToString());
                }
            }
        }

        /// <summary>
        /// Count of filters in a filter wheel.
        /// </summary>
        public int FilterCount
        {
            // Zero until an Open has read the count. While it is zero, the Position setter rejects
            // every index.
            get
            {
                return FilterCount_;
            }
        }

        /// <summary>
        /// Get the current filter position. 
        /// 
        /// Set the current filter position.
        /// </summary>
        public int Position
        {
            // Throws both when the device is closed and when the native call fails. It never
            // returns a default value.
            get
            {
                if (IsOpen)
                {
                    int position=0;
                    GCHandle gc = GCHandle.Alloc(position, GCHandleType.Normal);
                    int  ret =FLIGetFilterPos(hDevice, ref position);
                    gc.Free();
                    if (ret == 0)
                    {
                        return position;
                    }
                    else
                    {
                        throw new Exception("Position:Get, bad return code from FLIGetFilterPos " + ret.ToString());
                    }
                }
                else
                {
                    throw new Exception("Position:Get, The Driver is not open");
                }
            }
            set
            {
                if (IsOpen)
                {
                    // Valid indexes run from 0 to FilterCount - 1. With 5 filters, 0 to 4 are
                    // accepted and 5 throws.
                    if (value > -1 & value < FilterCount_)
                    {
              
                        int ret = FLISetFilterPos(hDevice, value);
                        if (ret != 0)
                        {
                            // After a first failure, the call is retried up to three times with a
                            // one-second pause before each retry. A persistent failure therefore
                            // takes about three seconds plus four native calls before it throws
                            // with the last return code.
                            for (int retry = 0; retry < 3; retry++)
                            {
                                System.Threading.Thread.Sleep(1000);
                                ret = FLISetFilterPos(hDevice, value);

                                if (ret == 0)
                                {
                                    return;
                                }
                            }
                            throw new Exception("Position:Set, bad return code from FLISetFilterPos " + ret.ToString());
                        }
                    }
                    else
                    {
                        throw new Exception("Position:Set, FilterIndex " + value.ToString()+ " out of range");
                    }
                }
                else
                {
                    throw new Exception("Position:Set, The Driver is not open");
                }
            }
        }

        /// <summary>
        /// There is no IsOpen check here. hDevice is used as it is, so the native call decides what
        /// happens on a closed device.
        /// </summary>
        public int GetStepsRemaining()
        {
          
            int steps = 0;
            GCHandle gc = GCHandle.Alloc(steps, GCHandleType.Normal);
            int ret = FLIGetStepsRemaining(hDevice, ref steps);
            gc.Free();
            if (ret == 0)
            {
                return steps;
            }
            else
            {
                throw new Exception("Position:Set, bad return code from FLIGetFilterPos " + ret.ToString());
            }
        }
    }
    #endregion

  
    /// <summary>
    /// Holds one entry from GetDeviceNames. Deriving from FLILibary gives it the enum types without
    /// qualification.
    /// </summary>
    [ComVisible(false)]
   public class DeviceListRecord :FLILibary
    {
       private FLIDeviceDomain Domain_;
       private FLIDeviceTypes DeviceType_;
        private String Filename_;
       private String Name_;

       /// <summary>
       /// Both values are masked before they are stored. The domain keeps only the low four bits,
       /// and the device type keeps only bits 4 to 15.
       /// </summary>
       public DeviceListRecord(FLIDeviceDomain Domain, FLIDeviceTypes DeviceType, String Filename, String Name)
        {
            // For stored flags of 0x202, this keeps 0x200 as the type, and the next line keeps 2
            // as the domain.
            DeviceType_ = DeviceType & (FLIDeviceTypes)0xFFF0;
            Domain_ = Domain & (FLIDeviceDomain)0xF; // have some domain bits stuff in teir also
            Filename_ = Filename;
            Name_ = Name;
        }

       public FLIDeviceTypes DeviceType
        {
            get
            {
                return DeviceType_;
            }
        }
       public FLIDeviceDomain Domain
        {
            get
            {
                return Domain_;
            }
        }
        public String Filename
        {
            get
            {
                return Filename_;
            }
        }
        public String Name
        {
            get
            {
                return Name_;
            }
        }
    }
}
