/*
 * Gives each test its own copy of the sample site and an empty mail drop, points the process-wide
 * settings at them, and runs the host example in-process. Parallel runs are turned off because
 * those settings and Console are shared by all tests.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ListEmailConnector.Tests
{
    /// <summary>
    /// A copy of the sample site and an empty mail drop, named by the settings, and the host
    /// example run on them.
    /// </summary>
    public abstract class SiteTest : IDisposable
    {
        protected const string Config = "Email Connector Configuration";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, and Dispose
        /// deletes it with its contents.
        /// </summary>
        protected readonly string Dir = Directory.CreateTempSubdirectory().FullName;
        protected string Drop => Path.Combine(Dir, "drop");

        protected SiteTest()
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, "site.xml"), Path.Combine(Dir, "site.xml"));
            Directory.CreateDirectory(Drop);
            Environment.SetEnvironmentVariable("SHAREPOINT_SITE_FILE", Path.Combine(Dir, "site.xml"));
            Environment.SetEnvironmentVariable("SHAREPOINT_MAIL_DROP", Drop);
        }

        /// <summary>
        /// stdout and stderr go into one writer, so the text returned is the error message on a
        /// cancel and the item's ID otherwise. Both streams are restored even if Main throws.
        /// </summary>
        protected static (int, string) Host(params string[] args)
        {
            TextWriter stdout = Console.Out, stderr = Console.Error;
            var output = new StringWriter();
            Console.SetOut(output);
            Console.SetError(output);
            try
            {
                return (ListEmailConnectorHost.Program.Main(args), output.ToString().Trim());
            }
            finally
            {
                Console.SetOut(stdout);
                Console.SetError(stderr);
            }
        }

        protected static string[] Row(string list, string include, string sendTo, string updateBy) =>
            new[] { "add", Config, "Title=" + list, "ListName=" + list, "Fields Name to include in Email=" + include, "Field Name Send Email To=" + sendTo, "Field Name Update By Email=" + updateBy };

        public void Dispose() => Directory.Delete(Dir, true);
    }
}
