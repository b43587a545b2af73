using System;
using System.Diagnostics;
using System.IO;

namespace DocumentServices
{
    /// <summary>
    /// Runs the system's programs (lp, soffice, wkhtmltopdf) for the document services.
    /// </summary>
    internal static class ExternalCommand
    {
        /// <summary>
        /// Runs the program with the input on its standard input and returns its standard output.
        /// An exit that is not 0 throws with the program's error text.
        /// </summary>
        public static byte[] Run(string fileName, string arguments, byte[] input = null)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(startInfo))
            using (var output = new MemoryStream())
            {
                var error = process.StandardError.ReadToEndAsync();
                var copy = process.StandardOutput.BaseStream.CopyToAsync(output);
                if (input != null) process.StandardInput.BaseStream.Write(input, 0, input.Length);
                process.StandardInput.Close();
                copy.Wait();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException($"{fileName} exited with {process.ExitCode}: {error.Result}");
                return output.ToArray();
            }
        }
    }
}
