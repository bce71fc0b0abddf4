using System;
using Cryptographys;

namespace EncryptConnectionString
{
    /// <summary>
    /// Prints the value to put into the ConnectionString app setting of App.config: the plain
    /// connection string given as the argument, encrypted with the key that
    /// Cryptography.GetDecryptedConnectionString passes to Decrypt.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: EncryptConnectionString \"<plain connection string>\"");
                return;
            }
            Console.WriteLine(Cryptography.Encrypt(args[0], "YOUR_ENCRYPTION_KEY"));
        }
    }
}
