/*
 * Tests RegInstall end to end by loading its assembly, invoking its entry point with command-line
 * arguments while capturing console output, and then reading the current user's registry. Each
 * test writes .reg text to a temp file, with ROOT replaced by a throwaway key under
 * HKEY_CURRENT_USER. Dispose removes that key tree and the file after every test, since xUnit
 * builds a new instance for each test.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace RegInstall.Tests
{
	// Runs RegInstall through its entry point, as a user would, and reads the registry back.
	public class RegInstallTests : IDisposable
	{
		/// <summary>
		/// This relative path is for Registry.CurrentUser calls, while Root is the full form that
		/// Registry.GetValue and the .reg text need.
		/// </summary>
		private const string TestKey = @"Software\RegInstallTests";
		private const string Root = @"HKEY_CURRENT_USER\" + TestKey;
		private readonly string regFile = Path.GetTempFileName();

		public void Dispose()
		{
			// Passing false means no exception when the key was never created, as in the usage and
			// missing-file tests.
			Registry.CurrentUser.DeleteSubKeyTree(TestKey, false);
			File.Delete(regFile);
		}

		private static string Run(params string[] args)
		{
			// Console.Out is process-wide, so the original writer is restored in finally even if
			// the entry point throws, or later output would go to a stale StringWriter.
			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			try
			{
				// args is wrapped as the single element of the object array so it binds to the
				// entry point's string[] parameter.
				Assembly.Load("RegInstall").EntryPoint.Invoke(null, new object[] { args });
			}
			finally
			{
				Console.SetOut(console);
			}
			return output.ToString();
		}

		private string Install(string content)
		{
			// Every ROOT becomes the real path, e.g. [ROOT\Second] turns into
			// [HKEY_CURRENT_USER\Software\RegInstallTests\Second].
			File.WriteAllText(regFile, content.Replace("ROOT", Root));
			return Run(regFile);
		}

		private static object Value(string name)
		{
			// Returns null when the value or key is absent, which the failure tests use to show a
			// line was never written.
			return Registry.GetValue(Root, name, null);
		}

		[Fact]
		public void InstallWritesEachKindUnderItsKey()
		{
			string output = Install(
				"Windows Registry Editor Version 5.00\n" +
				"; a comment\n" +
				"[ROOT]\n" +
				"\"@\"=\"first default\"\n" +
				"\"Count\"=dword:0000000a\n" +
				"\"Max\"=dword:ffffffff\n" +
				"\n" +
				"\"Names\"=multi_sz:\"one\",\"two\"\n" +
				"\"Hex Names\"=multi_sz:0x61,0x00,0x00,0x00,62,00,63,00,00,00,00,00\n" +
				"\"Data\"=hex:\"0x01,0x02,ff\"\n" +
				"\"Plain Data\"=hex:0x52,00,61\n" +
				"\"Path\"=\"C:\\\\Program Files\\\\\\\"App\\\"\"\n" +
				"[ROOT\\Second]\n" +
				"\"Default\"=\"second default\"\n" +
				"\"Query\"=\"a=b\"\n" +
				"[ROOT\\Third]\n" +
				"@=\"C:\\\\Third\"\n");

			Assert.Equal("", output);
			using(RegistryKey key = Registry.CurrentUser.OpenSubKey(TestKey))
			{
				Assert.Equal("first default", key.GetValue(""));
				Assert.Equal(RegistryValueKind.String, key.GetValueKind(""));
				Assert.Equal(10, key.GetValue("Count"));
				Assert.Equal(RegistryValueKind.DWord, key.GetValueKind("Count"));
				// dword:ffffffff comes back as a signed int, so all bits set reads as -1.
				Assert.Equal(-1, key.GetValue("Max"));
				Assert.Equal(new[] { "one", "two" }, key.GetValue("Names"));
				Assert.Equal(RegistryValueKind.MultiString, key.GetValueKind("Names"));
				// The bytes are UTF-16: 61 00 00 00 is "a" plus its terminator, 62 00 63 00 00 00
				// is "bc", and the last zero pair ends the list.
				Assert.Equal(new[] { "a", "bc" }, key.GetValue("Hex Names"));
				Assert.Equal(new byte[] { 1, 2, 255 }, key.GetValue("Data"));
				Assert.Equal(RegistryValueKind.Binary, key.GetValueKind("Data"));
				Assert.Equal(new byte[] { 0x52, 0, 0x61 }, key.GetValue("Plain Data"));
				// The .reg line doubles backslashes and escapes quotes; the stored string holds
				// them singly.
				Assert.Equal(@"C:\Program Files\""App""", key.GetValue("Path"));
			}
			using(RegistryKey key = Registry.CurrentUser.OpenSubKey(TestKey + @"\Second"))
			{
				Assert.Equal("second default", key.GetValue(""));
				Assert.Equal("a=b", key.GetValue("Query"));
				Assert.Equal(RegistryValueKind.String, key.GetValueKind("Query"));
			}
			Assert.Equal(@"C:\Third", Registry.GetValue(Root + @"\Third", "", null));
		}

		[Theory]
		[InlineData("")]
		[InlineData("a.reg b.reg")]
		public void WrongArgumentCountPrintsUsage(string args)
		{
			// An empty string splits into no arguments, and "a.reg b.reg" into two.
			Assert.StartsWith("Usage: RegInstall [RegFile]", Run(args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)));
		}

		[Fact]
		public void MissingFileIsReported()
		{
			Assert.Equal("File not found!", Run(regFile + ".missing").Trim());
		}

		[Theory]
		[InlineData("", "\"Early\"=\"1\"")]
		[InlineData("[ROOT]\n\"Before\"=\"1\"\n", "NoEquals")]
		public void InvalidLineStopsTheInstall(string head, string badLine)
		{
			// With an empty head the bad line comes before any section header.
			string output = Install(head + badLine + "\n[ROOT]\n\"After\"=\"2\"\n");

			Assert.Contains("Invalid Reg file.", output);
			// With an empty head no Before line was written, so null is expected.
			Assert.Equal(head == "" ? null : "1", Value("Before"));
			Assert.Null(Value("After"));
		}

		[Theory]
		[InlineData("\"Big\"=dword:123456789")]
		[InlineData("\"Data\"=hex:\"0x01,0x1ff\"")]
		public void UnparsableValueIsReportedWithItsLine(string badLine)
		{
			string output = Install("[ROOT]\n\"Before\"=\"1\"\n" + badLine + "\n\"After\"=\"2\"\n");

			Assert.StartsWith("Error! ", output);
			// The bad line is the third line of the file, counting from 1.
			Assert.Contains("LineNo=3", output);
			Assert.Equal("1", Value("Before"));
			Assert.Null(Value("After"));
		}
	}
}
