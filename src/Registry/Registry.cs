/*
 * Reads and writes the Windows CE registry through coredll.dll calls. RootKey stores one of the
 * predefined root handles in m_handle, and every other method opens SubKey relative to that root.
 * Each method then does one query or change and closes the opened handle before returning or
 * throwing. No key handle is kept between calls, so Dispose has nothing to release. RootKey must
 * be called before any other method, because m_handle starts at 0. Failures surface as
 * ExternalException, Win32Exception or ArgumentException depending on the call.
 */
using System;
using System.Collections;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Dbasic;
using Dbasic.EnhancedControls;

namespace Registry
{
	public class Registry : MarshalByRefObject, IDisposable 
	{		
		/// <summary>
		/// Predefined root handle constants; RootKey stores one of them as the base for every later
		/// open.
		/// </summary>
		public const uint rtClassesRoot = 0x80000000;
		public const uint rtCurrentUser = 0x80000001;
		public const uint rtLocalMachine = 0x80000002;
		public const uint rtUsers = 0x80000003;
		
		
		#region Platform Invoke
		[DllImport("coredll.dll", SetLastError=true)]
		private static extern int RegOpenKeyEx(uint hKey,string lpSubKey,int ulOptions,int samDesired,ref uint phkResult);

		[DllImport("coredll.dll", SetLastError=true)]
		private static extern int RegCreateKeyEx(uint hKey,string lpSubKey,int lpReserved,string lpClass,RegOptions dwOptions,int samDesired,IntPtr lpSecurityAttributes,ref uint phkResult,ref KeyDisposition lpdwDisposition);

		[DllImport("coredll.dll", SetLastError=true)]
		private static extern int RegEnumKeyEx(uint hKey,int iIndex,[Out] char[] sKeyName,ref int iKeyNameLen, 
			int iReservedZero,byte[] sClassName,int iClassNameLenZero,int iFiletimeZero);
		
		[DllImport("coredll.dll", SetLastError=true)]
		private static extern int RegEnumValue(uint hKey,int iIndex,[Out] char[] sValueName,ref int iValueNameLen, 
			int iReservedZero,int iTypeZero,byte[] byData,int iDataLenZero);
		
		[DllImport("coredll.dll", SetLastError=true)]
		private static extern int RegQueryInfoKey(uint hKey,char[] lpClass,ref int lpcbClass,int reservedZero,
			out int cSubkey,out int iMaxSubkeyLen,out int lpcbMaxSubkeyClassLen,out int cValueNames,
			out int iMaxValueNameLen,out int iMaxValueLen,int securityDescriptorZero,int lastWriteTimeZero);
		
		[DllImport("coredll.dll", SetLastError=true)]
		private static extern int RegQueryValueEx(uint hKey,string lpValueName,int lpReserved,ref RegistryValueKind lpType,
			byte[] lpData,ref int lpcbData);

		/// <summary>
		/// Only this import names its entry point explicitly, binding to the wide-character
		/// function; every string in these signatures is passed as UTF-16.
		/// </summary>
		[DllImport("coredll.dll", EntryPoint="RegSetValueExW", SetLastError=true)]
		private static extern int RegSetValueEx(uint hKey, string lpValueName, int lpReserved, RegistryValueKind lpType, byte[] lpData, int lpcbData);

		[DllImport("coredll.dll", SetLastError=true)]
		private static extern int RegCloseKey(uint hKey);

		[DllImport("coredll.dll", SetLastError=true)]
		private static extern int RegDeleteKey(uint hKey, string keyName);

		[DllImport("coredll.dll", SetLastError=true)]
		private static extern int RegDeleteValue(uint hKey, string valueName);

		[DllImport("coredll.dll", SetLastError=true)]
		private static extern int RegFlushKey(uint hKey);
		#endregion

		#region Enumerations

		/// <summary>
		/// A value which specifies the optional behavior of the RegCreateKeyEx function.
		/// </summary>
		[FlagsAttribute()]
		private enum RegOptions 
		{
			NonVolatile = 0,
			Volatile = 1
		}

		/// <summary>
		/// A value specifying whether the key has been created or opened with RegCreateKeyEx.
		/// </summary>
		private enum KeyDisposition {
			CreatedNewKey = 1,
			OpenedExistingKey = 2,
		}

		/// <summary>
		/// Defines the Registry value types
		/// </summary>
		private enum RegistryValueKind
		{
			Unknown = 0,
			REG_SZ = 1,
			REG_EXPAND_SZ = 2,
			REG_BINARY = 3,
			REG_DWORD = 4,
			REG_MULTI_SZ = 7
		}
		#endregion

		/// <summary>
		/// Status code that ends the enumeration loops in GetSubKeyNames and GetValueNames.
		/// </summary>
		private const int ERROR_NO_MORE_ITEMS = 259;

		/// <summary>
		/// Root handle set by RootKey; it is never opened or closed by this class itself.
		/// </summary>
		private uint m_handle;
		


		
		/// <summary>
		/// Returns a fixed version number.
		/// </summary>
		public double DLLVersion
		{
			get { return 2.01; }
		}

		public void RootKey(uint Root)
		{
			m_handle = Root;
		}

		public Registry()
		{
			
		}

		/// <summary>
		/// Any non-zero result from RegCloseKey becomes an ExternalException.
		/// </summary>
		private void Close(uint handle)
		{
			int retVal = RegCloseKey(handle);
			if (retVal == 0)
			{
				handle = 0;
			}
			else
			{
				throw new System.Runtime.InteropServices.ExternalException("Error closing RegistryKey");
			}
		}

		/// <summary>
		/// Opens SubKey, then creates NewSubKey beneath it as a non-volatile key, or opens it if it
		/// already exists. The base handle is closed on both paths, and the new handle only after a
		/// successful create.
		/// </summary>
		public void CreateSubKey(string SubKey, string NewSubKey)
		{
			uint hand = 0;
			uint baseKey = OpenSubKey(SubKey);
			KeyDisposition disp = 0;
			const RegOptions options = RegOptions.NonVolatile;
			int retVal = RegCreateKeyEx(baseKey, NewSubKey, 0, null, options, 0, IntPtr.Zero, ref hand, ref disp);
			if (retVal != 0)
			{
				Close(baseKey);
				throw new System.Runtime.InteropServices.ExternalException("An error occured creating the registry key.");
			}
			else
			{
				Close(baseKey);
				Close(hand);
			}
		}

		/// <summary>
		/// Opens name under m_handle with ulOptions and samDesired both 0. A missing key, or any
		/// other non-zero result, throws, so every public method fails up front when SubKey does
		/// not exist.
		/// </summary>
		private uint OpenSubKey(string name)
		{
			uint handle = 0;
			int retVal = RegOpenKeyEx(m_handle, name, 0, 0, ref handle);
			if (retVal != 0)
			{
				throw new System.Runtime.InteropServices.ExternalException("An error occured retrieving the registry key");
			}
			return handle;
		}

		/// <summary>
		/// RegDeleteKey is called the same way here as in DeleteSubKey; a failure throws in both.
		/// </summary>
		public void DeleteSubKeyTree(string SubKey, string RemoveKey)
		{
			uint baseKey = OpenSubKey(SubKey);
			int retVal = RegDeleteKey(baseKey, RemoveKey);
			Close(baseKey);
			if (retVal != 0)
				throw new System.Runtime.InteropServices.ExternalException("An error occured deleting the registry key");
		}

		/// <summary>
		/// The base handle is closed before the result is checked, so it is released even when the
		/// delete fails.
		/// </summary>
		public void DeleteSubKey(string SubKey, string RemoveKey)
		{
			uint baseKey = OpenSubKey(SubKey);
			int retVal = RegDeleteKey(baseKey, RemoveKey);
			Close(baseKey);
			if (retVal != 0)
				throw new System.Runtime.InteropServices.ExternalException("An error occured deleting the registry key");
		}

		/// <summary>
		/// Enumerates the direct children of SubKey and returns their names sorted with
		/// ArrayList.Sort. A key with no children gives an empty array.
		/// </summary>
		public string[] GetSubKeyNames(string SubKey)
		{
			uint baseKey = OpenSubKey(SubKey);
			int retVal;
			ArrayList retArray = new ArrayList();
			int index = 0;
			char[] keyNameBuf = new char[256];
			int keyNameLen = keyNameBuf.Length;
			// enumerate the children
			retVal = RegEnumKeyEx(baseKey,index,keyNameBuf,ref keyNameLen,0,null,0,0);
			while (retVal != ERROR_NO_MORE_ITEMS)
			{
				// add result string to array
				retArray.Add(new String(keyNameBuf,0,keyNameLen));
				index++;
				// RegEnumKeyEx overwrites the length with the length of the name it returned, so
				// the length is reset to the full 256-character capacity before each call.
				keyNameLen = keyNameBuf.Length;
				retVal = RegEnumKeyEx(baseKey,index,keyNameBuf,ref keyNameLen,0,null,0,0);
			} 
			Close(baseKey);
			retArray.Sort();
			return (string[])retArray.ToArray(typeof(String));
		}

		/// <summary>
		/// Asks RegQueryInfoKey for the key's statistics and returns only the subkey count; the
		/// other outputs are discarded.
		/// </summary>
		public int SubKeyCount(string SubKey)
		{
			uint baseKey = OpenSubKey(SubKey);
			int subkeys;
			int values;
			char[] lpBuffer = new char[256];
			int lenBuffer= lpBuffer.Length;
 
			int maxkeylen;
			int maxvaluenamelen;
			int maxvaluelen;
			if (RegQueryInfoKey(baseKey,lpBuffer,ref lenBuffer,0,out subkeys,out maxkeylen,out lenBuffer,out values,out maxvaluenamelen,out maxvaluelen,0,0) == 0)
			{
				Close(baseKey);
				return subkeys;
			}
			else
			{
				Close(baseKey);
				throw new System.Runtime.InteropServices.ExternalException("Error retrieving registry properties");	
			}
		}
	

		/// <summary>
		/// A null result becomes "". Any other type, such as the boxed int from a DWORD, makes the
		/// cast throw InvalidCastException.
		/// </summary>
		public string GetString(string SubKey, string ValueName)
		{
			object ret = GetValue(SubKey,ValueName);
			if (ret != null)
				return (string)ret;
			else
				return "";
		}

		/// <summary>
		/// Returns null when GetValue does, and throws InvalidCastException when the value is not a
		/// multi-string.
		/// </summary>
		public string[] GetStringsArray(string SubKey, string ValueName)
		{
			return (string[])GetValue(SubKey,ValueName);
		}


		public byte[] GetBytesArray(string SubKey, string ValueName)
		{
			return (byte[])GetValue(SubKey,ValueName);
		}
		
		/// <summary>
		/// Works only when GetValue returns a boxed int, that is, a DWORD of four or more bytes. A
		/// null or a boxed byte makes the unboxing throw.
		/// </summary>
		public int GetInt(string SubKey, string ValueName)
		{
			return (int)GetValue(SubKey,ValueName);
		}

		/// <summary>
		/// Uses two calls: the first, with no buffer, learns the size and type, and the second
		/// reads that many bytes. The raw bytes are then turned into a byte[], an int or byte, a
		/// string or a string[], depending on the value's type.
		/// </summary>
		public object GetValue(string SubKey, string ValueName)
		{
			RegistryValueKind type = RegistryValueKind.Unknown;
			uint baseKey = OpenSubKey(SubKey);
			byte[] val;
			int size = 0;
			int result= RegQueryValueEx(baseKey,ValueName,0,ref type, null,ref size);
			// Code 87 from the size query returns null. Other codes fall through, and a type that
			// stays Unknown reaches the default case, which also returns null.
			if (result == 87)
			{	
				Close(baseKey);
				return null;
			}
			val = new byte[size];
			result = RegQueryValueEx(baseKey,ValueName,0,ref type, val,ref size);
			Close(baseKey);
			switch (type)
			{
				case RegistryValueKind.REG_BINARY:
					return val;
				// A DWORD shorter than four bytes returns its first byte; otherwise the first four
				// bytes are read with BitConverter.ToInt32. That matches SetDWordValue, so writing
				// 4 reads back as 4.
				case RegistryValueKind.REG_DWORD:
					if (size < 4) 
						return val[0];
					else
						return BitConverter.ToInt32(val,0);
				case RegistryValueKind.REG_SZ:
				case RegistryValueKind.REG_EXPAND_SZ:
					string stringVal = System.Text.Encoding.Unicode.GetString(val,0,size);
					// Everything from the first NUL on is cut off; a string without one is kept whole.
					// For example, "ab\0" becomes "ab".
					return stringVal.Split('\0')[0];

				case RegistryValueKind.REG_MULTI_SZ:
					string tempMulti = System.Text.Encoding.Unicode.GetString(val,0,size);
					// A multi-string ends in two NULs; it is cut there and split on single NULs,
					// so {"a","b"} stored as "a\0b\0\0" comes back as ["a","b"], and an empty list,
					// stored as one NUL, as an empty array.
					tempMulti = tempMulti.Substring(0,(tempMulti + "\0\0").IndexOf("\0\0"));
					if (tempMulti.Length == 0)
						return new string[0];
					return tempMulti.Split(new Char[] {'\0'});
				default:
					return null;
			}

		}

		/// <summary>
		/// Throws Win32Exception carrying the native code when the query fails.
		/// </summary>
		public string GetValueKind(string SubKey, string ValueName)
		{
		
			uint baseKey = OpenSubKey(SubKey);
			RegistryValueKind type = RegistryValueKind.Unknown;
			int size = 0;
			int result= RegQueryValueEx(baseKey,ValueName,0,ref type, null,ref size);
			Close(baseKey);
			if (result != 0)
			{
				throw new System.ComponentModel.Win32Exception(result,"Error retrieving value type");
			}
			// Returns the enum member name, such as "REG_DWORD". A type outside the enum comes
			// back as its number in text form.
			return type.ToString();
		}

		public void SetStringValue(string SubKey,string ValueName,string Value)
		{
			RegistryValueKind type = RegistryValueKind.REG_SZ;
			// The string is written with its terminating NUL in UTF-16, so "ab" becomes 3
			// characters, or 6 bytes.
			byte[] data = System.Text.Encoding.Unicode.GetBytes(Value + '\0');
			int size = data.Length;
			uint baseKey = OpenSubKey(SubKey);
			int result = RegSetValueEx(baseKey,ValueName,0,type,data,size);
			Close(baseKey);
			if (result != 0)
			{
				throw new System.ComponentModel.Win32Exception(result,"Error writing to the RegistryKey");
			}
		}
		
		public void SetDWordValue(string SubKey,string ValueName,int Value)
		{
			RegistryValueKind type = RegistryValueKind.REG_DWORD;
			// BitConverter gives exactly 4 bytes in the device's byte order, which GetValue reads
			// back the same way.
			byte[] data = BitConverter.GetBytes(Value);
			int size = data.Length;
			uint baseKey = OpenSubKey(SubKey);
			int result = RegSetValueEx(baseKey,ValueName,0,type,data,size);
			Close(baseKey);
			if (result != 0)
			{
				throw new System.ComponentModel.Win32Exception(result,"Error writing to the RegistryKey");
			}
		}
		
		/// <summary>
		/// Stores the array as is, and a zero-length array is written with size 0. A null Value
		/// throws before the key is opened.
		/// </summary>
		public void SetBinaryValue(string SubKey,string ValueName,Byte[] Value)
		{
			RegistryValueKind type = RegistryValueKind.REG_BINARY;
			int size = Value.Length;
			uint baseKey = OpenSubKey(SubKey);
			int result = RegSetValueEx(baseKey,ValueName,0,type,Value,size);
			Close(baseKey);
			if (result != 0)
			{
				throw new System.ComponentModel.Win32Exception(result,"Error writing to the RegistryKey");
			}
		}

		public void SetMultiStringValue(string SubKey, string ValueName, string[] Value)
		{
			RegistryValueKind type = RegistryValueKind.REG_MULTI_SZ;
			byte[] data;
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			for (int i= 0;i< Value.Length;i++)
			{	// \0 terminators seperate individual strings
				sb.Append(Value[i] + '\0');
			}
			sb.Append('\0'); // and a final \0 terminator after the last one
			data = System.Text.Encoding.Unicode.GetBytes(sb.ToString());
			// {"a","b"} becomes "a\0b\0\0", which is 5 characters or 10 bytes, and an empty array
			// becomes a single NUL of 2 bytes.
			int size = data.Length;
			uint baseKey = OpenSubKey(SubKey);
			int result = RegSetValueEx(baseKey,ValueName,0,type,data,size);
			Close(baseKey);
			if (result != 0)
			{
				throw new System.ComponentModel.Win32Exception(result,"Error writing to the RegistryKey");
			}
		
		}

		/// <summary>
		/// The handle is closed before the result is examined, so it is released even when the
		/// delete fails.
		/// </summary>
		public void DeleteValue(string SubKey,string ValueName)
		{
			uint baseKey = OpenSubKey(SubKey);
			int result = RegDeleteValue(baseKey,ValueName);
			Close(baseKey);
			// Error 87 is a missing value; any other failure code is reported as it is.
			if (result == 87) 
			{
				throw new System.ArgumentException("name is not a valid reference to a value (and throwOnMissingValue is true) or name is null");
			}
			else if (result != 0)
			{
				throw new System.ComponentModel.Win32Exception(result,"Error deleting the value");
			}
		}

		/// <summary>
		/// Works like GetSubKeyNames but lists value names, resetting the 256-character length
		/// before each call and returning the names sorted.
		/// </summary>
		public string[] GetValueNames(string SubKey)
		{
			uint baseKey = OpenSubKey(SubKey);
			int retVal;
			ArrayList retArray = new ArrayList();
			int index = 0;
			char[] valueNameBuf = new char[256];
			int valueNameLen = valueNameBuf.Length;

			retVal = RegEnumValue(baseKey,index,valueNameBuf, ref valueNameLen,0,0, null,0);
			while (retVal != ERROR_NO_MORE_ITEMS)
			{
				// add result string to array
				retArray.Add(new String(valueNameBuf,0,valueNameLen));
				index++;
				valueNameLen = valueNameBuf.Length;
				retVal = RegEnumValue(baseKey,index,valueNameBuf, ref valueNameLen,0,0,null,0);
			} 
			Close(baseKey);
			retArray.Sort();
			return (string[])retArray.ToArray(typeof(String));
		}

		/// <summary>
		/// Uses the same RegQueryInfoKey call as SubKeyCount but returns the number of values.
		/// </summary>
		public int ValueCount(string SubKey)
		{
			uint baseKey = OpenSubKey(SubKey);
			int subkeys;
			int values;
			char[] lpBuffer = new char[256];
			int lenBuffer= lpBuffer.Length;
 
			int maxkeylen;
			int maxvaluenamelen;
			int maxvaluelen;
			if (RegQueryInfoKey(baseKey,lpBuffer,ref lenBuffer,0,out subkeys,out maxkeylen,out lenBuffer,out values,out maxvaluenamelen,out maxvaluelen,0,0) == 0)
			{
				Close(baseKey);
				return values;
			}
			else
			{
				Close(baseKey);
				throw new System.Runtime.InteropServices.ExternalException("Error retrieving registry properties");	
			}

		}

		/// <summary>
		/// Nothing to release, since every method closes the handles it opens.
		/// </summary>
		public void Dispose()
		{
			
		}

	}
}
