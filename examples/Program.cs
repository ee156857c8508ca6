using System;
using System.IO;

namespace Example
{
    // Books the transfer inconsistency of the XML file named on the command line and prints the answer.
    static class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine(new kardex.kardex().porcesarkardex(File.ReadAllText(args[0])));
        }
    }
}
