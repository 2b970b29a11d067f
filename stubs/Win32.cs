//	Stand-in for the Windows SetupAPI, HID and kernel32 calls of src/Win32.cs, compiled where
//	Windows is not. The device interfaces are the entries of the folder named by the
//	environment variable HID_DEVICES; the adaptor behind such an entry is stubs/adaptor.py.
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace IMMeDotNet
{
	internal static partial class Win32
	{
		const int HIDP_STATUS_SUCCESS = 0x00110000;

		public static void HidD_GetHidGuid( out Guid hidGuid )
		{
			hidGuid = new Guid( "4d1e55b2-f16f-11cf-88cb-001111000030" );
		}

		public static bool HidD_GetPreparsedData( SafeFileHandle hidDeviceObject, ref IntPtr preparsedData )
		{
			return !hidDeviceObject.IsInvalid;
		}

		//	The stand-in adaptor's reports: input [0, data byte], output [0, index, data byte].
		public static int HidP_GetCaps( IntPtr preparsedData, ref HIDP_CAPS capabilities )
		{
			capabilities.InputReportByteLength = 2;
			capabilities.OutputReportByteLength = 3;
			capabilities.NumberInputDataIndices = 1;
			capabilities.NumberOutputDataIndices = 1;
			return HIDP_STATUS_SUCCESS;
		}

		public static bool HidD_FreePreparsedData( ref IntPtr preparsedData )
		{
			preparsedData = IntPtr.Zero;
			return true;
		}

		public static IntPtr SetupDiGetClassDevs( ref Guid classGuid, string enumerator, IntPtr hwndParent, DIGCF flags )
		{
			string folder = Environment.GetEnvironmentVariable( "HID_DEVICES" );
			string[] entries = Directory.Exists( folder ) ? Directory.GetFileSystemEntries( folder ) : new string[ 0 ];
			return GCHandle.ToIntPtr( GCHandle.Alloc( entries ) );
		}

		public static bool SetupDiEnumDeviceInterfaces( IntPtr deviceInfoSet, IntPtr deviceInfoData, ref Guid interfaceClassGuid, uint memberIndex, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData )
		{
			string[] entries = (string[])GCHandle.FromIntPtr( deviceInfoSet ).Target;
			if( memberIndex >= entries.Length )
				return false;
			deviceInterfaceData.Reserved = (IntPtr)memberIndex;
			return true;
		}

		public static bool SetupDiGetDeviceInterfaceDetail( IntPtr deviceInfoSet, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData, ref SP_DEVICE_INTERFACE_DETAIL_DATA deviceInterfaceDetailData, uint deviceInterfaceDetailDataSize, out uint requiredSize, ref SP_DEVINFO_DATA deviceInfoData )
		{
			string[] entries = (string[])GCHandle.FromIntPtr( deviceInfoSet ).Target;
			deviceInterfaceDetailData.DevicePath = Path.GetFullPath( entries[ (int)deviceInterfaceData.Reserved ] );
			requiredSize = deviceInterfaceDetailDataSize;
			return true;
		}

		public static bool SetupDiDestroyDeviceInfoList( IntPtr deviceInfoSet )
		{
			GCHandle.FromIntPtr( deviceInfoSet ).Free();
			return true;
		}

		public static SafeFileHandle CreateFile( string fileName, GENERIC_ACCESS desiredAccess, FileShare shareMode, IntPtr securityAttributes, FileMode creationDisposition, FileAttributes flagsAndAttributes, IntPtr templateFile )
		{
			try
			{
				return File.OpenHandle( fileName, creationDisposition, FileAccess.ReadWrite, shareMode, FileOptions.Asynchronous );
			}
			catch( Exception )
			{
				return new SafeFileHandle( new IntPtr( -1 ), false );
			}
		}

		public static bool CloseHandle( SafeFileHandle handle )
		{
			handle.Dispose();
			return true;
		}
	}
}
