using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace IMMeDotNet.Tests
{
	//	The program and stubs/adaptor.py, started as a user starts them, in a fresh folder.
	internal sealed class Session : IDisposable
	{
		readonly string folder = Directory.CreateTempSubdirectory().FullName;
		readonly Process adaptor;
		readonly Process program;
		public readonly BlockingCollection<string> AdaptorLines = new BlockingCollection<string>();
		public readonly BlockingCollection<string> ProgramLines = new BlockingCollection<string>();

		public Session( bool withAdaptor = true )
		{
			if( withAdaptor )
			{
				this.adaptor = Start( "python3", "adaptor.py " + this.folder, this.AdaptorLines );
				Expect( this.AdaptorLines, "ready" );
			}
			this.program = Start( "dotnet", "IMMeDotNet.dll", this.ProgramLines );
			if( withAdaptor )
				Expect( this.ProgramLines, "Host is running; press Enter to stop." );
		}

		Process Start( string fileName, string arguments, BlockingCollection<string> lines )
		{
			ProcessStartInfo info = new ProcessStartInfo( fileName, arguments );
			info.WorkingDirectory = AppContext.BaseDirectory;
			info.Environment[ "HID_DEVICES" ] = this.folder;
			info.RedirectStandardInput = true;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			Process process = Process.Start( info );
			DataReceivedEventHandler collect = ( sender, e ) => { if( e.Data != null ) lines.Add( e.Data ); };
			process.OutputDataReceived += collect;
			process.ErrorDataReceived += collect;
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			return process;
		}

		public void Type( string command )
		{
			this.adaptor.StandardInput.WriteLine( command );
			this.adaptor.StandardInput.Flush();
		}

		//	The next line that the process prints, waited for up to 10 s.
		public static string Next( BlockingCollection<string> lines )
		{
			string line;
			Assert.True( lines.TryTake( out line, TimeSpan.FromSeconds( 10 ) ), "No line came." );
			return line;
		}

		public static void Expect( BlockingCollection<string> lines, string expected )
		{
			Assert.Equal( expected, Next( lines ) );
		}

		public int ProgramExitCode()
		{
			Assert.True( this.program.WaitForExit( 10000 ) );
			this.program.WaitForExit();
			return this.program.ExitCode;
		}

		public void Dispose()
		{
			foreach( Process process in new Process[] { this.program, this.adaptor } )
				if( process != null && !process.HasExited )
					process.Kill( true );
			Directory.Delete( this.folder, true );
		}
	}
}
