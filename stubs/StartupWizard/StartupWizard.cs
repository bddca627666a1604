// Stand-in for the Startup Wizard, another program that is not here: it prints the arguments it
// was given and exits 0.
using System;

namespace StartupWizard
{
    public class Program
    {
        public static int Main(string[] args)
        {
            Console.WriteLine(string.Join(" ", args));
            return 0;
        }
    }
}
