using System;
using System.IO;
using Xunit;

// The plug-in's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UnlockChecklist.Tests
{
    /// <summary>Drives the example host as a player does and reads back what it printed.</summary>
    public abstract class Session : IDisposable
    {
        protected readonly string folder = Directory.CreateTempSubdirectory("uc").FullName;
        readonly StringWriter output = new StringWriter();

        protected Session() => Console.SetOut(output);

        protected string TagFile => Path.Combine(folder, "com.quaritro.UnlockChecklist.tags.txt");
        protected string ConfigFile => Path.Combine(folder, "com.quaritro.UnlockChecklist.cfg");

        /// <summary>Starts the host on a tags file holding these lines, and gives what it printed.</summary>
        protected string Start(params string[] tags)
        {
            File.WriteAllLines(TagFile, tags);
            return Capture(() => Program.Start(folder));
        }

        protected string Play(params string[] lines) => Capture(() => Array.ForEach(lines, line => Program.Do(line)));

        protected string Capture(Action action)
        {
            output.GetStringBuilder().Clear();
            action();
            return output.ToString();
        }

        public void Dispose() => Program.Quit();
    }
}
