using System.IO;
using Example;

namespace Tests
{
    /// <summary>The example host with its output kept; every run works on the same device.</summary>
    internal class HostRun
    {
        private readonly StringWriter _output = new StringWriter();
        private readonly Host _host;
        private readonly string _algorithm;

        public HostRun(string algorithm)
        {
            _host = new Host(_output);
            _algorithm = algorithm;
        }

        public string Output { get; private set; }

        /// <summary>Runs the arguments (file names are taken from tests/data); true when all jobs passed.</summary>
        public bool Run(params string[] args)
        {
            _output.GetStringBuilder().Clear();
            var arguments = new string[args.Length + 1];
            arguments[0] = _algorithm;
            for (int i = 0; i < args.Length; i++)
            {
                arguments[i + 1] = File.Exists(TestData.Path(args[i])) ? TestData.Path(args[i]) : args[i];
            }
            int exitCode = _host.Run(arguments);
            Output = _output.ToString();
            return exitCode == 0;
        }

        /// <summary>Reads every region of the memory map (of the image given, if any) into a new directory.</summary>
        public string ReadAll(string image = null)
        {
            string directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Xunit.Assert.True(image == null ? Run("read:" + directory) : Run(image, "read:" + directory), Output);
            return directory;
        }
    }
}
