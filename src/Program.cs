/*
 * Runs one external program for a parent process that passes an anonymous pipe handle as the first
 * argument. Main installs crash handlers, then ProcessAsync runs Process on a worker thread with a
 * Ctrl+C cancellation source. Process skips pipe lines up to a sync line, reads settings until the
 * pipe closes, checks them, creates the directories, then starts the program and waits for it. The
 * result pair holds the exit code for this process and a delay in milliseconds that Main waits
 * before it returns.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace SvgRun
{
    class Program
    {
        /// <summary>
        /// Line prefixes read from the pipe after the sync line, matched ignoring case; KeyOut and
        /// KeySync have no colon, so any line starting with appout counts as the out setting.
        /// </summary>
        const string KeyDir = "appdir:";
        const string KeyArgs = "appargs:";
        const string KeyName = "appname:";
        const string KeyOut = "appout";
        const string KeySync = "appsync";

        /// <summary>
        /// A delegate encapsulating an exception filter.
        /// </summary>
        /// <param name="ex">The thrown exception</param>
        /// <returns><code>true</code> to browse the exception, <code>false</code> otherwise</returns>
        private delegate bool FilterDelegate(Exception ex);
        /// <summary>
        /// The Windows API call to change the controlling flags for error reporting.
        /// </summary>
        /// <param name="wMode">The flag(s) to be set as error control</param>
        [DllImport("kernel32.dll", EntryPoint = "SetErrorMode", SetLastError = true)]
        private static extern int SetErrorMode(int wMode);

        /// <summary>
        /// The Windows API call to set an Windows exception (structured) filter.
        /// </summary>
        /// <param name="lpTopLevelExceptionFilter">An exception filter to set</param>
        /// <returns>Exception filter delegate</returns>
        [DllImport("kernel32.dll", EntryPoint = "SetUnhandledExceptionFilter")]
        private static extern FilterDelegate SetUnhandledExceptionFilter(FilterDelegate lpTopLevelExceptionFilter);

        private static void Report(string message, bool prependLine = false)
        {
            if (prependLine)
                Console.WriteLine();
            Console.WriteLine(message);
        }

        /// <summary>
        /// Prints message and stack trace, then recurses into each inner exception; prependLine
        /// affects only the outermost one, since the recursive call leaves it false.
        /// </summary>
        private static void Report(Exception ex, bool prependLine = false)
        {
            if (prependLine)
                Console.WriteLine();
            Console.WriteLine(ex.Message);
            Console.WriteLine(ex.StackTrace);
            if (ex.InnerException != null) Report(ex.InnerException);
        }

        /// <summary>
        /// Installs a top-level native exception filter, then changes the error mode: the inner
        /// SetErrorMode(0) call returns the previous flags, and the outer call sets those flags
        /// with 0x0002 added, so existing flags are kept.
        /// </summary>
        private static void DisableCrashReport()
        {
            // Ask to handle native exception
            SetUnhandledExceptionFilter(ex =>
            {
                Console.WriteLine("Detected unhandled exception(filter): " + ex.ToString());
                // Allow basic cleanup
                Environment.ExitCode = -1;
                // Utilize default windows error handler
                return true;
            });
            // Disable error checking and windows error reporting
            SetErrorMode(SetErrorMode(0) | 0x0002);
        }

        /// <summary>
        /// Returns (exit code, delay ms): -2 when a setting is missing or invalid, 2 when Ctrl+C
        /// came before launch, 1 on any exception, otherwise the child's exit code; the delay is
        /// 5000 only after firefox.exe exits with 0, else 0.
        /// </summary>
        static Tuple<int, int> Process(string[] args, CancellationTokenSource cts)
        {
            // Empty defaults make the checks below reject any key the pipe never sent.
            var appDir = string.Empty;
            var appArgs = string.Empty;
            var appName = string.Empty;
            var appOut = string.Empty;
            int exitCode = 0;
            int waitMs = 0;
            try
            {
                // Connect to streams
                using (var pipeClient = new AnonymousPipeClientStream(PipeDirection.In, args[0]))
                    using (var sr = new StreamReader(pipeClient))
                    {
                        // Sync with the server peer, skip all messages until its sync token
                        string line;
                        // Lines before the sync token are dropped; only lines after it are parsed
                        // as settings.
                        do
                            line = sr.ReadLine();
                        while (!line
                            .StartsWith(KeySync,
                            StringComparison.OrdinalIgnoreCase));

                        // Reads until the writer closes its end, so nothing runs before the stream
                        // ends; a key sent twice keeps its last value.
                        while ((line = sr.ReadLine()) != null)
                        {
                            line = line.Trim();
                            // The prefix is removed and the rest trimmed, e.g. "appdir: C:\work"
                            // gives "C:\work".
                            if (line.StartsWith(KeyDir, StringComparison.OrdinalIgnoreCase))
                                appDir = line.Replace(KeyDir, string.Empty).Trim();
                            else if (line.StartsWith(KeyArgs, StringComparison.OrdinalIgnoreCase))
                                appArgs = line.Replace(KeyArgs, string.Empty).Trim();
                            else if (line.StartsWith(KeyName, StringComparison.OrdinalIgnoreCase))
                                appName = line.Replace(KeyName, string.Empty).Trim();
                            else if (line.StartsWith(KeyOut, StringComparison.OrdinalIgnoreCase))
                                appOut = line.Replace(KeyOut, string.Empty).Trim();
                            else
                                // Echo the message
                                Console.WriteLine("[Client] Echo: " + line);
                        }
                    }

                if (String.IsNullOrWhiteSpace(appDir))
                {
                    Console.WriteLine("Error(appDir):" + appDir);
                    return Tuple.Create(-2, 0);
                }
                if (String.IsNullOrWhiteSpace(appArgs))
                {
                    Console.WriteLine("Error(appArgs):" + appArgs);
                    return Tuple.Create(-2, 0);
                }
                // The program must exist as a file, checked relative to the current directory,
                // unless its name begins with java.exe, which skips that check.
                if (String.IsNullOrWhiteSpace(appName) || !File.Exists(appName))
                {
                    if (!appName.StartsWith("java.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine("Error(appName):" + appName);
                        return Tuple.Create(-2, 0);
                    }
                }
                if (String.IsNullOrWhiteSpace(appOut))
                {
                    Console.WriteLine("Error(appOut):" + appOut);
                    return Tuple.Create(-2, 0);
                }

                // Create working and Out dirs
                if (!Directory.Exists(appDir))
                    Directory.CreateDirectory(appDir);
                if (!Directory.Exists(appOut))
                    Directory.CreateDirectory(appOut);

                // Cancellation is checked only here; a Ctrl+C after this point does not stop the
                // child, and WaitForExit keeps waiting.
                if (cts.IsCancellationRequested)
                    return Tuple.Create(2, 0);

                // Create process
                var p = new Process();
                p.StartInfo.WorkingDirectory = appDir;
                p.StartInfo.Arguments = appArgs;
                p.StartInfo.FileName = appName;
                p.StartInfo.UseShellExecute = false;
                // Only firefox.exe gets the hidden window style.
                if (appName.EndsWith("firefox.exe", StringComparison.OrdinalIgnoreCase))
                    p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                // Execute and report
                p.Start();
                p.WaitForExit();
                exitCode = p.ExitCode;
                // The 5000 ms pause is applied by Main after it sets the exit code.
                if (exitCode == 0 && appName.EndsWith("firefox.exe", StringComparison.OrdinalIgnoreCase))
                    waitMs = 5000;

                p.Close();
            }
            catch (Exception ex)
            {
                // Any failure, such as a bad pipe handle or a program that cannot start, is
                // printed with its inner exceptions and mapped to result 1.
                Report(ex);
                return Tuple.Create(1, 0);
            }
            return Tuple.Create(exitCode, waitMs);
        }

        /// <summary>
        /// Runs Process on a thread-pool thread so Main can await it.
        /// </summary>
        static Task<Tuple<int, int>> ProcessAsync(string[] args)
        {
            return Task.Run(() =>
            {
                // cancel when ctrl + c pressed
                var cts = new CancellationTokenSource();
                // Setting e.Cancel keeps Ctrl+C from ending this process; it only signals the
                // token that Process checks before launch.
                Console.CancelKeyPress += (s, e) =>
                {
                    e.Cancel = true;
                    cts.Cancel();
                };

                return Process(args, cts);
            });
        }

        static async Task Main(string[] args)
        {
            // Handle[Report] Abort/Retry/Ignore dialog
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                // Managed exceptions that escape every handler are printed and end the process
                // with -1.
                Console.WriteLine("Detected unhandled exception: " + e.ExceptionObject.ToString());
                Environment.Exit(-1);
            };
            // Suppress native crash dialogs and windows error reporting
            DisableCrashReport();

            // Without arguments there is no pipe handle, so nothing runs and the exit code is -2;
            // Main sets the exit code rather than returning it.
            if (args.Length > 0)
            {
                var procResult = await ProcessAsync(args);

                Environment.ExitCode = procResult.Item1;
                if (procResult.Item2 > 0)
                    await Task.Delay(procResult.Item2);
            }
            else
                Environment.ExitCode = -2;
        }
    }
}
