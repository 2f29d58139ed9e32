using System;
using ExtensionClient;
using ExtensionClient.ErrorIds;

namespace ExtensionClientExample
{
    /// <summary>
    /// Turns each error id given on the command line ("Facility.Name") into its int and its string
    /// and back, and builds a failed response from it.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: ExtensionClientExample.exe Facility.Name [Facility.Name ...]");
                return 2;
            }

            foreach (string text in args)
            {
                Enum errorId = text.ToErrorId();
                if (errorId == null)
                {
                    Console.WriteLine("{0}: ToErrorId gives null (not an error id)", text);
                    continue;
                }

                int code = errorId.ToInt();
                Console.WriteLine("{0}: int {1} (0x{1:X}), string {2}", text, code, errorId.ToErrorString());
                Console.WriteLine("  FromInt({0}) = {1}", code, ErrorIdUtils.FromInt(code).ToErrorString());
                Console.WriteLine("  response: {0}", new AlbeRoResponse("op-1", AlbeRoOperationStatus.Failure, errorId, "example failure"));
            }

            return 0;
        }
    }
}
