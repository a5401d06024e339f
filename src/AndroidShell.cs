using System;
using System.IO;
using System.Text;
using Java.IO;
using Java.Lang;

namespace BelvoVik.Tac.TacMobile
{
    internal class AndroidShell
    {
        private string _shellName;

        public AndroidShell()
        {
            _shellName = "sh";
        }

        public AndroidShell(string shellName)
        {
            _shellName = shellName;
        }

        private string ReadOutput(Stream stream)
        {
            var inStream = new BufferedReader(new InputStreamReader(stream));

            var output = new System.Text.StringBuilder();
            string line;
            while ((line = inStream.ReadLine()) != null)
            {
                // Each line ends with Environment.NewLine whatever the original ending was. An
                // empty stream yields an empty string.
                output.AppendLine(line);
            }

            return output.ToString();
        }

        /// <summary>
        /// The caller gets the running process and is responsible for reading or closing its
        /// output streams. The shell's input is closed once the command line is written.
        /// </summary>
        public Process Run(string arguments)
        {
            // The shell starts with no arguments and takes the command on its standard input.
            var su = Runtime.GetRuntime().Exec(_shellName);
            var writer = new BufferedWriter(new OutputStreamWriter(su.OutputStream));

            // The exec makes the shell replace itself with the command, so the process exit code
            // is the command's own. The newline is what makes the shell read and run the line.
            writer.Write($"exec {arguments}\n");
            writer.Flush();
            // A command that reads its input then sees the end of it instead of waiting.
            writer.Close();

            return su;
        }

        public ShellCommandResult RunForResult(string arguments)
        {
            try
            {
                var process = Run(arguments);

                // Both outputs are read while the command runs, so a command that fills a pipe
                // is not left blocked while this waits for its exit.
                var stdErrReader = System.Threading.Tasks.Task.Run(() => ReadOutput(process.ErrorStream));
                var stdOut = ReadOutput(process.InputStream);
                var exitCode = process.WaitFor();
                var stdErr = stdErrReader.Result;

                return new ShellCommandResult(stdOut, stdErr, exitCode);
            }
            catch (System.Exception e)
            {
                // Exit codes from a real process are never negative, so -254 cannot clash with a
                // command's status. The exception text goes into StdErr and StdOut stays null.
                return new ShellCommandResult(null, e.ToString(), ShellCommandResult.FatalExecutionErrorCode);
            }
        }

        public class ShellCommandResult
        {
            private string _stdOut;
            private string _stdErr;

            internal const int FatalExecutionErrorCode = -254;

            private int _exitCode = -255;

            public ShellCommandResult(string stdOut, string stdErr, int exitCode)
            {
                _stdOut = stdOut;
                _stdErr = stdErr;
                _exitCode = exitCode;
            }

            public string StdErr { get => _stdErr; }
            public int ExitCode { get => _exitCode; }
            public string StdOut { get => _stdOut; }

            public bool IsFatalExecutionError => _exitCode == FatalExecutionErrorCode;

            public bool IsSuccess => _exitCode == 0;
        }
    }
}
