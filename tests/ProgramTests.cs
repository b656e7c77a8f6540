/*
 * Runs the SvgRun program as a child process and checks its exit code and standard output for
 * scripted pipe input. Start launches the child with the client handle of an anonymous pipe as its
 * only argument, and returns a writer for that pipe. Run writes every line, closes the pipe and
 * collects the result. Tool creates shell scripts that stand in for external programs. The tests
 * use Unix shells, file modes and a colon-separated PATH.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using Xunit;

namespace SvgRun.Tests
{
    public class ProgramTests
    {
        static readonly string Program = Path.Combine(AppContext.BaseDirectory, "SvgRun.dll");

        /// <summary>
        /// Starts SvgRun as its callers do: the client handle of an anonymous pipe is the one argument.
        /// </summary>
        static Process Start(out StreamWriter pipe, string path = null)
        {
            // The server end writes and the child reads; the handle must be inheritable so the
            // child can open it from the string argument.
            var server = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable);
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            info.ArgumentList.Add(Program);
            info.ArgumentList.Add(server.GetClientHandleAsString());
            if (path != null)
                info.Environment["PATH"] = path + ":" + info.Environment["PATH"];
            var p = System.Diagnostics.Process.Start(info);
            // The child now holds the read end, so the parent drops its own copy.
            server.DisposeLocalCopyOfClientHandle();
            // AutoFlush sends each Write to the child at once, which lets a test wait for an echo
            // while the pipe is still open.
            pipe = new StreamWriter(server) { AutoFlush = true };
            return p;
        }

        static (int, string) Run(string lines, string path = null)
        {
            var p = Start(out var pipe, path);
            using (pipe)
                pipe.Write(lines);
            // Reading all output before waiting avoids a hang if the child fills the stdout
            // buffer.
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output);
        }

        /// <summary>
        /// Only a unique path is returned and no directory is created, so tests can tell whether
        /// SvgRun created one.
        /// </summary>
        static string NewDir() => Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        static string Tool(string dir, string name, string script)
        {
            Directory.CreateDirectory(dir);
            var tool = Path.Combine(dir, name);
            File.WriteAllText(tool, "#!/bin/sh\n" + script + "\n");
            // Without the execute bit, the script could not be started.
            File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return tool;
        }

        [Fact]
        public void RunsToolInAppDirWithAppArgs()
        {
            var dir = NewDir();
            // The quoted appargs value reaches sh as two arguments, so sh prints the working
            // directory and exits with 3. The line before appsync is not echoed, and output holds
            // only the pwd line.
            var (code, output) = Run($"skipped\nappsync\nappdir: {dir}/work\nappargs: -c \"pwd; exit 3\"\nappname: /bin/sh\nappout {dir}/out\n");
            Assert.Equal((3, $"{dir}/work\n"), (code, output));
            Assert.True(Directory.Exists($"{dir}/out"));
        }

        [Fact]
        public void EchoesOtherLines()
        {
            var (_, output) = Run("appsync\nhello there\n");
            Assert.StartsWith("[Client] Echo: hello there\n", output);
        }

        [Fact]
        public void RefusesAnIncompleteRun()
        {
            var dir = NewDir();
            // An appargs value of only spaces counts as missing, and so does an appname that does
            // not exist; each is refused with 254, and neither run creates appdir.
            Assert.Equal((254, "Error(appArgs):\n"), Run($"appsync\nappdir: {dir}\nappargs:  \nappname: /bin/echo\nappout {dir}/out\n"));
            Assert.Equal((254, $"Error(appName):{dir}/none\n"), Run($"appsync\nappdir: {dir}\nappargs: x\nappname: {dir}/none\nappout {dir}/out\n"));
            Assert.False(Directory.Exists(dir));

            // With no pipe-handle argument at all, the program also ends with 254.
            var p = System.Diagnostics.Process.Start("dotnet", Program);
            p.WaitForExit();
            Assert.Equal(254, p.ExitCode);
        }

        [Fact]
        public void ReportsPipeClosedBeforeSync()
        {
            var (code, output) = Run("skipped\n");
            Assert.Equal(1, code);
            Assert.StartsWith(new NullReferenceException().Message, output);
            Assert.Contains("at SvgRun.Program.Process(", output);
        }

        [Fact]
        public void CtrlCBeforeToolStartsEndsTwo()
        {
            var dir = NewDir();
            var p = Start(out var pipe);
            using (pipe)
            {
                pipe.Write($"appsync\nappdir: {dir}\nappargs: -c \"echo ran\"\nappname: /bin/sh\nappout {dir}/out\nready\n");
                // Getting the echo of "ready" shows the child has read every earlier line before
                // the signal arrives.
                Assert.Equal("[Client] Echo: ready", p.StandardOutput.ReadLine());
                System.Diagnostics.Process.Start("kill", $"-INT {p.Id}").WaitForExit();
                // The handler runs on its own thread: give it time before the pipe closes.
                Thread.Sleep(1000);
            }
            // No output follows the interrupt, so "echo ran" never ran, and the exit code is 2.
            Assert.Equal("", p.StandardOutput.ReadToEnd());
            p.WaitForExit();
            Assert.Equal(2, p.ExitCode);
        }

        [Fact]
        public void WaitsFiveSecondsAfterFirefox()
        {
            var dir = NewDir();
            var tool = Tool(dir, "fake-firefox.exe", "exit 0");
            var clock = Stopwatch.StartNew();
            var (code, _) = Run($"appsync\nappdir: {dir}\nappargs: x\nappname: {tool}\nappout {dir}/out\n");
            Assert.Equal(0, code);
            // The script exits at once, so the five seconds come from SvgRun's wait after a tool
            // named like this one.
            Assert.True(clock.ElapsedMilliseconds >= 5000, $"{clock.ElapsedMilliseconds} ms");
        }

        [Fact]
        public void RunsJavaExeFromSearchPath()
        {
            var dir = NewDir();
            Tool(dir, "java.exe", "echo java $1");
            // The bare name java.exe is found through the prepended PATH, and the script prints
            // its first argument.
            Assert.Equal((0, "java -version\n"), Run($"appsync\nappdir: {dir}/work\nappargs: -version\nappname: java.exe\nappout {dir}/out\n", dir));
        }
    }
}
