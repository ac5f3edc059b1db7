/*
 * Runs one job of the encryption library from the command line. The first argument picks the job,
 * and the call's result is printed, then any Python version, then any error message. The exit code
 * is 0 on success and 1 otherwise.
 */
using System;
using torneTec.RealTimeTesting.RealTimeTestManagerServer.BelsaVel;

namespace Example
{
    /// <summary>
    /// Plays the COM host: calls the library through IBcgFileEncryption.
    /// Usage: sign FILE KEY | check FILE KEY | version FILE | log SOURCE MESSAGE
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            IBcgFileEncryption encryption = new BCGFileEncryption();
            string errorMessage = "";
            string pythonVersion = null;
            bool result;

            // With fewer than two arguments the empty string matches no case, so a lone verb such
            // as "sign" falls through to the usage message.
            switch (args.Length > 1 ? args[0] : "")
            {
                case "sign":
                    // The count test comes first, so with a wrong count SignFile is never called,
                    // and errorMessage stays empty so the usage text is used later.
                    result = args.Length == 3 && encryption.SignFile(args[1], args[2], out errorMessage);
                    break;
                case "check":
                    result = args.Length == 3 && encryption.Check(args[1], args[2], out errorMessage);
                    break;
                case "version":
                    // Here args[1] exists because the switch needs at least two arguments, and any
                    // further arguments are ignored.
                    result = encryption.GetPythonVersion(args[1], out pythonVersion, out errorMessage);
                    break;
                case "log":
                    result = args.Length == 3;
                    if (result)
                    {
                        BCGFileEncryption.WriteToEventLog(args[1], args[2], null);
                    }
                    break;
                default:
                    result = false;
                    break;
            }

            // A failed job that gave its own message keeps it, and only failures without a message
            // get the usage line.
            if (!result && errorMessage == "")
            {
                errorMessage = "Usage: sign FILE KEY | check FILE KEY | version FILE | log SOURCE MESSAGE";
            }
            Console.WriteLine(result);
            // The version is printed whenever the call set it, even when result is false.
            if (pythonVersion != null)
            {
                Console.WriteLine(pythonVersion);
            }
            if (errorMessage != "")
            {
                Console.WriteLine(errorMessage);
            }
            return result ? 0 : 1;
        }
    }
}
