/*
 * Reads the command line into a CallArguments object and runs one UpdateTools operation with it,
 * printing the tool's messages, download progress and outcome to the console. A flag that takes a
 * value sets a parse state, so the next argument is stored instead of being matched as a flag, and
 * unrecognised arguments are skipped. If several mode flags are given, the last one wins; with
 * none, the usage line is printed.
 */
using System;
using System.Reflection;

namespace BackgroundLoader
{
	class Program
	{
		static void Main(string[] args)
		{
			UpdateTools.CallArguments cArgs = new UpdateTools.CallArguments();
			UpdateTools.parseState state = UpdateTools.parseState.none;
			// For "-dir x -create", x is stored in cArgs.dir and the state returns to none before
			// -create is read.
			foreach (string arg in args)
			{
				if (state == UpdateTools.parseState.targetDir)
				{
					cArgs.dir = arg;
					state = UpdateTools.parseState.none;
				}
				else if (state == UpdateTools.parseState.outputFile)
				{
					cArgs.output = arg;
					state = UpdateTools.parseState.none;
				}
				else if (arg == "-create")
				{
					cArgs.OpsMode = UpdateTools.OperationMode.CreateRepository;
				}
				else if (arg == "-download")
				{
					cArgs.OpsMode = UpdateTools.OperationMode.Download;
				}
				else if (arg == "-update")
				{
					cArgs.OpsMode = UpdateTools.OperationMode.Update;
				}
				else if (arg == "-dir")
				{
					state = UpdateTools.parseState.targetDir;
				}
				else if (arg == "-output")
				{
					state = UpdateTools.parseState.outputFile;
				}
			}

			// The tool gets this executable's own path and is disposed once the chosen operation
			// returns.
			using (UpdateTools tools = new UpdateTools(Assembly.GetExecutingAssembly().Location))
			{
				tools.onMessage += delegate(object sender, UpdateTools.MessageDataArgs e) { Console.WriteLine(e.Message); };
				tools.onDownloadPogress += delegate(object sender, UpdateTools.DownloadDataArgs e) { Console.WriteLine(e.FileName + " " + e.Message); };
				tools.OnFinished += delegate { Console.WriteLine("Update finished."); };
				tools.OnFailed += delegate { Console.WriteLine("Update failed."); };

				if (cArgs.OpsMode == UpdateTools.OperationMode.CreateRepository)
				{
					tools.do_CreateRepoXml(cArgs);
				}
				else if (cArgs.OpsMode == UpdateTools.OperationMode.Download)
				{
					tools.Do_CheckUpdate();
				}
				else if (cArgs.OpsMode == UpdateTools.OperationMode.Update)
				{
					tools.Do_Update();
				}
				else
				{
					Console.WriteLine("Usage: BackgroundLoader.exe -create [-dir DIR] [-output FILE] | -download | -update");
				}
			}
		}
	}
}
