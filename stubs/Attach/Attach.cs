// Stand-in for the program that attaches: it writes one line to the splash's pipe and exits.
using System.IO;
using System.IO.Pipes;

class Attach
{
    static void Main(string[] args)
    {
        using (var client = new NamedPipeClientStream(".", "QuorumAttachPipe", PipeDirection.Out))
        {
            client.Connect();
            using (var writer = new StreamWriter(client))
            {
                writer.WriteLine(args.Length > 0 ? args[0] : "ATTACHED");
            }
        }
    }
}
