/*
 * Builds USB requests for file commands on a device. Each command method fills the request fields
 * and a payload of a command byte, length bytes and the filename, then calls GetInput.
 * TranslateInput then packs an eight-byte setup packet for control commands, or sizes a plain
 * buffer from BufSize otherwise. Unless the command is a read, it copies the payload into that
 * buffer. The buffer size, buffer and setup packet come back to the caller through ref parameters.
 */
using System;
using System.Windows.Forms;
using System.IO;

namespace BRADEDEX.WinUSB {
	public class USBCommand {
		/// <summary>
		/// GetInput hands out this same array rather than a copy, so each later control command
		/// rewrites the bytes that earlier callers still hold.
		/// </summary>
		private byte[] m_pSetupPacket=new byte[8];

		private bool m_bIsControl=false;
		private bool m_bIsRead=false;
		private uint m_dwBuffSize=0;
		private byte[] m_buffer;

		private int _Type=0;
		private int _Request=0;
		private int _Value=0;
		private int _wIndex=0;
		private uint _wLength=0;
		private uint _BufSize=0;
		private int _wValue=0;
		private byte[] _Data;

		public int Type{
			get {return _Type;}
			set {_Type=value;}
		}
		public int Request {
			get {return _Request;}
			set {_Request = value;}
		}
		public int Value {
			get {return _Value;}
			set {_Value = value;}
		}
		public int wIndex {
			get {return _wIndex;}
			set {_wIndex = value;}
		}
		public uint wLength {
			get {return _wLength;}
			set {_wLength = value;}
		}
		public uint BufSize {
			get {return _BufSize;}
			set {_BufSize = value;}
		}
		public int wValue {
			get {return _wValue;}  
			set {_wValue = value;}
		}
		public byte[] Data {
			get {return _Data;}  
			set {_Data = value;}
		}

		/// <summary>
		/// bIsRead decides whether the payload is copied into the outgoing buffer. bIsControl
		/// chooses between a buffer sized by wLength with a setup packet, and a plain buffer sized
		/// by BufSize.
		/// </summary>
		public USBCommand(bool bIsRead, bool bIsControl) {
			m_bIsControl = bIsControl;
			m_bIsRead = bIsRead;
		}

		public bool Get_Directory(ref uint dwBuffSize, ref byte[] buffer,
			ref byte[] pSetupPacket) {
			String str = "";
			_Type		= 0x21;
			_Request	= 0x00;
			_wValue		= 0x00;
			_wIndex		= 0;
			// The text is empty, so the payload is only two bytes: command 0x04 and length 0.
			_wLength	= (uint)(str.Length + 2);
			_Data		= new byte[str.Length + 2];

			_Data[0] = 0x04; // command
			_Data[1] = (byte)str.Length; // text length

			return GetInput(ref dwBuffSize, ref buffer, ref pSetupPacket);
		}
		public bool Get_File_Info(ref uint dwBuffSize, ref byte[] buffer,
			ref byte[] pSetupPacket, string filename) {
			_Type		= 0x21;
			_Request	= 0x00;
			_wValue		= 0x00;
			_wIndex		= 0;
			_wLength	= (uint)(filename.Length + 2);
			_Data		= new byte[filename.Length + 2];

			_Data[0] = 0x03; // command
			_Data[1] = (byte)filename.Length; // text length

			// Each char is cast to byte, which keeps only its low eight bits.
			for(int i=0;i<filename.Length;i++)
				_Data[i+2]= (byte)filename[i]; // Filename

			return GetInput(ref dwBuffSize, ref buffer, ref pSetupPacket);
		}
		public bool Read_File(ref uint dwBuffSize, ref byte[] buffer,
			ref byte[] pSetupPacket, string filename) {
			_Type		= 0x21;
			_Request	= 0x00;
			_wValue		= 0x00;
			_wIndex		= 0;
			_wLength	= (uint)(filename.Length + 2);
			_Data		= new byte[filename.Length + 2];

			_Data[0] = 0x01; // command
			_Data[1] = (byte)filename.Length; // text length

			for(int i=0;i<filename.Length;i++)
				_Data[i+2]= (byte)filename[i]; // Filename
			
			return GetInput(ref dwBuffSize, ref buffer, ref pSetupPacket);
		}
		public bool Write_File(ref uint dwBuffSize, ref byte[] buffer,
			ref byte[] pSetupPacket, string filename, string fileSource) {
			FileInfo fi = new FileInfo(fileSource);
			_Type		= 0x21;
			_Request	= 0x00;
			_wValue		= 0x00;
			_wIndex		= 0;
			// Six header bytes come before the name: the command, a four-byte file size and the
			// name length. For example, a three-char name gives wLength 9.
			_wLength	= (uint)(filename.Length + 6);
			_Data		= new byte[filename.Length + 6];

			_Data[0] = 0x02; // command

			// The file size is stored little-endian, so a 0x012345-byte file gives 45 23 01 00.
			_Data[1] = (byte)fi.Length;
			_Data[2] = (byte)(fi.Length >> 8);
			_Data[3] = (byte)(fi.Length >> 16);
			_Data[4] = (byte)(fi.Length >> 24);
			_Data[5] = (byte)filename.Length; // text length

			for(int i=0;i<filename.Length;i++)
				_Data[i+6]= (byte)filename[i]; // Filename
			
			return GetInput(ref dwBuffSize, ref buffer, ref pSetupPacket);
		}
		public bool Delete_File(ref uint dwBuffSize, ref byte[] buffer,
			ref byte[] pSetupPacket, string filename) {
			_Type		= 0x21;
			_Request	= 0x00;
			_wValue		= 0x00;
			_wIndex		= 0;
			_wLength	= (uint)(filename.Length + 2);
			_Data		= new byte[filename.Length + 2];

			_Data[0] = 0x06; // command
			_Data[1] = (byte)filename.Length; // text length

			for(int i=0;i<filename.Length;i++)
				_Data[i+2]= (byte)filename[i]; // Filename
			
			return GetInput (ref dwBuffSize, ref buffer, ref pSetupPacket);
		}

		/// <summary>
		/// Always returns true, and the results come back only through the ref parameters.
		/// </summary>
		public bool GetInput(ref uint dwBuffSize, ref byte[] buffer, ref byte[] pSetupPacket) {
			TranslateInput();
			dwBuffSize = m_dwBuffSize;
			buffer = m_buffer;
			pSetupPacket = m_pSetupPacket;
			return true;
		}

		private void TranslateInput() {
			if (m_bIsControl) { // Execute Command
				GetSetupPacketData();
				m_dwBuffSize = wLength;
				m_buffer = new byte[m_dwBuffSize];
			} else {
				m_dwBuffSize = BufSize;
				m_buffer = new byte[m_dwBuffSize]; 
			}

			// Read commands leave the new buffer zero-filled to receive data. Other commands copy
			// Data into it, up to the buffer size.
			if (!m_bIsRead)
				Array.Copy(Data, m_buffer, m_dwBuffSize);
		}

		private void GetSetupPacketData() { // Data To Pass To Chip
			// This follows the USB setup packet layout: request type, request, then wValue, wIndex
			// and wLength, each little-endian. 0x21 marks a host-to-device class request to an
			// interface.
			m_pSetupPacket[0] = (byte)Type;
			m_pSetupPacket[1] = (byte)Request;
			m_pSetupPacket[2] = (byte)wValue;
			m_pSetupPacket[3] = (byte)(wValue >> 8);
			m_pSetupPacket[4] = (byte)wIndex;
			m_pSetupPacket[5] = (byte)(wIndex >> 8);
			m_pSetupPacket[6] = (byte)wLength;
			m_pSetupPacket[7] = (byte)(wLength >> 8);
		}
	}
}
