using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Xrm.Client.Services;
using Xunit;

// The tests share the stand-in's organization file, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XrmTools.Tests
{
    /// <summary>
    /// Starts each test from the sample organization of stubs/organization.xml.
    /// </summary>
    public abstract class SampleOrganization
    {
        protected static readonly Guid Contoso = new Guid("10000000-0000-0000-0000-000000000001");
        protected static readonly Guid Fabrikam = new Guid("10000000-0000-0000-0000-000000000002");

        protected SampleOrganization()
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, "sample.xml"), Path.Combine(AppContext.BaseDirectory, "organization.xml"), true);
            OrganizationService.PageSize = 5000;
        }

        /// <summary>
        /// Runs the program as its users do, in a terminal (script gives it one), typing the input.
        /// </summary>
        protected static string Run(string input)
        {
            ProcessStartInfo start = new ProcessStartInfo("script", new[] { "-qec", "dotnet XrmTools.dll", "/dev/null" })
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };

            using (Process process = Process.Start(start))
            {
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd().Replace("\r", "");
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }
    }
}
