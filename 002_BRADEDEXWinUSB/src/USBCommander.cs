/*
 * Drives a request/reply command protocol over a WinUSB device. Each public operation sends a
 * request buffer as a control OUT transfer, then reads a two-byte status from the interrupt IN
 * pipe, and when that status is [0, 0] it moves the payload over the bulk pipes. Reads start
 * asynchronously through delegate BeginInvoke. Their completion callbacks copy the received bytes
 * into shared fields and raise volatile flags, while the calling thread spins on those flags until
 * they are set or a deadline passes. ControlOutTransfer clears the flags and buffers at the start
 * of every command, so a reply left over from an earlier exchange is discarded. Instances come
 * only from CreateUSBCommander, which opens the device handle before the constructor initializes
 * the device.
 */
using System;
using System.IO;
using System.Text;


namespace BRADEDEX.WinUSB
{
    /// <summary>
    /// Holds one opened WinUsbDevice, and each public method blocks through one full exchange on
    /// it. TIMEOUT (1000 ms) bounds every wait except the file-content read in _Read_File, which
    /// waits up to 10000 ms.
    /// </summary>
    public class USBCommander
    {
        // timeout for Read functions in ms
        // com protocol: command stuff
        private const int TIMEOUT = 1000;

        //the device pathname of the connected device
        private string myDevicePathName;

        //object to open and read the device descriptor of the M1 device
        private WinUsbDevice myWinUsbDevice;

        // property DevicePath
        private String _DevicePath;
        /// <summary>
        /// Filled by CreateUSBCommander right after construction. The constructor stores the same
        /// path in myDevicePathName but not here.
        /// </summary>
        public String DevicePathName
        {
            get { return _DevicePath; }
            private set { _DevicePath = value; }
        }

        //command protocol variables
        private byte[] _by_interruptpipe_data = new byte[0];
        // set by the transfer callbacks on another thread
        private volatile bool _b_interrupt_received = false;
        /// <summary>
        /// Cleared before each bulk read and raised by GetReceivedBulkData, so a polling loop ends
        /// only when the read it started has completed successfully.
        /// </summary>
        private volatile bool _b_data_received = false;
        /// <summary>
        /// Overwritten by each completed bulk read, so Read_Directory decodes each 4-byte value
        /// before it starts the next read.
        /// </summary>
        private byte[] _by_datapipe_data = new byte[0];

        // private so constructor is not accessible outside this class
        private USBCommander(String DevicePathName, WinUsbDevice myWinUsbDevice)
        {
            this.myWinUsbDevice = myWinUsbDevice;
            this.myDevicePathName = DevicePathName;

            // Reached only after GetDeviceHandle has succeeded, since the constructor is private
            // and CreateUSBCommander is its sole caller.
            myWinUsbDevice.InitializeDevice();
        }

        // returns null if the device handle could not be opened
        public static USBCommander CreateUSBCommander(String DevicePathName)
        {
            WinUsbDevice winUsbDevice = new WinUsbDevice();

            bool success = winUsbDevice.GetDeviceHandle(DevicePathName);

            USBCommander myInstance = null;

            if (success)
            {
                myInstance = new USBCommander(DevicePathName, winUsbDevice);
                // The setter is private, so this factory is the only place that fills the
                // property.
                myInstance.DevicePathName = DevicePathName;
            }
            else
            {
                // The WinUsbDevice is dropped after this call, so this is the last point at which
                // its handle can be closed.
                winUsbDevice.CloseDeviceHandle();
            }

            // return pointer to created USBCommander
            return myInstance;
        }

        /// <summary>
        /// Finalizer, run by the garbage collector at an unpredictable time. It is the only code
        /// here that closes the handle of a successfully created instance.
        /// </summary>
        ~USBCommander()
        {
            //release resources if necessary
            if (myWinUsbDevice != null)
                myWinUsbDevice.CloseDeviceHandle();
        }


        # region command protocol

        // wrapper for sending control out transfers
        // return value informs about success of the call
        private bool ControlOutTransfer(byte[] buffer)
        {
            try
            {
                //reset receive flags to false in case they were set to true in the previous call to the control protocol
                _b_interrupt_received = false;
                // The callbacks rebuild the nulled buffers, since Array.Resize on a null reference
                // allocates a new array of the requested length.
                _by_interruptpipe_data = null;
                _b_data_received = false;
                _by_datapipe_data = null;
                // The numeric arguments are the same for every command, so only the buffer
                // contents tell one request from another.
                return myWinUsbDevice.Do_Control_Write_Transfer(buffer, 0x21, 0, 0x00, 0);

            }
            catch (Exception) { throw; }
        }


        //general function to read data from Interrupt-Endpoint 
        //need to set the interrupt_received flag to true and assign the received data to the class member
        // _by_interruptpipe_data
        private void GetReceivedInterruptData(IAsyncResult ar)
        {
            UInt32 lengthTransferred = 0;
            byte[] FromDeviceBuffer = null;
            bool success = false;
	        
            try
	        {
                //reset data to null in case it was set in the previous call to the control protocol
		        _by_interruptpipe_data = null;
		        // The delegate arrives as AsyncState because EndInvoke must be called on the same
		        // delegate instance that started the read.
		        ReadFromDeviceDelegate wrkrDelegate = (ReadFromDeviceDelegate)ar.AsyncState;
		        // EndInvoke waits for the read to return and hands back the ref arguments: the
		        // filled buffer, the byte count and the success flag.
		        wrkrDelegate.EndInvoke(ref FromDeviceBuffer, ref lengthTransferred, ref success, ar);
		        if (ar.IsCompleted && success)
		        {
			        // Sizes the shared field to the returned buffer and copies it, giving callers
			        // the two status bytes they compare at indexes 0 and 1.
			        Array.Resize(ref _by_interruptpipe_data, FromDeviceBuffer.Length);
			        Array.Copy(FromDeviceBuffer, _by_interruptpipe_data, FromDeviceBuffer.Length);
			        // Set after the copy, so a thread that sees the volatile flag as true also
			        // sees the copied bytes.
			        _b_interrupt_received = true;
		        }
	        }
	        catch (Exception ) { throw; }
        }


        //general function to read data from Datapipe with INTERRUPT TRANSFER (only for command processing responses)
        private void ReadDataViaInterruptTransfer()
        {
	        IAsyncResult ar = null; 
	        byte[] FromDeviceBuffer = new byte[2];
	        UInt32 lengthTransferred = 0;
	        UInt32 desiredTransferSize = 2;
	        bool success = false;
	         	    
	        try
	        {
                //reset flag to false in case it was set to true in the previous call to the control protocol
                _b_interrupt_received = false;
		        // Runs ReadViaInterruptTransfer on a thread-pool thread, so this method returns at
		        // once and callers must poll _b_interrupt_received. The 2-byte request matches the
		        // status pair every caller inspects.
		        ReadFromDeviceDelegate wrkrDelegate = new ReadFromDeviceDelegate(myWinUsbDevice.ReadViaInterruptTransfer);
                // The delegate is passed as state for GetReceivedInterruptData. Results come back
                // through EndInvoke there, not through the ref arguments given here.
                ar = wrkrDelegate.BeginInvoke(myWinUsbDevice.myDevInfo.interruptInPipe, desiredTransferSize, ref FromDeviceBuffer, ref lengthTransferred, ref success, new AsyncCallback(GetReceivedInterruptData), wrkrDelegate);
	        }
	        catch (Exception ) { throw; } 
        }


        //general function to read data from Datapipe with BULK TRANSFER
        //the read buffer should be passed to the call!! Otherwise data will be lost!!!!
        // problem if IN during OUT is processed!
        private void ReadDataViaBulkTransfer(uint Length)
        {
	        IAsyncResult ar = null; 
	        byte[] FromDeviceBuffer = new byte[Length];
	        UInt32 lengthTransferred = 0;
	        UInt32 desiredTransferSize = Length;
	        bool success = false;

            // Cleared before the read starts so a caller's wait loop cannot be satisfied by the
            // previous bulk read, as between the consecutive reads in Read_Directory.
            _b_data_received = false;
	        ReadFromDeviceDelegate wrkrDelegate = new ReadFromDeviceDelegate(myWinUsbDevice.ReadViaBulkTransfer);
            try
            {
                ar = wrkrDelegate.BeginInvoke(myWinUsbDevice.myDevInfo.bulkInPipe, desiredTransferSize, ref FromDeviceBuffer, ref lengthTransferred, ref success, new AsyncCallback(GetReceivedBulkData), wrkrDelegate);
            }
            catch (Exception ) { throw; } 
        }


        //general function to read data from Bulk-Endpoint
        private void GetReceivedBulkData(IAsyncResult ar)
        {
            UInt32 lengthTransferred = 0;
            byte[] FromDeviceBuffer;
            bool success = false;

            try
            {
                FromDeviceBuffer = null;
                ReadFromDeviceDelegate wrkrDelegate = (ReadFromDeviceDelegate)ar.AsyncState;
                wrkrDelegate.EndInvoke(ref FromDeviceBuffer, ref lengthTransferred, ref success, ar);
                // On failure nothing is copied and the flag stays false, so the waiting caller
                // runs into its timeout.
                if (ar.IsCompleted && success)
                {
                    // Allocates when ControlOutTransfer has nulled the field, or reshapes an
                    // earlier payload to the new length, before the copy.
                    Array.Resize(ref _by_datapipe_data, FromDeviceBuffer.Length);
                    Array.Copy(FromDeviceBuffer, _by_datapipe_data, FromDeviceBuffer.Length);
                    _b_data_received = true;
                }
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// Runs two exchanges in order: Get_File_Info for the size, then the read request. Returns
        /// null if the size is zero or negative, no status arrives in time, or the status is not
        /// [0, 0].
        /// </summary>
        private byte[] _Read_File(string Filename)
        {
            //get file size
            int Length = Get_File_Info(Filename);
            DateTime dt_begin;

            if (Length > 0)
            {
                // For "a.txt" the buffer is 7 bytes: 0x01, 5, then 'a' '.' 't' 'x' 't', each cast
                // to a byte, which keeps the char's low 8 bits.
                byte[] ControlBuffer = new byte[(Filename.Length + 2)];
                ControlBuffer[0] = 0x01;
                ControlBuffer[1] = (byte)Filename.Length;

                for (int i = 0; i < Filename.Length; i++)
                {
                    ControlBuffer[i + 2] = (byte)Filename[i];
                }

                if (ControlOutTransfer(ControlBuffer))
                {
                    ReadDataViaInterruptTransfer();
                    
                    dt_begin = DateTime.Now;
                    // Spins without sleeping until the callback raises the flag or TIMEOUT
                    // elapses.
                    while (!_b_interrupt_received && !_timeout(dt_begin, TIMEOUT))
                    {

                    }
                    if (_timeout(dt_begin, TIMEOUT))
                        return null;

                    // Only the [0, 0] status goes on to the bulk read. Any other pair falls
                    // through to null.
                    if ((_by_interruptpipe_data[0] == 0) && (_by_interruptpipe_data[1] == 0))
                    {
                        dt_begin = DateTime.Now;
                        // Requests exactly the byte count Get_File_Info reported just before.
                        ReadDataViaBulkTransfer((uint)Length);
                        while (!_b_data_received && !_timeout(dt_begin, 10000))
                        {
                        }
                        return _by_datapipe_data;
                    }
                }
            }
            return null;
        }

        public byte[] Read_File_Binary(string Filename)
        {
            return _Read_File(Filename);
        }

        public string Read_File_String(string Filename)
        {
            byte[] content = _Read_File(Filename);

            // Encoding.ASCII maps bytes above 0x7F to '?'. An empty string comes back both when
            // the read fails and when the reported size is 0.
            if (content != null)
                return Encoding.ASCII.GetString(content);
            else
                return "";
        }

        /// <summary>
        /// Returns the reported size as a 32-bit little-endian value. Returns 0 when the request
        /// fails, no status arrives, the status is not [0, 0] or the 4-byte reply times out.
        /// </summary>
        public int Get_File_Info( string Filename )
        {
            byte[] ControlBuffer = new byte[(Filename.Length + 2)];
            ControlBuffer[0] = 0x03;
            ControlBuffer[1] = (byte)Filename.Length;

            for (int i = 0; i < Filename.Length; i++)
            {
                ControlBuffer[i + 2] = (byte)Filename[i];
            }

            if (ControlOutTransfer(ControlBuffer))
            {
                ReadDataViaInterruptTransfer();
                DateTime dt_begin = DateTime.Now;
                while (!_b_interrupt_received && !_timeout(dt_begin, TIMEOUT))
                {
                }
                if (_timeout(dt_begin, TIMEOUT))
                    return 0;

                if ((_by_interruptpipe_data[0] == 0) && (_by_interruptpipe_data[1] == 0))
                {
                    dt_begin = DateTime.Now;
                    ReadDataViaBulkTransfer(4);
                    while (!_b_data_received && !_timeout(dt_begin, TIMEOUT))
                    {
                    }
                    if (!_b_data_received)
                        return 0;

                    // Bytes 0x10 0x27 0x00 0x00 give 0x2710 = 10000. A top byte of 0x80 or more
                    // makes the int negative, which _Read_File treats like 0.
                    return _by_datapipe_data[3] << 24 |
                           _by_datapipe_data[2] << 16 |
                           _by_datapipe_data[1] << 8 |
                           _by_datapipe_data[0];
                }
            }
            return 0;
        }

        private bool _timeout(DateTime dt_start, int ms)
        {
            // With ms = 1000 this turns true once the clock is more than one second past dt_start.
            if (DateTime.Now > dt_start.AddMilliseconds(ms))
            {
                return true;
            }
            return false;
        }

        public bool Read_File(string Filename, string Destination)
        {
            byte[] content = _Read_File(Filename);

            if (content != null)
            {
                // Creates or overwrites Destination. Nothing is written when the read returns
                // null.
                File.WriteAllBytes(Destination, content);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// After a [0, 0] status, reads the listing in three bulk steps: payload size, entry count,
        /// then the payload. Each step must finish before the next, because they all share
        /// _by_datapipe_data.
        /// </summary>
        public string[] Read_Directory()
        {
            string[] FilenameArray = new string[0];

            byte[] ControlBuffer = new byte[2];
            // ControlBuffer[1] stays 0, so this request carries no name.
            ControlBuffer[0] = 0x04;

            if (ControlOutTransfer(ControlBuffer))
            {
                ReadDataViaInterruptTransfer();
                DateTime dt_begin = DateTime.Now;
                while (!_b_interrupt_received && !_timeout(dt_begin, TIMEOUT))
                {
                }
                if (_timeout(dt_begin, TIMEOUT))
                    return null;

                if ((_by_interruptpipe_data[0] == 0) && (_by_interruptpipe_data[1] == 0))
                {
                    dt_begin = DateTime.Now;
                    ReadDataViaBulkTransfer(4);
                    while (!_b_data_received && !_timeout(dt_begin, TIMEOUT))
                    {
                    }
                    if (!_b_data_received)
                        return null;
                    Int32 DirectoryBuffersize = _by_datapipe_data[3] << 24 |
                                               _by_datapipe_data[2] << 16 |
                                               _by_datapipe_data[1] << 8 |
                                               _by_datapipe_data[0];

                    dt_begin = DateTime.Now;
                    ReadDataViaBulkTransfer(4);
                    while (!_b_data_received && !_timeout(dt_begin, TIMEOUT))
                    {
                    }
                    if (!_b_data_received)
                        return null;
                    Int32 DirectoryCount = _by_datapipe_data[3] << 24 |
                                               _by_datapipe_data[2] << 16 |
                                               _by_datapipe_data[1] << 8 |
                                               _by_datapipe_data[0];

                    // Guards the uint cast below, where a negative size would turn into a huge
                    // request length.
                    if (DirectoryBuffersize < 0)
                        return null;

                    dt_begin = DateTime.Now;
                    ReadDataViaBulkTransfer((uint)DirectoryBuffersize);
                    while (!_b_data_received && !_timeout(dt_begin, TIMEOUT))
                    {
                        // This wait sleeps 1 ms per pass instead of spinning, yielding the CPU
                        // while the larger payload arrives.
                        System.Threading.Thread.Sleep(1);
                    }
                    if (!_b_data_received)
                        return null;

                    // Entries are length-prefixed: one length byte, then that many bytes. Example:
                    // payload 3,'a','b','c',1,'x' with count 2 gives ["abc", "x"].
                    for (int i = 0, pos = 0; pos < DirectoryCount; pos++)
                    {
                        string tmpStr = "";
                        int j;
                        // Both checks stop parsing when the payload runs out before DirectoryCount
                        // entries, keeping the names decoded so far instead of throwing
                        // IndexOutOfRangeException.
                        if (i >= _by_datapipe_data.Length)
                            break;
                        int len = _by_datapipe_data[i++];
                        if (len > _by_datapipe_data.Length - i)
                            break;

                        for (j = 0; j < len; j++)
                        {
                            tmpStr += (char)_by_datapipe_data[i++];
                        }

                        Array.Resize(ref FilenameArray, FilenameArray.Length + 1);
                        FilenameArray[FilenameArray.Length - 1] = tmpStr;
                    }

                    return FilenameArray;
                }
            }
            return null;
        }

        /// <summary>
        /// FileLocation is the local source and Filename the name sent to the device. Only [0, 0]
        /// leads to the upload; the two other recognized statuses print a message and return false.
        /// </summary>
        public bool Write_File( string FileLocation, string Filename )
        {
            FileInfo fi = new FileInfo(FileLocation);

            // Layout: 0x02, the file size as four little-endian bytes, the name length, then the
            // name. A 300-byte file puts 0x2C, 0x01, 0x00, 0x00 in bytes 1 to 4.
            byte[] ControlBuffer = new byte[(Filename.Length + 6)];
            ControlBuffer[0] = 0x02;
            ControlBuffer[1] = (byte)((fi.Length));
            ControlBuffer[2] = (byte)((fi.Length) >> 8);
            ControlBuffer[3] = (byte)((fi.Length) >> 16);
            ControlBuffer[4] = (byte)((fi.Length) >> 24);
            ControlBuffer[5] = (byte)Filename.Length;
            
            for (int i = 0; i < Filename.Length; i++)
            {
                ControlBuffer[i + 6] = (byte)Filename[i];
            }

            if (ControlOutTransfer(ControlBuffer))
            {
                ReadDataViaInterruptTransfer();
                DateTime dt_begin = DateTime.Now;
                while (!_b_interrupt_received && !_timeout(dt_begin, TIMEOUT))
                {
                }
                if (_timeout(dt_begin, TIMEOUT))
                    return false;

                // [ 0 0 ] -> send the data now
                if ((_by_interruptpipe_data[0] == 0) && (_by_interruptpipe_data[1] == 0))
                {
                    // The local file is opened only after the device accepts the request, then
                    // sent in one bulk write of its full length.
                    var f = File.Open(FileLocation, FileMode.Open);
                    byte[] buffer = new byte[f.Length];

                    f.Read(buffer, 0, (int)f.Length);

                    bool success = myWinUsbDevice.SendViaBulkTransfer( ref buffer, (uint)f.Length );

                    f.Close();

                    return success;
                }

                if ((_by_interruptpipe_data[0] == 0) && (_by_interruptpipe_data[1] == 0x21))
                {
                    Console.WriteLine("memory allocation failed");
                    return false;
                }

                if ((_by_interruptpipe_data[0] == 0) && (_by_interruptpipe_data[1] == 0x41))
                {
                    Console.WriteLine("Not enough space");
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// True only on a [0, 0] status. Every other outcome, including a timeout, gives false.
        /// </summary>
        public bool Delete_File(string Filename)
        {
            byte[] ControlBuffer = new byte[(Filename.Length + 2)];
            ControlBuffer[0] = 0x06;
            ControlBuffer[1] = (byte)Filename.Length;

            for (int i = 0; i < Filename.Length; i++)
            {
                ControlBuffer[i + 2] = (byte)Filename[i];
            }

            if (ControlOutTransfer(ControlBuffer))
            {
                ReadDataViaInterruptTransfer();
                DateTime dt_begin = DateTime.Now;
                while (!_b_interrupt_received && !_timeout(dt_begin, TIMEOUT))
                {
                }
                if (_timeout(dt_begin, TIMEOUT))
                    return false;

                if ((_by_interruptpipe_data[0] == 0) && (_by_interruptpipe_data[1] == 0))
                {
                    return true;
                }
            }

            return false;
        }

        public bool Set_Transfer_Length(uint Transferlength)
        {
            // 512 encodes as 0x05, 0x00, 0x02, 0x00, 0x00, with the length little-endian after the
            // leading byte.
            byte[] ControlBuffer = new byte[5];
            ControlBuffer[0] = 0x05;
            ControlBuffer[1] = (byte)(Transferlength);
            ControlBuffer[2] = (byte)((Transferlength) >> 8);
            ControlBuffer[3] = (byte)((Transferlength) >> 16);
            ControlBuffer[4] = (byte)((Transferlength) >> 24);

            if (ControlOutTransfer(ControlBuffer))
            {
                ReadDataViaInterruptTransfer();
                DateTime dt_begin = DateTime.Now;
                while (!_b_interrupt_received && !_timeout(dt_begin, TIMEOUT))
                {
                }
                if (_timeout(dt_begin, TIMEOUT))
                    return false;

                if ((_by_interruptpipe_data[0] == 0) && (_by_interruptpipe_data[1] == 0))
                {
                    return true;
                }
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Matches the WinUsbDevice read methods so they can run through BeginInvoke/EndInvoke. The
        /// ref parameters carry the buffer, byte count and success flag back through EndInvoke.
        /// </summary>
        private delegate void ReadFromDeviceDelegate(byte pipeID, uint bufferLength, ref byte[] buffer, ref uint lengthTransferred, ref bool success);
    }                                                                     

}
