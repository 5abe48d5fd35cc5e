/*
 * Reads a text file in the exported registry-editor format and writes each value it describes into
 * the Windows registry. installreg walks the file line by line: bracketed lines set the current
 * key path, and each other line is offered in turn to isDefault, isREG_DWORD, isREG_MULTI_SZ,
 * isREG_BINARY and isREG_SZ. The first of these that recognises the line parses it and writes it
 * through a matching setREG_* call to Microsoft.Win32.Registry.SetValue. The current key is the
 * only state kept between lines, so value lines must follow a section line.
 */
using System;
using System.IO;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;


namespace RegInstall
{
	class Registry
	{
		private static void PrintUsage()
		{
			Console.WriteLine("Usage: RegInstall [RegFile]");
			Console.WriteLine("");
		}

		private static void Main(string[] args)
		{
			if(args.Length != 1)
			{
				PrintUsage();
				return;
			}

			Registry clsReg = new Registry();
			int n = clsReg.installreg(args[0]);
			// installreg returns -1 for a missing file and 0 once the file was read; parse
			// problems are printed inside installreg.
			if(n < 0)
			{
				Console.WriteLine("File not found!");
			}
			else if(n > 0)
			{
				Console.WriteLine("Invalid Reg file format. Error Line={0}", n);
			}

			clsReg = null;
		}

		//디폴트 생성자
		private Registry()
		{
		}

		//소멸자
		~Registry()
		{
		}

		/// <summary>
		/// Trims the string and drops its enclosing double quotes, when it has them.
		/// </summary>
		private string removeDoubleQuote(string src)
		{
			string ret = src.Trim();
			// A lone quote stays as is because its length is 1, and a value like "abc keeps its
			// quote because it does not end with one.
			if(ret.Length < 2 || !ret.StartsWith("\"") || !ret.EndsWith("\""))
			{
				return ret;
			}
			return ret.Substring(1, ret.Length - 2);
		}

		//섹션 여부를 알려줌
		public bool isKey(string sLine)
		{
			if(sLine.StartsWith("[") && sLine.EndsWith("]"))
			{
				return true;
			}
			return false;
		}

		//섹션 이름을 반환
		public string GetKey(string sLine)
		{
			// "[]" yields "", which makes installreg reject every value line that follows until
			// the next valid section.
			if(sLine.Length < 3)
			{
				return "";
			}
			// "[HKEY_CURRENT_USER\Software\X]" becomes HKEY_CURRENT_USER\Software\X;
			// Registry.SetValue needs such a path to start with a root key name and creates
			// missing subkeys itself.
			string sKey = sLine.Substring(1);
			sKey = sKey.Substring(0, sKey.Length - 1);

			return sKey;
		}

		//기본값인지 여부를 알려줌
		/*
		[@="C:\\Program Files(x86)\\Microsoft Office11\\Office11\\EXCEL.EXE"]
		Default = "C:\\Program Files(x86)\\Microsoft Office11\\Office11\\EXCEL.EXE"
		*/
		public bool isDefault(string sKey, string sLine)
		{
			string[] OutputArray = sLine.Split('=');
			string szValueName;
			string szValue;
		
			// Exactly one '=' is required, so a value that contains '=' falls through to isREG_SZ,
			// which rejoins the pieces.
			if(OutputArray.Length == 2)
			{
				szValueName = OutputArray[0].Trim();
				szValue = OutputArray[1].Trim();	
				szValueName = removeDoubleQuote(szValueName);

				// "Default" in any letter case is treated like "@", so it sets the unnamed value
				// rather than a value named Default.
				if(szValueName.Equals("@") || szValueName.ToLower().Equals("default"))
				{
					// \\ and \" stand for \ and ".
					szValue = Regex.Replace(removeDoubleQuote(szValue), @"\\([\\""])", "$1");
					// An empty value name writes the key's unnamed default value.
					setREG_SZ(sKey, "", szValue);
				}
				else
				{
					return false;
				}
			}
			else
			{
				return false;
			}

			return true;
		}

		/*
		[Key Name] / [DWORD VALUE] 
		"NAME"=dword:00000000
		parser에서는 숫자 타입이 무엇인지 명확한 구분을 하지 못한다.
		예) 2015 => dword:0000 0000 => 8 bytes , 4 bytes, 2 bytes, 1 byte
		 */
		public bool isREG_DWORD(string sKey, string sLine)
		{
			string[] OutputArray = sLine.Split('=');
			string szValueName;
			string szValue;
			int dwValue;

			if(OutputArray.Length == 2)
			{
				szValueName = OutputArray[0].Trim();
				szValue = OutputArray[1].Trim();			
				
				szValueName = removeDoubleQuote(szValueName);

				if(szValue.ToLower().StartsWith("dword:"))
				{
					szValue = szValue.Substring(6).ToLower();
					if(szValue.StartsWith("0x"))
					{
						szValue = szValue.Substring(2);
					}
					// HexNumber reads up to 8 digits as a 32-bit two's-complement value:
					// "ffffffff" gives -1, stored as DWORD 0xFFFFFFFF. Nine or more digits throw
					// OverflowException, which ends installreg's loop.
					dwValue = Int32.Parse(szValue, NumberStyles.HexNumber);
					setREG_DWORD(sKey, szValueName, dwValue);
				}
				else
				{
					return false;
				}
			}
			else
			{
				return false;
			}

			return true;
		}

		public bool setREG_DWORD(string sKey, string sName, int dw32)
		{
			Microsoft.Win32.Registry.SetValue(sKey, sName, dw32, RegistryValueKind.DWord);	
			return true;
		}

		/*
		"NAME"=multi_sz:0x66,0x00,0x20,0x00,0x00,0x00
		*/
		public bool isREG_MULTI_SZ(string sKey, string sLine)
		{
			string[] OutputArray = sLine.Split('=');
			string[] szValue;
			string szValueName;

			if(OutputArray.Length == 2)
			{
				szValueName = OutputArray[0].Trim();
				string szTemp = OutputArray[1].Trim();
				szValueName = removeDoubleQuote(szValueName);

				if(szTemp.ToLower().StartsWith("multi_sz:"))
				{
					szTemp = szTemp.Substring(9);
					// Either quoted strings, or hex bytes as above: UTF-16LE strings, each ended by a null.
					szValue = szTemp.Split(',');
					for(int i=0; i<szValue.Length; i++)
					{
						szValue[i] = removeDoubleQuote(szValue[i]);
					}
					// A leading quote selects the list of quoted strings; anything else is read as
					// hex bytes.
					if(!szTemp.TrimStart().StartsWith("\""))
					{
						byte[] binary = new byte[szValue.Length];
						for(int i=0; i<szValue.Length; i++)
						{
							string szByte = szValue[i].ToLower();
							binary[i] = Byte.Parse(szByte.StartsWith("0x") ? szByte.Substring(2) : szByte, NumberStyles.HexNumber);
						}
						// 0x66,0x00,0x20,0x00,0x00,0x00 decodes as UTF-16LE to "f " followed by a
						// null, and splitting on nulls without empty entries leaves ["f "].
						szValue = Encoding.Unicode.GetString(binary).Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
					}
					
					setREG_MULTI_SZ(sKey, szValueName, szValue);
				}
				else
				{
					return false;
				}
			}
			else
			{
				return false;
			}

			return true;
		}

		public bool setREG_MULTI_SZ(string sKey, string sName, string[] sLineArray)
		{
			Microsoft.Win32.Registry.SetValue(sKey, sName, sLineArray, RegistryValueKind.MultiString);	
			return true;
		}

		/*
		"NAME"=hex:0x52,0x00,0x61,0x00,0x79,0x00,0x34,0x00
		 */
		public bool isREG_BINARY(string sKey, string sLine)
		{
			string[] OutputArray = sLine.Split('=');
			string szValueName;
			string[] szValue;
			byte[] binary;

			if(OutputArray.Length == 2)
			{
				szValueName = OutputArray[0].Trim();	
				string szTemp = OutputArray[1].Trim();
				szValueName = removeDoubleQuote(szValueName);

				if(szTemp.ToLower().StartsWith("hex:"))
				{
					szTemp = szTemp.Substring(4);
					szTemp = removeDoubleQuote(szTemp);
					// HexNumber permits white space around each byte, so "52, 00" parses. An empty
					// entry, as from a trailing comma or a bare "hex:", throws FormatException,
					// which installreg catches.
					szValue = szTemp.Split(',');
					binary = new byte[szValue.Length];
					
					for(int i=0; i<szValue.Length; i++)
					{
						if(szValue[i].ToLower().StartsWith("0x"))
						{
							szValue[i] = szValue[i].Substring(2);
						}
						binary[i] = Byte.Parse(szValue[i], NumberStyles.HexNumber);
					}
					
					setREG_BINARY(sKey, szValueName, binary);
				}
				else
				{
					return false;
				}
			}
			else
			{
				return false;
			}

			return true;
		}

		public bool setREG_BINARY(string sKey, string sName, byte[] binary)
		{
			Microsoft.Win32.Registry.SetValue(sKey, sName, binary, RegistryValueKind.Binary);	
			return true;
		}

		/*
		"NAME"="value"
		*/
		public bool isREG_SZ(string sKey, string sLine)
		{
			string[] OutputArray = sLine.Split('=');
			string szValueName;
			string szTemp;

			// This accepts any line containing '=', so installreg must try it last, or typed
			// values would be stored as plain strings.
			if(OutputArray.Length > 1)
			{
				szValueName = OutputArray[0].Trim();
				szValueName = removeDoubleQuote(szValueName);
				szTemp = "";
			
				//여러 개가 반환되는 경우 .
				for(int i=1; i<OutputArray.Length; i++)
				{
					// For "a"="x = y" the pieces are "x and y", which are trimmed and joined as
					// "x=y", so spaces around inner '=' signs are dropped.
					szTemp += OutputArray[i].Trim();
					if(i < OutputArray.Length - 1)
					{
						szTemp += "=";
					}
				}

				// \\ and \" stand for \ and ".
				szTemp = Regex.Replace(removeDoubleQuote(szTemp), @"\\([\\""])", "$1");

				setREG_SZ(sKey, szValueName, szTemp);
			}
			else
			{
				return false;
			}

			return true;
		}

		public bool setREG_SZ(string sKey, string sName, string sValue)
		{
			Microsoft.Win32.Registry.SetValue(sKey, sName, sValue, RegistryValueKind.String);	
			return true;
		}


		public int installreg(string sRegPath)
		{
			if(File.Exists(sRegPath))
			{
				StreamReader sr = new StreamReader(sRegPath);
				String sKey = "";
				String sLine = "";
				int nLine = 0;

				try
				{
					// nLine counts every physical line, including skipped ones, so the number
					// printed on error matches the file's own line numbering.
					while( (sLine = sr.ReadLine()) != null) 
					{
						nLine++;

						sLine = sLine.Trim();

						//빈 라인
						if(sLine.Length == 0)
						{
							continue;
						}

						//주석 라인
						if(sLine.StartsWith(";"))
						{
							continue;
						}
					
						// Version header of an exported file
						if(sLine.StartsWith("Windows Registry Editor Version") || sLine.Equals("REGEDIT4"))
						{
							continue;
						}

						//섹션 라인
						if(isKey(sLine))
						{
							// The section stays in force for all following value lines until the
							// next section line.
							sKey = GetKey(sLine);
						}
						else if(sKey != "" && isDefault(sKey, sLine)) // 기본값 설정
						{
						}
						else if (sKey != "" && isREG_DWORD(sKey, sLine))
						{
						}
						else if(sKey != "" && isREG_MULTI_SZ(sKey, sLine))
						{
						}
						else if (sKey != "" && isREG_BINARY(sKey, sLine))
						{
						}
						else if (sKey != "" && isREG_SZ(sKey, sLine))
						{							
						}
						else
						{
							// Reached for an unrecognised line or for any value line before a
							// usable section. Reading stops at the first such line, and values
							// already written are kept.
							Console.WriteLine("Invalid Reg file. {0}={1}", sKey, sLine);
							break;
						}
					}
				}
				catch(Exception e)
				{
					// An exception from parsing or from SetValue ends the loop the same way;
					// earlier writes remain, and 0 is still returned.
					Console.WriteLine("Error! {0}\nLineNo={1}\nLine={2}", e.Message, nLine, sLine);
				}


				// Flush commits pending changes of these two roots to disk before the method
				// returns.
				Microsoft.Win32.Registry.LocalMachine.Flush();
				Microsoft.Win32.Registry.CurrentUser.Flush();
				sr.Close();
				sr = null;

				return 0;
			}
			return -1;
		}
	}
}
