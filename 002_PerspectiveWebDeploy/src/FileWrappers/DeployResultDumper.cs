/*
 * Collects deploy result text in memory and writes it to DeployInfoDump.txt in the working
 * directory. The file is emptied when the dumper is built and is only appended to after that.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;


namespace Perspective.WebDeploy.FileWrappers
{
    internal class DeployResultDumper
    {
        public string FullFileAddress { get; private set; }
        private readonly string currentDirectory;
        private Queue<string> ioBuffer = new Queue<string>();

        private const string DUMP_FILES_NAME = "/DeployInfoDump.txt";

        internal DeployResultDumper()
        {
            currentDirectory = Directory.GetCurrentDirectory();
            FullFileAddress = currentDirectory + DUMP_FILES_NAME;

            StartFresh();
        }

        internal void StartFresh()
        {
            // File.Create truncates an existing file, so disposing the stream right away leaves an
            // empty file.
            var wStream = File.Create(FullFileAddress);
            wStream.Dispose();
        }


        internal void AppendToBuffer(string newDump)
        {
            ioBuffer.Enqueue(newDump);
        }

        internal async Task PrintEntireBuffer()
        {
            await Task.Run(() =>
            {
                // Each queued entry becomes one line, and the queue is emptied only after the
                // write succeeds.
                File.AppendAllLines(FullFileAddress, ioBuffer);
                ioBuffer.Clear();
            });
        }
    }
}
